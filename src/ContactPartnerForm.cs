/*
 * Renders a portal form for creating or editing a contact person and processes its post. bDraw
 * chooses which contact to show from the EditType property and stores that ID as the portal
 * parameter ContactID_<element ID>. It prefills the form from the data source, or from values
 * posted earlier that are kept in the session cache. bExecuteCmd copies the posted fields,
 * validates them and then inserts or updates tdContacts under the logged-in user's address. It
 * then saves attributes and uploads, and can set a portal password and access. Finally it can
 * create a task, send mails, raise an event and set a success target page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using wfSysMain = dorrador.Sys.Main;
using wfSysTools = dorrador.Sys.Tools;
using wfSysData = dorrador.Sys.Data;
using wfSysEmail = dorrador.Sys.Email;
using dorrador.Sys.Data;
using DataSources = dorrador.Sys.Data.PublicEnums.wfEnumDataSources;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    /// <summary>
    /// Every setting used here comes from the element properties in oProps, which bReadProps loads.
    /// Both bDraw and bExecuteCmd call it before their first property read.
    /// </summary>
    public class ContactPartnerForm : FrontendApp.WebPortal.Base.WPElement
    {

        /// <summary>
        /// Loads the data that prefills the child fields and writes a div holding a form with the
        /// children, a submit button and a hidden command field. It returns false only when the
        /// properties cannot be read.
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            #region Variables
            string sWPForm;
            string sWPButton;

            int lEditType = 0;
            int lContactID = 0;

            string sDataSource = "";
            string sOnSubmit = "";
            string sLink = "";
            string sText = "";
            #endregion

            if (!bReadProps())
                return false;

            #region Properties lesen

            // The Ext format property takes priority, and the older Class property is used only
            // when it is empty. The button class below follows the same rule.
            sWPForm = oProps.get_sProp("WPFormatExt", "");
            if (sWPForm.bIsNullOrEmpty())
                sWPForm = oProps.get_sProp("Class", "");

            sWPButton = oProps.get_sProp("WPFormatButtonExt", "");
            if (sWPButton.bIsNullOrEmpty())
                sWPButton = oProps.get_sProp("ClassButton", "");

            // EditType 0 always means a new contact, 1 takes the ID from the portal parameter
            // ContactID, and 2 takes the logged-in user's own contact. Any other value leaves the
            // ID at 0.
            lEditType = oProps.get_lProp("EditType", 0);

            sDataSource = oProps.get_sProp("DataSource", "");
            sOnSubmit = oProps.get_sProp("OnSubmit", "");


            #endregion

            wfSysTools.DynamicObject oTempDyn;

            // bExecuteCmd stores the posted values under this element-specific key. When they
            // exist, they are copied under the generic key and CurrentRecord is cleared before the
            // record is loaded, so the earlier input is used instead of a stored row.
            oTempDyn = (wfSysTools.DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID.ToString());
            if (oTempDyn != null)
            {
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oTempDyn);
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
                FormTools.gbGetDataSourceRecord(moPortalInfo, sDataSource, this.lElementID);
            }
            else
            {
                if (lEditType == 0)
                    lContactID = 0;
                else if (lEditType == 1)
                    lContactID = Base.Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "ContactID");
                else if (lEditType == 2)
                {
                    // A visitor who is not logged in gets 0 here, which makes edit type 2 act like
                    // a new entry form.
                    lContactID = 0;
                    if (moPortalInfo.oLogInInfo.bLoggedIn)
                        lContactID = moPortalInfo.oLogInInfo.lContactID;
                }


                // bExecuteCmd reads the element-specific parameter back to decide between an
                // insert (0) and an update. The unsuffixed ContactID parameter is set to the same
                // value.
                Base.Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ContactID_" + this.lElementID.ToString(), lContactID);
                Base.Toolfunctions.gbSetWebPortalParam(moPortalInfo, "ContactID", lContactID);
                // For a new contact, values from any earlier form are removed from the session, so
                // fields start empty apart from the address prefill below.
                if (lContactID == 0)
                {
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", null);
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);
                    // With edit type 2 and the Contacts data source, the record is read from
                    // tdAddresses for the user's address. The join only pairs it with a contact
                    // row whose ContactID is 0, so the address columns are filled while the
                    // contact columns come only from such a row.
                    if (lEditType == 2 && moPortalInfo.oLogInInfo.bLoggedIn && sDataSource == "Contacts")
                        FormTools.gbGetDataSourceRecord(moPortalInfo, sDataSource, this.lElementID, "", "tdAddresses.AddressID=" + moPortalInfo.oLogInInfo.lAddressID.ToString(),
                            "tdAddresses LEFT JOIN tdContacts ON tdAddresses.AddressID=tdContacts.AddressID AND tdContacts.ContactID=0");
                }
                else
                    FormTools.gbGetDataSourceRecord(moPortalInfo, sDataSource, this.lElementID);
            }

            #region Draw Form

            osHTML.bAppend("<div");
            osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            if (sWPForm.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sWPForm + "\"");
            osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

            // The form posts back to the current page. The SSL property decides whether the link
            // is built for a secure connection.
            sLink = Base.Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, base.oProps.get_bProp("SSL", false));
            

            // Multipart encoding is required because bExecuteCmd passes uploaded documents from
            // the same request to gsUploadFormularDocuments.
            osHTML.bAppend("<form enctype=\"multipart/form-data\" method=\"post\" action=\"" + sLink + "\" ");
            if (sOnSubmit.bIsNotNullOrEmpty() )
                osHTML.bAppend(" onsubmit=\"" + sOnSubmit + "\" ");
            osHTML.bAppend(" >" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

            // Child elements are drawn inside the form tag so that their inputs are posted
            // together with the hidden command field.
            bDrawChildElements(osHTML);
            // A text configured for the element under CmdSend labels the button. Without one, the
            // translated default is used.
            sText = Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend", false);
            if (sText.bIsNullOrEmpty())
                sText = wfSysMain.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);
            osHTML.bAppend("<input type=\"submit\" value=\"" + sText + "\"");
            if (sWPButton.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sWPButton + "\"");
            osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
            // This hidden field is written after all child inputs, and the submit input has no
            // name. That makes it the last posted field, which is the one the copy loop in
            // bExecuteCmd leaves out.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >" + dorrador.Sys.Tools.StringFunctions.vbCrLf());

            osHTML.bAppend("</form>");
            osHTML.bAppend("</div>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
            #endregion

            return true;
        }

        /// <summary>
        /// Handles the post of this form. A validation or login failure stores the message as
        /// ErrorText in the posted values, adds it to oErrors and still returns true. Only a failed
        /// property read returns false. Checks stop at the first failure, so one message is shown
        /// per post.
        /// </summary>
        public override bool bExecuteCmd()
        {
            string sMsg = "";
            string sName = "";
            string sTemp = "";

            ClientInfo oClientInfo = moPortalInfo.oClientInfo;

            if (!bReadProps())
                return false;

            wfSysTools.DynamicObject oDyn = new wfSysTools.DynamicObject();


            #region Werte aus Request holen
            dorrador.Sys.Tools.DynamicObjectProperty oProp;
            int i;
            int lUpperBound;

            string sTempKey = string.Empty;
            string sTempVal = string.Empty;

            // The upper bound is Count - 2, so the last posted field is not copied. With the form
            // from bDraw, that field is the hidden txtWebPortalCmd.
            lUpperBound = moPortalInfo.oRequest.Form.Count - 2;
            for (i = 0; i <= lUpperBound; i++)
            {
                sTempKey = moPortalInfo.oRequest.Form.Keys[i];
                sTempVal = moPortalInfo.oRequest.Form[i];
                // Each value is passed through the XSS filter before it is stored, so every later
                // check and save sees the filtered text.
                dorrador.Sys.Tools.StringFunctions.gbRemoveXSS(ref sTempVal);

                oDyn.set_Prop(sTempKey, sTempVal);

                // The three contact phone and fax inputs are kept under their posted names and
                // also copied under FaxNr, PhoneNr and PhoneNr2, so the insert and update
                // expressions can match those names.
                if (sTempKey == "ContactFax")
                {
                    sTempKey = "FaxNr";
                    oDyn.set_Prop(sTempKey, sTempVal);
                }
                else if (sTempKey == "ContactPhone")
                {
                    sTempKey = "PhoneNr";
                    oDyn.set_Prop(sTempKey, sTempVal);
                }
                else if (sTempKey == "ContactPhone2")
                {
                    sTempKey = "PhoneNr2";
                    oDyn.set_Prop(sTempKey, sTempVal);
                }
            }
            // The values are cached before any check runs. After a failed check, bDraw finds them
            // under this key and redraws the form with what the user entered.
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID.ToString(), oDyn);
            #endregion

            #region Werte prüfen

            // This is the ID that bDraw stored for this element. A value of 0 makes the save below
            // insert a new contact, and any other value updates that contact.
            int lContactID = Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ContactID_" + this.lElementID.ToString());

            #region Check Fields
            int lUBound;
            string sPropName;
            string sCheckValue;
            int lCheckLen;

            
            lUBound = oDyn.lPropertyCount - 1;
            for (i = 0; i <= lUBound; i++)
            {
                oProp = oDyn.get_oProperty(i);
                sName = oProp.sName;
                // A field is required only when the property Check_<field> contains the field's
                // own name. For example, Check_LastName = "LastName" makes LastName required,
                // while a missing or different value skips the field.
                if ( sName == oProps.get_sProp("Check_" + sName, ""))
                {
                    sCheckValue = wfSysTools.DataTypeFunctions.gsCStr(oProp.vntValue);
                    if (sCheckValue.bIsNullOrEmpty())
                    {
                        // Each required-field message can be overridden per field through the
                        // element text CheckField_<field>. Otherwise the generic template is used
                        // with $1 replaced below.
                        sTemp = Base.Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CheckField_" + sName, false);
                        if (sTemp.bIsNullOrEmpty())
                        {
                            sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie einen Wert für das Feld $1 an.", moPortalInfo.sLanguage);
                            // The field label for $1 is looked up in tdWPDataSourceFields under
                            // the data source name ContactPartner, then translated. An unknown
                            // field name gives whatever gsGetDBValue returns for no row.
                            sPropName = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tdWPDataSourceFields",
                                    "DataSourceName='ContactPartner' AND FieldName=" + DataTools.gsStr2Sql(sName),
                                    "", DataSources.ERP);
                            sPropName = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, sPropName, moPortalInfo.sLanguage );
                            sTemp = dorrador.Sys.Tools.StringFunctions.Replace(sTemp, "$1", sPropName, true);
                        }
                        oDyn.set_Prop("ErrorText",  sTemp);
                        moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                        return true;
                    }

                    // The length check is reached only for non-empty values. With CheckLen_Zip = 5
                    // and the value "123", 3 < 5 fails, and the message gets the field label in $1
                    // and 5 in $2.
                    lCheckLen = oProps.get_lProp("CheckLen_" + sName, 0);
                    if (lCheckLen > 0)
                    {
                        if (sCheckValue.Length < lCheckLen )
                        {
                            sTemp = Base.Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CheckFieldLen_" + sName, false);
                            if (sTemp.bIsNullOrEmpty())
                            {
                                sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie im Feld $1 mindestens $2 Zeichen an.", moPortalInfo.sLanguage);
                                sPropName = DataMethods.gsGetDBValue(oClientInfo, "FieldDesc", "tdWPDataSourceFields",
                                        "DataSourceName='ContactPartner' AND FieldName=" + DataTools.gsStr2Sql(sName),
                                        "", DataSources.ERP);
                                sPropName = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, sPropName, moPortalInfo.sLanguage );
                                sTemp = dorrador.Sys.Tools.StringFunctions.Replace(sTemp, "$1", sPropName, true);
                                sTemp = dorrador.Sys.Tools.StringFunctions.Replace(sTemp, "$2", lCheckLen, true);
                            }
                            oDyn.set_Prop("ErrorText", sTemp);
                            moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                            return true;
                        }
                    }
                  
                }
            }

            #endregion

            #region E-Mail prüfen
            // With CheckEMail on, the address must be present, must pass the format check, and
            // must equal the EMailCheck field. That last test is an exact, case-sensitive string
            // comparison.
            if (oProps.get_bProp("CheckEMail", false))
            {
                if (oDyn.get_sProp("EMail", "").bIsNullOrEmpty())
                {
                    sTemp = Base.Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CheckField_EMail", false);
                    if (sTemp.bIsNullOrEmpty())
                        sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie eine E-Mail Adresse an.", moPortalInfo.sLanguage);
                    oDyn.set_Prop("ErrorText", sTemp);
                    moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                    return true;
                }

                if (!wfSysTools.BasicFunctions.gbCheckEmailAdress(oDyn.get_sProp("EMail", "")))
                {
                    sTemp = Base.Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CheckEMailFormatErrText", false);
                    if (sTemp.bIsNullOrEmpty())
                        sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Die angegebene E-Mail Adresse ist nicht gültig.", moPortalInfo.sLanguage);
                    oDyn.set_Prop("ErrorText", sTemp);
                    moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                    return true;
                }

                if (oDyn.get_sProp("EMail", "") != oDyn.get_sProp("EMailCheck", ""))
                {
                    sTemp = Base.Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CheckEMailErrText", false);
                    if (sTemp.bIsNullOrEmpty())
                        sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Die angegebenen E-Mail Adressen stimmen nicht überein.", moPortalInfo.sLanguage );
                    oDyn.set_Prop("ErrorText", sTemp);
                    moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                    return true;
                }
            }
            #endregion

            #region Passwort prüfen
            // The CheckPwd property turns on the empty and match checks below. Editing an existing
            // contact can turn them off again when no old password is sent.
            bool bCheckPwd = oProps.get_bProp("CheckPwd", false);

            // Passwort generieren.
            if (lContactID == 0 && oProps.get_bProp("GeneratePwd", false) )
            {
                // The generated 6-character password is written to both fields so that the match
                // check passes. Later it is saved with gbSetPWD and can be sent by mbSendMail.
                string sNewPwd = wfSysTools.BasicFunctions.gsCreatePassword(6);
                oDyn.set_Prop("PortalPwd", sNewPwd);
                oDyn.set_Prop("PortalPwdCheck", sNewPwd);
            }
            
            // Ändern
            if (lContactID != 0)
            {
                // When no old password is posted, the password change is skipped. Clearing
                // PortalPwd stops gbSetPWD from running later and leaves mbSendMail with an empty
                // password.
                if (oDyn.get_sProp("PortalPwdOld", "").bIsNullOrEmpty())
                {
                    bCheckPwd = false;
                    oDyn.set_Prop("PortalPwd", "");
                    oDyn.set_Prop("PortalPwdCheck", "");
                }
                else if (!FrontendApp.WebPortal.Base.LogInFunctions.gbCheckPWD(moPortalInfo, lContactID, true, oDyn.get_sProp("PortalPwdOld", "")))
                {
                    sTemp = Base.Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CheckPwdErrText", false);
                    if (sTemp.bIsNullOrEmpty())
                        sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Das angegebene Kennwort ist nicht korrekt.", moPortalInfo.sLanguage);
                    oDyn.set_Prop("ErrorText", sTemp);
                    moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                    return true;
                }
            }

            // Passwort prüfen
            if (bCheckPwd)
            {
                // For a new contact without generation, the posted PortalPwd and PortalPwdCheck
                // are tested here only when CheckPwd is set.
                if (oDyn.get_sProp("PortalPwd", "").bIsNullOrEmpty())
                {
                    sTemp = Base.Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CheckField_PortalPwd", false);
                    if (sTemp.bIsNullOrEmpty())
                        sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte geben Sie ein Kennwort an.", moPortalInfo.sLanguage);
                    oDyn.set_Prop("ErrorText", sTemp);
                    moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                    return true;
                }
                if (oDyn.get_sProp("PortalPwd", "") != oDyn.get_sProp("PortalPwdCheck", ""))
                {
                    sTemp = Base.Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CheckPwdErrText", false);
                    if (sTemp.bIsNullOrEmpty())
                        sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Die angegebenen Kennworte stimmen nicht überein.", moPortalInfo.sLanguage);
                    oDyn.set_Prop("ErrorText", sTemp);
                    moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                    return true;
                }
            }
            #endregion
            #endregion End Check

            #region Werte Speichern
            // A non-zero DivisionNr property takes the place of any posted DivisionNr.
            if  (oProps.get_lProp("DivisionNr", 0) != 0)
                oDyn.set_Prop("DivisionNr", oProps.get_lProp("DivisionNr", 0) );

            // Login state is read again from the client info rather than from moPortalInfo. A
            // visitor who is not logged in gets an error and nothing is saved.
            FrontendApp.WebPortal.Base.LogInInfo oLogInInfo= new Base.LogInInfo(oClientInfo);

            if (!oLogInInfo.bLoggedIn)
            {
                sTemp = wfSysMain.Dictionary.gsTranslateUserLanguage(oClientInfo, "Sie sind nicht eingeloggt.", moPortalInfo.sLanguage);
                oDyn.set_Prop("ErrorText", sTemp);
                moPortalInfo.oClientInfo.oErrors.bAdd(sTemp);
                return true;
            }
           
            // The contact is always attached to the logged-in user's address, and this replaces
            // any AddressID that came from the form.
            oDyn.set_Prop("AddressID", oLogInInfo.lAddressID);
            sMsg = "";
            Recordset oRS;
            bool bDoSave;
            if (lContactID == 0)
            {
                // The condition 1=2 matches no row. The recordset only supplies the tdContacts
                // columns used to build the insert expression.
                oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "1=2", "", "", DataSources.ERP);
                oDyn.set_Prop("CreationDate", System.DateTime.Now);
                oDyn.set_Prop("CreationUser", oClientInfo.oClientProperties.sCurrentUser);
                // The match code is "last, first", for example "Miller, Anna". With both names
                // empty it becomes ", ".
                oDyn.set_Prop("Matchcode", oDyn.get_sProp("LastName", "") + ", " + oDyn.get_sProp("FirstName", ""));

                // The change stamps are dropped so that a new row carries only the creation date
                // and user.
                oDyn.gbRemoveProperty("ChangeDate");
                oDyn.gbRemoveProperty("ChangeUser");

                string sInsertFields = "";
                string sInsertValues = "";

                // Save is only attempted when the builder succeeds and returns at least one field.
                // Otherwise lContactID stays 0 and every step that needs an ID is skipped.
                bDoSave = DynamicObjectTools.gbBuildInsertExpression(oClientInfo, oDyn, oRS, "ContactID", ref sInsertFields, ref sInsertValues);
                if (bDoSave && !string.IsNullOrEmpty(sInsertFields))
                {
                    // ContactID is named to the builder as the key. Its new value and the
                    // generated contact number are appended to the field and value lists by hand.
                    lContactID = RecordID.glGetNextRecordID(oClientInfo, "tdContacts");
                    // Kontaktnummer generieren
                    string sContactNumber = msCreateNewContactNumber(oClientInfo, oDyn.get_lProp("AddressID", 0));
                    sInsertFields = sInsertFields + ",ContactID,ContactNumber";
                    sInsertValues = sInsertValues + "," + lContactID.ToString() + "," + DataTools.gsStr2Sql(sContactNumber);

                    // Feld Anrede
                    string sContactTitle = oDyn.get_sProp("ContactTitle", "");
                    // The posted contact title is a name key. It is replaced by its description
                    // from tdContactTitles before being put into the templates below.
                    if (sContactTitle.bIsNotNullOrEmpty())
                    {
                        sContactTitle = DataMethods.gsGetDBValue(oClientInfo, "ContactTitleDesc", "tdContactTitles",
                            "ContactTitleName=" +  DataTools.gsStr2Sql(sContactTitle), ""
                            , DataSources.ERP);
                    }
                    // Both templates come from the address title row selected by AddrTitle. An
                    // empty result skips the matching column.
                    string sFormOfAddress = DataMethods.gsGetDBValue(oClientInfo, "StdFormOfAddress", "tdAddressTitles",
                        "TitleID=" + DataTools.gsStr2Sql( oDyn.get_sProp("AddrTitle", "")), ""
                            , DataSources.ERP);
                    string sContactName = DataMethods.gsGetDBValue(oClientInfo, "StdContactName", "tdAddressTitles",
                        "TitleID=" + DataTools.gsStr2Sql(oDyn.get_sProp("AddrTitle", "")), ""
                            , DataSources.ERP);

                    if (!string.IsNullOrEmpty(sFormOfAddress) )
                    {
                        // If the template has its own $ContactTitle$ slot, the title goes there.
                        // Otherwise it is put in front of the last name; for example, "Dear
                        // $ContactLastName$" with title "Dr." and name "Smith" gives "Dear Dr.
                        // Smith".
                        if (sFormOfAddress.Contains("$ContactTitle$"))
                        {
                            sFormOfAddress = wfSysTools.StringFunctions.Replace(sFormOfAddress, "$ContactLastName$", oDyn.get_sProp("LastName", ""), true);
                            sFormOfAddress = wfSysTools.StringFunctions.Replace(sFormOfAddress, "$ContactTitle$", sContactTitle, true);
                        }
                        else
                        {
                            sFormOfAddress = wfSysTools.StringFunctions.Replace(sFormOfAddress, "$ContactLastName$", sContactTitle + " " + oDyn.get_sProp("LastName", ""), true);
                        }
                        // These replacements close the extra spaces left when the title or a name
                        // is empty, such as "Dear  Smith" becoming "Dear Smith".
                        sFormOfAddress = wfSysTools.StringFunctions.Replace(sFormOfAddress, "   ", " ", true);
                        sFormOfAddress = wfSysTools.StringFunctions.Replace(sFormOfAddress, "  ", " ", true);
                        sInsertFields += ",FormOfAddress" ;
                        sInsertValues += "," + DataTools.gsStr2Sql(sFormOfAddress);
                    }

                    if (!string.IsNullOrEmpty(sContactName))
                    {
                        // The contact name follows the same rule as the form of address. The
                        // difference is that, without a title slot, the title is put in front of
                        // the first name rather than the last name.
                        if (sContactName.Contains("$ContactTitle$"))
                        {
                            sContactName = wfSysTools.StringFunctions.Replace(sContactName, "$ContactLastName$", oDyn.get_sProp("LastName", ""), true);
                            sContactName = wfSysTools.StringFunctions.Replace(sContactName, "$ContactFirstName$", oDyn.get_sProp("FirstName", ""), true);
                            sContactName = wfSysTools.StringFunctions.Replace(sContactName, "$ContactTitle$", sContactTitle, true);
                        }
                        else
                        {
                            sContactName = wfSysTools.StringFunctions.Replace(sContactName, "$ContactLastName$", oDyn.get_sProp("LastName", ""), true);
                            sContactName = wfSysTools.StringFunctions.Replace(sContactName, "$ContactFirstName$", sContactTitle + " " + oDyn.get_sProp("FirstName", ""), true);
                        }
                        sContactName = wfSysTools.StringFunctions.Replace(sContactName, "   ", " ", true);
                        sContactName = wfSysTools.StringFunctions.Replace(sContactName, "  ", " ", true);
                        sInsertFields += ",ContactName";
                        sInsertValues += "," + DataTools.gsStr2Sql(sContactName);
                    }

                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdContacts(" + sInsertFields + ")VALUES(" + sInsertValues + ")");
                }
            }
            else
            {
                // For an update, the recordset holds the current row, so the builder can compare
                // it with the posted values.
                oRS = DataMethods.grsGetDBRecordset(oClientInfo, "*", "tdContacts", "ContactID=" + lContactID.ToString(), "", "", DataSources.ERP);
                bDoSave = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDyn, oRS, "", ref sMsg);

                // The first build only shows whether any column would change. Only in that case
                // are ChangeDate and ChangeUser added and the expression built again, so that the
                // stamps are included.
                if (!string.IsNullOrEmpty(sMsg) & bDoSave)
                {
                    oDyn.set_Prop("ChangeDate", System.DateTime.Now);
                    oDyn.set_Prop("ChangeUser", oClientInfo.oClientProperties.sCurrentUser);
                    // Update-Statement generieren und ausführen
                    sMsg = "";
                    bDoSave = DynamicObjectTools.gbBuildUpdateExpression(oClientInfo, oDyn, oRS, "", ref sMsg);
                    if (bDoSave)
                        DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sMsg, "ContactID=" + lContactID.ToString());
                }
            }

            // An insert that was skipped leaves the ID at 0, so attributes and uploads are written
            // only for a contact that exists.
            if (lContactID > 0)
            {
                #region Attribute
                mSaveContactAttributeValues(ref oDyn, oClientInfo, lContactID);
                #endregion
                // Documents uploaded with this post are stored for the contact under the NAWBlock
                // document type.
                Base.Toolfunctions.gsUploadFormularDocuments(moPortalInfo, (int)FrontendApp.WebPortal.Enums.WebFormDocumentTypes.NAWBlock, lContactID);
            }


            #region PWD ändern oder Zugang einrichten
            // A password is stored only if one is present at this point. That can be a generated
            // one, a posted one that passed the checks, or a posted one that was not checked when
            // CheckPwd is off.
            if (oDyn.get_sProp("PortalPwd", "").bIsNotNullOrEmpty())
            {
                FrontendApp.WebPortal.Base.LogInFunctions.gbSetPWD(moPortalInfo, lContactID, true, oDyn.get_sProp("PortalPwd", ""));

                // Portal-Access setzen
                if (oProps.get_bProp("SetPortalAccess", false))
                {
                    // With SetPortalAccess, the contact is flagged with CMSEntry = -1 and given a
                    // tdCMSUsers row of account type 1050.
                    DataMethods2.glDBUpdate(oClientInfo, "tdContacts", "CMSEntry=-1", "ContactID=" + lContactID.ToString());

                    // The existence checks before each INSERT keep repeated submissions from
                    // adding duplicate user or membership rows.
                    if (!DataMethods.gbDBExists(oClientInfo, "CMSAccount", "tdCMSUsers", "CMSAccountType=1050 AND CMSAccount=" + lContactID.ToString()))
                        DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCMSUsers(CMSAccount,CMSAccountType) VALUES(" + lContactID.ToString() + ",1050)");

                    string sKeyName;
                    int lCatalogID;

                    // A configured PortalAccessGroup is added as a catalog membership without
                    // checking AllowedPermissions.
                    if (oProps.get_lProp("PortalAccessGroup", 0) != 0)
                    {
                        lCatalogID = oProps.get_lProp("PortalAccessGroup", 0);

                        if (!DataMethods.gbDBExists(oClientInfo, "AccountID", "tdCMSUserCatalogMembers", "AccountType=1050 AND AccountID=" + lContactID.ToString() + " AND CatalogID=" + lCatalogID.ToString()))
                            DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCMSUserCatalogMembers(AccountID,AccountType,CatalogID) VALUES(" + lContactID.ToString() + ",1050," + lCatalogID.ToString() + ")");
                    }

                    // Berechtigungen setzen
                    lUBound = oDyn.lPropertyCount - 1;
                    for (i = 0; i <= lUBound; i++)
                    {
                        oProp = oDyn.get_oProperty(i);
                        // A posted field named SetPermission_<catalog name> that is true requests
                        // membership in that catalog. The prefix test ignores case.
                        if (wfSysTools.StringFunctions.LCase(wfSysTools.StringFunctions.Left(oProp.sName, 14)) == "setpermission_" && oDyn.get_bProp(oProp.sName, false))
                        {
                            // Mid here counts from 1, so position 15 is the first character after
                            // the 14-character prefix. For example, "SetPermission_Sales" gives
                            // "Sales".
                            sKeyName = wfSysTools.StringFunctions.Mid(oProp.sName, 15);
                            lCatalogID = DataMethods.glGetDBValue(oClientInfo, "CatalogID", "tdCMSUserCatalogs", "CatalogName=" + DataTools.gsStr2Sql(sKeyName));
                            if (lCatalogID != 0)
                            {
                                // A catalog is granted only if its ID is in the semicolon list
                                // AllowedPermissions. With "3;7" the list becomes ";3;7;", so ID 7
                                // matches ";7;" while ID 37 does not match.
                                if (wfSysTools.StringFunctions.InStr(-1, ";" + oProps.get_sProp("AllowedPermissions", "") + ";", ";" + lCatalogID.ToString() + ";", false) == 0)
                                    lCatalogID = 0;
                            }


                            if (lCatalogID != 0)
                            {
                                if (!DataMethods.gbDBExists(oClientInfo, "AccountID", "tdCMSUserCatalogMembers", "AccountType=1050 AND AccountID=" + lContactID.ToString() + " AND CatalogID=" + lCatalogID.ToString()))
                                    DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdCMSUserCatalogMembers(AccountID,AccountType,CatalogID) VALUES(" + lContactID.ToString() + ",1050," + lCatalogID.ToString() + ")");
                            }
                        }
                    }
                }
            }
            #endregion


            #region Aufgabe anlegen
            // A task is created when either a task user or a team above 0 is configured. This runs
            // whatever value lContactID has at this point.
            if (!string.IsNullOrEmpty(oProps.get_sProp("CreateTaskUser", ""))
                || oProps.get_lProp("CreateTaskTeam", 0) > 0)
                mbCreateTask(oClientInfo, lContactID, oProps.get_sProp("CreateTaskUser", ""), oProps.get_lProp("CreateTaskTeam", 0), oProps);
            #endregion

            #region Info-Mail
            // The info mail with the submitted details needs a saved contact and a configured
            // MailTemplateInfo.
            if (lContactID!=0 && oProps.get_lProp("MailTemplateInfo", 0) != 0)
                mbSendInfoMail(oClientInfo, oDyn);
            #endregion

            #region Ansprechpartner E-Mail
            // The mail to the contact passes on the current PortalPwd, which is empty when no
            // password was set in this request.
            if (lContactID != 0 && oProps.get_lProp("MailTemplate", 0) != 0)
                mbSendMail(oClientInfo, oDyn, lContactID, oDyn.get_sProp("PortalPwd", ""));
            #endregion

            #region Contact Event
            wfSysTools.DynamicObject oTempData;
            oTempData = new wfSysTools.DynamicObject();
            // The after-event receives the contact ID, which is 0 if nothing was inserted, and is
            // raised for every post that passed the checks and login.
            oTempData.set_Prop("ContactID", lContactID);
            oTempData.set_Prop("PortalInfo", moPortalInfo);
            dorrador.Sys.Main.SysEvents.gbRaiseAfterEventObject(oClientInfo, "WebPortal", "CreateContactForm", "", oTempData);
            #endregion

            // bDoSave holds the result of the last insert or update build. When no save was
            // attempted, no success page is set.
            if (bDoSave)
            {
                moPortalInfo.lTargetPage = oProps.get_lProp("TargetPageSuccess", 0);
                if (oProps.get_lProp("TargetPageSuccess", 0) != 0 && oProps.get_bProp("RedirectToTargetPage", false))
                    moPortalInfo.sRedirectLink = Base.Links.gsGetPageLink(moPortalInfo, oProps.get_lProp("TargetPageSuccess", 0));
            }
            return true;
            #endregion
        }

        /// <summary>
        /// Writes every posted Attr_&lt;name&gt; value as an attribute of the contact. It is only
        /// called once a contact ID is known.
        /// </summary>
        private void mSaveContactAttributeValues(ref wfSysTools.DynamicObject oDyn, ClientInfo oClientInfo, int lContactID)
        {
            #region Variables
            int i;
            wfSysTools.DynamicObjectProperty oProp;

            string sAttribName;
            int lAttribType;
            int lUBound;
            #endregion

            if (oDyn == null)
                return;

            lUBound = oDyn.lPropertyCount - 1;
            for (i = 0; i <= lUBound; i++)
            {
                oProp = oDyn.get_oProperty(i);
                sAttribName = oProp.sName;

                #region Attribute
                if (sAttribName.StartsWith("Attr_"))
                {
                    // Replace removes every occurrence of "Attr_" in the name, not just the
                    // prefix. The rest is used as the attribute name.
                    sAttribName = sAttribName.Replace("Attr_", "");
                    lAttribType = DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + sAttribName.gs2Sql());

                    // The attribute type is read from tdAttributes. Checkbox attributes are
                    // converted to a boolean and every other type is passed on unchanged.
                    if (lAttribType == (int)Sys.Data.PublicEnums.wfEnumAttributeType.wfCheckBox)
                        BusinessTasks.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, (int)BusinessTasks.Enums.AccountTypes.Contacts, lContactID, sAttribName, wfSysTools.DataTypeFunctions.gbCBool(oProp.vntValue));
                    else
                        BusinessTasks.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, (int)BusinessTasks.Enums.AccountTypes.Contacts, lContactID, sAttribName, oProp.vntValue);
                }
                #endregion
            }
        }

        /// <summary>
        /// Runs when the element is inserted and sets its data source to ContactPartner. This is
        /// the same name used for the field label lookup in tdWPDataSourceFields.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, "DataSource", "ContactPartner");

            return true;
        }

        #region Aufgabe
        /// <summary>
        /// Creates and saves a task for the contact, assigned to the given team and/or user. The
        /// start and due dates are both today. It returns true whether or not the save worked.
        /// </summary>
        private bool mbCreateTask(ClientInfo oClientInfo, int lContactID, string sTaskUser, int lTaskTeamID, dorrador.Sys.Tools.DynamicObject oProps)
        {
            dorrador.BusinessTasks.Base.General.Task oTask = new dorrador.BusinessTasks.Base.General.Task();
            oTask.gbNew(oClientInfo);
            var oDynTask = oTask.oMember;
            if (lTaskTeamID > 0)
                oDynTask.set_Prop("TaskTeam", lTaskTeamID);
            if (!string.IsNullOrEmpty(sTaskUser))
                oDynTask.set_Prop("UserName", sTaskUser);

            oDynTask.set_Prop("CreatorName",  oClientInfo.oClientProperties.sCurrentUser);
            oDynTask.set_Prop("TaskDate", System.DateTime.Today);
            oDynTask.set_Prop("TaskDueDate", System.DateTime.Today);
            oDynTask.set_Prop("CreationDate", DataTools.gsDateTime2Sql(System.DateTime.Now));
            oDynTask.set_Prop("TaskType", (int)Sys.Data.PublicEnums.wfEnumTaskType.Task);
            // The task command links the task to the contact as "Contacts;<ID>".
            oDynTask.set_Prop("TaskCommand", "Contacts;" + lContactID.ToString());
            string sText = wfSysMain.Entities.gsGetEntityDesc(oClientInfo, "Contacts", lContactID, 3);
            // In CreateTaskDesc, $1 is replaced by the contact's entity description. The result is
            // cut to its first 200 characters.
            oDynTask.set_Prop("TaskDesc", dorrador.Sys.Tools.StringFunctions.Left(dorrador.Sys.Tools.StringFunctions.Replace(oProps.get_sProp("CreateTaskDesc", ""), "$1", sText, true), 200));
            oTask.glSave(oClientInfo, false, false);

            return true;
        }
        #endregion

        #region Info-Mail
        /// <summary>
        /// Sends an internal notice: the MailTemplateInfo template text followed by name, company,
        /// phone, e-mail and request text from the posted values. The result of gbSaveMail is
        /// returned.
        /// </summary>
        private bool mbSendInfoMail(wfSysData.ClientInfo oClientInfo, wfSysTools.DynamicObject oDyn)
        {
            dorrador.Sys.Tools.FastString osHTML = new dorrador.Sys.Tools.FastString();
            string sMailSubject = "";
            string sMailBody = "";

            string sFrom = "";

            #region Template Anschreiben

            osHTML.bAppend(BusinessTasks.Base.MailTools.MailTools.gsGetTemplateText(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), null, ref sMailSubject, ref sMailBody));
            osHTML.bAppend("<br><br>");
            osHTML.bAppend(wfSysMain.Dictionary.gsTranslate(oClientInfo, "Name") + ": " +  oDyn.get_sProp("AddrTitle","") + " " + oDyn.get_sProp("ContactTitle","") + " " +
                oDyn.get_sProp("FirstName","") + " " + oDyn.get_sProp("LastName","") + "<br>");
            osHTML.bAppend(wfSysMain.Dictionary.gsTranslate(oClientInfo, "Firma") +  ": " + oDyn.get_sProp("Name1","") + "<br>");
            osHTML.bAppend(wfSysMain.Dictionary.gsTranslate(oClientInfo, "Telefon") + ": " + oDyn.get_sProp("PhoneNr", "") + "<br>");
            osHTML.bAppend(wfSysMain.Dictionary.gsTranslate(oClientInfo, "E-Mail") + ": " + oDyn.get_sProp("EMail", "") + "<br>");
            osHTML.bAppend(wfSysMain.Dictionary.gsTranslate(oClientInfo, "Anfage") + ": " + oDyn.get_sProp("SalesContactText", "") + "<br>");
            osHTML.bAppend("<br><br>");

            wfSysTools.Collection oTo = new wfSysTools.Collection();
            wfSysTools.Collection oCCs = new wfSysTools.Collection();
            wfSysTools.Collection oBCCs = new wfSysTools.Collection();
            
            string sAdresses = "";
            string sCCs = "";
            string sBCCs = "";

            // The recipients are the MailTemplateInfoTo property followed by the template's To
            // addresses, joined with semicolons. CC and BCC come only from the template.
            sAdresses = oProps.get_sProp("MailTemplateInfoTo", "");
            BusinessTasks.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0),  ref oTo, ref oCCs, ref oBCCs);
            foreach (wfSysEmail.EMailAddress oAddr in oTo)
            {
                if (sAdresses.bIsNotNullOrEmpty())
                    sAdresses = sAdresses + ";";
                sAdresses = sAdresses + oAddr.sAddress;
            }

            BusinessTasks.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref oTo, ref oCCs, ref oBCCs);
            foreach (wfSysEmail.EMailAddress oAddr in oCCs)
            {
                if (sCCs.bIsNotNullOrEmpty())
                    sCCs = sCCs + ";";
                sCCs = sCCs + oAddr.sAddress;
            }

            BusinessTasks.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplateInfo", 0), ref oTo, ref oCCs, ref oBCCs);
            foreach (wfSysEmail.EMailAddress oAddr in oBCCs)
            {
                if (sBCCs.bIsNotNullOrEmpty())
                    sBCCs = sBCCs + ";";
                sBCCs = sBCCs + oAddr.sAddress;
            }

            // The sender is the template's From address. If that is empty, the submitter's e-mail
            // is used, and if that is also empty, the default sender.
            sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates", "MailTemplateID=" + oProps.get_lProp("MailTemplateInfo", 0).ToString());
            if (sFrom.bIsNullOrEmpty())
                sFrom = oDyn.get_sProp("EMail", "");

            if (sFrom.bIsNullOrEmpty())
                sFrom = wfSysEmail.EMailAddress.GetDefaultFromEMail(moPortalInfo.oClientInfo);

            int lCommentID;
            int lContactCommentID;

            bool bOK;

            lCommentID = 0;
            lContactCommentID = 0;

            bOK = BusinessTasks.Base.MailTools.MailTools.gbSaveMail(oClientInfo,
                                           ref lCommentID, ref lContactCommentID, sFrom,
                                           sAdresses, sCCs,
                                           sBCCs, sMailSubject, osHTML.sString, 0, true);

            #endregion

            return bOK;

        }
        #endregion
        #region E-Mail mit Zugangsdaten (Passwort) senden
        /// <summary>
        /// E-Mail an Ansprechpartner senden, um die Zugangsdaten (Portal-Zugang) anzugeben
        /// </summary>
        private bool mbSendMail(wfSysData.ClientInfo oClientInfo, wfSysTools.DynamicObject oDyn, int lContactID, string sPwd)
        {
            // Sends the contact the MailTemplate mail with the portal password. Before sending, a
            // before-event can change its subject and body, and the password placeholders are
            // filled afterwards.
            wfSysTools.FastString osHTML = new wfSysTools.FastString();
            string sMailSubject = "";
            string sMailBody = "";


            #region E-Mail-Empfänger hinzufügen und an Event übergeben

            // The recipient object is built from the stored contact and its address. It supplies
            // the template with context and provides the fallback To address.
            wfSysEmail.EMailAddress oEMailAddress = new wfSysEmail.EMailAddress();
            oEMailAddress.lAddressID = DataMethods.glGetDBValue(oClientInfo, "AddressID", "tdContacts", "ContactID=" + lContactID.ToString());

            oEMailAddress.lContactID = lContactID;
            oEMailAddress.SetEMail(oClientInfo);
            oEMailAddress.SetEMailAlias(oClientInfo);

            wfSysTools.DynamicObject oTemp;
            int lMailTemplateID;
            string sSignature = "";

            lMailTemplateID = oProps.get_lProp("MailTemplate", 0);
            oTemp = new wfSysTools.DynamicObject();
            oTemp.set_Prop("AddressID", oEMailAddress.lAddressID);
            oTemp.set_Prop("ContactID", oEMailAddress.lContactID);
            oTemp.set_Prop("Pwd", sPwd);
            // oTemp is the data passed to the ContactPartnerMail before-event. The subject and
            // body are read back from it, so any change made by a handler is what gets sent.
            oTemp.set_Prop("MailTemplateID", lMailTemplateID);

            sMailBody = BusinessTasks.Base.MailTools.MailTools.gsGetTemplateText(oClientInfo, lMailTemplateID, oEMailAddress, ref sMailSubject, ref sSignature);

            oTemp.set_Prop("MailBody", sMailBody);
            oTemp.set_Prop("MailSubject", sMailSubject);
            oTemp.set_Prop("PortalInfo", moPortalInfo);

            wfSysMain.SysEvents.gbRaiseBeforeEventObject(oClientInfo, "WebPortal", "ContactPartnerMail", "", oTemp);

            sMailSubject = oTemp.get_sProp("MailSubject", "");
            osHTML.bAppend(oTemp.get_sProp("MailBody", ""));

            #endregion

            wfSysTools.Collection oTos = new wfSysTools.Collection();
            wfSysTools.Collection oCCs = new wfSysTools.Collection();
            wfSysTools.Collection oBCCs = new wfSysTools.Collection();

            string sFrom;
            string sTo = "";
            string sCC = "";
            string sBCC = "";

            // The posted e-mail is preferred over the address stored for the contact. The
            // template's To addresses are appended with semicolons.
            sTo = oDyn.get_sProp("EMail", "");
            if (sTo.bIsNullOrEmpty())
                sTo = oEMailAddress.sAddress;

            BusinessTasks.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplate", 0), ref oTos, ref oCCs, ref oBCCs);
            // Empfänger
            foreach (wfSysEmail.EMailAddress oAddr in oTos)
            {
                if (sTo.bIsNotNullOrEmpty())
                    sTo = sTo + ";";
                sTo = sTo + oAddr.sAddress;
            }

            BusinessTasks.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplate", 0), ref oTos, ref oCCs, ref oBCCs);
            foreach (wfSysEmail.EMailAddress oAddr in oCCs)
            {
                if (sCC.bIsNotNullOrEmpty())
                    sCC = sCC + ";";
                sCC = sCC + oAddr.sAddress;
            }

            BusinessTasks.Base.MailTools.MailTools.gbGetTemplateAdresses(oClientInfo, oProps.get_lProp("MailTemplate", 0), ref oTos, ref oCCs, ref oBCCs);
            foreach (wfSysEmail.EMailAddress oAddr in oBCCs)
            {
                if (sBCC.bIsNotNullOrEmpty())
                    sBCC = sBCC + ";";
                sBCC = sBCC + oAddr.sAddress;
            }

            // If the template has no From address, the default sender is used. Unlike the info
            // mail, the contact's address is never used as sender.
            sFrom = DataMethods.gsGetDBValue(oClientInfo, "MailTemplateFrom", "tdMailTemplates",
                "MailTemplateID=" + oProps.get_lProp("MailTemplate", 0).ToString());

            if (sFrom.bIsNullOrEmpty())
                sFrom = wfSysEmail.EMailAddress.GetDefaultFromEMail(moPortalInfo.oClientInfo);

            // The password is put in after the event, under either placeholder, so handlers only
            // see the placeholders. An empty sPwd removes them.
            osHTML.bReplace("$Password$", sPwd );
            osHTML.bReplace("$Login_PWDMailPWD$", sPwd);

            int lCommentID;
            int lContactCommentID;
            bool bOK;

            lCommentID = 0;
            lContactCommentID = 0;

            bOK = BusinessTasks.Base.MailTools.MailTools.gbSaveMail(oClientInfo, 
                                            ref lCommentID, ref lContactCommentID, sFrom,
                                            sTo, sCC,
                                            sBCC, sMailSubject, osHTML.sString, 0, true);

            return bOK;
        }
        #endregion
        #region Funktionen

        /// <summary>
        /// Creates the next contact number for an address as &lt;AddressNumber&gt;.&lt;n&gt;. Here
        /// n is one more than the highest numeric suffix among the address's existing contacts.
        /// </summary>
        private string msCreateNewContactNumber(ClientInfo oClientInfo, int lAddressID)
        {
            dorrador.Sys.Data.Recordset oRS;
            string sNrBase;
            int lCount = 0;
            int lTemp = 0;

            // The base is the address number. An unknown address ID gives whatever gsGetDBValue
            // returns for no row.
            sNrBase = DataMethods.gsGetDBValue(oClientInfo, "AddressNumber", "tdAddresses", "AddressID=" + lAddressID.ToString());


            oRS = DataMethods.grsGetDBRecordset(oClientInfo, "ContactNumber", "tdContacts", "AddressID=" + lAddressID.ToString());


            // With no contacts yet, the first number is the base followed by ".1".
            if (oRS.EOF)
                return sNrBase + ".1";
            else
            {
                while (!oRS.EOF)
                {
                    try
                    {
                        lTemp = 0;
                        // The "<base>." part is removed and the rest converted to an integer.
                        // lTemp is reset first and errors are caught, so a suffix that will not
                        // convert counts as 0 and does not raise the maximum.
                        lTemp = wfSysTools.DataTypeFunctions.glCInt(wfSysTools.StringFunctions.Replace(oRS["ContactNumber"].sValue, sNrBase + ".", "", true));
                    }
                    catch { }
                    if (lTemp > lCount)
                        lCount = lTemp;

                    oRS.MoveNext();
                }

                // For example, base "10023" with existing "10023.1" and "10023.4" gives the
                // maximum 4 and returns "10023.5".
                return sNrBase + "." + (lCount + 1).ToString(); 
            }
        }
        #endregion
    }
}
