/*
 * Renders a single HTML img tag whose picture depends on the current value of a form data field.
 * FormGraphic reads that value, loads this element's rule entries from a cached table, and
 * deserializes each one from JSON into a FormGraphicRecord. The first rule whose comparison
 * matches picks the image, and an AllOtherValues rule supplies the fallback. If no image is
 * chosen, nothing is written.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal;
using dorrador.Sys.Data;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using System;
using System.Text;
using dorrador.Sys.Tools;
using Encoding = System.Text.Encoding;
using Convert = System.Convert;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    public class FormGraphic : WPElement
    {
        /// <summary>
        /// Returns false only when the properties cannot be read; in every other case it returns
        /// true, including when it writes no markup at all.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            // Wenn die Properties umgelesen werden sollen
            if (!this.bReadProps())
                return false;

            // DataFieldExp takes precedence, and the plain Datafield property is used only when
            // DataFieldExp is blank.
            string sDatafield = oProps.get_sProp("DataFieldExp", "");
            if (string.IsNullOrWhiteSpace(sDatafield)) sDatafield = this.oProps.get_sProp("Datafield", "");

            bool bNoId = oProps.get_bProp("NoId", false);
            string sCSSClass = Toolfunctions.gsGetClassName(oProps, "Graphic");

            string sImgName = string.Empty;
            string sImgNameElse = string.Empty;

            string sValue = FormTools.gsGetFormDataValue(moPortalInfo, sDatafield);

            // Rules are the GraphicEntry_ texts of this element, stored under LanguageID '*' and
            // sorted by TextName, so that name order decides which rule is tried first.
            FastRecordset rsEntries = DataMethods.gfrsGetFastRecordsetCache(moPortalInfo.oClientInfo, "TextContent", "tdWPElementTexts", "LanguageID='*' AND ElementID=" + lElementID + " AND TextName like 'GraphicEntry_%'", string.Empty, "TextName ASC", PublicEnums.wfEnumDataSources.eSqlServer);

            // The loop ends as soon as a rule sets sImgName, so the earliest matching rule wins
            // and any later rules are never evaluated.
            while (!rsEntries.EOF && string.IsNullOrEmpty(sImgName))
            {
                // The first column holds the rule as JSON. Entries that fail to parse or have no
                // image name are skipped.
                var oRule = DataTypeFunctions.goParseJSONString<FormGraphicRecord>(rsEntries[0].sValue);

                if (oRule != null && !string.IsNullOrWhiteSpace(oRule.sImgName))
                {
                    // Vergleich der Welches  Img soll angezeigt werden
                    switch (oRule.sOpertator)
                    {
                        case "==":
                        case "=":
                            if (sValue.ToLower() == oRule.sValue.ToLower())
                                sImgName = oRule.sImgName;
                            break;
                        case "!=":
                        case "<>":
                            if (sValue.ToLower() != oRule.sValue.ToLower())
                                sImgName = oRule.sImgName;
                            break;
                        case "<":
                            if (DataTypeFunctions.glCInt(sValue) < DataTypeFunctions.glCInt(oRule.sValue))
                                sImgName = oRule.sImgName;
                            break;
                        case ">":
                            if (DataTypeFunctions.glCInt(sValue) > DataTypeFunctions.glCInt(oRule.sValue))
                                sImgName = oRule.sImgName;
                            break;
                        // This is written as "not less than". For example, a value of 5 against a
                        // rule value of 5 gives 5<5 as false, so the rule matches.
                        case ">=":
                            if (!(DataTypeFunctions.glCInt(sValue) < DataTypeFunctions.glCInt(oRule.sValue)))
                                sImgName = oRule.sImgName;
                            break;
                        case "<=":
                            if (!(DataTypeFunctions.glCInt(sValue) > DataTypeFunctions.glCInt(oRule.sValue)))
                                sImgName = oRule.sImgName;
                            break;
                        // This matches when the value is a multiple of the rule value; for
                        // example, 12 with a rule value of 4 matches. A rule value of 0 never
                        // matches.
                        case "%":
                            if (DataTypeFunctions.glCInt(oRule.sValue) != 0 && DataTypeFunctions.glCInt(sValue) % DataTypeFunctions.glCInt(oRule.sValue) == 0)
                                sImgName = oRule.sImgName;
                            break;
                        // This only records the fallback and does not stop the loop, so a later
                        // AllOtherValues entry replaces an earlier one.
                        case "AllOtherValues":
                            sImgNameElse = oRule.sImgName;
                            break;
                    }
                }

                rsEntries.MoveNext();
            }

            string sImgPath = string.Empty;

            // A direct match is preferred over the fallback. Either name is appended to the portal
            // image path with a slash.
            if (sImgName.bIsNotNullOrEmpty())
                sImgPath = Toolfunctions.gsGetImagePath(moPortalInfo, false, moPortalInfo.bSSL) + "/" + sImgName;
            else if (sImgNameElse.bIsNotNullOrEmpty())
                sImgPath = Toolfunctions.gsGetImagePath(moPortalInfo, false, moPortalInfo.bSSL) + "/" + sImgNameElse;

            if (sImgPath.bIsNullOrEmpty()) return true;

            osHTML.bAppend("<img ");

            // NoId omits the id attribute.
            if (!bNoId)
                osHTML.bAppend(" id=\"" + this.sElementName + "\" ");

            if (!string.IsNullOrWhiteSpace(sCSSClass))
                osHTML.bAppend(" class=\"" + sCSSClass + "\" ");

            osHTML.bAppend(" src=\"" + sImgPath + "\" ");

            osHTML.bAppend(">");

            return true;
        }
    }

    /// <summary>
    /// One display rule, which compares the field value against sValue using the sOpertator symbol
    /// and shows sImgName when the comparison holds.
    /// </summary>
    public class FormGraphicRecord
    {
        public string sValue { get; set; }
        public string sOpertator { get; set; }
        public string sImgName { get; set; }
    }
}
