/*
 * Edits one address record through a posted HTML form. bDraw resolves the address through
 * mlGetAddressID and takes the working values from this element's session cache entry, or loads
 * them from tdAddresses if there is none. It writes a multipart form with the child field elements
 * and a save button, plus a cancel button outside AJAX containers. bExecuteCmd handles the post:
 * cancel drops the cached values, while save copies the posted fields into a DynamicObject, caches
 * it and validates required fields, minimum lengths and email. A valid save then updates the
 * address, attribute values, customer taxation and industry sectors, raises an after-event and
 * sets the redirect page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Shop;
using dorrador.BusinessTasks.Base.Attributes;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    /// <summary>
    /// Behaviour is driven by element properties: AddressOrigin, InAJAXContainer, SSL, the format
    /// properties, the Check_ and CheckLen_ rules and the success and cancel target pages.
    /// </summary>
    public class AddressEditForm : Base.WPElement
    {
        #region public override bool bDraw(FastString osHTML)
        /// <summary>
        /// Returns false only when the properties cannot be read, and an address ID of 0 returns
        /// true with nothing written.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps())
                return false;
            else
            {                
                // Open the Address, the Address ID depends on the Property AddressOrigin 
                // 0 = AddressID of the logged in user
                // 1 = AddressID, that is transmitted in the WebPortalParameters
                // 2 = ContactID, that is transmitted in the WebPortalParameters, the AddressID of this Contact ist used
                // 3 = LeadID, that is transmitted in the WebPortalParameters, the AddressID of this Lead ist used

                // --------------------------------------------------------
                // Open the Address
                // --------------------------------------------------------
                int lAddressID = mlGetAddressID();
                // mlGetAddressID yields 0 for an unknown AddressOrigin, a missing parameter or a
                // contact or lead without an address, so the element then renders nothing.
                if (lAddressID == 0)
                    return true;

                // Read TranslatedTexts
                string sCmdSend = gsGetShortText("CmdSend");
                // Button captions come from the element's short texts, and empty captions are
                // replaced by translated defaults just before each button is written.
                string sCmdCancel = gsGetShortText("CmdCancel");
                // InAJAXContainer suppresses the cancel button here and makes bExecuteCmd treat
                // every post as save.
                bool bMiniForm = oProps.get_bProp("InAJAXContainer", false);



                // ------------------------------------------------------------
                // Read the formats and the form link
                // ------------------------------------------------------------
                string sFormat;
                string sFormatButtonSend;
                string sFormatButtonCancel;
                sFormatButtonSend = oProps.get_sProp("WPFormatButtonSendExt", "");
                // Each format prefers the extended WPFormat...Ext property and falls back to the
                // matching Class property when that is empty.
                if (sFormatButtonSend.bIsNullOrEmpty())
                    sFormatButtonSend = oProps.get_sProp("ClassButtonSend", "");
                sFormatButtonCancel = oProps.get_sProp("WPFormatButtonCancelExt", "");
                if (sFormatButtonCancel.bIsNullOrEmpty())
                    sFormatButtonCancel = oProps.get_sProp("ClassButtonCancel", "");
                sFormat = oProps.get_sProp("WPFormatExt", "");
                if (sFormat.bIsNullOrEmpty())
                    sFormat = oProps.get_sProp("Class", "");


                
                // --------------------------------------------------------
                // Copy the Data from the SessionCache into an DynamicObj.
                // --------------------------------------------------------
                var oDyn = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal","Form","CurrentDynValues_" + lElementID.ToString());
                // A cached object exists when an earlier save of this element stored the posted
                // values, for example after a failed validation, so the user's input is shown
                // again instead of the stored row.
                if (oDyn == null)
                {
                    oDyn = new DynamicObject();
                    // Only the columns listed for the Addresses data source are read, for the row
                    // whose AddressID matches.
                    string sSQLFields = DataSourceFunctions.gsGetDataSourceSQLFields(moPortalInfo, "Addresses", string.Empty);
                    oDyn.gbInit(dorrador.Sys.Data.DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, sSQLFields,
                        "tdAddresses", "AddressID=" + lAddressID.ToString(), "", "", wfEnumDataSources.Backoffice));
                }
                // The chosen values are stored under the shared CurrentDynValues key, and
                // CurrentRecord is reset to null, both before bDrawChildElements runs further
                // down.
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form","CurrentDynValues", oDyn);
                moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);

                
                // Draw the Form

                // DIV
                osHTML.bAppend("<div");
                osHTML.bAppend(" id=\"" + sElementName + "\"");
                if (sFormat.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sFormat + "\"");
                osHTML.bAppend(">" + StringFunctions.vbCrLf());

                // Get the Action URL
                var sAction = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, oProps.get_bProp("SSL", false));

                // FORM
                osHTML.bAppend("<form id=\"frm" + sElementName + "\" enctype=\"multipart/form-data\" method=\"post\" action=\"" + sAction + "\">");

                // -- FIELDS --
                bDrawChildElements(osHTML);

                // -- BUTTONS --

                // Submit Button
                if (sCmdSend.bIsNullOrEmpty())
                    sCmdSend = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Absenden", moPortalInfo.sLanguage);
                // Both buttons share the name action, so only the clicked one is posted, and its
                // value save or cancel selects the branch in bExecuteCmd.
                osHTML.bAppend("<button type=\"submit\" name=\"action\" value=\"save\"");
                if (sFormatButtonSend.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sFormatButtonSend + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sCmdSend);
                osHTML.bAppend("</button>");

                // Cancel Button
                if (!bMiniForm)
                {
                    // The cancel button exists only outside AJAX containers, matching bExecuteCmd,
                    // which does not read action there.
                    if (sCmdCancel.bIsNullOrEmpty())
                        sCmdCancel = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Abbrechen", moPortalInfo.sLanguage);
                    osHTML.bAppend("<button type=\"submit\" name=\"action\" value=\"cancel\"");
                    if (sFormatButtonCancel.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sFormatButtonCancel + "\"");
                    osHTML.bAppend(">");
                    osHTML.bAppend(sCmdCancel);
                    osHTML.bAppend("</button>");
                }
                
                // The hidden field carries this element's ID as txtWebPortalCmd and is the last
                // field of the form; the save loop in bExecuteCmd stops one field before the end.
                osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
                // END OF FORM
                osHTML.bAppend("</form>");

                // END OF DIV
                osHTML.bAppend("</div>");

                return true;
            }
        }
        #endregion

        #region private int mlGetAddressID()
        /// <summary>
        /// Any AddressOrigin other than 0 to 3 leaves the result at 0, which both callers treat as
        /// nothing to do.
        /// </summary>
        private int mlGetAddressID()
        {
            var lAddressID = 0;

            switch (oProps.get_lProp("AddressOrigin", 0))
            {
                case 0:
                    // AddressID of the logged in user
                    lAddressID = moPortalInfo.oLogInInfo.lAddressID;
                    break;

                case 1:
                    // AddressID, that is transmitted in the WebPortalParameters
                    lAddressID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "AddressID");
                    break;

                case 2:
                    // ContactID, that is transmitted in the WebPortalParameters
                    var lContactID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ContactID");
                    // A contact ID of 0 or below skips the lookup and the result stays 0; for
                    // example, ContactID 42 reads tdContacts.AddressID where ContactID=42.
                    if (lContactID > 0)
                        lAddressID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "AddressID", "tdContacts", "ContactID=" + lContactID.ToString());
                    break;

                case 3:
                    // LeadID, that is transmitted in the WebPortalParameters
                    var lLeadID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "LeadID");
                    if (lLeadID > 0)
                        lAddressID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "AddressID", "tdLeads", "LeadID=" + lLeadID.ToString());
                    break;
            }

            return lAddressID;
        }
        #endregion

        #region public override bool bExecuteCmd()
        /// <summary>
        /// Returns false only when the properties cannot be read, and validation failures return
        /// true after adding messages to the client's error list.
        /// </summary>
        public override bool bExecuteCmd()
        {
            if (!bReadProps())
                return false;
            else
            {
                bool bMiniForm = oProps.get_bProp("InAJAXContainer", false);

                string sCmd = string.Empty;
                if (bMiniForm)
                    sCmd = "save";
                else
                    sCmd = moPortalInfo.oRequest.Params.GetValues("action")[0];
                Int32 lTargetPage = 0;
                string sUpdateExpression = "";
                DynamicObject oUpdates = new DynamicObject();

                var bEMailCheck = false;
                var bEMail = false;

                // Open the Address, the Address ID depends on the Property AddressOrigin 
                // 0 = AddressID of the logged in user
                // 1 = AddressID, that is transmitted in the WebPortalParameters
                // 2 = ContactID, that is transmitted in the WebPortalParameters, the AddressID of this Contact ist used
                // 3 = LeadID, that is transmitted in the WebPortalParameters, the AddressID of this Lead ist used
                var lAddressID = mlGetAddressID();
                // With no resolvable address, nothing is saved and no redirect page is set.
                if (lAddressID == 0)
                    return true;

                // --------------------------------------------------------
                // --> CANCEL = Clear Session Cache
                // --------------------------------------------------------
                if (sCmd == "cancel")
                {
                    // Dropping the cached values makes the next bDraw load the stored row again,
                    // and with no TargetPageCancel the current page is used below.
                    moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal","Form", "CurrentDynValues_" + lElementID.ToString());
                    lTargetPage = oProps.get_lProp("TargetPageCancel", 0);
                }

                // --------------------------------------------------------
                // --> SAVE
                // --------------------------------------------------------
                else if (sCmd == "save")
                {
                    // --------------------------------------------------------
                    // Copy the User Input into an DynamicObj.
                    // --------------------------------------------------------
                    string sValue = string.Empty;
                    // The loop stops before the last posted field, which for a form drawn by bDraw
                    // is the hidden txtWebPortalCmd input, while the action button value is still
                    // copied; each value passes through gbRemoveXSS before it is stored.
                    for (var i = 0; i <= moPortalInfo.oRequest.Form.Count - 2; i++)
                    {
                        sValue = moPortalInfo.oRequest.Form[i];
                        StringFunctions.gbRemoveXSS(ref sValue);

                        // Only the presence of EMail and EMailCheck is recorded here, and their
                        // values are checked after the required-field rules.
                        if (moPortalInfo.oRequest.Form.Keys[i] == "EMailCheck")
                            bEMailCheck = true;
                        if (moPortalInfo.oRequest.Form.Keys[i] == "EMail")
                            bEMail = true;

                        // The form names AddressPhone and AddressFax are stored under the column
                        // names PhoneNr and FaxNr before the update expression is built against
                        // tdAddresses.
                        if (moPortalInfo.oRequest.Form.Keys[i] == "AddressPhone")
                        {
                            oUpdates.set_Prop("PhoneNr", sValue);
                        }
                        else if (moPortalInfo.oRequest.Form.Keys[i] == "AddressFax")
                        {
                            oUpdates.set_Prop("FaxNr", sValue);
                        }
                        else
                        {
                            // Every other posted key, including action and any Attr_ or
                            // wfAddressIndustrySector_ field, is stored under its form name, and
                            // the helper methods pick those prefixes out later.
                            oUpdates.set_Prop(moPortalInfo.oRequest.Form.Keys[i], sValue);
                        }

                        
                    }


                    // --------------------------------------------------------
                    // Create the Update SQL
                    // --------------------------------------------------------
                    var rs = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "*", "tdAddresses",
                                                                              "AddressID=" + lAddressID.ToString(), "", "",
                                                                              wfEnumDataSources.Backoffice);
                    // The whole stored row is read and passed with the posted values, and the
                    // expression written into sUpdateExpression is later searched for "EMail ="
                    // and "Country = " to see which columns it sets.
                    DynamicObjectTools.gbBuildUpdateExpression(moPortalInfo.oClientInfo, oUpdates,
                        rs, "AddressID, EMailCheck", ref sUpdateExpression);

                    // After the expression is built the form names are added back, so the cached
                    // object also holds AddressPhone and AddressFax for redisplay by bDraw; empty
                    // numbers are not copied.
                    if (!string.IsNullOrEmpty(oUpdates.get_sProp("PhoneNr", "")))
                    {
                        oUpdates.set_Prop("AddressPhone", oUpdates.get_sProp("PhoneNr", ""));
                    }

                    if (!string.IsNullOrEmpty(oUpdates.get_sProp("FaxNr", "")))
                    {
                        oUpdates.set_Prop("AddressFax", oUpdates.get_sProp("FaxNr", ""));
                    }

                    // Caching happens before validation, so a rejected post still shows the user's
                    // input on the next draw.
                    moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form","CurrentDynValues_" + lElementID.ToString(), oUpdates);

                    // --------------------------------------------------------
                    // Check if there are any fields for which there must be 
                    // an input - if not then the error message will be returned.
                    // --------------------------------------------------------
                    string sErrMessage = "";
                    // A field is required when the element has a property Check_<field> whose
                    // value is that field name, for example Check_City = City. The first failing
                    // field adds one message and ends the method without saving or setting a
                    // redirect.
                    for (var i = 0; i <= oUpdates.lPropertyCount - 1; i++)
                    {
                        var oProp = oUpdates.get_oProperty(i);
                        var sFieldName = oProp.sName;

                        if (sFieldName == oProps.get_sProp("Check_" + sFieldName, ""))
                        {
                            var sCheckValue = DataTypeFunctions.gsCStr(oProp.vntValue);

                            // Empty
                            if (sCheckValue.bIsNullOrEmpty())
                            {
                                // Message aus Properties lesen
                                sErrMessage = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckField_" + sFieldName); 
                                if (sErrMessage.bIsNullOrEmpty())
                                {
                                    sErrMessage = Dictionary.gsTranslateUserLanguage(
                                        moPortalInfo.oClientInfo,
                                        "Bitte geben Sie einen Wert für das Feld $1 an."
                                        , moPortalInfo.sLanguage);
                                    var sLabel = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "FieldDesc", "tdWPDataSourceFields",
                                        "DataSourceName='Addresses' AND FieldName=" +
                                        DataTools.gsStr2Sql(sFieldName));
                                    sLabel = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sLabel, moPortalInfo.sLanguage);
                                    sErrMessage = sErrMessage.Replace("$1", sLabel);
                                }
                                moPortalInfo.oClientInfo.oErrors.bAdd(sErrMessage);
                                
                                // Leave the Functions without any changes from WP
                                return true;                                
                            }

                            // Min Length
                            var lMinLen = oProps.get_lProp("CheckLen_" + sFieldName, 0);
                            if (lMinLen > 0 && StringFunctions.Len(sCheckValue) < lMinLen)
                            {
                                // Message aus Properties lesen
                                sErrMessage = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CheckFieldLen_" + sFieldName);
                                if (sErrMessage.bIsNullOrEmpty())
                                {
                                    sErrMessage = Dictionary.gsTranslateUserLanguage(
                                        moPortalInfo.oClientInfo,
                                        "Bitte geben Sie im Feld $1 mindestens $2 Zeichen an.", moPortalInfo.sLanguage);
                                    var sLabel = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "FieldDesc", "tdWPDataSourceFields",
                                        "DataSourceName='Addresses' AND FieldName=" +
                                        DataTools.gsStr2Sql(sFieldName));
                                    sLabel = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sLabel, moPortalInfo.sLanguage);
                                    sErrMessage = sErrMessage.Replace("$1", sLabel);
                                    sErrMessage = sErrMessage.Replace("$2", lMinLen.ToString()); 
                                }
                                moPortalInfo.oClientInfo.oErrors.bAdd(sErrMessage);
                                
                                // Leave the Functions without any changes from WP
                                return true;
                            }
                        }
                    }


                    // --------------------------------------------------------
                    // Check if a valid email address was specified
                    // --------------------------------------------------------
                    bool EmailValid = true;
                    var sEMail = oUpdates.get_sProp("EMail", "");
                    var sEMailCheck = oUpdates.get_sProp("EMailCheck", "");

                    // A posted but empty EMail is an error, and any non-empty value must also pass
                    // gbCheckEmailAdress.
                    if (bEMail)
                    {
                        if (string.IsNullOrEmpty(sEMail))
                        {
                            EmailValid = false;
                            moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(
                                                                moPortalInfo.oClientInfo,
                                                                "Bitte geben Sie eine E-Mail Adresse an."
                                                                , moPortalInfo.sLanguage));  
                        }
                    }

                    if(!string.IsNullOrEmpty(sEMail) && !BasicFunctions.gbCheckEmailAdress(sEMail))
                    {
                        EmailValid = false;
                        moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(
                                                        moPortalInfo.oClientInfo,
                                                        "Die angegebene E-Mail Adresse ist nicht gültig."
                                                        , moPortalInfo.sLanguage));  
                    }

                    // The confirmation field is compared only when it was posted and the update
                    // expression assigns EMail; otherwise EMailCheck is ignored.
                    if (bEMailCheck)
                    {
                        if (sUpdateExpression.Contains("EMail ="))
                        {
                            // if the E-Mail address has been changed then check the two entries
                            if (sEMail != sEMailCheck)
                            {
                                EmailValid = false;
                                moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(
                                                                moPortalInfo.oClientInfo,
                                                                "Die angegebenen E-Mail Adressen stimmen nicht überein."
                                                                , moPortalInfo.sLanguage));  
                            }
                        }
                    }
                        

                    // --------------------------------------------------------
                    // Update the Database and get redirect link
                    // --------------------------------------------------------
                    if (EmailValid)
                    {
                        // This point is reached only when the email checks passed; otherwise all
                        // writes, the event and the upload are skipped, and with lTargetPage still
                        // 0 the redirect goes to the current page. An empty expression writes no
                        // column, but the steps below still run.
                        if (!string.IsNullOrEmpty(sUpdateExpression))
                        {
                            dorrador.Sys.Data.DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdAddresses",
                                sUpdateExpression, "AddressID=" + lAddressID.ToString());
                        }

                        //Save AttributeValues
                        mSaveAddressAttributeValues(ref oUpdates, moPortalInfo.oClientInfo, lAddressID); 

                        // Assign this customer to the taxation of the selected country
                        if (sUpdateExpression.Contains("Country = ") && oUpdates.bPropExists("Country"))
                        {
                            // Runs only when the expression assigns Country and the posted object
                            // holds a non-blank country. Every customer linked to this address
                            // gets the Taxation of a template customer chosen by country and by
                            // whether that customer has an EU VAT number. A template ID of 0
                            // leaves that customer unchanged.
                            var sCountry = oUpdates.get_sProp("Country", "");
                            if (!string.IsNullOrWhiteSpace(sCountry))
                            {
                                var rsCustomers = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "CustomerID,EUVATNumber", "tdCustomers",
                                "AddressID=" + lAddressID.ToString(), "", "", wfEnumDataSources.Backoffice);
                                while (!rsCustomers.EOF)
                                {
                                    var lTemplateCustomerID = ShopFunctions.glGetTemplateCustomerID(moPortalInfo,
                                        0, sCountry, !string.IsNullOrWhiteSpace(rsCustomers[1].sValue));
                                    if (lTemplateCustomerID > 0)
                                    {
                                        var lTaxation = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "Taxation", "tdCustomers",
                                            "CustomerID=" + lTemplateCustomerID);

                                        dorrador.Sys.Data.DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdCustomers",
                                            "Taxation=" + lTaxation, "CustomerID=" + rsCustomers[0].lValue);
                                    }
                                    // MoveNext runs for every row, including rows without a
                                    // template, so the loop reaches EOF.
                                    rsCustomers.MoveNext();
                                }
                            }
                        }


                        if (lAddressID > 0)
                            mSaveIndustrySectors(ref oUpdates, moPortalInfo.oClientInfo, lAddressID);

                        // The after-event receives the portal info, all posted values and the
                        // address ID in one DynamicObject, after every database write of the save.
                        var oDyn = new DynamicObject();
                        oDyn.set_Prop("PortalInfo", moPortalInfo);
                        oDyn.set_Prop("FormData", oUpdates);
                        oDyn.set_Prop("AddressID", lAddressID);
                        SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal", "AddressEditForm",
                            string.Empty, oDyn);

                        // With TargetPageSuccess unset, the redirect below falls back to the
                        // current page.
                        lTargetPage = oProps.get_lProp("TargetPageSuccess", 0);
                    }

                    // Upload documents
                    if (EmailValid)
                        Base.Toolfunctions.gsUploadFormularDocuments(moPortalInfo, 1,
                                               lAddressID);
                }


                // --------------------------------------------------------
                // Go to the next Page, Set LinkURL
                // --------------------------------------------------------
                if (lTargetPage == 0)
                    lTargetPage = moPage.lCurrentPageID;
                // If both the chosen target and the current page ID are 0, no redirect page or
                // link is set.
                if (lTargetPage > 0)
                {
                    moPortalInfo.lTargetPage = lTargetPage;
                    // The link is built from the page ID just stored on the portal info, so both
                    // describe the same page.
                    moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, moPortalInfo.lTargetPage);
                }
                return true;
            }
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Each posted field named wfAddressIndustrySector_&lt;id&gt; maps to one tdAddressSectors
        /// row: a value containing "on" inserts the row if it is missing, and any other value
        /// deletes it. For example, wfAddressIndustrySector_7 = on links sector 7 to the address
        /// once, however often the form is saved. Suffixes that do not convert to a positive number
        /// are ignored.
        /// </summary>
        private void mSaveIndustrySectors(ref DynamicObject oDyn, ClientInfo oClientInfo, int lAddressID)
        {
            if (oDyn == null) return;

            for (var i = 0; i <= oDyn.lPropertyCount - 1; i++)
            {
                var oProp = oDyn.get_oProperty(i);
                var sFieldName = oProp.sName;
                if (sFieldName.StartsWith("wfAddressIndustrySector_"))
                {
                    // Checkbox chacked?
                    bool bChecked = oProp.vntValue.ToString().ToLower().Contains("on");

                    // Sector ID
                    int lIndustrySectorID = DataTypeFunctions.glCInt(sFieldName.Replace("wfAddressIndustrySector_", string.Empty));
                    if (lIndustrySectorID > 0)
                    {
                        if (bChecked)
                        {
                            // add to list
                            if (!DataMethods.gbDBExists(oClientInfo, "*", "tdAddressSectors", "AddressID=" + lAddressID.ToString() + " AND IndustrySectorID=" + lIndustrySectorID.ToString()))  
                                DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAddressSectors (AddressID,IndustrySectorID) VALUES (" + lAddressID.ToString() + "," + lIndustrySectorID.ToString() + ")");  
                        }
                        else
                        {
                            // remove from list
                            DataMethods2.glDBDelete(oClientInfo, "tdAddressSectors", "AddressID=" + lAddressID.ToString() + " AND IndustrySectorID=" + lIndustrySectorID.ToString());

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each posted field named Attr_&lt;name&gt; is written as an attribute value of this
        /// address. The attribute's type is read from tdAttributes by name; checkbox attributes
        /// store the value converted with gbCBool, and any other type stores the value as posted.
        /// </summary>
        private void mSaveAddressAttributeValues(ref DynamicObject oDyn, ClientInfo oClientInfo, int lAddressID)
        {
            if (oDyn == null) return;

            for (var i = 0; i <= oDyn.lPropertyCount - 1; i++)
            {
                var oProp = oDyn.get_oProperty(i);
                var sFieldName = oProp.sName;
                if (sFieldName.StartsWith("Attr_"))
                {
                    //Remove the prefix Attr_
                    sFieldName = sFieldName.Replace("Attr_", "");

                    var lAttributeType = DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes",
                        "AttributeName=" + sFieldName.gs2Sql());

                    //If the FieldType is a Checkbox transform the on-Value to a true- or false-value
                    if(lAttributeType == (int)wfEnumAttributeType.wfCheckBox)
                        AttributeFields.gbSetAttributeValue(oClientInfo, 
                            (int)wfEnumAttributeParentType.AttributeParentTypeAddresses, lAddressID, sFieldName,
                            DataTypeFunctions.gbCBool(oProp.vntValue));
                    else
                        AttributeFields.gbSetAttributeValue(oClientInfo,
                            (int)wfEnumAttributeParentType.AttributeParentTypeAddresses, lAddressID, sFieldName,
                            oProp.vntValue);
                }
            }
        }

        #endregion

        #region public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        /// <summary>
        /// Sets the new element's DataSource property to Addresses, the same data source whose SQL
        /// fields bDraw reads and whose field descriptions label the validation messages.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "DataSource", "Addresses");
            return true;
        }
        #endregion
    }
}
