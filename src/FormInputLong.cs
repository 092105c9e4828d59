/*
 * Renders a multi-line textarea bound to a form data field, with an optional label before it. When
 * the session cache holds a current form record ID, it is appended to the posted name. The content
 * is the stored form value, HTML-encoded so it cannot close the textarea, or empty when ClearValue
 * is set. Without a bound field, edit mode shows a translated hint instead.
 */
using System;
using System.Data.SqlClient;
using System.Net;

using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	/// <summary>
	/// Das WebPortal Eingabefeld rendern
	/// </summary>
    public class FormInputLong : WPElement
	{
        /// <summary>
        /// Rendert den Langtextbereich auf der Maske
        /// </summary>
        /// <param name="osHTML"></param>
        /// <returns></returns>
        public override bool bDraw(FastString osHTML)
        {
            string sFormatExt = "", sDataField = "", sLabelText = "", sID, sFieldName, sFieldValue = "";
            string sDataLabelClass = "";
            bool bClearValue, bLabelAsLabel = false;

            // Prüfen
            if (!bReadProps())
                return false;


            // Welche Klasse ist im ASP-File definiert?
            sFormatExt = oProps.get_sProp("WPFormatExt");
            if (sFormatExt.bIsNullOrEmpty())
                sFormatExt = oProps.get_sProp("Class");
            sDataLabelClass = oProps.get_sProp("WPFormatLabelExt");
            if (sDataLabelClass.bIsNullOrEmpty())
                sDataLabelClass = oProps.get_sProp("ClassLabel");
            
            bClearValue = oProps.get_bProp("ClearValue");
            bLabelAsLabel = oProps.get_bProp("LabelAsLabel");
            // Only DataField is read here; there is no DataFieldExp fallback as in the single-line
            // input and image elements.
            sDataField = oProps.get_sProp("DataField");

            //Das Richtige Label finden.
            sLabelText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText");
            if (sLabelText.bIsNotNullOrEmpty())
            {
                // LabelAsLabel emits a label element pointing at the textarea; otherwise the
                // portal's label tag is used. Either way its id is "lbl" plus the element name.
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

            // Example: field "Notes" with record ID "12" posts as "Notes_12".
            if (sID.bIsNotNullOrEmpty())
                sFieldName = sDataField + "_" + sID;
            else
                sFieldName = sDataField;

            osHTML.bAppend("<textarea ");
            osHTML.bAppend(" id=\"" + sElementName + "\"");
            osHTML.bAppend(" name=\"" + sFieldName + "\"");

            if (sFormatExt.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sFormatExt + "\"");

            // HTML5 style placeholder
            string sPlaceHolder;
            sPlaceHolder = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "PlaceholderText");
            if (!string.IsNullOrEmpty(sPlaceHolder))
                osHTML.bAppend(" placeholder=\"" + Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "PlaceholderText") + "\" ");

            // The opening tag is closed here because the value goes between the tags rather than
            // into an attribute.
            osHTML.bAppend(" >" + StringFunctions.vbCrLf());

            //Prüfen ob Value schon vorhanden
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
                // ClearValue empties the content only when a data field is bound; the edit-mode
                // hint is not affected.
                if (bClearValue)
                    sFieldValue = string.Empty;
            }
            // Unlike the single-line input, the whole value is HTML-encoded, not just its double
            // quotes.
            sFieldValue = WebUtility.HtmlEncode(sFieldValue);

            osHTML.bAppend(sFieldValue);

            osHTML.bAppend("</textarea>" + StringFunctions.vbCrLf());

            return true;
        }
	} //	class FormInputLong : WPElement
}
