/*
 * Renders the industry sectors from tdIndustrySectors, optionally limited to one group, as HTML
 * checkbox lists appended to the given buffer, each sector labelled with its description. bDraw
 * reads the element's properties, loads all matching sectors, then walks one recordset cursor
 * across however many lists are needed, so the sectors continue in order from one list to the
 * next. Each checkbox is ticked when the posted form value is true. In address edit mode, a sector
 * that isn't ticked in the form is also ticked when tdAddressSectors already links it to the
 * address chosen by mlGetAddressID.
 */
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    // Klasse AddressIndustrySectors
    public class AddressIndustrySectors : Base.WPElement
    {
        // -----------------------------------------------------------------------
        // bDraw
        // -----------------------------------------------------------------------
        public override bool bDraw(Sys.Tools.FastString osHTML)
        {
            String sSectorGroup;            // SectorGroup, welche angezeigt werden soll.
            String sWPFormatList;           // Formatierung als aufzählung ul oder ol
            String sWPFormatListItem;       // Formatierung als Aufzählung li
            String sWPFormatCheckBox;
            String sWPFormatLabel;
            int lMaxListItemCount; // Anzahl der Sektoren pro Spalte
            Boolean bTranslateDesc;
            // Stays 1 unless a positive MaxListItemCount splits the sectors across several lists.
            int lListCount = 1;
            string sFilter;
            Sys.Data.FastRecordset orIndustrySectors;
            int intCols;
            Boolean bCheckExisting;
            Boolean blnChecked = false;

            // Property einlesen
            //===========================
            if (!bReadProps()) { return false; }

            // Übergebene Werte abfüllen
            ///=============================
            sSectorGroup = oProps.get_sProp("SectorGroup", "");
            // A value of zero or below means no limit per list, which leads to the single-list
            // branch further down.
            lMaxListItemCount = oProps.get_lProp("MaxListItemCount", 0);
            bTranslateDesc = oProps.get_bProp("TranslateDesc", false);
            sWPFormatCheckBox = oProps.get_sProp("WPFormatCheckboxExt", "");
            // The Ext property takes precedence, and the older Class property is read only when
            // the Ext value is empty; the same fallback applies to the list, list item and label
            // classes.
            if (string.IsNullOrEmpty(sWPFormatCheckBox)) { sWPFormatCheckBox = oProps.get_sProp("ClassCheckbox", ""); }
            sWPFormatList = oProps.get_sProp("WPFormatListExt", "");
            if (string.IsNullOrEmpty(sWPFormatList)) { sWPFormatList = oProps.get_sProp("ClassList", ""); }
            sWPFormatListItem = oProps.get_sProp("WPFormatListItemExt", "");
            if (string.IsNullOrEmpty(sWPFormatListItem)) { sWPFormatListItem = oProps.get_sProp("ClassListItem", ""); }
            sWPFormatLabel = oProps.get_sProp("WPFormatLabelExt", "");
            if (string.IsNullOrEmpty(sWPFormatLabel)) { sWPFormatLabel = oProps.get_sProp("ClassLabel", ""); }

            // Daten einlesen
            //===================
            sFilter = string.Empty;
            // With no group set, the filter stays empty and every sector row is requested.
            if (!string.IsNullOrEmpty(sSectorGroup)) { sFilter = "tdIndustrySectors.GroupName=" + Sys.Data.Extensions.gs2Sql(sSectorGroup); }

            // Alle anzuzeigenden Einträge holen
            orIndustrySectors = Sys.Data.DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "SectorID,SectorDesc", "tdIndustrySectors", sFilter, "", "", Sys.Data.PublicEnums.wfEnumDataSources.dsVWAdmin);
            // An empty result writes no HTML at all, but it still counts as a successful draw.
            if (orIndustrySectors.EOF) { return true; }

            // Anzahl der Spalten bestimmen.
            if (lMaxListItemCount > 0)
            {
                // This value is the number of lists. The quotient is the count
                // of full lists, and any remainder adds one more list for the leftovers. For
                // example, 12 sectors with a limit of 4 give 3 + 0 = 3 lists.
                lListCount = Sys.Tools.DataTypeFunctions.glCInt(Math.Floor((double)orIndustrySectors.RecordCount / (double)lMaxListItemCount))
                    + ((orIndustrySectors.RecordCount % lMaxListItemCount) > 0 ? 1 : 0);
            }
            else
            {
                // With no limit set, everything goes into a single list holding all the sectors,
                // and lListCount stays at 1.
                lMaxListItemCount = orIndustrySectors.RecordCount;
            }

            // Anzahl der Loops der Spalten
            intCols = lListCount;    // loops ausführen

            // This flag turns on both the hidden fallback fields and the database lookup of
            // existing address sectors.
            bCheckExisting = base.oProps.get_bProp("UseForAddressEditForm", false);

            // HTML zeichnen
            //==================
            for (Int32 lCol = 0; lCol < intCols; lCol++)
            {
                osHTML.bAppend("<ul id=\"" + base.sElementName + "\" ");
                if (!string.IsNullOrEmpty(sWPFormatList)) { osHTML.bAppend(" class=\"" + sWPFormatList + "\" "); }
                osHTML.bAppend(">");

                // Every list runs the full limit of rows, and rows past the end of the data write
                // nothing. For example, 10 sectors with a limit of 4 give lists of 4, 4 and 2
                // items.
                for (Int32 lRow = 1; lRow <= lMaxListItemCount; lRow++)
                {
                    // Reset for each row, so one sector's checked state never carries over to the
                    // next.
                    blnChecked = false;
                    if (!orIndustrySectors.EOF)
                    {
                        osHTML.bAppend("<li ");
                        if (!string.IsNullOrEmpty(sWPFormatListItem)) { osHTML.bAppend(" class=\"" + sWPFormatListItem + "\" "); }
                        osHTML.bAppend(">");

                        // Hidden Field muss mitgegeben werden
                        if (bCheckExisting)
                        {
                            // Browsers don't submit unchecked checkboxes, so this hidden field
                            // with the same name still gives the form a false value for a sector
                            // the user cleared.
                            osHTML.bAppend("<input type=\"hidden\" name=\"wfAddressIndustrySector_" + orIndustrySectors[0].lValue.ToString() + "\" " + "value=\"false\" />");
                        }
                        // Column 0 holds SectorID, and it makes each field name unique per sector.
                        osHTML.bAppend("<input type=\"checkbox\" name=\"wfAddressIndustrySector_" + orIndustrySectors[0].lValue.ToString() + "\" ");

                        // Aktueller Status abfragen
                        if (Sys.Tools.DataTypeFunctions.gbCBool(FormTools.gsGetFormDataValue(moPortalInfo, "wfAddressIndustrySector_" + orIndustrySectors[0].lValue.ToString()))) { blnChecked = true; }

                        // The posted form value wins. The database is asked only when the box
                        // isn't already ticked and edit mode is on, so a redisplayed form keeps
                        // the user's own choices.
                        if (!blnChecked & bCheckExisting)
                        {
                            blnChecked = Sys.Data.DataMethods.gbDBExists(moPortalInfo.oClientInfo, "1", "tdAddressSectors", "AddressID=" +
                                                                                    mlGetAddressID().ToString() + " AND IndustrySectorID=" +
                                                                                    orIndustrySectors[0].lValue.ToString(), Sys.Data.PublicEnums.wfEnumDataSources.dsVWAdmin);
                        }

                        if (blnChecked) { osHTML.bAppend(" checked "); }

                        if (!string.IsNullOrEmpty(sWPFormatCheckBox)) { osHTML.bAppend(" class=\"" + sWPFormatCheckBox + "\" "); }
                        osHTML.bAppend("/>");

                        // The label element name comes from the portal settings rather than being
                        // fixed here.
                        osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                        if (!string.IsNullOrEmpty(sWPFormatLabel)) { osHTML.bAppend(" class=\"" + sWPFormatLabel + "\" "); }
                        osHTML.bAppend(">");
                        // Column 1 holds SectorDesc, which is translated into the session language
                        // only when TranslateDesc is set.
                        osHTML.bAppend((bTranslateDesc ? Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, orIndustrySectors[1].sValue, moPortalInfo.sLanguage) : orIndustrySectors[1].sValue));
                        osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");

                        osHTML.bAppend("</li>");
                        // Advancing the shared cursor here is what lets the next row, or the next
                        // list, pick up the following sector.
                        orIndustrySectors.MoveNext();
                    }
                }

                osHTML.bAppend("</ul>");
            }

            return true;
        }

        // -----------------------------------------------------------------------
        // mlGetAddressID
        // -----------------------------------------------------------------------
        private int mlGetAddressID()
        {
            // Stays 0 for any unknown AddressOrigin value or when no contact or lead can be found,
            // so callers get 0 rather than an error.
            int lID = 0;
            // AddressOrigin chooses the source of the address: 0 is the logged-in user, 1 is the
            // AddressID portal parameter, 2 goes through a contact, and 3 goes through a lead.
            switch (oProps.get_lProp("AddressOrigin", 0))
            {
                case 0:
                    // über den Current Login
                    lID = moPortalInfo.oLogInInfo.lAddressID;
                    break;
                case 1:
                    // über die AddressID im Request und den Sessionvariablen 	
                    lID = Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "AddressID");
                    break;
                case 2:
                    // über die ContactID und den Sessionvariablen 	
                    int lContactID = Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ContactID");
                    // A contact ID of zero or below skips the lookup, which leaves lID at 0.
                    if (lContactID > 0)
                    {
                        // The 0 passed in is the default value returned when the contact row
                        // doesn't exist.
                        lID = Sys.Data.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "AddressID", "tdContacts", "ContactID=" + lContactID.ToString(), 0, Sys.Data.PublicEnums.wfEnumDataSources.dsVWAdmin);
                    }
                    break;
                case 3:
                    // über die LeadID und den Sessionvariablen 	
                    int lLeadID = Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "LeadID");
                    if (lLeadID > 0)
                    {
                        // This resolves the lead's address the same way as the contact case, with
                        // 0 as the default when no row is found.
                        lID = Sys.Data.DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "AddressID", "tdLeads", "LeadID=" + lLeadID.ToString(), 0, Sys.Data.PublicEnums.wfEnumDataSources.dsVWAdmin);
                    }
                    break;
            }

            return lID;
        }
    }
}
