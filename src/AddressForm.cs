/*
 * Renders a web-portal registration form and, when it is submitted, turns the posted fields into
 * address, contact, customer, prospect and portal-login records. bDraw writes the form shell, a
 * hidden honeypot input and the submit button, draws child elements in between, and restores
 * earlier input from the session cache. bExecuteCmd runs either as a fresh submission (field, bot
 * and reCaptcha checks, name and matchcode building, duplicate detection) or as a double-opt-in
 * confirmation that reloads data parked in tsTempUnconfirmedAddresses under a random access key.
 * Both paths meet in one write phase that inserts or updates records and then calls the private
 * helpers for attributes, sectors, tasks, mails, forum data and event participation. SysEvents are
 * raised at several points and their parameter objects are read back, so handlers can cancel the
 * run or change duplicate results, confirm links, mail templates and mail bodies.
 */
using dorrador.BusinessTasks.Base.Attributes;
using dorrador.BusinessTasks.Base.General;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.Sys.Data;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Document;
using dorrador.Sys.Email;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web;
using System.Web.Caching;
using System.Web.SessionState;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    // =====================================================
    // =====================================================
    // Formular zum Anlegen von Kunden, Interessenten, Empfängern
    // =====================================================
    // =====================================================

    /// <summary>
    /// Formular zum Anlegen eines neuen Kunden, Ansprechpartners, Interessenten
    /// </summary>
    public class AddressForm : WPElement
    {
        /// <summary>
        /// Returns false only when the element properties cannot be read. A missing double-opt-in
        /// setting still returns true but draws no form; in edit mode the error text in braces is
        /// drawn instead.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;

            string sClass;
            string sClassButton;
            string sCmdText;
            string sCmdLink;
            bool bNoBots;
            int lDoubleOptInMailTemplate;
            int lDoubleOptInConfirmPageID;
            int lDoubleOptInReturnPageID;

            // The WPFormat*Ext properties take precedence; the plain Class and ClassButton
            // properties are used only when those are empty.
            sClass = oProps.get_sProp("WPFormatExt", "");
            if (Extensions.bIsNullOrEmpty(sClass))
                sClass = oProps.get_sProp("Class", "");
            sClassButton = oProps.get_sProp("WPFormatButtonExt", "");
            if (Extensions.bIsNullOrEmpty(sClassButton))
                sClassButton = oProps.get_sProp("ClassButton", "");
            bNoBots = oProps.get_bProp("NoBots", false);
            lDoubleOptInMailTemplate = base.oProps.get_lProp("DoubleOptInMailTemplate", 0);
            lDoubleOptInConfirmPageID = base.oProps.get_lProp("DoubleOptInConfirmPageID", 0);
            lDoubleOptInReturnPageID = base.oProps.get_lProp("DoubleOptInReturnPageID", 0);
            // Any positive UseDoubleOptIn needs both a mail template and a confirm page. The two
            // checks run one after the other, so when both are missing the confirm-page message
            // overwrites the template message and only that one is reported.
            if (base.oProps.get_lProp("UseDoubleOptIn", 0) > 0)
            {
                string sError = string.Empty;
                if (lDoubleOptInMailTemplate == 0)
                    sError = "Bitte geben Sie eine 'E-Mail Vorlage für Bestätigungsmail' für das Double-Opt-In-Verfahren an.";
                if (lDoubleOptInConfirmPageID == 0)
                    sError = "Bitte geben Sie eine 'Zielseite 'Link verschickt'' für das Double-Opt-In-Verfahren an.";
                if (!string.IsNullOrEmpty(sError))
                {
                    sError = "{" + Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehlender Parameter beim Addressanlage-Formular", moPortalInfo.sLanguage) + "&nbsp;(" + base.sElementName + "):&nbsp;" + Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sError, moPortalInfo.sLanguage) + "}";
                    // Editors see the message in place of the form; visitors get no output at all,
                    // only a system-event log entry.
                    if (moPortalInfo.bInEditMode)
                        osHTML.bAppend(sError);
                    else
                        moPortalInfo.oClientInfo.LogSysEvent("Fehler beim Zeichnen des Adressanlage-Formulars: " + sError);
                    return true;
                }
            }
            //zurückspeichern der eingegeben Daten bei einem Fehler
            DynamicObject oDyn;
            // bExecuteCmd stores the posted values per element under CurrentDynValues_<ElementID>.
            // Here they are republished under the element-independent key CurrentDynValues, and
            // CurrentRecord is cleared, before the child elements are drawn, so earlier input is
            // what the children can find. oDyn is null when nothing was stored yet.
            oDyn = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + base.lElementID.ToString(), null);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDyn);
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + base.sElementName + "\"");
            if (Extensions.bIsNotNullOrEmpty(sClass))
                osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">" + StringFunctions.vbCrLf());
            // The form posts back to the current page; the SSL property is passed on to
            // gsGetPageLink. The multipart encoding allows file inputs, which the submission path
            // can turn into documents through gsUploadFormularDocuments.
            sCmdLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, base.oProps.get_bProp("SSL", false));
            osHTML.bAppend("<form id=\"frm" + base.sElementName + "\" enctype=\"multipart/form-data\" method=\"post\" action=\"" + sCmdLink + "\">");
            //===========================================================================
            // wenn noBots aktiv: Bots filtern: Neuen Zeitstempel (Ticks) generieren und in ClientValue speichern
            // (nur beim ersten Aufruf oder im Fehlerfall)
            // beim späteren Ausführen: Vergleichen und ggf. (unter 3 Sek.) nicht zulassen
            // und verstecktes Feld hinzufügen, welches nur von Bots ausgefüllt wird
            if (bNoBots)
            {
                // A new timestamp in ticks is stored as a client value only when no earlier input
                // exists for this element. After a rejected post that left values in the session,
                // the first timestamp stays in force. bExecuteCmd rejects posts that arrive under
                // 3 seconds or over 10 hours after this time.
                if (oDyn == null || oDyn.lPropertyCount == 0)
                    ClientValues.gbSetClientValue(moPortalInfo.oClientInfo, "wfTS_" + base.lElementID.ToString(), DateTime.Now.Ticks);
                // Honeypot input named EMailwf, hidden by inline style; bExecuteCmd treats any
                // non-empty value in it as a bot.
                osHTML.bAppend("<label style=\"display: none;\">Bitte tragen Sie hier NICHTS ein!</label><input ID=\"_T_EMail_T_" + mlElementID.ToString()
                                + "\" type=\"EMail\" for=\"EMail\" name=\"EMailwf\" style=\"display: none;\"  /> ");
            }
            //===========================================================================
            string sFormSubmitID = "frm_submit_" + base.lElementID.ToString();
            // Handling für g-Recaptcha-V2 - wenn ein Key hinterlegt ist, muss der Button erst vom JavaScript aufgeschaltet werden
            string sReCaptchaAPIKey = base.oProps.get_sProp("reCaptchaAPIKey", "");
            // With a reCaptcha key configured, the submit button ID is published as a web-portal
            // parameter only while the child elements draw and is reset to empty right after, so
            // only drawing inside this form sees it. The button itself is written disabled further
            // down.
            if (!string.IsNullOrWhiteSpace(sReCaptchaAPIKey))
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentFormSumbmitElementID", sFormSubmitID);
            bDrawChildElements(osHTML);
            if (!string.IsNullOrWhiteSpace(sReCaptchaAPIKey))
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentFormSumbmitElementID", string.Empty);
            // Button text comes from the element text CmdSend, with the translated default as
            // fallback.
            sCmdText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend");
            if (Extensions.bIsNullOrEmpty(sCmdText))
                sCmdText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);
            osHTML.bAppend("<input type=\"submit\" value=\"" + sCmdText + "\"");
            if (Extensions.bIsNotNullOrEmpty(sClassButton))
                osHTML.bAppend(" class=\"" + sClassButton + "\"");
            osHTML.bAppend(" id=\"" + sFormSubmitID + "\" ");
            if (!string.IsNullOrWhiteSpace(sReCaptchaAPIKey))
                osHTML.bAppend(" disabled=\"true\" ");
            osHTML.bAppend(">");
            // The hidden txtWebPortalCmd input carries this element's ID with the post. It is the
            // last input written into the form.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
            osHTML.bAppend("</form>");
            osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
            return true;
        }

        /// <summary>
        /// Once the properties are read, every exit returns true: validation failures set ErrorText
        /// on oDyn or add to oErrors, redirects set lTargetPage. Only a before-event handler that
        /// sets Cancel can make the method return a value of its own choosing.
        /// </summary>
        public override bool bExecuteCmd()
        {
            string sError = "";
            ClientInfo oClientInfo = moPortalInfo.oClientInfo;
            if (!bReadProps())
                return false;
            DynamicObject oDyn = new DynamicObject();
            bool bDoubleOptInRequest = false;
            int lDoubleOptInReturnPage = 0;
            int lExistingAddressID = 0;
            int lExistingContactID = 0;
            int lConfirmedCRMEventID = 0;
            int lAddressID = 0;
            int lContactID = 0;
            bool bDoubleCheckFound = false;
            bool bPrivateAddress = false;
            string sEMail = "";

            string sCaptchaAPIKey = oProps.get_sProp("reCaptchaAPIKey", "");

            // Prüfen auf Double-Opt-In
            string sRegistrationConfirmationKey = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "RegistrationConfirmationInfo");
            // A non-empty RegistrationConfirmationInfo parameter carries the access key from a
            // confirmation link built further down. It is cleared before use, so a second
            // execution within the same request sees no key.
            if (!String.IsNullOrEmpty(sRegistrationConfirmationKey))
            {
                // Durch Double-Opt-In registrierten Kunden anlegen
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "RegistrationConfirmationInfo", "");
                // Rows match on both the access key and this element's ID, so a key issued by
                // another address form element does not match here. The column order of the select
                // fixes the indexes read below: 0 DataString, 1 ExpireDateTime, 2 and 3 the
                // duplicate address and contact IDs, 5 the CRM event.
                string sWhereParam = "AccessKey=" + Extensions.gs2Sql(sRegistrationConfirmationKey) + " AND ElementID=" + base.lElementID.ToString();
                FastRecordset oFrs = DataMethods.gfrsGetFastRecordset(oClientInfo, "DataString,ExpireDateTime,DouplicateAddressID,DouplicateContactID,IsPrivateAddress,CRMEventID",
                                                                      "tsTempUnconfirmedAddresses", sWhereParam, "", "", PublicEnums.wfEnumDataSources.Core);
                if (!oFrs.EOF && !string.IsNullOrEmpty(oFrs[0].sValue))
                {
                    // A Null ExpireDateTime, written when DoubleOptInLifeTime was 0, reads as
                    // empty and never expires. A past expiry deletes the row and asks the user to
                    // register again.
                    if (!string.IsNullOrEmpty(oFrs[1].sValue) && oFrs[1].dtValue < DateTime.Now)
                    {
                        // Link abgelaufen -> Eintrag löschen
                        moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Der von Ihnen verwendete Bestätigungslink ist leider nicht mehr gültig. Bitte registrieren Sie sich erneut.", moPortalInfo.sLanguage));
                        DataMethods2.glDBDelete(oClientInfo, "tsTempUnconfirmedAddresses", sWhereParam);
                        return true;
                    }
                    else if (DynamicObjectTools.gbInit(oDyn, oFrs[0].sValue))
                    {
                        // The return page is kept here because it overrides the redirect target at
                        // the end of a confirmed run.
                        lDoubleOptInReturnPage = base.oProps.get_lProp("DoubleOptInReturnPageID", 0);
                        lExistingAddressID = oFrs[2].lValue;
                        lExistingContactID = oFrs[3].lValue;
                        lConfirmedCRMEventID = oFrs[5].lValue;
                        string sConfirmEMail = oDyn.get_sProp("Email", "");

                        // zu identischer Adresse neue Daten merken
                        string Pattern = " DataString like " + Extensions.gs2Sql("%<Email>" + sConfirmEMail + "</Email>%");
                        // Other pending rows whose stored XML contains an <Email> element with the
                        // same value are set to expire yesterday, so older unconfirmed links for
                        // this address stop working. The match is a LIKE on the serialized text.
                        // It also hits the current row, which is deleted right after anyway.
                        if (DataMethods.gbDBExists(oClientInfo, "1", "tsTempUnconfirmedAddresses", Pattern, PublicEnums.wfEnumDataSources.Core))
                        {
                            //unbestätigte identische Adressdatensätze ablaufen lassen
                            DataMethods2.glDBUpdate(oClientInfo, "tsTempUnconfirmedAddresses", "ExpireDateTime=" + Extensions.gs2Sql(DateTime.Now.AddDays(-1), true), Pattern);
                        }

                        // Löschen zum Link
                        DataMethods2.glDBDelete(oClientInfo, "tsTempUnconfirmedAddresses", sWhereParam);
                        // Only this flag lets the confirmation reach the write phase; each failure
                        // above leaves it false.
                        bDoubleOptInRequest = true;
                    }
                }

                // Reached when no row matched, DataString was empty or it could not be parsed.
                // Rows are deleted on use, so a second click on the same link ends here.
                if (!bDoubleOptInRequest)
                {
                    // Link bereits verwendet -> Bestätigt
                    moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Ihre Registrierung wurde bereits bestätigt.", moPortalInfo.sLanguage));
                    return true;
                }
            }

            // Fresh submission: this block checks and prepares oDyn. Its double-opt-in branch
            // returns early, so falling out of the block means a direct creation without
            // confirmation.
            if (!bDoubleOptInRequest)
            {
                // Normale Neuanlage des Kunden
                string sTemp = string.Empty;
                string sReCaptchaResponse = string.Empty;
                // The upper bound is Count - 2, so the last posted field is not read; in the form
                // drawn by bDraw the last input is the hidden txtWebPortalCmd. The captcha token
                // is kept apart and never stored in oDyn; every other value passes gbRemoveXSS
                // before it is stored under its form key.
                int lUBound = moPortalInfo.oRequest.Form.Count - 2;
                for (int i = 0; i <= lUBound; i++)
                {
                    // HTML-Attacke verhindern
                    sTemp = moPortalInfo.oRequest.Form[i];
                    if (moPortalInfo.oRequest.Form.Keys[i] == "g-recaptcha-response")
                    {
                        sReCaptchaResponse = sTemp;
                    }
                    else
                    {
                        StringFunctions.gbRemoveXSS(ref sTemp);
                        oDyn.set_Prop(moPortalInfo.oRequest.Form.Keys[i], sTemp);
                    }
                }
                // Stored before any check and keyed by element, so that bDraw can refill the form
                // when a later check fails and the page is drawn again. The reCaptcha check
                // follows; on failure the call ends with true and sets no ErrorText of its own.
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + base.lElementID.ToString(), oDyn);

                // CaptchaAPIKey prüfen
                if (!Toolfunctions.gbValidateReCaptchaV2(moPortalInfo, sCaptchaAPIKey, sReCaptchaResponse))
                    return true;

                // AddressFormExcecute handlers receive the portal info, the posted values and this
                // element. They may edit the values in place, or set Cancel to stop processing and
                // Result to choose the return value.
                DynamicObject oSysParams = new DynamicObject();
                oSysParams.set_Prop("PortalInfo", moPortalInfo);
                oSysParams.set_Prop("Params", oDyn);
                oSysParams.set_Prop("Element", this);
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "AddressFormExcecute", "", oSysParams);
                if (oSysParams.get_bProp("Cancel", false))
                    return oSysParams.get_bProp("Result", false);

                // Pflichtfelder und Mindestlängen prüfen
                int lPropUBound = oDyn.lPropertyCount - 1;
                // A posted field is mandatory when the element property Check_<FieldName> holds
                // that same field name, e.g. Check_City = "City". Fields that were not posted are
                // never checked. The first failing field ends the call.
                for (int i = 0; i <= lPropUBound; i++)
                {
                    DynamicObjectProperty oDP = oDyn.get_oProperty(i);
                    if (oDP.sName == base.oProps.get_sProp("Check_" + oDP.sName, ""))
                    {
                        string sValue = DataTypeFunctions.gsCStr(oDP.vntValue);
                        if (string.IsNullOrWhiteSpace(sValue))
                        {
                            // Message order: the element text CheckField_<name>; else a translated
                            // generic sentence whose $1 is the field description from
                            // tdWPDataSourceFields for data source Contacts, itself translated.
                            sError = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckField_" + oDP.sName);
                            if (Extensions.bIsNullOrEmpty(sError))
                            {
                                sError = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie einen Wert für das Feld $1 an.", moPortalInfo.sLanguage);
                                // Fehler "Feldname kann nicht leer sein."
                                string sFieldDesc = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "FieldDesc", "tdWPDataSourceFields", "DataSourceName='Contacts' AND FieldName=" + DataTools.gsStr2Sql(oDP.sName), "", PublicEnums.wfEnumDataSources.Core);
                                sFieldDesc = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sFieldDesc, moPortalInfo.sLanguage);
                                sError = StringFunctions.Replace(sError, "$1", sFieldDesc, true);
                            }

                            oDyn.set_Prop("ErrorText", sError);
                            return true;
                        }

                        // CheckLen_<name> acts as a minimum length: with CheckLen_PostalCode = 5
                        // and the value "123", Len 3 < 5 fails and $2 becomes 5. A value of 0
                        // turns the check off. It only runs for fields that passed the mandatory
                        // check, because both sit under the same Check_ condition.
                        int lMaxLength = base.oProps.get_lProp("CheckLen_" + oDP.sName, 0);
                        if (lMaxLength > 0 && StringFunctions.Len(sValue) < lMaxLength)
                        {
                            sError = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckFieldLen_" + oDP.sName);
                            if (Extensions.bIsNullOrEmpty(sError))
                            {
                                sError = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie im Feld $1 mindestens $2 Zeichen an.", moPortalInfo.sLanguage);
                                // Fehler "Feldname muss aus mindestens MaxLength Zeichen bestehen."
                                string sFieldDesc = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "FieldDesc", "tdWPDataSourceFields", "DataSourceName='Contacts' AND FieldName=" + DataTools.gsStr2Sql(oDP.sName), "", PublicEnums.wfEnumDataSources.Core);
                                sFieldDesc = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sFieldDesc, moPortalInfo.sLanguage);
                                sError = StringFunctions.Replace(sError, "$1", sFieldDesc, true);
                                sError = StringFunctions.Replace(sError, "$2", lMaxLength, true);
                            }

                            oDyn.set_Prop("ErrorText", sError);
                            return true;
                        }
                    }
                }

                // Bot-Schutz: Zeitstempel und verstecktes Feld prüfen
                if (base.oProps.get_bProp("NoBots", false))
                {
                    // Bot checks run after the field checks, so a missing mandatory field is
                    // reported before any bot verdict. Both checks always run; when both fail, the
                    // honeypot message is the one left in ErrorText. The general property
                    // WebPortal_LogBotCheckDetails selects when the details are logged.
                    int lLogBotCheckDetails = GeneralProperties.glGetGeneralProperty(moPortalInfo.oClientInfo, "WebPortal_LogBotCheckDetails", null, 0, 0);
                    bool bBotDetected = false;
                    // A missing client value defaults to "0", which makes the elapsed time the
                    // whole tick count since year one, far over 10 hours, so the post is rejected.
                    // Example: drawn at tick T and posted 2 seconds later gives 2 < 3, rejected;
                    // posted after 11 hours gives TotalHours 11 > 10, rejected.
                    long lSavedTicks = Convert.ToInt64(ClientValues.gsGetClientValue(oClientInfo, "wfTS_" + base.lElementID.ToString(), "0"));
                    TimeSpan tsElapsed = TimeSpan.FromTicks(DateTime.Now.Ticks - lSavedTicks);
                    if (tsElapsed.TotalSeconds < 3 || tsElapsed.TotalHours > 10)
                    {
                        oDyn.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(oClientInfo, "Fehler innerhalb der Zeitvalidierung. Anfrage zu schnell oder zu langsam.", moPortalInfo.sLanguage));
                        bBotDetected = true;
                    }
                    // EMailwf is the honeypot name from bDraw; a browser leaves the hidden input
                    // empty unless something fills it.
                    if (!string.IsNullOrEmpty(oDyn.get_sProp("EMailwf", "")))
                    {
                        oDyn.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(oClientInfo, "Fehler innerhalb der Feldvalidierung. Es wurde eine verstecktes EMail Feld befüllt.", moPortalInfo.sLanguage));
                        bBotDetected = true;
                    }
                    // Protokoll: 1 = immer, 2 = nur bei erkanntem Bot, 3 = nur ohne erkannten Bot
                    if (lLogBotCheckDetails == 1 || (lLogBotCheckDetails == 2 && bBotDetected) || (lLogBotCheckDetails == 3 && !bBotDetected))
                    {
                        // The log is built inside try, so a failure while collecting request data
                        // only writes a short warning and does not change the bot decision below.
                        try
                        {
                            TimeSpan tsLog = TimeSpan.FromTicks(DateTime.Now.Ticks - lSavedTicks);
                            FastString osLog = new FastString();
                            osLog.bAppend("Bot Secure Log (wfAspWPElementsForms.AddressForm)" + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
                            osLog.bAppend("Bot Detected: " + (bBotDetected ? "YES" : "NO") + StringFunctions.vbCrLf());
                            osLog.bAppend("Webportal ID: " + moPortalInfo.lPortalID.ToString() + StringFunctions.vbCrLf());
                            osLog.bAppend("Webportal Name: " + moPortalInfo.sPortalName + StringFunctions.vbCrLf());
                            osLog.bAppend("Execute Element ID: " + base.lElementID.ToString() + StringFunctions.vbCrLf());
                            osLog.bAppend("Execute Element Name: " + base.sElementName + StringFunctions.vbCrLf());
                            osLog.bAppend("Hidden E-Mail Field Value: " + oDyn.get_sProp("EMailwf", "") + StringFunctions.vbCrLf());
                            osLog.bAppend("Saved Time Stamp (TICKS): " + lSavedTicks.ToString() + StringFunctions.vbCrLf());
                            osLog.bAppend("Current Time Stamp (TICKS): " + DateTime.Now.Ticks.ToString() + StringFunctions.vbCrLf());
                            osLog.bAppend("TimeSpan of TimeStamps (in ms): " + tsLog.TotalMilliseconds.ToString() + StringFunctions.vbCrLf());
                            osLog.bAppend("TimeSpan of TimeStamps (in s): " + tsLog.TotalSeconds.ToString() + StringFunctions.vbCrLf());
                            osLog.bAppend("TimeSpan of TimeStamps (in h): " + tsLog.TotalHours.ToString() + StringFunctions.vbCrLf());
                            osLog.bAppend("UserAgent: " + moPortalInfo.sUserAgent + StringFunctions.vbCrLf());
                            osLog.bAppend("Remote ADDR: " + moPortalInfo.oRequest.ServerVariables["REMOTE_ADDR"] + StringFunctions.vbCrLf());
                            osLog.bAppend("Requst (native) RawUrl: " + moPortalInfo.oRequest.RawUrl + StringFunctions.vbCrLf() + StringFunctions.vbCrLf());
                            osLog.bAppend("All Keys/Values: " + StringFunctions.vbCrLf());
                            // Same Count - 2 bound as the capture loop. The portalpwd prefix test
                            // lowercases the key first, so PortalPwd and PortalPwdCheck are both
                            // masked.
                            int lFormUBound = moPortalInfo.oRequest.Form.Count - 2;
                            for (int i = 0; i <= lFormUBound; i++)
                            {
                                string sLogKey = moPortalInfo.oRequest.Form.Keys[i];
                                string sLogValue = moPortalInfo.oRequest.Form[i];
                                // Kennwörter nicht protokollieren
                                if (sLogKey != null && sLogKey.ToLower().StartsWith("portalpwd"))
                                    sLogValue = "*****";
                                osLog.bAppend(sLogKey + ": " + sLogValue + StringFunctions.vbCrLf());
                            }
                            oClientInfo.LogSysEvent(osLog.sString, wfEnumEventLogEntryTypes.Warning);
                        }
                        catch (Exception ex)
                        {
                            oClientInfo.LogSysEvent("Fehler beim Bot-Secure-Protokoll: " + ex.Message, wfEnumEventLogEntryTypes.Warning);
                        }
                    }
                    // A detected bot leaves after logging, with ErrorText already set.
                    if (bBotDetected)
                        return true;
                }

                // E-Mail prüfen
                if (base.oProps.get_bProp("CheckEMail", false))
                {
                    // With CheckEMail on, three checks run in order: present, well-formed by
                    // gbCheckEmailAdress, and equal to EMailCheck.
                    if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("EMail", "")))
                    {
                        sError = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckField_EMail");
                        if (Extensions.bIsNullOrEmpty(sError))
                            sError = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie eine E-Mail Adresse an.", moPortalInfo.sLanguage);
                        oDyn.set_Prop("ErrorText", sError);
                        return true;
                    }

                    if (!BasicFunctions.gbCheckEmailAdress(oDyn.get_sProp("EMail", "")))
                    {
                        sError = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckEMailFormatErrText");
                        if (Extensions.bIsNullOrEmpty(sError))
                            sError = Dictionary.gsTranslateUserLanguage(oClientInfo, "Die angegebene E-Mail Adresse ist nicht gültig.", moPortalInfo.sLanguage);
                        oDyn.set_Prop("ErrorText", sError);
                        return true;
                    }

                    // The repeat check applies only when an EMailCheck field was posted; without
                    // that field any well-formed address passes.
                    if (oDyn.get_sProp("EMail", "") != oDyn.get_sProp("EMailCheck", "") && oDyn.bPropExists("EMailCheck"))
                    {
                        sError = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckEMailErrText");
                        if (Extensions.bIsNullOrEmpty(sError))
                            sError = Dictionary.gsTranslateUserLanguage(oClientInfo, "Die angegebenen E-Mail Adressen stimmen nicht überein.", moPortalInfo.sLanguage);
                        oDyn.set_Prop("ErrorText", sError);
                        return true;
                    }
                }

                // Kennwort prüfen
                if (base.oProps.get_bProp("CheckPwd", false))
                {
                    // With CheckPwd on, a password must be present and must match PortalPwdCheck.
                    if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("PortalPwd", "")))
                    {
                        sError = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckField_PortalPwd");
                        if (Extensions.bIsNullOrEmpty(sError))
                            sError = Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie ein Kennwort an.", moPortalInfo.sLanguage);
                        oDyn.set_Prop("ErrorText", sError);
                        return true;
                    }

                    // Unlike the e-mail repeat, PortalPwdCheck must match even when it was not
                    // posted: a missing field reads as empty and differs from any non-empty
                    // password.
                    if (oDyn.get_sProp("PortalPwd", "") != oDyn.get_sProp("PortalPwdCheck", ""))
                    {
                        sError = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckPwdErrText");
                        if (Extensions.bIsNullOrEmpty(sError))
                            sError = Dictionary.gsTranslateUserLanguage(oClientInfo, "Die angegebenen Kennworte stimmen nicht überein.", moPortalInfo.sLanguage);
                        oDyn.set_Prop("ErrorText", sError);
                        return true;
                    }
                }

                if (base.oProps.get_bProp("CheckPwdSecurity", false))
                {
                    // The security check writes its own message into sError. It runs whenever
                    // CheckPwdSecurity is on, independent of CheckPwd, so an empty password goes
                    // through it as well.
                    if (!Sys.Main.Tools.gbCheckPasswordSecurity(oClientInfo, oDyn.get_sProp("PortalPwd", ""), ref sError))
                    {
                        oDyn.set_Prop("ErrorText", sError);
                        return true;
                    }
                }

                // Mitgliedsname prüfen
                if (base.oProps.get_bProp("CreateForumData", false) && Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("ForumNick", "")))
                {
                    // A forum nick is only checked for uniqueness when forum data is to be created
                    // and a nick was entered; an empty nick gets a fallback later in
                    // mbCreateForumData.
                    if (DataMethods.gbDBExists(oClientInfo, "ForumNick", "tdForumMemberData", "ForumNick=" + Extensions.gs2Sql(oDyn.get_sProp("ForumNick", "")), PublicEnums.wfEnumDataSources.Core))
                    {
                        sError = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckForumNickErrText");
                        if (Extensions.bIsNullOrEmpty(sError))
                            sError = Dictionary.gsTranslateUserLanguage(oClientInfo, "Der gewählte Mitgliedsname wurde bereits vergeben. Bitte wählen Sie einen anderen.", moPortalInfo.sLanguage);
                        oDyn.set_Prop("ErrorText", sError);
                        return true;
                    }
                }

                // Namen und Suchbegriff bilden
                bool bMatchcodeWithoutCity = base.oProps.get_bProp("MatchcodeWithoutCity", false);
                // Name1BeforeModify keeps the posted company name before Name1 is overwritten for
                // private persons; the confirmation path derives bPrivateAddress again from this
                // field.
                oDyn.set_Prop("Name1BeforeModify", oDyn.get_sProp("Name1", ""));
                if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("Name1", "")))
                {
                    // ohne Firmenname: Privatadresse
                    int lNameFieldMethod = base.oProps.get_lProp("NameFieldMethod", 0);
                    bool bNoFirstname = base.oProps.get_bProp("NoFirstname", false);
                    // An empty Name1 marks a private address: every method puts LastName into
                    // Name1 and FirstName into Name2, only the matchcode differs. For last name L,
                    // first name F, city C: 0 and 1 give "L, F - C", 2 "F L, C", 3 "L F, C", 4 "L,
                    // F, C". Any other value sets no names and no matchcode. MatchcodeWithoutCity
                    // drops the city part in every case.
                    if (lNameFieldMethod == 0)
                    {
                        oDyn.set_Prop("Name1", oDyn.get_sProp("LastName", ""));
                        oDyn.set_Prop("Name2", oDyn.get_sProp("FirstName", ""));
                        oDyn.set_Prop("Matchcode", oDyn.get_sProp("Name1", ""));
                        if (Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("Name2", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("Name2", ""));
                        if (!bMatchcodeWithoutCity && Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("City", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + " - " + oDyn.get_sProp("City", ""));
                    }
                    else if (lNameFieldMethod == 1)
                    {
                        oDyn.set_Prop("Name1", oDyn.get_sProp("LastName", ""));
                        oDyn.set_Prop("Name2", oDyn.get_sProp("FirstName", ""));
                        oDyn.set_Prop("Matchcode", oDyn.get_sProp("Name1", ""));
                        if (Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("FirstName", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("FirstName", ""));
                        if (!bMatchcodeWithoutCity && Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("City", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + " - " + oDyn.get_sProp("City", ""));
                    }
                    else if (lNameFieldMethod == 2)
                    {
                        oDyn.set_Prop("Name1", oDyn.get_sProp("LastName", ""));
                        oDyn.set_Prop("Name2", oDyn.get_sProp("FirstName", ""));
                        if (Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("FirstName", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("FirstName", "") + " " + oDyn.get_sProp("LastName", ""));
                        else
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Name1", ""));
                        if (!bMatchcodeWithoutCity && Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("City", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("City", ""));
                    }
                    else if (lNameFieldMethod == 3)
                    {
                        oDyn.set_Prop("Name1", oDyn.get_sProp("LastName", ""));
                        oDyn.set_Prop("Name2", oDyn.get_sProp("FirstName", ""));
                        oDyn.set_Prop("Matchcode", oDyn.get_sProp("Name1", ""));
                        if (Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("FirstName", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + " " + oDyn.get_sProp("FirstName", ""));
                        if (!bMatchcodeWithoutCity && Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("City", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("City", ""));
                    }
                    else if (lNameFieldMethod == 4)
                    {
                        oDyn.set_Prop("Name1", oDyn.get_sProp("LastName", ""));
                        oDyn.set_Prop("Name2", oDyn.get_sProp("FirstName", ""));
                        oDyn.set_Prop("Matchcode", oDyn.get_sProp("Name1", ""));
                        if (Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("FirstName", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("FirstName", ""));
                        if (!bMatchcodeWithoutCity && Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("City", "")))
                            oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("City", ""));
                    }

                    // NoFirstname clears Name2 only after the matchcode is built, so the first
                    // name still appears in the matchcode.
                    if (bNoFirstname)
                        oDyn.set_Prop("Name2", string.Empty);
                    bPrivateAddress = true;
                }
                else
                {
                    // Company address: the matchcode is Name1 plus ", City" unless
                    // MatchcodeWithoutCity is set, e.g. "N, C".
                    oDyn.set_Prop("Matchcode", oDyn.get_sProp("Name1", ""));
                    if (!bMatchcodeWithoutCity && Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("City", "")))
                        oDyn.set_Prop("Matchcode", oDyn.get_sProp("Matchcode", "") + ", " + oDyn.get_sProp("City", ""));
                }

                // Telefon und Fax
                if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("AddressFax", "")))
                    oDyn.set_Prop("FaxNr", oDyn.get_sProp("ContactFax", ""));
                else
                    oDyn.set_Prop("FaxNr", oDyn.get_sProp("AddressFax", ""));
                // Address-level numbers win over contact-level ones: FaxNr, PhoneNr and PhoneNr2
                // take the Address* value when given, else the Contact* value.
                if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("AddressPhone", "")))
                    oDyn.set_Prop("PhoneNr", oDyn.get_sProp("ContactPhone", ""));
                else
                    oDyn.set_Prop("PhoneNr", oDyn.get_sProp("AddressPhone", ""));
                if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("AddressPhone2", "")))
                    oDyn.set_Prop("PhoneNr2", oDyn.get_sProp("ContactPhone2", ""));
                else
                    oDyn.set_Prop("PhoneNr2", oDyn.get_sProp("AddressPhone2", ""));

                // Vorgaben aus den Elementeigenschaften
                if (base.oProps.get_lProp("DivisionNr", 0) != 0)
                    oDyn.set_Prop("DivisionNr", base.oProps.get_lProp("DivisionNr", 0));
                // Like DivisionNr above, these element properties override the posted value only
                // when set to a non-zero or non-empty value; otherwise whatever the form posted
                // stays.
                if (base.oProps.get_lProp("AddrRepresentativeID", 0) != 0)
                    oDyn.set_Prop("AddrRepresentativeID", base.oProps.get_lProp("AddrRepresentativeID", 0));
                if (Extensions.bIsNotNullOrEmpty(base.oProps.get_sProp("AccessFlag", "")))
                    oDyn.set_Prop("AccessFlag", base.oProps.get_sProp("AccessFlag", ""));
                if (Extensions.bIsNotNullOrEmpty(base.oProps.get_sProp("AddressGroup", "")))
                    oDyn.set_Prop("AddressGroup", base.oProps.get_sProp("AddressGroup", ""));
                if (Extensions.bIsNotNullOrEmpty(base.oProps.get_sProp("AdressSource", "")))
                    oDyn.set_Prop("AdressSource", base.oProps.get_sProp("AdressSource", ""));
                if (Extensions.bIsNotNullOrEmpty(base.oProps.get_sProp("MarketingAttribute", "")))
                    oDyn.set_Prop("MarketingAttribute", base.oProps.get_sProp("MarketingAttribute", ""));

                // Sprache
                oDyn.set_Prop("Language", oDyn.get_sProp("AddressLanguage", ""));
                // Address language falls back from AddressLanguage to ContactLanguage to the
                // portal language. The contact phase later repeats this with ContactLanguage
                // first.
                if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("Language", "")))
                    oDyn.set_Prop("Language", oDyn.get_sProp("ContactLanguage", ""));
                if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("Language", "")))
                    oDyn.set_Prop("Language", moPortalInfo.sLanguage);

                // Notiz
                oDyn.set_Prop("OrigMemoText", oDyn.get_sProp("MemoText", ""));
                // OrigMemoText keeps the posted MemoText so it can be restored after the address
                // insert, which may use AddressMemo instead, and again after the contact insert.
                if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("MemoText", "")))
                    oDyn.set_Prop("MemoText", oDyn.get_sProp("AddressMemo", ""));

                // Vertreter des angemeldeten Benutzers
                if (base.oProps.get_bProp("SetRepresentativeID", false))
                {
                    // With SetRepresentativeID, the representative of the logged-in user overrides
                    // both AddrRepresentativeID from above and Representative.
                    if (moPortalInfo.oLogInInfo.bLoggedIn && moPortalInfo.oLogInInfo.lRepresentativeID != 0)
                    {
                        oDyn.set_Prop("AddrRepresentativeID", moPortalInfo.oLogInInfo.lRepresentativeID);
                        oDyn.set_Prop("Representative", moPortalInfo.oLogInInfo.lRepresentativeID);
                    }
                }

                // Feldlängen begrenzen
                if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "WebPortalAddressFormNoLenCheck", false, 0, 0))
                {
                    // The general property WebPortalAddressFormNoLenCheck turns the cut-off off.
                    // Otherwise the matchcode is cut to 100 and the name, street and city fields
                    // to 50; e.g. a 60-character street keeps its first 50.
                    oDyn.set_Prop("Matchcode", StringFunctions.Left(oDyn.get_sProp("Matchcode", ""), 100));
                    oDyn.set_Prop("Name1", StringFunctions.Left(oDyn.get_sProp("Name1", ""), 50));
                    oDyn.set_Prop("Name2", StringFunctions.Left(oDyn.get_sProp("Name2", ""), 50));
                    oDyn.set_Prop("Street", StringFunctions.Left(oDyn.get_sProp("Street", ""), 50));
                    oDyn.set_Prop("Street2", StringFunctions.Left(oDyn.get_sProp("Street2", ""), 50));
                    oDyn.set_Prop("City", StringFunctions.Left(oDyn.get_sProp("City", ""), 50));
                }

                // AddressForm_AddressValues handlers receive oDyn itself and can change the final
                // values before duplicate detection.
                SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "AddressForm_AddressValues", "", oDyn);

                // Prüfung auf Multikontakt und Adresse, evtl. doppelt -->
                sEMail = oDyn.get_sProp("EMail", "");
                // DoubleCheck 1 looks for the e-mail in tdAddresses, then in tdContacts. With
                // DoubleCheckContinue a contact match wins and its AddressID is read from
                // tdContacts; without a contact, the address carrying that e-mail is used. An
                // empty e-mail is compared like any other value.
                if (moProps.get_lProp("DoubleCheck", 0) == 1)
                {
                    if (DataMethods.gbDBExists(oClientInfo, "AddressID", "tdAddresses", "EMail=" + Extensions.gs2Sql(sEMail), PublicEnums.wfEnumDataSources.Core))
                        bDoubleCheckFound = true;
                    else if (DataMethods.gbDBExists(oClientInfo, "ContactID", "tdContacts", "EMail=" + Extensions.gs2Sql(sEMail), PublicEnums.wfEnumDataSources.Core))
                        bDoubleCheckFound = true;
                    if (moProps.get_bProp("DoubleCheckContinue", false))
                    {
                        lContactID = DataMethods.glGetDBValue(oClientInfo, "ContactID", "tdContacts", "EMail=" + Extensions.gs2Sql(sEMail), 0, PublicEnums.wfEnumDataSources.Core);
                        if (lContactID == 0)
                            lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdAddresses", "EMail=" + Extensions.gs2Sql(sEMail), 0, PublicEnums.wfEnumDataSources.Core);
                        else
                            lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdContacts", "ContactID=" + lContactID.ToString(), 0, PublicEnums.wfEnumDataSources.Core);
                    }
                }
                else if (moProps.get_lProp("DoubleCheck", 0) == 2)
                {
                    string sResult = "";
                    // DoubleCheck 2 delegates to gbDoubleCheck; the first ';'-separated part of
                    // sResult is taken as the address ID. A contact is taken only when one with
                    // exactly the posted first and last name exists under that address.
                    bDoubleCheckFound = BusinessTasks.Base.General.DoubleCheck.gbDoubleCheck(moPortalInfo.oClientInfo, 1000, oDyn, ref sResult);
                    if (bDoubleCheckFound && moProps.get_bProp("DoubleCheckContinue", false))
                    {
                        var sValues = sResult.Split(';');
                        lAddressID = DataTypeFunctions.glCInt(sValues[0]);

                        var sLastName = oDyn.get_sProp("LastName", "");
                        var sFirstName = oDyn.get_sProp("FirstName", "");
                        var sWhere = "AddressID=" + lAddressID + " AND FirstName=" + Extensions.gs2Sql(sFirstName) + " AND LastName=" + Extensions.gs2Sql(sLastName);
                        FastRecordset rs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "ContactID", "tdContacts", sWhere, "", "", PublicEnums.wfEnumDataSources.Core);
                        if (!rs.EOF)
                            lContactID = rs[0].lValue;
                    }
                }

                // Dublettenprüfung über SysEvent anpassbar
                DynamicObject oDoubleCheckParams = new DynamicObject();
                // AddressForm_DoubleCheck handlers may overrule the result: the found flag, the
                // continue flag and both IDs are read back.
                oDoubleCheckParams.set_Prop("PortalInfo", moPortalInfo);
                oDoubleCheckParams.set_Prop("DoubleCheck", moProps.get_lProp("DoubleCheck", 0));
                oDoubleCheckParams.set_Prop("AddressID", lAddressID);
                oDoubleCheckParams.set_Prop("AddressData", oDyn);
                oDoubleCheckParams.set_Prop("DoubleCheckFound", bDoubleCheckFound);
                oDoubleCheckParams.set_Prop("DoubleCheckContinue", moProps.get_bProp("DoubleCheckContinue", false));
                oDoubleCheckParams.set_Prop("ContactID", lContactID);
                string sEventResult = "";
                SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "AddressForm_DoubleCheck", "", oDoubleCheckParams, ref sEventResult);
                bDoubleCheckFound = oDoubleCheckParams.get_bProp("DoubleCheckFound", false);
                // The continue flag is written back into the element properties, so every later
                // read of DoubleCheckContinue in this call sees the handler's value.
                moProps.set_Prop("DoubleCheckContinue", oDoubleCheckParams.get_bProp("DoubleCheckContinue", false));
                lAddressID = oDoubleCheckParams.get_lProp("AddressID", 0);
                lContactID = oDoubleCheckParams.get_lProp("ContactID", 0);

                // Double-Opt-In hat Vorrang (wenn aktiviert)
                int iUseDoubleOptIn = base.oProps.get_lProp("UseDoubleOptIn", 0);
                var bSendDoubleOptIn = false;
                // UseDoubleOptIn: 0 never, 1 always, 2 only without a duplicate, 3 only for a
                // duplicate lacking a portal account, 4 as 3 but also when there is no duplicate.
                // A contact has an account only with a tdCMSUsers row of type 1050 and
                // CMSEntry=-1; an address only with a tdCMSUsers row of type 1000. A duplicate
                // with neither ID set sends nothing.
                switch (iUseDoubleOptIn)
                {
                    case 0: //Nein
                        bSendDoubleOptIn = false;
                        break;
                    case 1: //immer
                        bSendDoubleOptIn = true;
                        break;
                    case 2: //immer, wenn keine Dublette 
                        bSendDoubleOptIn = !bDoubleCheckFound;
                        break;
                    case 3: // wenn Dublette ohne Portalkonto
                        if (bDoubleCheckFound)
                        {
                            if (lContactID > 0)
                                bSendDoubleOptIn = !DataMethods.gbDBExists(oClientInfo, "1", "tdCMSUsers", "CMSAccount=" + lContactID.ToString() + " AND CMSAccountType=1050", PublicEnums.wfEnumDataSources.Core) ||
                                                   !DataMethods.gbDBExists(oClientInfo, "1", "tdContacts", "ContactID=" + lContactID.ToString() + " AND CMSEntry=-1", PublicEnums.wfEnumDataSources.Core);
                            else if (lAddressID > 0)
                                bSendDoubleOptIn = !DataMethods.gbDBExists(oClientInfo, "*", "tdCMSUsers", "CMSAccount=" + lAddressID.ToString() + " AND CMSAccountType=1000", PublicEnums.wfEnumDataSources.Core);
                        }
                        break;
                    case 4: // immer, wenn keine Dublette mit Portalkonto
                        if (bDoubleCheckFound)
                        {
                            if (lContactID > 0)
                                bSendDoubleOptIn = !DataMethods.gbDBExists(oClientInfo, "1", "tdCMSUsers", "CMSAccount=" + lContactID.ToString() + " AND CMSAccountType=1050", PublicEnums.wfEnumDataSources.Core) ||
                                                   !DataMethods.gbDBExists(oClientInfo, "1", "tdContacts", "ContactID=" + lContactID.ToString() + " AND CMSEntry=-1", PublicEnums.wfEnumDataSources.Core);
                            else if (lAddressID > 0)
                                bSendDoubleOptIn = !DataMethods.gbDBExists(oClientInfo, "*", "tdCMSUsers", "CMSAccount=" + lAddressID.ToString() + " AND CMSAccountType=1000", PublicEnums.wfEnumDataSources.Core);
                        }
                        else
                        {
                            bSendDoubleOptIn = true;
                        }
                        break;
                }

                // On a duplicate, attribute values go straight to the existing address only when
                // continuing without double opt-in; with double opt-in they wait for the
                // confirmation. A TargetPageDoubleCheck redirect ends the call here unless
                // DoubleCheckContinue is on.
                if (bDoubleCheckFound)
                {
                    var lTargetPageDoubleCheck = moProps.get_lProp("TargetPageDoubleCheck", 0);
                    if (lAddressID > 0 && moProps.get_bProp("DoubleCheckContinue", false) && !bSendDoubleOptIn)
                        mSaveAddressAttributeValues(ref oDyn, oClientInfo, lAddressID);
                    if (lTargetPageDoubleCheck != 0)
                    {
                        moPortalInfo.lTargetPage = lTargetPageDoubleCheck;
                        if (!moProps.get_bProp("DoubleCheckContinue", false))
                            return true;
                    }
                }

                // Pending path: no address table is written yet. The values go into a
                // tsTempUnconfirmedAddresses row, a link with the access key is mailed, and the
                // call returns with the confirm page as target.
                if (bSendDoubleOptIn)
                {
                    // Bestätigungslink verschicken, die Adresse wird erst nach Bestätigung angelegt
                    int lDoubleOptInLifetime = base.oProps.get_lProp("DoubleOptInLifeTime", 0);
                    DateTime dtExpireDate = DateTime.MinValue;
                    // Lifetime is in minutes; 0 leaves ExpireDateTime as Null, which the
                    // confirmation path treats as never expiring. E.g. 1440 expires one day after
                    // submission.
                    if (lDoubleOptInLifetime > 0)
                        dtExpireDate = DateTime.Now.AddMinutes(lDoubleOptInLifetime);
                    // A leftover row with the same key and element is deleted before the insert,
                    // so the insert cannot meet an existing row for this key.
                    string sAccessKey = msCreateAccessKey();

                    // hochgeladene Dokumente merken
                    if (GeneralProperties.gbGetGeneralProperty(moPortalInfo.oClientInfo, "WebPortal_AddressForm_AllowDocUpload", false, 0, 0))
                    {
                        // Uploaded documents are saved with 0, 0 and their IDs kept in oDyn as
                        // Temp_DocumentUpload_DocumentIDs; on confirmation of a continued
                        // duplicate, that field links them to the existing address.
                        string sUploadedDocumentIDs = Toolfunctions.gsUploadFormularDocuments(moPortalInfo, 0, 0);
                        if (Extensions.bIsNotNullOrEmpty(sUploadedDocumentIDs))
                            oDyn.set_Prop("Temp_DocumentUpload_DocumentIDs", sUploadedDocumentIDs);
                    }

                    // Adressdaten bis zur Bestätigung zwischenspeichern
                    string sValueString = DynamicObjectTools.gsXml(oDyn);

                    // Seite, auf die weitergeleitet wird
                    int lDoubleOptInMailTemplate = base.oProps.get_lProp("DoubleOptInMailTemplate", 0);
                    int lTargetPageSendMail = base.oProps.get_lProp("DoubleOptInConfirmPageID", 0);
                    lDoubleOptInReturnPage = base.oProps.get_lProp("DoubleOptInReturnPageID", 0);
                    // Without DoubleOptInReturnPageID the link returns to the current page, which
                    // holds this element.
                    if (lDoubleOptInReturnPage == 0)
                        lDoubleOptInReturnPage = moPage.lCurrentPageID;

                    int lCRMEventIDDoubleOptIn = 0;
                    // CurrentCRMEventID takes the event from the web-portal parameter CRMEventID,
                    // else from the CRMEventID property. The event is parked with the pending row
                    // and restored on confirmation.
                    if (base.oProps.get_bProp("CurrentCRMEventID", false))
                        lCRMEventIDDoubleOptIn = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CRMEventID");
                    else
                        lCRMEventIDDoubleOptIn = base.oProps.get_lProp("CRMEventID", 0);

                    // evtl. vorhandenen Eintrag mit gleichem Schlüssel löschen
                    DataMethods2.glDBDelete(oClientInfo, "tsTempUnconfirmedAddresses", "AccessKey=" + Extensions.gs2Sql(sAccessKey) + " AND ElementID=" + base.lElementID.ToString());

                    // Zwischensatz anlegen
                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tsTempUnconfirmedAddresses (AccessKey, ElementID, DataString, ExpireDateTime, DouplicateAddressID, DouplicateContactID, IsPrivateAddress, CRMEventID) VALUES ("
                                                            + Extensions.gs2Sql(sAccessKey) + "," + base.lElementID.ToString() + "," + Extensions.gs2Sql(sValueString)
                                                            + "," + (lDoubleOptInLifetime > 0 ? Extensions.gs2Sql(dtExpireDate, true) : "Null")
                                                            + "," + lAddressID.ToString() + "," + lContactID.ToString() + "," + (bPrivateAddress ? "-1" : "0")
                                                            + "," + lCRMEventIDDoubleOptIn.ToString() + ")");

                    // E-Mail an angegebene Adresse verschicken
                    string sLink = Links.gsGetPageLink(moPortalInfo, lDoubleOptInReturnPage, 0, moPortalInfo.bSSL, "RegistrationConfirmationInfo=" + sAccessKey, base.lElementID, 0, 0, true);
                    // The link carries RegistrationConfirmationInfo=<AccessKey> and this element's
                    // ID. AddressForm_DoubleCheckConfirmLink handlers get it in ConfirmLink and
                    // may replace it before it is mailed.
                    oDoubleCheckParams.set_Prop("ConfirmLink", sLink);
                    SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "AddressForm_DoubleCheckConfirmLink", "", oDoubleCheckParams, ref sEventResult);
                    sLink = oDoubleCheckParams.get_sProp("ConfirmLink", "");

                    // Placeholders are $RegistrationConfirmLink$ plus one $<Field>$ per oDyn
                    // property, e.g. $LastName$, each read as a string.
                    List<string> arFields = new List<string>();
                    List<string> arValues = new List<string>();
                    arFields.Add("$RegistrationConfirmLink$");
                    arValues.Add(sLink);
                    foreach (DynamicObjectProperty oDynProp in oDyn)
                    {
                        arFields.Add("$" + oDynProp.sName + "$");
                        arValues.Add(oDyn.get_sProp(oDynProp.sName, ""));
                    }
                    // The mail language follows the address language chosen above, else the portal
                    // language; the recipient is the e-mail kept in sEMail.
                    string sLanguage = oDyn.get_sProp("Language", "");
                    if (string.IsNullOrEmpty(sLanguage))
                        sLanguage = moPortalInfo.sLanguage;
                    MailTools.gbSendMailTemplate(oClientInfo, lDoubleOptInMailTemplate, 0, 0, "", sEMail, arFields.ToArray(), arValues.ToArray(), string.Empty, 
                                                 wfEnumImportance.wfEmailImportanceNormal, string.Empty, string.Empty,sLanguage);

                    // auf bestätigen-Seite verweisen
                    moPortalInfo.lTargetPage = lTargetPageSendMail;

                    return true;
                }
            }

            // Confirmation path: the duplicate IDs stored at submission are reused, and an
            // existing address switches the run to the duplicate path, so no second address is
            // inserted.
            if (bDoubleOptInRequest)
            {
                if (lExistingAddressID > 0)
                {
                    lAddressID = lExistingAddressID;
                    bDoubleCheckFound = true;
                }
                if (lExistingContactID > 0)
                    lContactID = lExistingContactID;

                bPrivateAddress = Extensions.bIsNullOrEmpty(oDyn.get_sProp("Name1BeforeModify", ""));
            }

            // Both paths take the e-mail from oDyn here; the address and contact phases set or
            // clear EMail from this copy.
            sEMail = oDyn.get_sProp("EMail", "");

            // The target page is reset unless a fresh submission found a duplicate, because only
            // that case can have set TargetPageDoubleCheck above.
            if (!bDoubleCheckFound || bDoubleOptInRequest)
                moPortalInfo.lTargetPage = 0;

            if (bDoubleCheckFound)
            {
                // Deferred attribute save for a confirmed duplicate; in the direct case this call
                // already happened before the double-opt-in decision.
                if (lAddressID > 0 && moProps.get_bProp("DoubleCheckContinue", false) && bDoubleOptInRequest)
                    mSaveAddressAttributeValues(ref oDyn, oClientInfo, lAddressID);
            }

            #region Addresse schreiben

            string sInsertFields = "";
            string sInsertValues = "";
            string sAddrNumber = "";
            bool bRecordCreated = false;
            // SetEMailType 1 keeps the e-mail off the address and 2 keeps it off the contact. For
            // 1 a private address without a contact (NoContactOnPrivateAddress) keeps it;
            // otherwise it would be stored on neither record.
            int lChooseEMail = moProps.get_lProp("SetEMailType", 0);
            bool bAddressCreated = false;
            if (lChooseEMail == 1 && (!bPrivateAddress || !base.oProps.get_bProp("NoContactOnPrivateAddress", false)))
                oDyn.set_Prop("EMail", "");
            else
                oDyn.set_Prop("EMail", sEMail);

            // IsPrivateAddress uses -1 for true, like MainContact and CMSEntry further down.
            if (bPrivateAddress)
                oDyn.set_Prop("IsPrivateAddress", -1);
            else
                oDyn.set_Prop("IsPrivateAddress", 0);


            // neue Adresse anlegen
            if (!bDoubleCheckFound)
            {
                // The empty recordset (1=2) only supplies the column layout;
                // gbBuildInsertExpression turns matching oDyn fields into the field and value
                // lists, leaving out AddressID. AddressID and AddressNumber are appended with a
                // new record ID and a number from Template_WebshopAddressNumber, "*" when unset.
                Recordset orsAddress = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "1=2", "", "", PublicEnums.wfEnumDataSources.Core);
                bRecordCreated = DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDyn, orsAddress, "AddressID", ref sInsertFields, ref sInsertValues);
                if (bRecordCreated && Extensions.bIsNotNullOrEmpty(sInsertFields))
                {
                    lAddressID = RecordID.glGetNextRecordID(oClientInfo, "tdAddresses");
                    bAddressCreated = true;
                    string sAddrNumberFormat = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopAddressNumber", null, 0, 0);
                    if (Extensions.bIsNullOrEmpty(sAddrNumberFormat))
                        sAddrNumberFormat = "*";
                    sAddrNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sAddrNumberFormat, "Addresses");
                    sInsertFields = sInsertFields + ",AddressID,AddressNumber";
                    sInsertValues = sInsertValues + "," + lAddressID.ToString() + ", " + DataTools.gsStr2Sql(sAddrNumber);
                    if (Extensions.bIsNotNullOrEmpty(sInsertFields))
                    {
                        // InStr returns 0 when the text is not found, so CreationDate and
                        // CreationUser are added only when no posted field already supplies them.
                        if (StringFunctions.InStr(1, sInsertFields, "CreationDate", true) == 0)
                        {
                            sInsertFields = sInsertFields + ",CreationDate";
                            sInsertValues = sInsertValues + "," + DataTools.gsDateTime2Sql(DateTime.Now);
                        }

                        if (StringFunctions.InStr(1, sInsertFields, "CreationUser", true) == 0)
                        {
                            sInsertFields = sInsertFields + ",CreationUser";
                            sInsertValues = sInsertValues + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                        }
                    }

                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAddresses(" + sInsertFields + ") VALUES(" + sInsertValues + ")");
                    // The new AddressID goes into oDyn so later users of the values, such as
                    // customer creation and the info mail event, see it.
                    oDyn.set_Prop("AddressID", lAddressID);


                    // CompanyAddrTitle overrides the title of company addresses only, by an update
                    // after the insert.
                    if (!bPrivateAddress && base.oProps.get_sProp("CompanyAddrTitle", "").Length > 0)
                        DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "AddrTitle=" + Extensions.gs2Sql(base.oProps.get_sProp("CompanyAddrTitle", "")), "AddressID=" + lAddressID.ToString());

                    // Form of address: StdFormOfAddress of the chosen AddrTitle, with
                    // $ContactTitle$ replaced by the contact title's description and
                    // $ContactLastName$ by the last name. An empty part leaves a double space that
                    // the two replacements collapse: "X  L" becomes "X L".
                    string sFoA_Template = DataMethods.gsGetDBValue(oClientInfo, "StdFormOfAddress", "tdAddressTitles", "TitleID=" + DataTools.gsStr2Sql(oDyn.get_sProp("AddrTitle", "")), "", PublicEnums.wfEnumDataSources.Core);
                    string sContactTitle = oDyn.get_sProp("ContactTitle", "");
                    if (Extensions.bIsNotNullOrEmpty(sContactTitle))
                    {
                        sContactTitle = DataMethods.gsGetDBValue(oClientInfo, "ContactTitleDesc", "tdContactTitles", "ContactTitleName=" + DataTools.gsStr2Sql(sContactTitle), "", PublicEnums.wfEnumDataSources.Core);
                    }

                    if (!string.IsNullOrEmpty(sFoA_Template))
                    {
                        if (sFoA_Template.Contains("$ContactTitle$"))
                        {
                            sFoA_Template = StringFunctions.Replace(sFoA_Template, "$ContactTitle$", sContactTitle, true);
                        }

                        sFoA_Template = StringFunctions.Replace(sFoA_Template, "$ContactLastName$", oDyn.get_sProp("LastName", ""), true);
                        sFoA_Template = StringFunctions.Replace(sFoA_Template, "   ", " ", true);
                        sFoA_Template = StringFunctions.Replace(sFoA_Template, "  ", " ", true);

                        DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "FormOfAddress=" + Extensions.gs2Sql(sFoA_Template), "AddressID=" + lAddressID.ToString());
                    }

                    // Adressnummer sicher vergeben
                    sAddrNumber = msCheckAdressNumberUnique(oClientInfo, lAddressID, sAddrNumber, sAddrNumberFormat);
                    // The address number was drawn before the insert, so a parallel request may
                    // hold the same one; the uniqueness check just above replaces it if needed,
                    // and its result feeds the contact number. After the creation is logged,
                    // documents are uploaded for the new address ID when
                    // WebPortal_AddressForm_AllowDocUpload is on.
                    Toolfunctions.gbSaveLogResult(moPortalInfo, Dictionary.gsTranslate(oClientInfo, "Adresse angelegt"), 1000, lAddressID, "");
                    if (GeneralProperties.gbGetGeneralProperty(moPortalInfo.oClientInfo, "WebPortal_AddressForm_AllowDocUpload", false, 0, 0))
                    {
                        //nach dem erstellen der Adresse kann der Upload jetzt für die Adresse durchgeführt werden
                        Toolfunctions.gsUploadFormularDocuments(moPortalInfo, 1, lAddressID);
                    }
                }
            }
            else
            {

                // Confirmed duplicate with DoubleCheckContinue: the existing address and contact
                // are updated from the confirmed values instead of inserting. AddressID is never
                // overwritten; EMail is kept when SetEMailType is 1 and MemoText when the address
                // already has a memo. Any other duplicate writes nothing here.
                if (bDoubleOptInRequest && moProps.get_bProp("DoubleCheckContinue", false))
                {
                    string sSQL = string.Empty;
                    Recordset rs = null;
                    string sFieldNames = string.Empty;
                    if (lChooseEMail == 1)
                        sFieldNames = ",EMail";

                    if (lExistingAddressID > 0)
                    {
                        rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAddresses", "AddressID=" + lExistingAddressID.ToString(), "", "", PublicEnums.wfEnumDataSources.Core);
                        if (DataMethods.gbDBExists(oClientInfo, "1", "tdAddresses", "AddressID=" + lExistingAddressID.ToString() + " AND MemoText IS NOT NULL", PublicEnums.wfEnumDataSources.Core))
                            sFieldNames += ",MemoText";
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDyn, rs, "AddressID" + sFieldNames, ref sSQL);
                        if (!string.IsNullOrEmpty(sSQL))
                            DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sSQL, "AddressID=" + lExistingAddressID.ToString());
                    }

                    // Mitgeschickte Files zu vorhandenen Adressen zuordnen
                    string sDocumentID = oDyn.get_sProp("Temp_DocumentUpload_DocumentIDs", "");
                    // The document list is comma-separated; e.g. "12,15" links documents 12 and 15
                    // to the existing address, and entries converting to 0 are skipped.
                    if (Extensions.bIsNotNullOrEmpty(sDocumentID))
                    {
                        // Multi-Upload-Dokumente zuordnen
                        string[] DocIDArray = sDocumentID.Split(',');
                        for (int i = 0; i < DocIDArray.Length; i++)
                        {
                            var lAttachmentID = DataTypeFunctions.glCInt(DocIDArray[i]);
                            if (lAttachmentID != 0)
                                DocDocumentsT.gbAddDocumentRef(oClientInfo, lAttachmentID, lExistingAddressID, 1);
                        }
                    }

                    sSQL = string.Empty;
                    if (lExistingContactID > 0)
                    {
                        rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lExistingContactID.ToString(), "", "", PublicEnums.wfEnumDataSources.Core);
                        // For the contact update the matchcode becomes "Last, First" cut to 50.
                        // Address-only fields such as Street, City and the phone numbers are
                        // excluded, so the contact keeps its own.
                        if (Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("Matchcode", "")))
                            oDyn.set_Prop("Matchcode", StringFunctions.Left(oDyn.get_sProp("LastName", "") + ", " + oDyn.get_sProp("FirstName", ""), 50));
                        DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDyn, rs, "AddressID,ContactID,Street,Country,PostalCode,City,PhoneNr,PhoneNr2", ref sSQL);
                        if (!string.IsNullOrEmpty(sSQL))
                            DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sSQL, "ContactID=" + lExistingContactID.ToString());
                    }
                }
                // The duplicate path counts as success, so the redirect and the AddressCreated
                // event at the end still run.
                bRecordCreated = true;
            }

            // Attributes and industry sectors are saved for whichever address was created or
            // matched.
            mSaveAddressAttributeValues(ref oDyn, oClientInfo, lAddressID);
            mSaveIndustrySectors(ref oDyn, oClientInfo, lAddressID);
            // Restores the posted memo, which the address insert may have replaced by AddressMemo.
            oDyn.set_Prop("MemoText", oDyn.get_sProp("OrigMemoText", ""));
            #endregion


            #region Kontakt schreiben

            bool bContactCreated = false;
            if (lChooseEMail == 2)
                oDyn.set_Prop("EMail", "");
            else
                oDyn.set_Prop("EMail", sEMail);


            // neuen Kontakt anlegen
            if (!bDoubleCheckFound || (bDoubleCheckFound && moProps.get_bProp("DoubleCheckContinue", false) && lAddressID > 0 && lContactID == 0))
            {
                // neuer Kontakt nur, wenn Nachname gefüllt ist
                if (lAddressID != 0 && Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("LastName", ""))
                    && (!bPrivateAddress || !base.oProps.get_bProp("NoContactOnPrivateAddress", false)))
                {
                    // A contact is inserted for a new address, or for a continued duplicate that
                    // has an address but no matched contact. It also needs an address ID and a
                    // last name, and is skipped for a private address with
                    // NoContactOnPrivateAddress.
                    sInsertFields = "";
                    sInsertValues = "";
                    if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("MemoText", "")))
                        oDyn.set_Prop("MemoText", oDyn.get_sProp("ContactMemo", ""));
                    // The contact matchcode "Last, First", cut to 50, overwrites the address
                    // matchcode in oDyn; later readers such as mbCreateForumData see this value.
                    oDyn.set_Prop("Matchcode", StringFunctions.Left(oDyn.get_sProp("LastName", "") + ", " + oDyn.get_sProp("FirstName", ""), 50));
                    // ContactNumber is the address number plus ".1", e.g. "A100" gives "A100.1";
                    // for a matched address the number is read from tdAddresses.
                    if (string.IsNullOrEmpty(sAddrNumber) && lAddressID > 0)
                        sAddrNumber = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID.ToString(), "", PublicEnums.wfEnumDataSources.Core);
                    oDyn.set_Prop("ContactNumber", sAddrNumber + ".1");
                    // FormOfAddress and, when not posted, ContactName come from the title
                    // templates through msGetContactField.
                    oDyn.set_Prop("FormOfAddress", msGetContactField(oClientInfo, "FormOfAddress", oDyn));
                    if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("ContactName", "")))
                        oDyn.set_Prop("ContactName", msGetContactField(oClientInfo, "ContactName", oDyn));
                    // Contact language: ContactLanguage first, then AddressLanguage, then the
                    // portal language, the reverse of the address order.
                    oDyn.set_Prop("Language", oDyn.get_sProp("ContactLanguage", ""));
                    if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("Language", "")))
                        oDyn.set_Prop("Language", oDyn.get_sProp("AddressLanguage", ""));
                    if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("Language", "")))
                        oDyn.set_Prop("Language", moPortalInfo.sLanguage);
                    Recordset orsContact = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "1=2", "", "", PublicEnums.wfEnumDataSources.Core);
                    // Address-only fields are left out of the contact insert; ContactID, AddressID
                    // and MainContact=-1 are appended with a new contact ID.
                    bRecordCreated = DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDyn, orsContact, "AddressID,ContactID,Street,Country,PostalCode,City", ref sInsertFields, ref sInsertValues);
                    if (bRecordCreated && Extensions.bIsNotNullOrEmpty(sInsertFields))
                    {
                        lContactID = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                        bContactCreated = true;
                        sInsertFields = sInsertFields + ",ContactID,AddressID,MainContact";
                        sInsertValues = sInsertValues + "," + lContactID.ToString() + "," + lAddressID.ToString() + ",-1";
                        if (Extensions.bIsNotNullOrEmpty(sInsertFields))
                        {
                            if (StringFunctions.InStr(1, sInsertFields, "CreationDate", true) == 0)
                            {
                                sInsertFields = sInsertFields + ",CreationDate";
                                sInsertValues = sInsertValues + "," + DataTools.gsDateTime2Sql(DateTime.Now);
                            }

                            if (StringFunctions.InStr(1, sInsertFields, "CreationUser", true) == 0)
                            {
                                sInsertFields = sInsertFields + ",CreationUser";
                                sInsertValues = sInsertValues + "," + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                            }
                        }

                        DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdContacts(" + sInsertFields + ") VALUES(" + sInsertValues + ")");
                    }
                }
            }
            #endregion

            oDyn.set_Prop("MemoText", oDyn.get_sProp("OrigMemoText", ""));

            #region Kunden schreiben

            // For a duplicate, an active customer (InActive=0) already linked to the address is
            // reused, so no second customer is made.
            int lCustomerID = 0;
            if (bDoubleCheckFound)
                lCustomerID = DataMethods.glGetDBValue(oClientInfo, "CustomerID", "tdCustomers", "AddressID=" + lAddressID.ToString() + " AND InActive=0", 0, PublicEnums.wfEnumDataSources.Core);

            // Kunde anlegen
            if (lAddressID != 0 && lCustomerID == 0 && base.oProps.get_bProp("CreateCustomer", false))
            {
                // ContactVATID becomes EUVATNumber, which decides whether the EU template customer
                // is chosen.
                oDyn.set_Prop("EUVATNumber", oDyn.get_sProp("ContactVATID", ""));
                int lTemplateCustomer;
                // Kunde anhand eines Vorlagekunden anlegen
                lCustomerID = mlCreateCustomerFromTemplate(moPortalInfo, oClientInfo, oDyn, oDyn.get_sProp("Country", ""), base.oProps.get_lProp("FixTemplateCustomer", 0), out lTemplateCustomer);
                // The new customer row is then pointed at this address, whatever AddressID the
                // template copy carried.
                DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "AddressID=" + lAddressID.ToString(), "CustomerID=" + lCustomerID.ToString());

                // DivisionByTemplateCustomer copies the division of the template customer and of
                // its address onto the new customer and address through sub-selects.
                if (base.oProps.get_bProp("DivisionByTemplateCustomer", false) && lTemplateCustomer > 0 && lCustomerID > 0)
                {
                    int lAddressIDTemplCustomer = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lTemplateCustomer.ToString(), 0, PublicEnums.wfEnumDataSources.Core);
                    DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "DivisionNr=(SELECT DivisionNr FROM tdAddresses WHERE AddressID=" + lAddressIDTemplCustomer.ToString() + ")", "AddressID =" + lAddressID.ToString());
                    DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "Division=(SELECT Division FROM tdCustomers WHERE CustomerID=" + lTemplateCustomer.ToString() + ")", "CustomerID =" + lCustomerID.ToString());
                }

                // Event registrieren
                DynamicObject oSysEvent = new DynamicObject();
                // AddressFormCreateCustomer is raised after creation with the new customer ID and
                // the form values.
                oSysEvent.set_Prop("CustomerID", lCustomerID);
                oSysEvent.set_Prop("PortalInfo", moPortalInfo);
                oSysEvent.set_Prop("Params", oDyn);
                oSysEvent.set_Prop("Element", this);
                SysEvents.gbRaiseAfterEventObject(oClientInfo, "WebPortal", "AddressFormCreateCustomer", "", oSysEvent);
            }

            #endregion


            #region Interessent schreiben

            // Prospects follow the same reuse rule as customers. A new one gets a number from the
            // Prospects format or "*Neu*", group ProspectGroup or "*", source from the form or the
            // element, and the ProspectRepresentative property as representative.
            int lProspectID = 0;
            if (bDoubleCheckFound)
                lProspectID = DataMethods.glGetDBValue(oClientInfo, "ProspectID", "tdProspects", "AddressID=" + lAddressID.ToString(), 0, PublicEnums.wfEnumDataSources.Core);
            if (lAddressID != 0 && lProspectID == 0 && base.oProps.get_bProp("CreateProspect", false))
            {
                string sProspectNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, "*", "Prospects");
                string sProspectGroup = base.oProps.get_sProp("ProspectGroup", "");
                string sProspectSource = oDyn.get_sProp("ProspectSource", "");
                if (Extensions.bIsNullOrEmpty(sProspectSource))
                    sProspectSource = base.oProps.get_sProp("ProspectSource", "");
                lProspectID = RecordID.glGetNextRecordID(oClientInfo, "tdProspects");
                if (string.IsNullOrEmpty(sProspectNumber))
                    sProspectNumber = "*Neu*";
                if (string.IsNullOrEmpty(sProspectGroup))
                    sProspectGroup = "*";
                sInsertFields = "AddressID,ProspectID,ProspectNumber,ProspectSource,ProspectGroup,Representative,CreationDate,CreationUser";
                sInsertValues = lAddressID.ToString() + ", " + lProspectID.ToString() + ", " + DataTools.gsStr2Sql(sProspectNumber) + ", " + DataTools.gsStr2Sql(sProspectSource) + ", " + DataTools.gsStr2Sql(sProspectGroup) + ", " + base.oProps.get_lProp("ProspectRepresentative", 0).ToString() + ", " + DataTools.gsDateTime2Sql(DateTime.Now) + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser);
                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdProspects(" + sInsertFields + ") VALUES(" + sInsertValues + ")");
            }

            #endregion


            #region Empfänger schreiben

            // als Lieferadresse des angemeldeten Kunden zuordnen (tdDeliveryAddresses)
            if (lAddressID != 0 && Extensions.bIsNotNullOrEmpty(base.oProps.get_sProp("CreateDeliveryAddressType", "")) && moPortalInfo.oLogInInfo.bLoggedIn && moPortalInfo.oLogInInfo.lAddressID != 0)
            {
                string sSQL;
                // With CreateDeliveryAddressType set and a logged-in visitor who has an address,
                // the new address is linked as a delivery address of the logged-in address with
                // that link type, once per combination.
                string sFilter = "AddressID=" + moPortalInfo.oLogInInfo.lAddressID.ToString() + " AND DeliveryAddressID=" + lAddressID.ToString() + " AND LinkType=" + base.oProps.get_lProp("CreateDeliveryAddressType", 0).ToString();
                if (!DataMethods.gbDBExists(oClientInfo, "AddressID", "tdDeliveryAddresses", sFilter, PublicEnums.wfEnumDataSources.Core))
                {
                    sSQL = "INSERT INTO tdDeliveryAddresses(AddressID,DeliveryAddressID,LinkType) " + "VALUES (" + moPortalInfo.oLogInInfo.lAddressID.ToString() + ", " + lAddressID.ToString() + ", " + base.oProps.get_lProp("CreateDeliveryAddressType", 0).ToString() + ")";
                    DataMethods2.glDBExecute(oClientInfo, sSQL);
                }
            }

            #endregion

            // ShoppingCart-Adressen setzen
            if (lAddressID != 0 && base.oProps.get_lProp("SetShoppingCartAddress", 0) != 0)
            {
                // SetShoppingCartAddress 1 makes the address the cart's delivery address, 2 its
                // payment address; other values do nothing.
                if (base.oProps.get_lProp("SetShoppingCartAddress", 0) == 1)
                    ShoppingCartFunctions.gbSetDeliveryAddressID(moPortalInfo, lAddressID);
                else if (base.oProps.get_lProp("SetShoppingCartAddress", 0) == 2)
                    ShoppingCartFunctions.gbSetPaymentAddressID(moPortalInfo, lAddressID);
            }


            #region Portalzugang erstellen

            // GenerateDefaultPwd fills an empty password with a new GUID and hands the flag on to
            // gbSetPWD.
            bool GenerateDefaultPwd = false;
            if (Extensions.bIsNullOrEmpty(oDyn.get_sProp("PortalPwd", "")) && base.oProps.get_bProp("GenerateDefaultPwd", false))
            {
                oDyn.set_Prop("PortalPwd", Guid.NewGuid());
                GenerateDefaultPwd = true;
            }

            if (Extensions.bIsNotNullOrEmpty(oDyn.get_sProp("PortalPwd", "")))
            {
                if (lContactID != 0)
                {
                    // An existing contact or address keeps a password it already has; new records,
                    // or records without one, get the posted or generated password.
                    if (bContactCreated || !LogInFunctions.gbHasPWD(moPortalInfo, lContactID, true))
                        LogInFunctions.gbSetPWD(moPortalInfo, lContactID, true, oDyn.get_sProp("PortalPwd", ""), GenerateDefaultPwd);
                }

                if (lAddressID != 0)
                {
                    if (bAddressCreated || !LogInFunctions.gbHasPWD(moPortalInfo, lAddressID, false))
                        LogInFunctions.gbSetPWD(moPortalInfo, lAddressID, false, oDyn.get_sProp("PortalPwd", ""), GenerateDefaultPwd);
                }

                // Login-Berechtigung freigeben
                if (base.oProps.get_bProp("SetPortalAccess", false))
                {
                    // SetPortalAccess is only reached when a password is present. It sets
                    // CMSEntry=-1 and adds a tdCMSUsers row with type 1050 for the contact and
                    // 1000 for the address, each only if missing.
                    if (lContactID != 0)
                    {
                        DataMethods2.glDBUpdate(oClientInfo, "tdContacts", "CMSEntry=-1", "ContactID=" + lContactID.ToString());
                        if (!DataMethods.gbDBExists(oClientInfo, "CMSAccount", "tdCMSUsers", "CMSAccountType=1050 AND CMSAccount=" + lContactID.ToString(), PublicEnums.wfEnumDataSources.Core))
                            DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCMSUsers(CMSAccount,CMSAccountType) VALUES(" + lContactID.ToString() + ",1050)");
                    }

                    if (lAddressID != 0)
                    {
                        DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "CMSEntry=-1", "AddressID=" + lAddressID.ToString());
                        if (!DataMethods.gbDBExists(oClientInfo, "CMSAccount", "tdCMSUsers", "CMSAccountType=1000 AND CMSAccount=" + lAddressID.ToString(), PublicEnums.wfEnumDataSources.Core))
                            DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCMSUsers(CMSAccount,CMSAccountType) VALUES(" + lAddressID.ToString() + ",1000)");
                    }

                    // Gruppenzugehörigkeit bei auswählbarer Gruppe setzen
                    if (base.oProps.get_lProp("PortalAccessGroup", 0) != 0)
                    {
                        // PortalAccessGroup adds both accounts to that catalog group, again only
                        // when they are not members yet.
                        int lPortalAccessGroupID = base.oProps.get_lProp("PortalAccessGroup", 0);

                        if (lContactID != 0)
                        {
                            if (!DataMethods.gbDBExists(oClientInfo, "AccountID", "tdCMSUserCatalogMembers", "AccountType=1050 AND AccountID=" + lContactID.ToString() + " AND CatalogID=" + lPortalAccessGroupID.ToString(), PublicEnums.wfEnumDataSources.Core))
                                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCMSUserCatalogMembers(AccountID,AccountType,CatalogID) VALUES(" + lContactID.ToString() + ",1050," + lPortalAccessGroupID.ToString() + ")");
                        }

                        if (lAddressID != 0)
                        {
                            if (!DataMethods.gbDBExists(oClientInfo, "AccountID", "tdCMSUserCatalogMembers", "AccountType=1000 AND AccountID=" + lAddressID.ToString() + " AND CatalogID=" + lPortalAccessGroupID.ToString(), PublicEnums.wfEnumDataSources.Core))
                                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCMSUserCatalogMembers(AccountID,AccountType,CatalogID) VALUES(" + lAddressID.ToString() + ",1000," + lPortalAccessGroupID.ToString() + ")");
                        }
                    }
                }
            }
            #endregion


            #region Anfrage erstellen/Mail schreiben

            // Beim Double-Opt-In kommt die Veranstaltung aus dem Zwischensatz
            int lCRMEventID = 0;
            if (!bDoubleOptInRequest)
            {
                // On a fresh submission the event is chosen the same way as for the pending row:
                // the web-portal parameter with CurrentCRMEventID, else the CRMEventID property.
                if (base.oProps.get_bProp("CurrentCRMEventID", false))
                    lCRMEventID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "CRMEventID");
                else
                    lCRMEventID = base.oProps.get_lProp("CRMEventID", 0);
            }
            else
            {
                lCRMEventID = lConfirmedCRMEventID;
            }
            if (base.oProps.get_bProp("DirectLogin", false))
            {
                // Direct login is refused for a continued duplicate on a fresh submission: with
                // TargetPageDoubleCheckLogIn 0 the user stays on the page with an error, else goes
                // to that page. In both cases the later steps (sales contact, forum, task, mails,
                // event) are skipped.
                if (!bDoubleOptInRequest && bDoubleCheckFound && moProps.get_bProp("DoubleCheckContinue", false))
                {
                    var lTargetPageDoubleCheckLogIn = moProps.get_lProp("TargetPageDoubleCheckLogIn", 0);
                    if (lTargetPageDoubleCheckLogIn == 0)
                    {
                        moPortalInfo.lTargetPage = moPage.lCurrentPageID;
                        oDyn.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(
                            moPortalInfo.oClientInfo,
                            "Ein direktes Anmelden am Portal ist leider nicht möglich, da bereits eine Adresse existiert, die den angegebenen Daten entspricht. Bitte melden Sie sich manuell am Portal an.",
                            moPortalInfo.sLanguage));
                        return true;
                    }
                    moPortalInfo.lTargetPage = lTargetPageDoubleCheckLogIn;
                    return true;
                }
                // All other cases log in with the address, contact and customer IDs found above,
                // any of which may be 0.
                LogInFunctions.gbDirectLogin(moPortalInfo, lAddressID, lContactID, lCustomerID);
            }

            // Kontakt speichern
            if (lAddressID != 0 && base.oProps.get_bProp("CreateSalesContact", false))
                mbCreateSalesContact(oClientInfo, lAddressID, lContactID, oDyn);

            // Mitglied anlegen
            if (lAddressID != 0 && base.oProps.get_bProp("CreateForumData", false))
                mbCreateForumData(oClientInfo, lAddressID, lContactID, oDyn);

            // Aufgabe anlegen
            if (Extensions.bIsNotNullOrEmpty(base.oProps.get_sProp("CreateTaskUser", "")) || base.oProps.get_lProp("CreateTaskTeam", 0) > 0)
                mbCreateTask(oClientInfo, lAddressID, base.oProps.get_sProp("CreateTaskUser", ""), base.oProps.get_lProp("CreateTaskTeam", 0), base.oProps, oDyn);

            // E-Mail-Templates
            if (lAddressID != 0 && base.oProps.get_lProp("MailTemplateInfo", 0) != 0)
                mbSendInfoMail(oClientInfo, oDyn, lCRMEventID);

            // The customer mail goes to the EMail held in oDyn at this point, with the password
            // and the CRM event fields as placeholders; the address and contact IDs give the
            // template its record context.
            if (lAddressID != 0 && base.oProps.get_lProp("MailTemplate", 0) != 0)
            {
                mbSendMail(oClientInfo, oDyn, lAddressID, lContactID, oDyn.get_sProp("PortalPwd", ""), lCRMEventID, sEMail, base.oProps.get_bProp("AttachCRMEventICS", false), base.oProps.get_sProp("CRMEventICSOrganizer", ""));
            }

            // Event registration needs an address and a positive event ID; the contact ID may be
            // 0.
            if (lAddressID != 0 && lCRMEventID > 0)
            {
                mbAddCRMEvent(oClientInfo, lAddressID, lContactID, oDyn, lCRMEventID);

            }

            #endregion

            // InfoTextSuccess is shown only when an address ID exists.
            if (lAddressID != 0)
            {
                string sLabelText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "InfoTextSuccess");
                if (Extensions.bIsNotNullOrEmpty(sLabelText))
                    Toolfunctions.gbSetInfoText(moPortalInfo, sLabelText);
            }

            // Weiterleitung
            if (bRecordCreated)
            {
                // Target order: a page already set by duplicate handling stays, else
                // TargetPageSuccess; a confirmation return page overrides both.
                // RedirectToTargetPage turns the target into a redirect link.
                if (moPortalInfo.lTargetPage == 0)
                    moPortalInfo.lTargetPage = base.oProps.get_lProp("TargetPageSuccess", 0);
                if (lDoubleOptInReturnPage > 0)
                    moPortalInfo.lTargetPage = lDoubleOptInReturnPage;
                if (moPortalInfo.lTargetPage != 0 && base.oProps.get_bProp("RedirectToTargetPage", false))
                    moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, moPortalInfo.lTargetPage);

                // create SysEvent AddressCreated
                DynamicObject oSysEventAcctCreated = new DynamicObject();
                // AddressForm_AddressCreated also fires for a matched duplicate, so handlers must
                // check DoubleCheckFound to tell new records from existing ones.
                oSysEventAcctCreated.set_Prop("PortalInfo", moPortalInfo);
                oSysEventAcctCreated.set_Prop("AddressData", oDyn);
                oSysEventAcctCreated.set_Prop("DoubleCheckFound", bDoubleCheckFound);
                oSysEventAcctCreated.set_Prop("DoubleCheckContinue", moProps.get_bProp("DoubleCheckContinue", false));
                oSysEventAcctCreated.set_Prop("ContactID", lContactID);
                oSysEventAcctCreated.set_Prop("AddressID", lAddressID);
                oSysEventAcctCreated.set_Prop("ProspectID", lProspectID);
                oSysEventAcctCreated.set_Prop("CRMEventID", lCRMEventID);
                oSysEventAcctCreated.set_Prop("CustomerID", lCustomerID);
                oSysEventAcctCreated.set_Prop("PrivateAddress", bPrivateAddress);
                oSysEventAcctCreated.set_Prop("Element", this);
                var sAddressCreatedResult = "";
                SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "AddressForm_AddressCreated", string.Empty, oSysEventAcctCreated, ref sAddressCreatedResult);
            }

            return true;
        }


        // ========================================================================
        // die weiter unten folgenden Methoden dienen der Vereinfachung
        // und sind von allgemeinem Interesse bzgl der Anlage neuer Kunden
        // ======================================================================== 


        private static string msCreateAccessKey()
        {
            // zufälliger numerischer Schlüssel für den Bestätigungslink
            byte[] abKey = new byte[8];
            // Eight random bytes are read as a signed 64-bit value; masking with long.MaxValue
            // clears the sign bit, so the key is a non-negative decimal of up to 19 digits. E.g.
            // bytes that give -5 become 9223372036854775803.
            using (RandomNumberGenerator oRng = RandomNumberGenerator.Create())
                oRng.GetBytes(abKey);
            return (BitConverter.ToInt64(abKey, 0) & long.MaxValue).ToString();
        }

        /// <summary>
        /// While another customer holds the same number, a new one is drawn and written to this
        /// customer's row. After eleven draws it stops and returns the last number even if still
        /// taken; with no clash the given number comes back unchanged.
        /// </summary>
        private static string msCheckCustomerNumberUnique(ClientInfo oClientInfo, int lCustomerID, string sCustomerNumber, string sCutomerNumberTemplate)
        {
            // korrigiert die KundenNummer lCustomerID, falls sie bereits vergeben ist. Nummerierung für sTemplate wird verwendet
            // Parameter: oClientInfo - Verbindungsinfos, lCustomerID - aktuelle gerade genutzte Kundennr, sCutomerNumberTemplate - für ein neue Kundennr's
            int lLoops = 0;
            string sNewCustNumber = sCustomerNumber;

            while (DataMethods.gbDBExists(oClientInfo, "CustomerID", "tdCustomers", "CustomerID <> " + lCustomerID.ToString() + " AND CustomerNumber = " + Extensions.gs2Sql(sNewCustNumber), PublicEnums.wfEnumDataSources.Core))
            {
                sNewCustNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sCutomerNumberTemplate, "Customers");
                DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "CustomerNumber=" + Extensions.gs2Sql(sNewCustNumber), "CustomerID=" + lCustomerID.ToString());
                lLoops += 1;
                if (lLoops > 10)
                    return sNewCustNumber;
            }

            return sNewCustNumber;
        }

        /// <summary>
        /// Same loop as for customers: each clash draws a new number and writes it, at most eleven
        /// times, and the last number drawn is returned.
        /// </summary>
        private static string msCheckAdressNumberUnique(ClientInfo oClientInfo, int lAddressID, string sAddressNumber, string sNewAddressNumberTemplate)
        {
            // korrigiert die AdressNumber lAddressID, falls sie bereits vergeben ist. Nummerierung für sTemplate wird verwendet
            // Parameter: oClientInfo - Verbindungsinfos, lAddressID - aktuelle gerade genutzte AdressNr, sNewAddressNumberTemplate - für eine neue Adressnr
            // Rückgabe: AdressNumber
            int lLoops = 0;
            string sNewAddressNumber = sAddressNumber;
            while (DataMethods.gbDBExists(oClientInfo, "AddressID", "tdAddresses", "AddressID <> " + lAddressID.ToString() + " AND AddressNumber = " + Extensions.gs2Sql(sNewAddressNumber), PublicEnums.wfEnumDataSources.Core))
            {
                sNewAddressNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sNewAddressNumberTemplate, "Addresses");
                DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", "AddressNumber=" + Extensions.gs2Sql(sNewAddressNumber), "AddressID=" + lAddressID.ToString());
                lLoops += 1;
                if (lLoops > 10)
                    return sNewAddressNumber;
            }

            return sNewAddressNumber;
        }

        /// <summary>
        /// Each property wfAddressIndustrySector_&lt;ID&gt; with a true value links that sector to
        /// the address, e.g. wfAddressIndustrySector_12 = "1" adds sector 12. IDs that convert to 0
        /// or less and links that already exist are skipped; existing links are never removed.
        /// </summary>
        private void mSaveIndustrySectors(ref DynamicObject oDyn, ClientInfo oClientInfo, int lAddressID)
        {
            // ausgewählte Branchen der Adresse zuordnen
            if (oDyn == null)
                return;

            int lIndustrySectorID;

            foreach (DynamicObjectProperty oDynProp in oDyn)
            {
                var sName = oDynProp.sName;
                if (sName.StartsWith("wfAddressIndustrySector_"))
                {
                    if (DataTypeFunctions.gbCBool(oDynProp.vntValue))
                    {
                        lIndustrySectorID = DataTypeFunctions.glCInt(sName.Replace("wfAddressIndustrySector_", string.Empty));
                        if (lIndustrySectorID > 0)
                        {
                            // nur wenn die Branche nicht schon zugewiesen ist
                            if (!DataMethods.gbDBExists(oClientInfo, "*", "tdAddressSectors", "AddressID=" + lAddressID.ToString() + " AND IndustrySectorID=" + lIndustrySectorID.ToString(), PublicEnums.wfEnumDataSources.Core))
                                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAddressSectors (AddressID,IndustrySectorID) VALUES (" + lAddressID.ToString() + "," + lIndustrySectorID.ToString() + ")");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each Attr_&lt;Name&gt; field the attribute type is looked up by name; checkbox
        /// attributes are stored as booleans, all others with the value as posted.
        /// </summary>
        private void mSaveAddressAttributeValues(ref DynamicObject oDyn, ClientInfo oClientInfo, int lAddressID)
        {
            // Merkmalswerte (Felder "Attr_...") der Adresse speichern
            if (oDyn == null)
                return;

            foreach (DynamicObjectProperty oDynProp in oDyn)
            {
                var sAttrName = oDynProp.sName;
                if (sAttrName.StartsWith("Attr_"))
                {
                    sAttrName = sAttrName.Replace("Attr_", "");
                    int lAttributeType = DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + Extensions.gs2Sql(sAttrName), 0, PublicEnums.wfEnumDataSources.Core);
                    if (lAttributeType == (int)PublicEnums.wfEnumAttributeType.wfCheckBox)
                        AttributeFields.gbSetAttributeValue(oClientInfo, (int)PublicEnums.wfEnumAttributeParentType.AttributeParentTypeAddresses, lAddressID, sAttrName, DataTypeFunctions.gbCBool(oDynProp.vntValue));
                    else
                        AttributeFields.gbSetAttributeValue(oClientInfo, (int)PublicEnums.wfEnumAttributeParentType.AttributeParentTypeAddresses, lAddressID, sAttrName, oDynProp.vntValue);
                }
            }
        }

        /// <summary>
        /// New elements of this type get DataSource Contacts, the source whose field descriptions
        /// bExecuteCmd uses in its mandatory-field messages.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, base.lElementID, "DataSource", "Contacts");
            return true;
        }


        /// <summary>
        /// Looks up the title template for FormOfAddress or ContactName; any other field name, or a
        /// title without template, gives "". Placeholders are filled, space runs collapsed and the
        /// result cut to 100. E.g. "$ContactTitle$ $ContactLastName$" with no title and last name L
        /// gives " L".
        /// </summary>
        private object msGetContactField(ClientInfo oClientInfo, string sField, DynamicObject oDyn)
        {
            string sValue = "";
            switch (sField)
            {
                case "FormOfAddress":
                    sValue = DataMethods.gsGetDBValue(oClientInfo, "StdFormOfAddress", "tdAddressTitles", "TitleID=" + DataTools.gsStr2Sql(oDyn.get_sProp("AddrTitle", "")), "", PublicEnums.wfEnumDataSources.Core);
                    break;

                case "ContactName":
                    sValue = DataMethods.gsGetDBValue(oClientInfo, "StdContactName", "tdAddressTitles", "TitleID=" + DataTools.gsStr2Sql(oDyn.get_sProp("AddrTitle", "")), "", PublicEnums.wfEnumDataSources.Core);
                    break;
            }

            if (Extensions.bIsNullOrEmpty(sValue))
                return "";

            sValue = StringFunctions.Replace(sValue, "$ContactLastName$", oDyn.get_sProp("LastName", ""), true);
            sValue = StringFunctions.Replace(sValue, "$ContactFirstName$", oDyn.get_sProp("FirstName", ""), true);
            sValue = StringFunctions.Replace(sValue, "$ContactAddrTitle$", oDyn.get_sProp("AddrTitle", ""), true);
            string sContactTitle = oDyn.get_sProp("ContactTitle", "");
            if (Extensions.bIsNotNullOrEmpty(sContactTitle))
                sContactTitle = DataMethods.gsGetDBValue(oClientInfo, "ContactTitleDesc", "tdContactTitles", "ContactTitleName=" + DataTools.gsStr2Sql(sContactTitle), "", PublicEnums.wfEnumDataSources.Core);
            sValue = StringFunctions.Replace(sValue, "$ContactTitle$", sContactTitle, true);
            sValue = StringFunctions.Replace(sValue, "   ", " ", true);
            sValue = StringFunctions.Replace(sValue, "  ", " ", true);
            sValue = StringFunctions.Left(sValue, 100);

            return sValue;
        }

        /// <summary>
        /// The CreateTask before-event runs first and can supply FormTaskText and FormTaskDesc.
        /// Without a description, CreateTaskDesc is used with $1 replaced by the address
        /// description, cut to 200. The task is dated and due today, points to the address through
        /// TaskCommand "Addresses;&lt;ID&gt;" and goes to the given user and/or team; the method
        /// always returns true.
        /// </summary>
        private bool mbCreateTask(ClientInfo oClientInfo, int lAddressID, string sTaskUser, int lTaskTeamID, DynamicObject oProps, DynamicObject oDynForm)
        {
            Task oTask = new Task();
            DynamicObject oSysParams = new DynamicObject();
            oSysParams.set_Prop("Props", oProps);
            oSysParams.set_Prop("PortalInfo", moPortalInfo);
            oSysParams.set_Prop("ElementID", base.lElementID);
            oSysParams.set_Prop("DynForm", oDynForm);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortalAddressForm", "CreateTask", "", oSysParams);

            oTask.gbNew(oClientInfo);
            DynamicObject oDynTask = oTask.oMember;
            if (lTaskTeamID > 0)
                oDynTask.set_Prop("TaskTeam", lTaskTeamID);
            if (!string.IsNullOrEmpty(sTaskUser))
                oDynTask.set_Prop("UserName", sTaskUser);
            oDynTask.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oDynTask.set_Prop("TaskDate", DateTime.Today);
            oDynTask.set_Prop("TaskDueDate", DateTime.Today);
            oDynTask.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            oDynTask.set_Prop("TaskType", (int)PublicEnums.wfEnumTaskType.Task);
            oDynTask.set_Prop("TaskCommand", "Addresses;" + lAddressID.ToString());
            oDynTask.set_Prop("TaskText", oSysParams.get_sProp("FormTaskText", ""));

            if (Extensions.bIsNotNullOrEmpty(oSysParams.get_sProp("FormTaskDesc", "")))
                oDynTask.set_Prop("TaskDesc", oSysParams.get_sProp("FormTaskDesc", ""));
            else
            {
                String sAddressLabel = Entities.gsGetEntityDesc(oClientInfo, "Addresses", lAddressID, 3);
                oDynTask.set_Prop("TaskDesc", StringFunctions.Left(StringFunctions.Replace(oProps.get_sProp("CreateTaskDesc", ""), "$1", sAddressLabel, true), 200));
            }

            oTask.glSave(oClientInfo, false, false);

            return true;
        }

        // wandeln eines Vorlagekunden+div's in einen Kunden um


        public static int mlCreateCustomerFromTemplate(ClientInfo oClientInfo, DynamicObject oValues, string sCountryID)
        {
            // The shorter overloads all delegate to the full version with no fixed template (0);
            // this one passes no PortalInfo.
            return mlCreateCustomerFromTemplate(null, oClientInfo, oValues, sCountryID, 0);
        }

        public static int mlCreateCustomerFromTemplate(PortalInfo oPortalInfo, DynamicObject oValues, string sCountryID)
        {
            return mlCreateCustomerFromTemplate(oPortalInfo, oPortalInfo.oClientInfo, oValues, sCountryID, 0);
        }

        public static int mlCreateCustomerFromTemplate(PortalInfo oPortalInfo, ClientInfo oClientInfo, DynamicObject oValues, string sCountryID)
        {
            return mlCreateCustomerFromTemplate(oPortalInfo, oClientInfo, oValues, sCountryID, 0);
        }

        public static int mlCreateCustomerFromTemplate(PortalInfo oPortalInfo, ClientInfo oClientInfo, DynamicObject oValues, string sCountryID, int lFixTempalteCustomerID)
        {
            int lTemplateCustomer;
            return mlCreateCustomerFromTemplate(oPortalInfo, oClientInfo, oValues, sCountryID, lFixTempalteCustomerID, out lTemplateCustomer);
        }
        /// <summary>
        /// Builds a customer by copying the template customer's row. The template comes from
        /// glGetTemplateCustomerID using the fixed ID, the country and whether an EU VAT number is
        /// given. New ID and number replace the template's, and every oValues field with a matching
        /// column overwrites the copy. Any exception is logged and returns 0, while
        /// lTemplateCustomerID keeps whatever was found.
        /// </summary>
        public static int mlCreateCustomerFromTemplate(PortalInfo oPortalInfo, ClientInfo oClientInfo, DynamicObject oValues, string sCountryID, int lFixTempalteCustomerID, out int lTemplateCustomerID)
        {
            // wandeln eines Vorlagekunden+div's (sCountryID) in einen Kunden um
            // Parameter: oClientInfo - Verbindungsinfo, oValues - Dynamicobject mit Feldern der Adresse, sCountryID - länderspezifische Vorlagekundensuche, lFixTempalteCustomerID - Vorlagekunde fest setzen
            // Rückgabe: ID des neuen Kundens
            int lCustomerID = 0;
            Recordset rs = null;
            bool bIsEUCountry = false;

            lTemplateCustomerID = 0;
            try
            {
                // ist die Umsatzsteuer-ID gefüllt, wird ein EU-Vorlagekunde gesucht
                if (Extensions.bIsNotNullOrEmpty(oValues.get_sProp("EUVATNumber", "")))
                    bIsEUCountry = true;

                lTemplateCustomerID = ShopFunctions.glGetTemplateCustomerID(oPortalInfo, oClientInfo, lFixTempalteCustomerID, sCountryID, bIsEUCountry);
                if (lTemplateCustomerID == 0)
                    throw new Exception("Es existiert kein Vorlagekunde!");

                rs = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomers", "CustomerID=" + lTemplateCustomerID.ToString(), "", "", PublicEnums.wfEnumDataSources.Core);
                if (rs.EOF)
                    throw new Exception("Der Vorlagekunde konnte nicht ermittelt werden!");

                lCustomerID = RecordID.glGetNextRecordID(oClientInfo, "tdCustomers");
                // The new ID is written into the template recordset in place; gsGetInsertStmt
                // later turns this modified row into the INSERT.
                rs.get_Fields("CustomerID").Value = lCustomerID;

                // KundenNr vergeben
                string sTemplate = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopCustomerNumber", "*", 0, 0);
                string sCustomerNumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, sTemplate, "Customers");
                rs.get_Fields("CustomerNumber").Value = sCustomerNumber;
                oValues.set_Prop("CustomerNumber", sCustomerNumber);

                // Felder eintragen
                if (oValues != null)
                {
                    foreach (DynamicObjectProperty oDP in oValues)
                    {
                        if (rs.Fields.get_bItemExists(oDP.sName))
                            rs.get_Fields(oDP.sName).Value = oDP.vntValue;
                    }
                }

                // LastReminderDate and LastActivity are removed from the recordset, so the INSERT
                // leaves them out.
                rs.Fields.Remove("LastReminderDate");
                rs.Fields.Remove("LastActivity");
                rs.get_Fields("CreationDate").Value = DateTime.Now;
                rs.get_Fields("CreationUser").Value = oClientInfo.oClientProperties.sCurrentUser;
                //die CustomerType entspricht dem Wert aus der Vorlage

                string sSQL = DataTools.gsGetInsertStmt(rs, "tdCustomers");

                // Db schreiben
                if (DataMethods2.glDBExecute(oClientInfo, sSQL) != 1)
                    throw new Exception("Fehler bei der Anlage des Kunden!");

                // The change stamps are cleared after the insert, so the new row carries no
                // ChangeDate or ChangeUser.
                DataMethods2.glDBUpdate(oClientInfo, "tdCustomers", "ChangeDate = NULL, ChangeUser = NULL", "CustomerID=" + lCustomerID.ToString());

                // Kundennummer auf die sichere Seite drehen (durch parallele Transaktionen kann doppelte KundenNr entstehen)
                sCustomerNumber = msCheckCustomerNumberUnique(oClientInfo, lCustomerID, sCustomerNumber, sTemplate);

                // Kennzeichen (Attribute) von Template-Kunde kopieren
                // Adressnummer von Vorlagekunde holen
                int lTemplateAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lTemplateCustomerID.ToString(), 0, PublicEnums.wfEnumDataSources.Core);

                // Attribute values of the template's address (rows with EntityID=1000) are the
                // source for the new customer's address.
                Recordset rsAttributeValue = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "EntityID=1000 and RecordID=" + lTemplateAddressID.ToString(), "", "", PublicEnums.wfEnumDataSources.Core);


                // jetzt die KennzeichenWerte kopieren
                if (rsAttributeValue.RecordCount > 0 && lCustomerID > 0)
                {
                    // jetzt die AddressID aus tdCustomers holen
                    lTemplateAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdCustomers", "CustomerID=" + lCustomerID.ToString(), 0, PublicEnums.wfEnumDataSources.Core);
                    // The target is the address now stored on the new customer row, from the
                    // template copy or an AddressID in oValues. If it already has attribute
                    // values, the template values are applied except RecordID, EntityID and each
                    // posted Attr_ column, so form choices stay; else the template row is inserted
                    // with RecordID changed.
                    if (DataMethods.gbDBExists(oClientInfo, "*", "tdAttributeValues", "RecordID=" + lTemplateAddressID.ToString() + " AND EntityID=1000", PublicEnums.wfEnumDataSources.Core))
                    {
                        // falls doch inzwischen vorhanden, dann die Werte der Vorlage ohne die ausgewählten Kennzeichen übernehmen
                        string sAttrList = "RecordID,EntityID";
                        foreach (DynamicObjectProperty oDP in oValues)
                        {
                            if (oDP.sName.StartsWith("Attr_"))
                                sAttrList += "," + oDP.sName.Replace("Attr_", "");
                        }

                        var rsNewAttributeValue = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdAttributeValues", "RecordID=" + lTemplateAddressID.ToString() + " AND EntityID=1000", "", "", PublicEnums.wfEnumDataSources.Core);
                        var oDynTemplateValues = new DynamicObject();
                        if (DynamicObjectTools.gbInit(oDynTemplateValues, rsAttributeValue))
                        {
                            string sSQLUpd = string.Empty;
                            DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDynTemplateValues, rsNewAttributeValue, sAttrList, ref sSQLUpd);
                            if (!string.IsNullOrEmpty(sSQLUpd))
                                DataMethods2.glDBUpdate(oClientInfo, "tdAttributeValues", sSQLUpd, "RecordID=" + lTemplateAddressID.ToString() + " AND EntityID=1000");
                        }
                    }
                    else
                    {
                        rsAttributeValue.get_Fields("RecordID").Value = lTemplateAddressID;
                        string sSQLValue = DataTools.gsGetInsertStmt(rsAttributeValue, "tdAttributeValues");
                        if (DataMethods2.glDBExecute(oClientInfo, sSQLValue) == 0)
                            throw new Exception("Fehler beim Kopieren der Kennzeichendaten!");
                    }
                }
                rsAttributeValue.Close();


                // Tabelle: tdCustomerPaymentConditions (ConditionID, CustomerID)
                string sPayConditionSQL = "INSERT INTO tdCustomerPaymentConditions (ConditionID, CustomerID) SELECT ConditionID, " + lCustomerID.ToString() + " FROM tdCustomerPaymentConditions "
                                             + " WHERE tdCustomerPaymentConditions.CustomerID=" + lTemplateCustomerID.ToString() + " AND NOT EXISTS (SELECT * From tdCustomerPaymentConditions CPC "
                                             + "WHERE CPC.CustomerID = " + lCustomerID.ToString() + " AND CPC.ConditionID=tdCustomerPaymentConditions.ConditionID)";

                // Payment and shipment conditions are copied with INSERT ... SELECT; NOT EXISTS
                // skips conditions the new customer already has.
                DataMethods2.glDBExecute(oClientInfo, sPayConditionSQL);
                // Tabelle: tdCustomerShipmentConditions  (ShipmentCondName, CustomerID)
                string sShipCondSQL = "INSERT INTO tdCustomerShipmentConditions (ShipmentCondName, CustomerID) SELECT ShipmentCondName, " + lCustomerID.ToString() + " FROM tdCustomerShipmentConditions "
                                    + " WHERE tdCustomerShipmentConditions.CustomerID=" + lTemplateCustomerID.ToString() + " AND NOT EXISTS (SELECT * From tdCustomerShipmentConditions CSP "
                                    + "WHERE CSP.CustomerID = " + lCustomerID.ToString() + " AND CSP.ShipmentCondName=tdCustomerShipmentConditions.ShipmentCondName)";

                DataMethods2.glDBExecute(oClientInfo, sShipCondSQL);
                // Tabelle tdCustomerDivisonData
                Recordset rsDivisonData = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdCustomerDivisionData", "CustomerID=" + lTemplateCustomerID.ToString(), "", "", PublicEnums.wfEnumDataSources.Core);
                // Each division data row of the template is inserted again with the new
                // CustomerID.
                while (!rsDivisonData.EOF)
                {
                    rsDivisonData.get_Item("CustomerID").Value = lCustomerID;
                    string sSQLDivisionData = string.Empty;
                    sSQLDivisionData = DataTools.gsGetInsertStmt(rsDivisonData, "tdCustomerDivisionData");
                    DataMethods2.glDBExecute(oClientInfo, sSQLDivisionData);
                    rsDivisonData.MoveNext();
                }
                rsDivisonData.Close();

                return lCustomerID;
            }
            catch (Exception ex)
            {
                // Errors from any step, including the messages thrown above, are translated and
                // logged, and the caller gets 0. The finally block closes the template recordset
                // on both paths.
                oClientInfo.LogSysEvent(Dictionary.gsTranslate(oClientInfo, ex.Message));
                return 0;
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                    rs = null;
                }
            }
        }

        /// <summary>
        /// Inserts a sales contact with a new ID for the address and contact, with type, topic and
        /// result from element properties and description SalesContactDesc or a translated default.
        /// The posted SalesContactText is stored separately as memo, then the creation is logged.
        /// </summary>
        private bool mbCreateSalesContact(ClientInfo oClientInfo, int lAddressID, int lContactID, DynamicObject oDyn)
        {
            // erstellt Kontakt für die tdSalesContacts
            string sSQL;
            string sContDesc = oProps.get_sProp("SalesContactDesc", "");
            if (Extensions.bIsNullOrEmpty(sContDesc))
                sContDesc = Dictionary.gsTranslateUserLanguage(oClientInfo, "Webportal-Kontakt", moPortalInfo.sLanguage);

            int lSalesContactID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesContacts");
            sSQL = "INSERT INTO tdSalesContacts(ContactID, AddressID, ContactDate, ContactType, ContactTopic, ContactDesc, UserName, ContactPartner, ContactResult, CreationDate, CreationUser) " + "VALUES (" + lSalesContactID.ToString() + ", " + lAddressID.ToString() + ", " + DataTools.gsDateTime2Sql(DateTime.Now) + ", " + base.oProps.get_lProp("SalesContactType", 0).ToString() + ", " + base.oProps.get_lProp("SalesContactTopic", 0).ToString() + ", " + DataTools.gsStr2Sql(sContDesc) + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ", " + lContactID.ToString() + ", " + base.oProps.get_lProp("SalesContactResult", 0).ToString() + ", " + DataTools.gsDateTime2Sql(DateTime.Now) + ", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            DataMethods2.gbUpdateMemo(oClientInfo, "tdSalesContacts", "ContactDescText", oDyn.get_sProp("SalesContactText", ""), "ContactID=" + lSalesContactID.ToString());
            Toolfunctions.gbSaveLogResult(moPortalInfo, Dictionary.gsTranslate(oClientInfo, "Kontakt erstellt"), (int)WPEnumLogResultType.SalesContact, lSalesContactID, "");

            return true;
        }

        /// <summary>
        /// Skips when a member row for this address and contact exists. Nick: ForumNick, else the
        /// current Matchcode ("Last, First" after a contact insert), else translated "*Neu*"; city:
        /// ForumCity, else City.
        /// </summary>
        private bool mbCreateForumData(ClientInfo oClientInfo, int lAddressID, int lContactID, DynamicObject oDyn)
        {
            // erstellt die Forum-Mitgliedsdaten
            string sSQL;
            if (DataMethods.gbDBExists(oClientInfo, "AddressID", "tdForumMemberData", "AddressID=" + lAddressID.ToString() + " AND ContactID=" + lContactID.ToString(), PublicEnums.wfEnumDataSources.Core))
                return true;
            string sNick = oDyn.get_sProp("ForumNick", "");
            if (Extensions.bIsNullOrEmpty(sNick))
            {
                sNick = oDyn.get_sProp("Matchcode", "");
                if (Extensions.bIsNullOrEmpty(sNick))
                    sNick = Dictionary.gsTranslate(oClientInfo, "*Neu*");
            }

            string sCity = oDyn.get_sProp("ForumCity", "");
            if (Extensions.bIsNullOrEmpty(sCity))
                sCity = oDyn.get_sProp("City", "");
            sSQL = "INSERT INTO tdForumMemberData(ContactID, AddressID, ForumNick, ForumCity, ForumRegistrationDate) " + "VALUES (" + lContactID.ToString() + ", " + lAddressID.ToString() + ", " + Extensions.gs2Sql(sNick) + ", " + Extensions.gs2Sql(sCity) + ", " + DataTools.gsDateTime2Sql(DateTime.Now) + ")";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            Toolfunctions.gbSaveLogResult(moPortalInfo, Dictionary.gsTranslate(oClientInfo, "An Forum angemeldet"), 0, 0, Dictionary.gsTranslate(oClientInfo, "Nickname") + ": " + sNick);

            return true;
        }

        /// <summary>
        /// Builds an internal notification from the MailTemplateInfo template.
        /// AddressForm_SendInfoMail may change the template and the subject;
        /// AddressForm_SendInfoMail2 may replace the body. The finished mail is handed to
        /// gbSaveMail.
        /// </summary>
        private bool mbSendInfoMail(ClientInfo oClientInfo, DynamicObject oDyn, int lCRMEventID)
        {
            FastString osHTML = new FastString();
            string sSubject = "";
            string sKundenAnzeigename = "";
            int lMT = base.oProps.get_lProp("MailTemplateInfo", 0);

            DynamicObject oSysEvent = new DynamicObject();
            oSysEvent.set_Prop("AddressID", oDyn.get_lProp("AddressID", 0));
            oSysEvent.set_Prop("MailTemplateInfo", lMT);
            oSysEvent.set_Prop("Fields", oDyn);
            oSysEvent.set_Prop("Props", oProps);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "AddressForm_SendInfoMail", "", oSysEvent);
            lMT = oSysEvent.get_lProp("MailTemplateInfo", 0);

            var sEventSubject = oSysEvent.get_sProp("Subject", "");
            var sHeaderText = "";
            osHTML.bAppend(MailTools.gsGetTemplateText(oClientInfo, lMT, null, ref sSubject, ref sHeaderText));
            if (!string.IsNullOrEmpty(sEventSubject))
                sSubject = sEventSubject;
            // InfoMailFields 0 or 3 appends a summary block, 2 or 3 a list of every field except
            // the three password fields, and 1 appends neither.
            if ((base.oProps.get_lProp("InfoMailFields", 0) == 0) || (base.oProps.get_lProp("InfoMailFields", 0) == 3))
            {
                osHTML.bAppend("<br><br>");
                osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "Name") + ": " + oDyn.get_sProp("AddrTitle", "") + " " + oDyn.get_sProp("ContactTitle", "") + " " + oDyn.get_sProp("FirstName", "") + " " + oDyn.get_sProp("LastName", "") + "<br>");
                osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "Firma") + ": " + oDyn.get_sProp("Name1", "") + "<br>");
                osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "Telefon") + ": " + oDyn.get_sProp("PhoneNr", "") + "<br>");
                osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "E-Mail") + ": " + oDyn.get_sProp("EMail", "") + "<br>");
                osHTML.bAppend(Dictionary.gsTranslate(oClientInfo, "Anfrage") + ": " + oDyn.get_sProp("SalesContactText", "") + "<br>");
                osHTML.bAppend("<br><br>");
            }

            if ((base.oProps.get_lProp("InfoMailFields", 0) == 2) || (base.oProps.get_lProp("InfoMailFields", 0) == 3))
            {
                osHTML.bAppend("<br><br>");
                foreach (DynamicObjectProperty oDP in oDyn)
                {
                    if ((oDP.sName.ToLower() == "portalpwd") || (oDP.sName.ToLower() == "portalpwdcheck") || (oDP.sName.ToLower() == "portalpwdold"))
                        continue;
                    osHTML.bAppend(oDP.sName + ": " + DataTypeFunctions.gsCStr(oDP.vntValue) + "<br>");
                }

                osHTML.bAppend("<br><br>");
            }
            // create SysEvent Mail2
            oSysEvent.set_Prop("osText", osHTML);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "AddressForm_SendInfoMail2", "", oSysEvent);
            // The body is taken back from osText, so a handler of the second event can replace it.
            osHTML = (FastString)oSysEvent.get_oProp("osText", null);

            string sTo = "";
            var oTO_Adr = new Collection();
            var oCC_Adr = new Collection();
            var oBCC_Adr = new Collection();
            string sCC = "";
            string sBCC = "";
            string sFrom = "";

            // To joins MailTemplateInfoTo with the template's To addresses using ';', e.g. "X;Y".
            // CC and BCC are built the same way, each after its own gbGetTemplateAdresses call.
            sTo = base.oProps.get_sProp("MailTemplateInfoTo", "");
            MailTools.gbGetTemplateAdresses(oClientInfo, lMT, ref oTO_Adr, ref oCC_Adr, ref oBCC_Adr);
            foreach (EMailAddress oItem in oTO_Adr)
            {
                if (Extensions.bIsNotNullOrEmpty(sTo))
                    sTo = sTo + ";";
                sTo = sTo + oItem.sAddress;
            }

            MailTools.gbGetTemplateAdresses(oClientInfo, lMT, ref oTO_Adr, ref oCC_Adr, ref oBCC_Adr);
            foreach (EMailAddress oItem in oCC_Adr)
            {
                if (Extensions.bIsNotNullOrEmpty(sCC))
                    sCC = sCC + ";";
                sCC = sCC + oItem.sAddress;
            }

            MailTools.gbGetTemplateAdresses(oClientInfo, lMT, ref oTO_Adr, ref oCC_Adr, ref oBCC_Adr);
            foreach (EMailAddress oItem in oBCC_Adr)
            {
                if (Extensions.bIsNotNullOrEmpty(sBCC))
                    sBCC = sBCC + ";";
                sBCC = sBCC + oItem.sAddress;
            }

            // Sender: the template's own sender, else the posted e-mail, else the default sender.
            sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + lMT.ToString(), "", PublicEnums.wfEnumDataSources.Core);
            if (Extensions.bIsNullOrEmpty(sFrom))
                sFrom = oDyn.get_sProp("EMail", "");
            if (Extensions.bIsNullOrEmpty(sFrom))
                sFrom = EMailAddress.GetDefaultFromEMail(moPortalInfo.oClientInfo);

            var strBody = osHTML.sString;
            string sShopUserQuestion = "";

            // Übergabewert des Anmeldeformulars auf der Webseite des Benutzers
            for (int i = 0; i < moPortalInfo.oRequest.Form.AllKeys.Length; i++)
            {
                // $ShopUserQuestion$ takes SalesContactText straight from the request; if the key
                // occurs more than once, the last one wins.
                if (moPortalInfo.oRequest.Form.Keys[i] == "SalesContactText")
                    sShopUserQuestion = moPortalInfo.oRequest.Form[i];
            }

            strBody = strBody.Replace("$ShopUserQuestion$", sShopUserQuestion);
            // CRM event placeholders: indexes 5 and 6 (CRMEventDate, CRMEventDateTo) are
            // formatted; a value with a time gets dd.MM.yyyy HH:mm, one at midnight only the short
            // date, and a non-date becomes empty. The other fields are inserted as read.
            if (lCRMEventID > 0)
            {
                // Event-Fields anfordern
                var sTmpFieldList = "CRMEventID,CRMEventName,CRMEventDescShort,CRMEventCity,CRMEventManager,CRMEventDate,CRMEventDateTo";

                FastRecordset oFrs = DataMethods.gfrsGetFastRecordset(oClientInfo, sTmpFieldList, "tdCRMEvents", "CRMEventID=" + lCRMEventID.ToString(), "", "", PublicEnums.wfEnumDataSources.Core);
                if (!oFrs.EOF)
                {
                    var sTmpKey = sTmpFieldList.Split(',');
                    string sTmpValue = string.Empty;
                    DateTime dtemp;
                    for (int i = 0; i < sTmpKey.Length; i++)
                    {
                        sTmpValue = oFrs[i].sValue;
                        if (i > 4)
                        {
                            if (DataTypeFunctions.gbDate(sTmpValue))
                            {
                                dtemp = DataTypeFunctions.gdtCDate(sTmpValue);
                                if (dtemp.Hour > 0 || dtemp.Minute > 0)
                                    sTmpValue = dtemp.ToString("dd.MM.yyyy HH:mm");
                                else
                                    sTmpValue = dtemp.ToShortDateString();
                            }
                            else
                                sTmpValue = string.Empty;
                        }

                        strBody = strBody.Replace("$" + sTmpKey[i] + "$", sTmpValue);
                    }
                }
            }

            int lAttachmentID = 0;
            int lDoc2DocReferenceForAttachment = 0;
            return MailTools.gbSaveMail(oClientInfo, ref lAttachmentID, ref lDoc2DocReferenceForAttachment, sFrom, sTo, sCC, sBCC, sSubject, strBody, 0, true);
        }

        /// <summary>
        /// The shorter overloads fill in no event, no recipient for the ICS and no ICS attachment.
        /// </summary>
        private bool mbSendMail(ClientInfo oClientInfo, DynamicObject oDyn, int lAddressID, int lContactID, string sPwd)
        {
            return mbSendMail(oClientInfo, oDyn, lAddressID, lContactID, sPwd, 0);
        }

        private bool mbSendMail(ClientInfo oClientInfo, DynamicObject oDyn, int lAddressID, int lContactID, string sPwd, int lCRMEventID)
        {
            return mbSendMail(oClientInfo, oDyn, lAddressID, lContactID, sPwd, lCRMEventID, string.Empty, false, string.Empty);
        }

        /// <summary>
        /// AddressForm_SendMail may change the template. The sender is the default address;
        /// placeholders cover the CRM event fields, the password under two names, the e-mail and
        /// the posted question. The recipient is the EMail in oDyn; sEMailTo only feeds the ICS.
        /// </summary>
        private bool mbSendMail(ClientInfo oClientInfo, DynamicObject oDyn, int lAddressID, int lContactID, string sPwd, int lCRMEventID, string sEMailTo, bool bAttachCRMEventICS, string sCRMEventOrganzierName)
        {
            int lMT = base.oProps.get_lProp("MailTemplate", 0);

            DynamicObject oSysEvent = new DynamicObject();
            oSysEvent.set_Prop("MailTemplate", lMT);
            oSysEvent.set_Prop("AddressID", lAddressID);
            oSysEvent.set_Prop("ContactID", lContactID);
            SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "AddressForm_SendMail", "", oSysEvent);
            lMT = oSysEvent.get_lProp("MailTemplate", 0);

            string sFrom = EMailAddress.GetDefaultFromEMail(moPortalInfo.oClientInfo);
            Dictionary<string, string> oCustomValues = new Dictionary<string, string>();
            string sShopUserQuestion;

            // Template mit Adresse und Sender (Webseite) versorgen
            int lDocID = 0;
            if (lCRMEventID > 0)
            {
                // With an ICS requested, a temporary document is built for the event, using the
                // template's sender or the default, attached by ID and deleted after sending
                // whatever the result.
                if (bAttachCRMEventICS)
                {
                    // Event-ICS als Dokument erstellen
                    var sFromTmp = lMT > 0 ? DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + lMT.ToString(), "", PublicEnums.wfEnumDataSources.Core) : string.Empty;
                    if (Extensions.bIsNullOrEmpty(sFromTmp))
                        sFromTmp = sFrom;
                    lDocID = Toolfunctions.glGetCRMEventICSDocument(moPortalInfo, lCRMEventID, sEMailTo, sCRMEventOrganzierName, sFromTmp);
                }

                // Event-Fields anfordern
                var sTmpFieldList = "CRMEventID,CRMEventName,CRMEventDescShort,CRMEventCity,CRMEventManager,CRMEventDate,CRMEventDateTo";

                FastRecordset oFrs = DataMethods.gfrsGetFastRecordset(oClientInfo, sTmpFieldList, "tdCRMEvents", "CRMEventID=" + lCRMEventID.ToString(), "", "", PublicEnums.wfEnumDataSources.Core);
                if (!oFrs.EOF)
                {
                    var sTmpKey = sTmpFieldList.Split(',');
                    string sTmpValue = string.Empty;
                    DateTime dtemp;
                    for (int i = 0; i < sTmpKey.Length; i++)
                    {
                        sTmpValue = oFrs[i].sValue;
                        if (i > 4)
                        {
                            if (DataTypeFunctions.gbDate(sTmpValue))
                            {
                                dtemp = DataTypeFunctions.gdtCDate(sTmpValue);
                                if (dtemp.Hour > 0 || dtemp.Minute > 0)
                                    sTmpValue = dtemp.ToString("dd.MM.yyyy HH:mm");
                                else
                                    sTmpValue = dtemp.ToShortDateString();
                            }
                            else
                                sTmpValue = string.Empty;
                        }

                        // Dictionary.Add throws on a repeated key; the event keys and the fixed
                        // keys below are all distinct. Keys and Values enumerate in matching
                        // order, so the two arrays stay aligned.
                        oCustomValues.Add("$" + sTmpKey[i] + "$", sTmpValue);
                    }
                }
            }

            oCustomValues.Add("$Password$", sPwd);
            oCustomValues.Add("$Login_PWDMailPWD$", sPwd);
            oCustomValues.Add("$Login_PWDMailEmail$", oDyn.get_sProp("EMail", ""));
            sShopUserQuestion = "";

            // Übergabewert des Anmeldeformulars auf der Webseite des Benutzers
            for (int i = 0; i < moPortalInfo.oRequest.Form.AllKeys.Length; i++)
            {
                if (moPortalInfo.oRequest.Form.Keys[i] == "SalesContactText")
                    sShopUserQuestion = moPortalInfo.oRequest.Form[i];
            }

            oCustomValues.Add("$ShopUserQuestion$", sShopUserQuestion);

            var bResult = MailTools.gbSendMailTemplate(oClientInfo, lMT, lAddressID, lContactID, sFrom, oDyn.get_sProp("EMail", ""), oCustomValues.Keys.ToArray(), oCustomValues.Values.ToArray(), lDocID > 0 ? lDocID.ToString() : string.Empty);
            if (lDocID > 0)
                DocDocumentsT.gbDeleteSysDocument(moPortalInfo.oClientInfo, lDocID);

            return bResult;
        }

        /// <summary>
        /// Adds the address and contact as participants with Participated 0 unless that exact
        /// event, address and contact triple exists, then logs the registration; always returns
        /// true.
        /// </summary>
        private bool mbAddCRMEvent(ClientInfo oClientInfo, int lAddressID, int lContactID, DynamicObject oDyn, int lCRMEventID)
        {
            string sSQL;
            string sData;
            var sTable = "tdCRMEventParticipants";

            sData = "CRMEventID=" + lCRMEventID.ToString() + " AND CRMAddressID=" + lAddressID.ToString() + " AND CRMContactID=" + lContactID.ToString() ;

            if (DataMethods.gbDBExists(oClientInfo, "CRMAddressID", sTable, sData, PublicEnums.wfEnumDataSources.Core))
                return true;
            sSQL = "INSERT INTO " + sTable +" (CRMEventID,CRMAddressID,CRMContactID,Participated) VALUES(" + lCRMEventID.ToString() + ", " + lAddressID.ToString() + ", " + lContactID.ToString() + ",0)";
            DataMethods2.glDBExecute(oClientInfo, sSQL);
            // History
            Toolfunctions.gbSaveLogResult(moPortalInfo, Dictionary.gsTranslate(oClientInfo, "An Veranstaltung angemeldet"), 7500, lCRMEventID, "");

            return true;
        }



    }
}
