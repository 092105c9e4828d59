/*
 * Renders a single-line input field with an optional label, after text and line break. The value
 * comes from the form data for the bound field, falling back to a default text with portal
 * parameters replaced, and is written into the value attribute with double quotes escaped.
 * Placeholders use the HTML5 attribute, except for old Internet Explorer versions on portals that
 * enable a script-based replacement. In that case the placeholder text itself becomes the value
 * and is remembered as a portal parameter. A parent element can override the posted field name.
 */
using System;
using System.Data.SqlClient;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;

#region Classdefinition
namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	public class FormInput : WPElement
	{
		#region Methods
		#region Public Methods
        /// <summary>
        /// Rendert das Inputfeld auf der Maske
        /// </summary>
        /// <param name="osHTML"></param>
        /// <returns></returns>
        public override bool bDraw(FastString osHTML)
        {
            // IE8 erkennt HTML 5 Code nicht, dort muss man JS Code benutzen
            bool bPlaceholderCodeReplacement = false;
            // The browser type is matched as a substring of this list, so "IE8" matches. The
            // script emulation is used only when the portal's UseJSPlacholderForOldIE database
            // flag is also set.
            if ("IE5 IE6 IE7 IE8 IE9".Contains(moPortalInfo.sBrowserType))
            {
                bool bPHCode = DataMethods.gbGetDBValue(moPortalInfo.oClientInfo, "UseJSPlacholderForOldIE", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID.ToString());
                if (bPHCode)
                    bPlaceholderCodeReplacement = true;
            }

            string sDataField = "", sLabelText, sDataAfterClass = "", sDataLabelClass = "", sFormatExt = "", sID, sFieldName, sPlaceHolder;
            string sDataDefaultText, sFieldValue, sUserEvents = "";
            int lPasswordMode, lMaxLen;
            bool bAddBR, bReadOnly, bClearValue, bPasswordMode, bLabelAsLabel = false, bAfterTextAsLabel = false;
            string sInputType;

            // Prüfen
            if (!bReadProps())
                return false;


            sFormatExt = oProps.get_sProp("WPFormatExt");
            if (sFormatExt.bIsNullOrEmpty())
                sFormatExt = oProps.get_sProp("Class");

            sDataLabelClass = oProps.get_sProp("WPFormatLabelExt");
            if (sDataLabelClass.bIsNullOrEmpty())
                sDataLabelClass = oProps.get_sProp("ClassLabel");
            sDataAfterClass = oProps.get_sProp("WPFormatAfterExt");
            if (sDataAfterClass.bIsNullOrEmpty())
                sDataAfterClass = oProps.get_sProp("ClassAfter");
            // DataFieldExp is preferred, and DataField is the fallback.
            sDataField = oProps.get_sProp("DataFieldExp");
            if (sDataField.bIsNullOrEmpty())
                sDataField = oProps.get_sProp("DataField");
            bAddBR = oProps.get_bProp("AddBR");
            lPasswordMode = oProps.get_lProp("PwdMode");
            bReadOnly = oProps.get_bProp("ReadOnly");
            lMaxLen = oProps.get_lProp("MaxLength");
            bClearValue = oProps.get_bProp("ClearValue");
            bPasswordMode = oProps.get_bProp("PwdMode");
            sInputType = oProps.get_sProp("InputType");
            bLabelAsLabel = oProps.get_bProp("LabelAsLabel");
            bAfterTextAsLabel = oProps.get_bProp("AfterTextAsLabel");


            //Das Richtige Label finden.
            sLabelText = gsGetShortText("LabelText");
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

            // User events are padded with spaces so they stay apart from neighbouring attributes.
            string sUserEventsSet = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "UserEvents", true);
            if (sUserEventsSet.bIsNotNullOrEmpty())
                sUserEvents = " " + sUserEventsSet + " ";
            //Das Id der Form auslesen, falls vorhanden
            sID = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "ID");

            // With record ID "7" and field "Email" the posted name becomes "Email_7".
            if (sID.bIsNotNullOrEmpty())
                sFieldName = sDataField + "_" + sID;
            else
                sFieldName = sDataField;

            // A parent's OverrideFormularFieldName replaces both the data field used to read the
            // value and the posted name, and drops the record-ID suffix.
            if (oParentElement != null && !string.IsNullOrEmpty(oParentElement.oProps.get_sProp("OverrideFormularFieldName")))
            {
                sDataField = oParentElement.oProps.get_sProp("OverrideFormularFieldName");
                sFieldName = sDataField;
            }

            // PwdMode takes precedence over InputType, and an empty type falls back to "text".
            if (bPasswordMode)
                sInputType = "password";
            if (!sInputType.bIsNotNullOrEmpty())
                sInputType = "text";

            osHTML.bAppend($"<input type=\"{sInputType}\" ");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            osHTML.bAppend(" name=\"" + sFieldName + "\"");

            if (sFormatExt.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sFormatExt + "\"");

            if (bReadOnly)
                osHTML.bAppend(" readonly ");
            if (lMaxLen > 0)
                osHTML.bAppend(" maxlength=\"" + lMaxLen.ToString() + "\" ");

            if (!string.IsNullOrEmpty(sUserEvents))
                osHTML.bAppend(sUserEvents);

            sPlaceHolder = gsGetShortText("PlaceholderText");
            if (!string.IsNullOrEmpty(sPlaceHolder))
            {
                // The emulation clears the field on focus when it still shows the placeholder, and
                // restores the placeholder on blur when the field is empty. The text is
                // JavaScript-string-encoded because it sits inside single-quoted script literals.
                if (bPlaceholderCodeReplacement)
                {
                    string sPlaceholderCode = $" onfocus=\"if(this.value=='{System.Web.HttpUtility.JavaScriptStringEncode(sPlaceHolder)}') {{ this.value=''; }} \"";
                    sPlaceholderCode += $" onblur=\"if(this.value=='') {{ this.value='{System.Web.HttpUtility.JavaScriptStringEncode(sPlaceHolder)}'; }} \"";
                    osHTML.bAppend(sPlaceholderCode);
                }
                else
                    osHTML.bAppend(" placeholder=\"" + sPlaceHolder + "\" ");
            }

            osHTML.bAppend(" value=\"");

            // Without a bound field, edit mode shows a translated hint so the page author sees
            // that a data field is missing; live pages show an empty value.
            if (sDataField.bIsNullOrEmpty())
            {
                if (moPortalInfo.bInEditMode)
                    sFieldValue = dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Datenfeld aus.");
                else
                    sFieldValue = "";
            }
            else
            {
                sFieldValue = FormTools.gsGetFormDataValue(moPortalInfo, sDataField);
                // Wenn kein Wert gefunden, prüfen ob Default Text vorhanden
                if (string.IsNullOrEmpty(sFieldValue))
                {
                    sDataDefaultText = gsGetShortText("DefaultText");
                    //Wenn Feld in Session existiert und DataDefaultText definiert ist die Ersetzungen durchführen
                    if (sDataDefaultText.bIsNotNullOrEmpty())
                    {
                        sDataDefaultText = Toolfunctions.gsReplaceWPParams(moPortalInfo, sDataDefaultText);
                        sFieldValue = sDataDefaultText;
                    }
                }
            }
            // Double quotes are escaped because the value is written inside a double-quoted
            // attribute.
            sFieldValue = StringFunctions.Replace(sFieldValue, "\"", "&quot;", true);

            // With the emulation active, a placeholder set and no value, the placeholder is
            // written as the value. It is also stored as a portal parameter named
            // "form_placeholder_" plus the field name, for example "form_placeholder_Email".
            if (string.IsNullOrEmpty(sFieldValue) & bPlaceholderCodeReplacement && !string.IsNullOrEmpty(sPlaceHolder))
            {
                Toolfunctions.gbSetWebPortalParam(moPortalInfo, "form_placeholder_" + sDataField, sPlaceHolder);
                osHTML.bAppend(sPlaceHolder);
            }
            else
            {
                // ClearValue replaces whatever value was found with the raw DefaultText, without
                // the parameter replacement or quote escaping applied above.
                if (bClearValue)
                    sFieldValue = gsGetShortText("DefaultText");
                osHTML.bAppend(sFieldValue);
            }

            osHTML.bAppend("\" />" + StringFunctions.vbCrLf());

            // The after text gets id "lbl2" plus the element name and uses AfterTextAsLabel in the
            // same way as the label.
            sLabelText = gsGetShortText("AfterText");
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

            if (bAddBR)
                osHTML.bAppend("<br />" + StringFunctions.vbCrLf());

            return true;
        }
        #endregion Public Methods
        #endregion Methods
	} //	class FormInput : WPElement
  
#endregion Classdefinition
} // namespace dorrador.FrontendApp.WebPortal.Elements.Forms
