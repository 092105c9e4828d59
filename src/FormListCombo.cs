/*
 * Renders a select box with an optional label before it and an after-text element behind it.
 * Option values come from the ComboData property and option captions from the ComboSrc element
 * text. Both are split on ";" and paired by position. The posted field name is the data field,
 * suffixed with the current form record ID from the session cache when one is set. An option is
 * preselected when it matches the current form value case-insensitively. When the field is
 * reported empty, the default text is matched instead, against either the value or the caption.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Elements;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.FileFunctions;
using static dorrador.Sys.Tools.Converters;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Tools.SpecialFunctions;
using static dorrador.Sys.Main.SpecialFunctions;
using static dorrador.Sys.Data.Extensions;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms {
    public class FormListCombo : WPElement {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML) {
            string sDataField, sClass, sClassLabel, sClassAfter;
            string sComboData;
            bool bAddBR;
            string sReturn = "";
            string sPreText, sPostText;
            string sPraefix, sName, sValue = "";
            bool bLabelAsLabel;
            // Consts
            string sComboEntrySeparator = ";";
            if (!bReadProps())
                return false;

            // Read props
            sClass = oProps.get_sProp("WPFormatExt", "");
            if (bIsNullOrEmpty(sClass))
                sClass = oProps.get_sProp("Class", "");

            sClassLabel = oProps.get_sProp("WPFormatLabelExt", "");
            if (bIsNullOrEmpty(sClassLabel))
                sClassLabel = oProps.get_sProp("ClassLabel", "");

            sClassAfter = oProps.get_sProp("WPFormatAfterExt", "");
            if (bIsNullOrEmpty(sClassAfter))
                sClassAfter = oProps.get_sProp("ClassAfter", "");

            sComboData = oProps.get_sProp("ComboData", "");
            sDataField = oProps.get_sProp("DataField", "");
            bAddBR = oProps.get_bProp("AddBR", false);
            bLabelAsLabel = oProps.get_bProp("LabelAsLabel", false); // Convert Preset kennt das Attribut nicht, aber es soll bestehender Anwendung nicht geändert werden.

            sPreText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText", false);
            // With LabelAsLabel, a real <label for> pointing at the select's id is written.
            // Otherwise the portal label tag is used, with the same id and class in both cases.
            if (bIsNotNullOrEmpty(sPreText)) {
                if (bLabelAsLabel)
                    osHTML.bAppend("<label for=\"" + sElementName + "\" ");
                else
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"lbl" + sElementName + "\"");
                if (bIsNotNullOrEmpty(sClassLabel))
                    osHTML.bAppend(" class=\"" + sClassLabel + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sPreText);
                if (bLabelAsLabel)
                    osHTML.bAppend("</label>");
                else
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // For example, DataField "Salutation" with record ID "7" gives the name
            // "Salutation_7", and without a record ID just "Salutation". The id attribute stays
            // the element name either way.
            sPraefix = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "ID", "");
            if (bIsNotNullOrEmpty(sPraefix))
                sName = sDataField + "_" + sPraefix;
            else
                sName = sDataField;

            bool bEmpty = false;            
            string sCombo = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ComboSrc", true);
            osHTML.bAppend("<select");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            osHTML.bAppend(" name=\"" + sName + "\"");
            if (bIsNotNullOrEmpty(sClass))
                osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">");
            // The current value is read without number format. A non-empty result overrides any
            // default text when options are marked below.
            sReturn = FormTools.gsGetFormDataValue(moPortalInfo, sDataField, ref bEmpty);
            string sDefault = "";
            // The default text is used only when the field is reported empty. Portal parameters
            // inside it are replaced before it is compared.
            if (bEmpty) {
                sDefault = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DefaultText", false);
                if (bIsNotNullOrEmpty(sDefault))
                    sDefault = Toolfunctions.gsReplaceWPParams(moPortalInfo, sDefault);
            }
            string[] sCombos = Split(sCombo, sComboEntrySeparator);
            string[] asComboEntries = Split(sComboData, sComboEntrySeparator);
            // lMax is the smaller upper bound of the two lists, so only positions present in both
            // become options. For example, values "m;f;d" with captions "Mr;Ms" give the options
            // m/Mr and f/Ms, and "d" is dropped.
            int lMax = UBound(asComboEntries);
            if (UBound(sCombos) < lMax)
                lMax = UBound(sCombos);
            for (int lIndex = 0; lIndex <= lMax; lIndex++) {
                sValue = asComboEntries[lIndex];
                string sDesc = sCombos[lIndex];
                osHTML.bAppend("   <option value=\"" + sValue + "\"");
                // The default is consulted only when the current value is empty. The current value
                // is compared with the option value only, while the default may match either the
                // value or the caption.
                if (bIsNotNullOrEmpty(sReturn)) {
                    if (UCase(sReturn) == UCase(sValue))
                        osHTML.bAppend(" selected ");
                }
				else if (bIsNotNullOrEmpty(sDefault)) {
                    if (UCase(sDefault) == UCase(sValue) || UCase(sDefault) == UCase(sDesc))
                        osHTML.bAppend(" selected ");
                }

                // Angle brackets in the caption are replaced only after the comparison above, so
                // the default text is matched against the unescaped caption.
                sDesc = Replace(sDesc, "<", "&lt;", true);
                sDesc = Replace(sDesc, ">", "&gt;", true);
                osHTML.bAppend(" >" + sDesc + "</option>" + StringFunctions.vbCrLf());
            }
            osHTML.bAppend("</select>");

            sPostText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AfterText", false);
            // The after-text element always gets the id "lbl2" plus the element name. There is no
            // NoID option in this element.
            if (bIsNotNullOrEmpty(sPostText)) {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"lbl2" + sElementName + "\"");
                if (bIsNotNullOrEmpty(sClassAfter))
                    osHTML.bAppend(" class=\"" + sClassAfter + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sPostText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // BR
            if (bAddBR == true)
                osHTML.bAppend("<br />" + StringFunctions.vbCrLf());

            return true;
        }
    }
}
