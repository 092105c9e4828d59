/*
 * Renders and processes a portal form in which a logged-in partner creates or edits a partner
 * solution row in tdPartnerModules. bDraw checks ownership in edit mode, takes the working values
 * from the session cache or the database, and emits a multipart form around the child elements.
 * bExecuteCmd copies the posted fields into a DynamicObject and caches them per element so that a
 * failed save redraws with the user's input. It then updates or inserts the row, uploads
 * documents, saves Attr_ attributes and may create a task. Both methods choose edit or insert from
 * the Mode property.
 */
using System;
using System.Collections.Generic;

using dorrador.Sys.Tools;
using dorrador.Sys.Data;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;

using dorrador.BusinessTasks.Base.General;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.BaseUpdates;



namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    /// <summary>
    /// Formular um Partnerlösungen einzutragen
    /// </summary>
    public class PartnerSolutionForm : WPElement
    {
        /// <summary>
        /// Zeichnet das Formular
        /// </summary>
        /// <param name="osHTML">HTML-Puffer</param>
        /// <returns></returns>
        public override bool bDraw(FastString osHTML)
        {
            // Properties must be loaded before oProps is read; if loading fails the element draws
            // nothing and reports failure.
            if (!bReadProps())
                return false;

            string sLink = String.Empty;
            bool bEditMode;
            int lModuleID = 0;
            string sFormatSave = String.Empty;
            string sFormatCancel = String.Empty;
            string sSave = String.Empty;
            string sCancel = String.Empty;
            DynamicObject oDyn;


            // Edit mode means the AfterLogIn portal mode; any other Mode value, including the
            // default 0, draws a form for entering a new partner solution.
            bEditMode = (oProps.get_lProp("Mode", 0) == (int)wfEnumPortal_Mode.AfterLogIn);

            // The extended format property wins, and the plain class property is used only when it
            // is empty; the cancel button follows the same rule.
            sFormatSave = oProps.get_sProp("WPFormatButtonOKExt", "");
            if (String.IsNullOrEmpty(sFormatSave))
                sFormatSave = oProps.get_sProp("ClassButtonOK", "");

            sFormatCancel = oProps.get_sProp("WPFormatButtonCancelExt", "");
            if (String.IsNullOrEmpty(sFormatCancel))
                sFormatCancel = oProps.get_sProp("ClassButtonCancel", "");

            if (bEditMode)
            {
                // The module to edit comes from the page parameter ModuleID; a missing or
                // non-positive value queues a translated error and returns true, so the page
                // renders without the form instead of failing.
                lModuleID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "ModuleID");
                if (!(lModuleID > 0))
                {
                    this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                        "Es wurde keine Partnerlösung an das Formular übergeben", this.moPortalInfo.sLanguage));

                    return true;
                }

                //Prüfung auf identische Adresse
                int lAddressID = DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "AddressID", "tdPartnerModules",
                    "moduleId=" + lModuleID.ToString(), 0, wfEnumDataSources.wfDBDataSource);

                // The module's owning address must equal the logged-in address; otherwise an error
                // is queued and, as above, no form is drawn.
                if (!(lAddressID == this.moPortalInfo.oLogInInfo.lAddressID))
                {
                    this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                        "Sie können diese Partner-Lösung nicht bearbeiten, da diese einem andren Partner (Adresse) zugeordnet ist.", this.moPortalInfo.sLanguage));

                    return true;
                }
            }

            // Captions come from the element texts CmdOK and CmdCancel; empty captions fall back
            // to translated defaults just before each button is written.
            sSave = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "CmdOK", false);
            sCancel = Toolfunctions.gsGetElementText(this.moPortalInfo, this.mlElementID, "CmdCancel", false);

            //Aktuelle Seite holen und Input Felder mit allen Eingaben ausfüllen
            oDyn = this.moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID.ToString(), null) as DynamicObject;

            // A cached object exists after a failed save, because bExecuteCmd stores the posted
            // values under this same element-specific key, and it takes precedence so the user's
            // input survives the redraw. Only when nothing is cached are values loaded: from the
            // database in edit mode, or left empty for a new entry.
            if (oDyn == null)
            {
                oDyn = new DynamicObject();
                if (bEditMode)
                {
                    // The PartnerSolution data source supplies the field list, and the join makes
                    // columns of both the module and its owning address available to it.
                    String sFields = DataSourceFunctions.gsGetDataSourceSQLFields(this.moPortalInfo, "PartnerSolution", String.Empty);

                    DynamicObjectTools.gbInit(oDyn, DataMethods.grsGetDBRecordset(this.moPortalInfo.oClientInfo, sFields, 
                        "tdAddresses INNER JOIN tdPartnerModules ON tdAddresses.AddressID=tdPartnerModules.AddressID", 
                        "ModuleID=" + lModuleID.ToString() , "", "", wfEnumDataSources.wfDBDataSource));
                }
            }

            // The working values are published under the unsuffixed CurrentDynValues key, and
            // CurrentRecord is cleared before the child elements are drawn.
            this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDyn);
            this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", null);

            // The form posts back to the current page, over SSL when the SSL property is set.
            sLink = Links.gsGetPageLink(this.moPortalInfo, this.moPage.lCurrentPageID, 0, this.oProps.get_bProp("SSL", false));

            // multipart/form-data lets uploaded files reach the request, where bExecuteCmd passes
            // them to the document upload.
            osHTML.bAppend("<form id=\"" + this.sElementName + "_Form\" enctype=\"multipart/form-data\" method=\"post\" action=\"" + sLink + "\">");

            this.bDrawChildElements(osHTML);

            if (sSave.bIsNullOrEmpty())
                sSave = Dictionary.gsTranslate(this.moPortalInfo.oClientInfo, "Absenden", this.moPortalInfo.sLanguage);

            // Both buttons are submit buttons named action; only the clicked one is posted, and
            // its value, save or cancel, selects the branch in bExecuteCmd.
            osHTML.bAppend("<button id=\"" + this.sElementName + "_btnSave\" type=\"submit\" name=\"action\" value=\"save\"");
            if (sFormatSave.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sFormatSave + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sSave);
            osHTML.bAppend("</button>");

            if (sCancel.bIsNullOrEmpty())
                sCancel = Dictionary.gsTranslate(this.moPortalInfo.oClientInfo, "Abbrechen", this.moPortalInfo.sLanguage);

            osHTML.bAppend("<button id=\"" + this.sElementName + "_btnCancel\" type=\"submit\" name=\"action\" value=\"cancel\"");
            if (sFormatCancel.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sFormatCancel + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sCancel);
            osHTML.bAppend("</button>");

            // The hidden ModuleID tells bExecuteCmd which row to update; without it an edit-mode
            // save ends in an error.
            if (bEditMode)
                osHTML.bAppend("<input type=\"hidden\" name=\"ModuleID\" value=\"" + lModuleID.ToString() + "\"></input>");

            // As the last input this is the final posted entry, the one the copy loop in
            // bExecuteCmd leaves out; its value is this element's ID.
            osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + this.mlElementID.ToString() + "\" >");
            osHTML.bAppend("</form>");

            return true;
        }

        /// <summary>
        /// Führt den Kommand aus
        /// </summary>
        /// <returns></returns>
        public override bool bExecuteCmd()
        {
            if (!this.bReadProps())
                return false;

            // Target pages for success and cancel; 0 means staying on the current page, which is
            // resolved after the switch.
            int lLinkSuccess = this.oProps.get_lProp("TargetPageSuccess", 0);
            int lLinkCancel = this.oProps.get_lProp("TargetPageCancel", 0);
            int lTarget;
            bool bErr = false;
            bool bSavePM = false;
            // Takes the first posted value of action, i.e. the clicked button; any value other
            // than save or cancel returns false without a redirect.
            string sCommand = this.moPortalInfo.oRequest.Params.GetValues("action")[0];
            bool bEditMode = (this.oProps.get_lProp("Mode", 0) == (int)wfEnumPortal_Mode.AfterLogIn);
            int lModuleID = 0;

            switch (sCommand)
            {
                case "save":
                    DynamicObject oDyn = new DynamicObject();
                    string sValue = String.Empty;

                    // Using Count - 2 as an inclusive bound copies every form entry except the
                    // last. For example, 6 posted entries copy indices 0 to 4. With the form from
                    // bDraw, the entry left out is txtWebPortalCmd.
                    int icount = this.moPortalInfo.oRequest.Form.Count - 2;
                    for (int i = 0; i <= icount; i = i + 1)
                    {
                        sValue = this.moPortalInfo.oRequest.Form[i];
                        // Each value goes through the XSS filter before it is stored, so the
                        // cached redraw values and the database both receive the filtered text.
                        StringFunctions.gbRemoveXSS(ref sValue);
                        oDyn.set_Prop(this.moPortalInfo.oRequest.Form.Keys[i], sValue);
                        //ModuleID mitnehmen
                        if (this.moPortalInfo.oRequest.Form.Keys[i] == "ModuleID")
                            lModuleID = DataTypeFunctions.glCInt(this.moPortalInfo.oRequest.Form[i]);

                    }
                    //Aktuelle Seite aktualisieren
                    this.moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID.ToString(), oDyn);

                    // Edit mode tells three cases apart: a posted module owned by another address
                    // (error), a posted module owned by the user (update), and no usable ModuleID
                    // (error).
                    if (bEditMode)
                    {
                        // The ownership check is repeated because the ModuleID here is read from
                        // the posted form rather than from the page parameter that bDraw checked.
                        if (lModuleID > 0 && DataMethods.glGetDBValue(this.moPortalInfo.oClientInfo, "AddressID", "tdPartnerModules",
                            "moduleId=" + lModuleID.ToString(), 0, wfEnumDataSources.wfDBDataSource) != this.moPortalInfo.oLogInInfo.lAddressID)
                        {
                            //Prüfung auf identische Adresse
                            this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                                "Sie können diese Partner-Lösung nicht bearbeiten, da diese einem andren Partner (Adresse) zugeordnet ist.", this.moPortalInfo.sLanguage));

                            bErr = true;
                        }
                        else if (lModuleID > 0)
                        {
                            String sUpdate = String.Empty;
                            // The current row of the module is handed to the expression builder
                            // together with the posted values.
                            Recordset rs = DataMethods.grsGetDBRecordset(this.moPortalInfo.oClientInfo, "*", "tdPartnerModules", "ModuleID=" + lModuleID.ToString(), "", "", wfEnumDataSources.wfDBDataSource);

                            //Erstellen des UPdateStatements
                            if (!DynamicObjectTools.gbBuildUpdateExpression(this.moPortalInfo.oClientInfo, oDyn, rs, "ModuleID, AddressID, InternalState", ref sUpdate))
                            {
                                this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                                    "Beim Ändern der Daten ist ein unbekannter Fehler aufgetreten", this.moPortalInfo.sLanguage));

                                bErr = true;
                            }

                            // A non-empty expression is executed with InternalState=0 appended, so
                            // each update resets the module's internal state; an empty expression
                            // skips the update.
                            if (!String.IsNullOrEmpty(sUpdate))
                            {
                                sUpdate = sUpdate + ",InternalState=0";
                                DataMethods2.glDBUpdate(this.moPortalInfo.oClientInfo, "tdPartnerModules", sUpdate, "ModuleID=" + lModuleID.ToString());
                            }
                        }
                        else
                        {
                            this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                                "Fehler beim Ermitteln des zu ändernden Datensatzes", this.moPortalInfo.sLanguage));

                            bErr = true;
                        }
                    }
                    else
                    {
                        //Daten einfügen
                        lModuleID = RecordID.glGetNextRecordID(this.moPortalInfo.oClientInfo, "tdPartnerModules");

                        // The condition 1=2 matches no row, so the empty recordset only supplies
                        // the table's columns for building the insert expression.
                        var rs = DataMethods.grsGetDBRecordset(this.moPortalInfo.oClientInfo, "*", "tdPartnerModules", "1=2", "", "", wfEnumDataSources.wfDBDataSource);
                        string sFields = String.Empty;
                        string sValues = String.Empty;
                        string sSQL = String.Empty;

                        // A new module needs a name; without ModuleName no insert is attempted and
                        // the error is shown on the redrawn form.
                        if (String.IsNullOrEmpty(oDyn.get_sProp("ModuleName", "")))
                        {
                            bErr = true;
                            this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                                "Bitte geben Sie eine Bezeichnung für das neue Partnermodul an.", this.moPortalInfo.sLanguage));
                        }
                        

                        if (!bErr)
                        { 
                            // ModuleID and AddressID are named here and are written explicitly by
                            // the INSERT below, with the new record ID and the logged-in address.
                            if (!DynamicObjectTools.gbBuildInsertExpression(this.moPortalInfo.oClientInfo, oDyn, rs, "ModuleID, AddressID", ref sFields, ref sValues))
                            {
                                bErr = true;
                                this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                                    "Fehler beim Anlegen einer neuen Partnerlösung(1)", this.moPortalInfo.sLanguage));
                            }
                            else if (String.IsNullOrEmpty(sFields) || String.IsNullOrEmpty(sValues))
                            {
                                bErr = true;
                                //Keine Felder angegeben, also Brechen wir hier das ganze ab
                                this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                                    "Sie haben keine Daten angegeben", this.moPortalInfo.sLanguage));
                            }

                         }

                        if (!bErr)
                        {
                            // Example: with new ID 57, address 12 and built fields
                            // "ModuleName,Description", this yields INSERT INTO tdPartnerModules
                            // (ModuleID, AddressID, ModuleName,Description) VALUES ( 57,12,
                            // followed by the built values.
                            sSQL = "INSERT INTO tdPartnerModules (ModuleID, AddressID, " + sFields + ")";
                            sSQL = sSQL + " VALUES ( " + lModuleID.ToString() + "," + this.moPortalInfo.oLogInInfo.lAddressID.ToString() + ", " + sValues + ")";

                            // Any result other than 1 is treated as a failed insert.
                            if (DataMethods2.glDBExecute(this.moPortalInfo.oClientInfo, sSQL) != 1)
                            {
                                bErr = true;
                                this.moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(this.moPortalInfo.oClientInfo,
                                    "Fehler beim Anlegen einer neuen Partnerlösung", this.moPortalInfo.sLanguage));
                            }
                        }
                    }

                    // Documents are uploaded only after a successful save, because they are
                    // attached to lModuleID; in edit mode a returned document ID marks the module
                    // for the InternalState reset below.
                    if (!bErr && lModuleID > 0)
                    {
                        string sDocID = Toolfunctions.gsUploadFormularDocuments(this.moPortalInfo, 22, lModuleID);

                        if (!(String.IsNullOrEmpty(sDocID)) & bEditMode)
                            bSavePM = true;
                    }

                    // On error the target is the current page; the cached input stays in the
                    // session, so bDraw shows it again.
                    if (!bErr)
                    {
                        lTarget = lLinkSuccess;
                        // Clearing the cached input on success makes the next draw load fresh
                        // values.
                        this.moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID.ToString());

                        string sCreateTaskUser = this.oProps.get_sProp("CreateTaskUser", "");
                        int lCreateTaskTeam = this.oProps.get_lProp("CreateTaskTeam", 0);
                        string sTaskDesc = this.oProps.get_sProp("CreateTaskDesc", "");

                        // A task is created only when a user or a team is configured.
                        if (!String.IsNullOrEmpty(sCreateTaskUser) || lCreateTaskTeam > 0)
                            this.mbCreateTask(this.moPortalInfo.oClientInfo, lModuleID, sCreateTaskUser,lCreateTaskTeam, sTaskDesc);

                        // Attributes are saved in both modes, but only in edit mode does a saved
                        // attribute set bSavePM.
                        if (this.mSavePartnerModuleAttributeValues(ref oDyn, this.moPortalInfo.oClientInfo, lModuleID) & bEditMode)
                            bSavePM = true;

                        if (bSavePM)
                        {
                            // Resets InternalState when an edit uploaded documents or saved
                            // attributes, because those changes do not pass through the update
                            // expression above.
                            DataMethods2.glDBUpdate(this.moPortalInfo.oClientInfo, "tdPartnerModules", "InternalState=0", "ModuleID=" + lModuleID.ToString());
                        }

                    }
                    else
                        lTarget = this.moPage.lCurrentPageID;


                    break;
                case "cancel":
                    // Cancel discards the cached input so the next draw starts fresh.
                    this.moPortalInfo.oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID.ToString());

                    lTarget = lLinkCancel;
                    break;
                default:
                    return false;
            }


            // A target of 0 falls back to the current page; only positive targets set the redirect
            // link.
            if (lTarget == 0)
                lTarget = this.moPage.lCurrentPageID;

            if (lTarget > 0)
            {
                this.moPortalInfo.lTargetPage = lTarget;
                this.moPortalInfo.sRedirectLink = Links.gsGetPageLink(this.moPortalInfo, this.moPortalInfo.lTargetPage);
            }

            return true;
        }

        /// <summary>
        /// Saves each property whose name starts with Attr_ as an attribute of the module, using
        /// the name without the prefix, e.g. Attr_Color becomes Color. Returns true when at least
        /// one such property was found, and false when there is none or the object is null.
        /// </summary>
        private bool mSavePartnerModuleAttributeValues(ref DynamicObject oDyn, ClientInfo oClientInfo, int lModuleID)
        {
            if (oDyn == null)
                return false;

            DynamicObjectProperty oProperty;
            string sAttribName = String.Empty;
            int lAttribType;
            bool bRet = false;

            int icount = oDyn.lPropertyCount - 1;
            for (int i = 0; i <= icount; i = i + 1)
            {
                oProperty = oDyn.get_oProperty(i);
                sAttribName = oProperty.sName;

                if (sAttribName.StartsWith("Attr_"))
                {
                    // Replace removes every occurrence of Attr_ in the name, not just the leading
                    // one.
                    sAttribName = sAttribName.Replace("Attr_", "");

                    // The attribute type decides the conversion: logical attributes are stored as
                    // bool, all others with the value as posted. An unknown name yields the
                    // default 0.
                    lAttribType = DataMethods.glGetDBValue(oClientInfo, "AttributeType", "tdAttributes", "AttributeName=" + sAttribName.gs2Sql(), 0, wfEnumDataSources.wfDBDataSource);

                    if (lAttribType == (int)wfEnumAttributeType.LogicalAttribute)
                        dorrador.BusinessTasks.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, 30000, lModuleID,sAttribName, DataTypeFunctions.gbCBool(oProperty.vntValue));
                    else
                        dorrador.BusinessTasks.Base.Attributes.AttributeFields.gbSetAttributeValue(oClientInfo, 30000, lModuleID, sAttribName, oProperty.vntValue);

                    bRet = true;
                }
            }
            return bRet;
        }

        /// <summary>
        /// Creates a new task.
        /// </summary>
        /// <param name="oClientInfo"></param>
        /// <param name="lModuleID"></param>
        /// <returns></returns>
        private bool mbCreateTask(ClientInfo oClientInfo, int lModuleID, String sTaskUser, int lTaskTeamID, String sTaskDesc)
        {
            // Builds a task that points to the module through the TaskCommand "PartnerModules;"
            // followed by the ID. It is assigned to the given user and/or team, with task and due
            // date set to today, and saved. The method always returns true.
            Task oTask = new dorrador.BusinessTasks.Base.General.Task();
            oTask.gbNew(oClientInfo);


            DynamicObject oMember = oTask.oMember;
            if (!String.IsNullOrEmpty(sTaskUser))
                oMember.set_Prop("UserName",sTaskUser);

            if (lTaskTeamID > 0)
                oMember.set_Prop("TaskTeam", lTaskTeamID); // Für wen ist die zu erstellende Aufgabe bestimmt?

            oMember.set_Prop("CreatorName", oClientInfo.oClientProperties.sCurrentUser);
            oMember.set_Prop("TaskDate", DateTime.Today);
            oMember.set_Prop("TaskDueDate", DateTime.Today);
            oMember.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
            oMember.set_Prop("TaskType", (int)wfEnumTaskType.Task);
            oMember.set_Prop("TaskCommand", "PartnerModules;" + lModuleID.ToString());


            // Without a configured description, the translated default with a $1 placeholder is
            // used. $1 is replaced by the module's entity description and the result is cut to 200
            // characters.
            if (String.IsNullOrEmpty(sTaskDesc))
                sTaskDesc = dorrador.Sys.Main.Dictionary.gsTranslate(oClientInfo, "Partnerlösung via Webportal eingereicht") + ": $1"; // Formular-Bezeichnung ist der Standardbetreff.

            string sNewValue = dorrador.Sys.Main.Entities.gsGetEntityDesc(oClientInfo, "PartnerModules", lModuleID, 1);

            oMember.set_Prop("TaskDesc", StringFunctions.Left(StringFunctions.Replace(sTaskDesc, "$1", sNewValue, true), 200));

            oTask.glSave(oClientInfo, false, false);

            return true;
        }

        /// <summary>
        /// When the element is inserted, its data source is set to PartnerSolution and its task
        /// subject to a default containing $1, which mbCreateTask fills with the module's
        /// description.
        /// </summary>
        public override bool bOnInsertNewElement(ClientInfo oClientInfo)
        {
            //Datasource:
            EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, "DataSource", "PartnerSolution");

            //Aufgabenbetreff setzen
            EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, "CreateTaskDesc", "Partnerlösung via Webportal eingereicht: $1");
            return true;
        }
    }
}
