/*
 * Renders a form select box whose options come from a named data combo, with an optional label
 * before it and an optional after text behind it. Properties are read first. The combo's values
 * and descriptions arrive as two semicolon-separated strings, which are split into parallel arrays
 * and can be translated and sorted by description. The stored form value, or else a default text,
 * decides which option is marked selected. When the session cache holds a current form record ID,
 * it is appended to the posted field name, so each record's field posts under its own name.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendSystem.AspTools;
using dorrador.Sys.Data;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

#region Classdefinition
namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	public class FormDataCombo : WPElement
	{
        #region Methods
        #region Public Methods
        /// <summary>
        /// Rendert die Combo Fieldbox auf der Maske
        /// </summary>
        /// <param name="osHTML"></param>
        /// <returns></returns>
        public override bool bDraw(FastString osHTML)
        {
            string sValues = "", sDataDesc = "", sDataValue = "";
            string sFormatExt = "", sDataCombo = "", sDesc = "", sDataField = "", sID = "", sFieldName = "",
                sLabelText = "", sDataLabelClass = "", sDataAfterClass = "", sUserEvents = string.Empty;
            int lUbound, lCount;
            bool bFieldExists, bAddBR, bNoEmptyEntry, bOrder, bLabelAsLabel = false, bAfterTextAsLabel = false;

            // Prüfen
            if (!bReadProps())
                return false;


            // Each style class prefers its WPFormatExt-style property and falls back to the plain
            // Class property when that is empty; the label and after-text classes follow the same
            // pattern.
            sFormatExt = oProps.get_sProp("WPFormatExt");
            if (sFormatExt.bIsNullOrEmpty())
                sFormatExt = oProps.get_sProp("Class");

            sDataLabelClass = oProps.get_sProp("WPFormatLabelExt");
            if (sDataLabelClass.bIsNullOrEmpty())
                sDataLabelClass = oProps.get_sProp("ClassLabel");
            sDataAfterClass = oProps.get_sProp("WPFormatAfterExt");
            if (sDataAfterClass.bIsNullOrEmpty())
                sDataAfterClass = oProps.get_sProp("ClassAfter");
            sDataField = oProps.get_sProp("DataField");
            sDataCombo = oProps.get_sProp("DataCombo");
            bNoEmptyEntry = oProps.get_bProp("NoEmptyEntry");
            bAddBR = oProps.get_bProp("AddBR");
            bOrder = oProps.get_bProp("Order");
            bLabelAsLabel = oProps.get_bProp("LabelAsLabel");
            bAfterTextAsLabel = oProps.get_bProp("AfterTextAsLabel");
            sUserEvents = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "UserEvents", true);

            //Das Richtige Label finden.
            sLabelText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText");
            // The label is written only when there is text for it. With LabelAsLabel a real label
            // element pointing at the select is emitted; otherwise the portal's configured label
            // tag is used. Either way its id is "lbl" plus the element name.
            if (sLabelText.bIsNotNullOrEmpty())
            {
                if (bLabelAsLabel)
                    osHTML.bAppend("<label for=\"" + sElementName + "\" ");
                else
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);

                osHTML.bAppend(" id=\"lbl" + sElementName + "\"");
                if (sDataLabelClass.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sDataLabelClass + "\"");

                osHTML.bAppend(">");
                osHTML.bAppend(sLabelText);

                if (bLabelAsLabel)
                    osHTML.bAppend("</label>");
                else
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            //Das Id der Form auslesen, falls vorhanden
            sID = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "ID");

            // With record ID "42" and DataField "City" the posted name becomes "City_42"; without
            // an ID it is just "City". The element id does not change.
            if (sID.bIsNotNullOrEmpty())
                sFieldName = sDataField + "_" + sID;
            else
                sFieldName = sDataField;

            //Nach Dataye Prüfen
            sValues = "";
            sDataDesc = "";
            bFieldExists = false;
            // The current language and the portal info are put into the client properties and the
            // session cache before the combo values are fetched, so they are already in place when
            // the fetch runs.
            moPortalInfo.oClientInfo.oClientProperties.sCurrentLanguage = moPortalInfo.sLanguage;
            moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "PortalInfo", "PortalInfo", moPortalInfo);

            // The third argument asks for an empty entry unless NoEmptyEntry is set. Values and
            // descriptions come back through the ref strings, semicolon-separated and in matching
            // order.
            AspCombo.gbGetDataComboValues(moPortalInfo.oClientInfo, sDataCombo, !bNoEmptyEntry, ref sValues, ref sDataDesc, string.Empty, false);

            //Werte splitten
            string[] sDataDescSplitted = StringFunctions.Split(sDataDesc, ";");
            // Index i of both arrays describes the same option, and the loops below depend on that
            // pairing.
            string[] sValuesSplitted = StringFunctions.Split(sValues, ";");

            // DataCombo Einträge übersetzen
            if (oProps.get_bProp("TranslateDesc") && sDataDescSplitted.Length > 0)
            {
                for (int i = 0; i < sDataDescSplitted.Length; i++)
                {
                    sDataDescSplitted[i] = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sDataDescSplitted[i], moPortalInfo.sLanguage);
                }
            }

            // Optional alphabetisch sortiert // CW-4705
            if (bOrder && sDataDescSplitted.Length == sValuesSplitted.Length)
            {
                Dictionary<string, string> dic = new Dictionary<string, string>();
                for (int i = 0; i < sValuesSplitted.Length; i++)
                {
                    if (!dic.ContainsKey(sValuesSplitted[i]))
                    {
                        dic.Add(sValuesSplitted[i], sDataDescSplitted[i]);
                    }
                }
                dic = dic.OrderBy(x => x.Value).ToDictionary(y => y.Key, z => z.Value);
                sValuesSplitted = dic.Keys.ToArray();
                sDataDescSplitted = dic.Values.ToArray();
            }

            //Prüfen ob Value schon vorhanden
            sDataValue = FormTools.gsGetFormDataValue(moPortalInfo, sDataField, ref bFieldExists);

            osHTML.bAppend("<select");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            osHTML.bAppend(" name=\"" + sFieldName + "\"");

            if (!string.IsNullOrEmpty(sUserEvents))
                osHTML.bAppend(" " + sUserEvents + " ");

            if (sFormatExt.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sFormatExt + "\"");

            //Wenn bisher kein Wert drin steht die erste Option beim Starten als vorhanden selectieren.

            string sDataDefaultText = gsGetShortText("DefaultText");
            // When the empty entry is suppressed and there is neither a stored value nor a default
            // text, the first option value is written as the select's value. It is also kept in
            // sDataValue, so the loop below marks that first option selected.
            if( bNoEmptyEntry && string.IsNullOrEmpty(sDataValue) && string.IsNullOrWhiteSpace(sDataDefaultText))
            {
                if( sValuesSplitted != null && sValuesSplitted.Length > 0)
                {
                    sDataValue = sValuesSplitted[0];//Erstes Element direkt als value ins Feld schreiben
                    osHTML.bAppend(" value=\"" + sDataValue + "\" ");
                }

            }
            osHTML.bAppend(">");

            // Parameter replacement on the default text happens only when the field exists in the
            // form data; otherwise the raw default text is compared.
            if (bFieldExists)
            {
                //Wenn Feld in Session existiert und DataDefaultText definiert ist die Ersetzungen durchführen
                if (sDataDefaultText.bIsNotNullOrEmpty())
                    sDataDefaultText = Toolfunctions.gsReplaceWPParams(moPortalInfo, sDataDefaultText);
            }

            // UBound gives the last index, so the loop bound is inclusive.
            lUbound = BasicFunctions.UBound(sValuesSplitted);
            for (lCount = 0; lCount <= lUbound; lCount++)
            {
                sDesc = sDataDescSplitted[lCount];
                osHTML.bAppend("   <option value=\"" + sValuesSplitted[lCount] + "\"");

                // A stored value takes precedence over the default text. Matching compares
                // uppercased strings, so a stored "de" selects option value "DE". The default text
                // may match either the option value or its description.
                if (sDataValue.bIsNotNullOrEmpty())
                {
                    if (StringFunctions.UCase(sDataValue) == StringFunctions.UCase(sValuesSplitted[lCount]))
                        osHTML.bAppend(" selected ");
                }
                else if (sDataDefaultText.bIsNotNullOrEmpty())
                {
                    if (StringFunctions.UCase(sDataDefaultText) == StringFunctions.UCase(sValuesSplitted[lCount]) || StringFunctions.UCase(sDataDefaultText) == StringFunctions.UCase(sDesc))
                        osHTML.bAppend(" selected ");
                }

                // Only angle brackets in the description are escaped before it becomes option
                // text.
                sDesc = StringFunctions.Replace(sDesc, "<", "&lt;", true);
                sDesc = StringFunctions.Replace(sDesc, ">", "&gt;", true);
                osHTML.bAppend(" >" + sDesc + "</option>" + StringFunctions.vbCrLf());
            }
            osHTML.bAppend("</select>");

            // The after text mirrors the label block, with id "lbl2" plus the element name and its
            // own class.
            sLabelText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AfterText");
            if (sLabelText.bIsNotNullOrEmpty())
            {
                if (bAfterTextAsLabel)
                    osHTML.bAppend("<label for=\"" + sElementName + "\" ");
                else
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);

                osHTML.bAppend(" id=\"lbl2" + sElementName + "\"");
                if (sDataAfterClass.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sDataAfterClass + "\"");

                osHTML.bAppend(">");
                osHTML.bAppend(sLabelText);

                if (bAfterTextAsLabel)
                    osHTML.bAppend("</label>");
                else
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // A line break follows the whole element when AddBR is set.
            if (bAddBR)
                osHTML.bAppend("<br />" + StringFunctions.vbCrLf());

            return true;
        }
        #endregion Public Methods
        #endregion Methods
    } //	class FormDataCombo : WPElement

#endregion Classdefinition
} // namespace dorrador.FrontendApp.WebPortal.Elements.Forms
