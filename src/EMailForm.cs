/*
 * Renders a posted form whose child elements supply the fields, and on submission turns the posted
 * fields into an e-mail sent through a mail template or saved as a plain mail. bDraw and
 * bExecuteCmd share state across render and post: bDraw stores a render timestamp in a client
 * value keyed wfTS_ plus the element ID, which bExecuteCmd reads for the fill-time check. With
 * NoBots on, a post without a prior render therefore fails that check. When a reCaptcha key is
 * set, bDraw publishes the submit button ID as a web portal parameter only while the children are
 * drawn.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.BusinessTasks.Base;
using System;
using System.Web;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    public class EMailForm : WPElement
    {
        /// <summary>
        /// Writes a div holding a multipart POST form whose action is the current page link, with
        /// SSL taken from the SSL property; returns false only when bReadProps fails.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
            {
                return false;
            }

            string sWPFormatExt;
            string sWPFormatButtonExt;
            string formSubmitId;

            string sLink;
            bool bNoBots;
            string sReCaptchaAPIKey;

            bNoBots = oProps.get_bProp("NoBots", false);

            sWPFormatExt = oProps.get_sProp("WPFormatExt", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatExt))
            {
                sWPFormatExt = oProps.get_sProp("Class", "");
            }

            sWPFormatButtonExt = oProps.get_sProp("WPFormatButtonExt", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatButtonExt))
            {
                sWPFormatButtonExt = oProps.get_sProp("ClassButton", "");
            }

            osHTML.bAppend("<div");
            osHTML.bAppend(string.Concat(" id=\"", base.sElementName, "\""));
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sWPFormatExt))
            {
                osHTML.bAppend(string.Concat(" class=\"", sWPFormatExt, "\""));
            }

            osHTML.bAppend(string.Concat(">", dorrador.Sys.Tools.StringFunctions.vbCrLf()));
            sLink = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, base.oProps.get_bProp("SSL", false));

            osHTML.bAppend(string.Concat(new string[] { "<form id=\"frm", base.sElementName, "\" enctype=\"multipart/form-data\" method=\"post\" action=\"", sLink, "\">" }));


            // The hidden EMail input named EMailwf is drawn only with NoBots; bExecuteCmd rejects
            // the post if that field arrives non-empty.
            if (bNoBots)
            {
                // store the current server timestamp on render
                dorrador.Sys.Data.ClientValues.gbSetClientValue(moPortalInfo.oClientInfo, "wfTS_" + base.lElementID.ToString(), System.DateTime.Now.Ticks);

                osHTML.bAppend(string.Concat("<label style=\"display: none;\">Bitte tragen Sie hier NICHTS ein!</label><input ID=\"_T_EMail_T_", this.mlElementID.ToString(), "\"" +
                    " type=\"EMail\" for=\"EMail\" name=\"EMailwf\" style=\"display: none;\"  /> "));
            }

            // The submit button ID frm_submit_<element ID> is reused for the button below and,
            // with a reCaptcha key, handed to the children through the CurrentFormSumbmitElementID
            // parameter.
            formSubmitId = "frm_submit_" + base.lElementID.ToString();

            sReCaptchaAPIKey = base.oProps.get_sProp("reCaptchaAPIKey", "");

            // zum aktivieren des Buttons nach eingabe des Captchas 
            if (!String.IsNullOrWhiteSpace(sReCaptchaAPIKey))
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentFormSumbmitElementID", formSubmitId);

            // Child elements are drawn inside the form between setting and clearing that
            // parameter, so only elements drawn in between see the submit ID.
            bDrawChildElements(osHTML);

            // nach wiederherstellung
            if (!String.IsNullOrWhiteSpace(sReCaptchaAPIKey))
                Toolfunctions.gbSetWebPortalParam(this.moPortalInfo, "CurrentFormSumbmitElementID", String.Empty);

            // sLink is reused here for the button caption: the CmdSend text, or the translated
            // "Absenden" when that text is empty.
            sLink = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend", false);
            if (Sys.Data.Extensions.bIsNullOrEmpty(sLink))
            {
                sLink = Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);
            }

            osHTML.bAppend(string.Concat("<input type=\"submit\" value=\"", sLink, "\""));
            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sWPFormatButtonExt))
            {
                osHTML.bAppend(string.Concat(" class=\"", sWPFormatButtonExt, "\""));
            }
            
            osHTML.bAppend(string.Concat(" id=\"", formSubmitId, "\" "));
            if (!String.IsNullOrWhiteSpace(sReCaptchaAPIKey))
                osHTML.bAppend(" disabled=\"true\" ");

            osHTML.bAppend(">");
            // The hidden txtWebPortalCmd field posts this element's ID along with the form fields.
            osHTML.bAppend(string.Concat("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"", mlElementID.ToString(), "\" >"));

            osHTML.bAppend("</form>");
            osHTML.bAppend(string.Concat("</div>", dorrador.Sys.Tools.StringFunctions.vbCrLf()));

            return true;

        }
        /// <summary>
        /// Validates the posted form and sends mail. It returns false only when bReadProps fails or
        /// the CheckFormEMail check adds an error. A missing sender or receiver, a failed captcha,
        /// a filled hidden field or a failed timing check all return true without sending; the last
        /// two add an error first.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!bReadProps())
                return false;

            string sSender;
            string sReceiver;
            string sSubject;

            int lFolderID;

            var captchaSecretKey = base.oProps.get_sProp("reCaptchaAPIKey", "");
            var noBots = base.oProps.get_bProp("NoBots", false);

            lFolderID = base.oProps.get_lProp("MailFolder", 0);
            sSender = base.oProps.get_sProp("EMailSender", "");

            sReceiver = base.oProps.get_sProp("EMailReceiver", "");

            // Without both EMailSender and EMailReceiver nothing is sent and no error is reported.
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sSender) || dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sReceiver))
            {
                return true;
            }

            sSubject = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "MailSubject", false);
            if (Sys.Data.Extensions.bIsNullOrEmpty(sSubject))
            {
                sSubject = Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "EMail-Formular", moPortalInfo.sLanguage);
            }

            // CheckFormEMail requires a posted EMailForm field holding a valid address; an empty
            // or invalid value adds a translated error.
            if (base.oProps.get_bProp("CheckFormEMail", false))
            {
                var checkMail = this.moPortalInfo.oRequest.Form["EMailForm"];
                if (Sys.Data.Extensions.bIsNullOrEmpty(checkMail))
                {
                    this.moPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(
                        this.moPortalInfo.oClientInfo, "Bitte geben Sie eine E-Mail-Adresse an."));

                    return false;
                }

                if (!Sys.Tools.BasicFunctions.gbCheckEmailAdress(checkMail))
                {
                    this.moPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(
                        this.moPortalInfo.oClientInfo, "Bitte geben Sie eine gültige E-Mail-Adresse an."));

                    return false;
                }
            }

            string captchaResponse = string.Empty;
            captchaResponse = this.moPortalInfo.oRequest.Form["g-recaptcha-response"];

            // Processing continues only if gbValidateReCaptchaV2 accepts the posted
            // g-recaptcha-response for the configured key; otherwise the method returns true with
            // no mail sent and no error added here.
            var isValidCaptcha = Toolfunctions.gbValidateReCaptchaV2(this.moPortalInfo, captchaSecretKey, captchaResponse);

            if (!isValidCaptcha)
                return true;

            int lPlaceHolderCount;
            lPlaceHolderCount = this.moPortalInfo.oRequest.Form.Count;

            string[] asPlaceHolders;
            string[] asPlaceHolderContents;
            string sMailText;

            // The arrays get Count + 1 slots, but the loop fills indices 0 to Count - 2, so every
            // posted field except the last becomes a placeholder. E.g. with 5 posted fields,
            // fields 0 to 3 are used and slots 4 and 5 stay null.
            asPlaceHolders = new string[lPlaceHolderCount + 1];
            asPlaceHolderContents = new string[lPlaceHolderCount + 1];

            sMailText = "";
            string sPlaceHolderContent = string.Empty;
            int lTotalElement = lPlaceHolderCount - 2;
            for (int i = 0; i <= lTotalElement; i++)
            {
                // Each field becomes a $Key$ placeholder whose content is HTML-encoded with CR LF
                // turned into <BR>. The same content is appended to sMailText as "Key: value<br
                // />" for the template-less mail.
                asPlaceHolders[i] = string.Concat("$", this.moPortalInfo.oRequest.Form.Keys[i], "$");
                sPlaceHolderContent = HttpUtility.HtmlEncode(this.moPortalInfo.oRequest.Form[i]);

                sPlaceHolderContent = sPlaceHolderContent.Replace(dorrador.Sys.Tools.StringFunctions.vbCrLf(), "<BR>");
                asPlaceHolderContents[i] = sPlaceHolderContent;

                // With NoBots, a non-empty EMailwf value stops processing inside the loop after
                // adding an error, before any mail is built.
                if (noBots)
                {
                    // hidden honeypot field must stay empty
                    if (this.moPortalInfo.oRequest.Form.Keys[i] == "EMailwf")
                    {
                        if (!string.IsNullOrEmpty(this.moPortalInfo.oRequest.Form[i]))
                        {
                            this.moPortalInfo.oClientInfo.oErrors.bAdd(
                                Sys.Main.Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                                    "Fehler innerhalb der Feldvalidierung. Es wurde eine verstecktes E-Mail Feld befüllt.",
                                    this.moPortalInfo.sLanguage));
                            return true;
                        }
                    }
                }

                sMailText = sMailText + HttpUtility.HtmlEncode(this.moPortalInfo.oRequest.Form.Keys[i]) + ": " + sPlaceHolderContent + "<br />";
            }


            // The render timestamp from bDraw is compared with the current time in ticks. A post 2
            // seconds after rendering gives TotalSeconds 2 < 3 and is rejected, and one after 11
            // hours gives TotalHours 11 > 10 and is rejected too. A missing client value falls
            // back to "0", making the difference far larger than 10 hours.
            if (noBots)
            {
                // validate timestamp 
                var timestamp =
                    Convert.ToInt64(dorrador.Sys.Data.ClientValues.gsGetClientValue(moPortalInfo.oClientInfo,
                        "wfTS_" + base.lElementID.ToString(), "0"));
                var oDiff = System.TimeSpan.FromTicks(System.DateTime.Now.Ticks - timestamp);

                // minimum fill time of 3 seconds and max 10 hours
                if (oDiff.TotalSeconds < 3 || oDiff.TotalHours > 10)
                {
                    this.moPortalInfo.oClientInfo.oErrors.bAdd(Sys.Main.Dictionary.gsTranslateUserLanguage(
                        this.moPortalInfo.oClientInfo,
                        "Fehler innerhalb der Zeitvalidierung. Anfrage zu schnell oder zu langsam.",
                        this.moPortalInfo.sLanguage));
                    return true;
                }
            }

            string sDocIDs;

            // The document IDs returned by gsUploadFormularDocuments are passed on to both the
            // template mail and the plain mail.
            sDocIDs = Toolfunctions.gsUploadFormularDocuments(moPortalInfo, 0, 0);

            // UseFormEMail replaces the configured sender with the posted EMailForm address, but
            // only when that address passes gbCheckEmailAdress.
            bool bUseFormEMail = base.oProps.get_bProp("UseFormEMail", false);
            if (bUseFormEMail)
            {
                var checkMail = this.moPortalInfo.oRequest.Form["EMailForm"];
                if (Sys.Data.Extensions.bIsNotNullOrEmpty(checkMail))
                {

                    if (Sys.Tools.BasicFunctions.gbCheckEmailAdress(checkMail))
                        sSender = checkMail;
                }

            }

            var mailTemplateParams = new SendMailTemplateParams();
            mailTemplateParams.lTemplateID = base.oProps.get_lProp("MailTemplate", 0);
            mailTemplateParams.asPlaceHolders = asPlaceHolders;
            mailTemplateParams.asPlaceHolderContents = asPlaceHolderContents;
            mailTemplateParams.lAddressID = this.moPortalInfo.oLogInInfo.lAddressID;
            mailTemplateParams.lContactID = this.moPortalInfo.oLogInInfo.lContactID;
            mailTemplateParams.lReturnFolderID = lFolderID;
            mailTemplateParams.sFixFrom = sSender;
            mailTemplateParams.sToEMail = sReceiver;

            mailTemplateParams.sDocIDs = sDocIDs;


            // A non-zero MailTemplate sends through the template with the placeholders. Otherwise
            // gbSaveMail stores a mail with sMailText as the body and the subject from the
            // MailSubject text or its translated fallback.
            if (base.oProps.get_lProp("MailTemplate", 0) != 0)
            {
                dorrador.BusinessTasks.Base.MailTools.MailTools.gbSendMailTemplate(moPortalInfo.oClientInfo, mailTemplateParams);
            }
            else
            {
                // Nachricht ohne Template

                int lReturnMailID = 0;
                dorrador.BusinessTasks.Base.MailTools.MailTools.gbSaveMail(moPortalInfo.oClientInfo, ref lReturnMailID, ref lFolderID,
                    sSender, sReceiver, "", "", sSubject, sMailText, 0, true, "", "", "", "", sDocIDs);
            }

            //*** Bestätigung an User senden
            if (base.oProps.get_lProp("MailTemplateInfo", 0) != 0)
            {
                // The confirmation reuses mailTemplateParams, so placeholders, documents, sender
                // and folder carry over; only the template, default sender and recipient change.
                // An invalid posted address becomes empty, and the mail is still sent when the
                // login has a non-zero address ID.
                sReceiver = this.moPortalInfo.oRequest.Form["EMailForm"];
                if (!Sys.Tools.BasicFunctions.gbCheckEmailAdress(sReceiver))
                {
                    sReceiver = "";
                }


                if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sReceiver) || this.moPortalInfo.oLogInInfo.lAddressID != 0)
                {
                    if (base.oProps.get_bProp("ForcePortalLanguage", false))
                    {
                        mailTemplateParams.sForceLanguage = this.moPortalInfo.sLanguage;
                    }

                    mailTemplateParams.lTemplateID = base.oProps.get_lProp("MailTemplateInfo", 0);

                    mailTemplateParams.sDefaultFrom = string.Empty;
                    mailTemplateParams.sToEMail = sReceiver;

                    dorrador.BusinessTasks.Base.MailTools.MailTools.gbSendMailTemplate(moPortalInfo.oClientInfo, mailTemplateParams);
                }
            }

            dorrador.FrontendApp.WebPortal.Base.Toolfunctions.gbSaveLogResult(moPortalInfo,
                dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "E-Mail Formular abgeschickt"), 0, 0,
                string.Concat(dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Betreff"), ": ",
                sSubject));

            //*** Weiterleiten auf Success Seite, wenn vorhanden
            int lTargetPageSuccess;
            // A positive TargetPageSuccess sets sRedirectLink to that page's link; with 0 no
            // redirect link is set.
            lTargetPageSuccess = base.oProps.get_lProp("TargetPageSuccess", 0);
            if (lTargetPageSuccess > 0)
            {
                string sLink;
                sLink = Links.gsGetPageLink(this.moPortalInfo, lTargetPageSuccess);
                this.moPortalInfo.sRedirectLink = sLink;
            }

            return true;
        }
    }
}
