/*
 * Renders a form data value as HTML into the shared FastString buffer, after bReadProps has loaded
 * the element's properties. The value comes from FormTools.gsGetFormDataValue for the configured
 * data field expression. It then passes, in this order, through default text, plain-text
 * conversion, line-break conversion, empty text, translation and length truncation. The value is
 * wrapped either in the configured HTMLTag or in the portal's label tag. Label and after text are
 * written either inline or as separate elements, depending on their class properties and the
 * editorial mode. When DontShowIfEmpty applies, the method returns true without writing anything.
 */
using System;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys;
using dorrador.Sys.Data;

using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Elements;
using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.FileFunctions;
using static dorrador.Sys.Tools.Converters;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Tools.SpecialFunctions;
using static dorrador.Sys.Main.SpecialFunctions;
using static dorrador.Sys.Data.Extensions;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms {
    public class FormLabel : WPElement {
        /// <summary>
        /// Returns false only when bReadProps fails. Every other path returns true, including the
        /// early returns that write no output at all.
        /// </summary>
        public override bool bDraw(FastString osHTML) {
            string sClass, sClassLabel, sClassAfter;
            bool bAddBR, bRoundCurrency;
            string sDataFieldExp;
            string sReturn = "";
            bool bEmpty = false;
            bool bDontShowIfEmpty;
            int lMaxTextLength;
            bool bMaxTextLengthAddDots;
            string sHTMLTag;
            bool bConvertCRLFToBR;
            bool bConvertToPlainText;
            bool bTranslateValue;
            string sLabelText, sAfterText, sNumberFormat;
            bool bNoID = false;
            bool bShowEditorialMark = false;
            string sEditorialMarkup = string.Empty;

            if (!bReadProps())
                return false;

            // Read props
            sClass = oProps.get_sProp("WPFormatExt", "");
            // Each class property prefers the WPFormat...Ext value and falls back to the plain
            // Class... property when that value is null or empty. The same pattern is used for the
            // label and after classes below.
            if (bIsNullOrEmpty(sClass))
                sClass = oProps.get_sProp("Class", "");

            sClassLabel = oProps.get_sProp("WPFormatLabelExt", "");
            if (bIsNullOrEmpty(sClassLabel))
                sClassLabel = oProps.get_sProp("ClassLabel", "");

            sClassAfter = oProps.get_sProp("WPFormatAfterExt", "");
            if (bIsNullOrEmpty(sClassAfter))
                sClassAfter = oProps.get_sProp("ClassAfter", "");

            sDataFieldExp = oProps.get_sProp("DataFieldExp", "");
            // DataFieldExp wins over DataField. The fallback is read only when DataFieldExp is
            // null or empty.
            if (bIsNullOrEmpty(sDataFieldExp))
                sDataFieldExp = oProps.get_sProp("DataField", "");
            bAddBR = oProps.get_bProp("AddBR", false);

            sNumberFormat = oProps.get_sProp("NumberFormat", "");
            bRoundCurrency = oProps.get_bProp("RoundCurrency", false);
            bConvertCRLFToBR = oProps.get_bProp("ConvertCRLFToBR", false);
            bConvertToPlainText = oProps.get_bProp("ConvertToPlainText", false);
            bDontShowIfEmpty = oProps.get_bProp("DontShowIfEmpty", false);
            bTranslateValue = oProps.get_bProp("TranslateValue", false);
            // A MaxTextLength of 0 or less switches truncation off, because of the check further
            // down that requires a positive value.
            lMaxTextLength = oProps.get_lProp("MaxTextLength", 0);
            bMaxTextLengthAddDots = oProps.get_bProp("MaxTextLengthAddDots", false);

            sHTMLTag = oProps.get_sProp("HTMLTag", "");
            bNoID = oProps.get_bProp("NoID", false);

            sLabelText = gsGetShortText("LabelText");
            sAfterText = gsGetShortText("AfterText");

            // Editorial markup is considered only in text editorial mode and only when the outer
            // tag is a div, compared in lower case.
            if (moPortalInfo.bTextEditorialMode && sHTMLTag.ToLower() == "div") {
                // The session cache flag must equal "-1" and no label class may be set. Then the
                // editor command for the current TextID portal parameter and this data field is
                // fetched. bShowEditorialMark then moves the label and after text into their own
                // elements and adds a wfid attribute.
                if (moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "EditorialInfo", "IsEditableTextSource", string.Empty) == "-1" && string.IsNullOrEmpty(sClassLabel)) {
                    int editedTextId = Toolfunctions.glGetWebPortalParam(moPortalInfo, "TextID");
                    sEditorialMarkup = Toolfunctions.gsGetEditorialEditorCmd(moPortalInfo, editedTextId, sDataFieldExp);
                    bShowEditorialMark = true;
                }
            }

            if (bIsNullOrEmpty(sDataFieldExp)) {
                // Kein Datenfeld gesetzt
                if (moPortalInfo.bInEditMode)
                    sReturn = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Datenfeld aus.");
            } else {
                // Datenwert aus dem Datenfeld lesen
                sReturn = FormTools.gsGetFormDataValue(moPortalInfo, sDataFieldExp, ref bEmpty, sNumberFormat, bRoundCurrency);
                // bEmpty is set by gsGetFormDataValue through the ref parameter. When it is true,
                // a non-empty DefaultText replaces whatever value was returned.
                if (bEmpty) {
                    string sDefault = gsGetShortText("DefaultText");
                    if (bIsNotNullOrEmpty(sDefault))
                        sReturn = sDefault;
                } else if (bDontShowIfEmpty == true & bIsNotNullOrEmpty(sNumberFormat)) {
                    // Runs only when the field was not reported empty, DontShowIfEmpty is on and a
                    // NumberFormat is set. The field is read again without number format, and if
                    // that unformatted value is empty the element is skipped entirely.
                    string sTempValue = FormTools.gsGetFormDataValue(moPortalInfo, sDataFieldExp, ref bEmpty);
                    if (bIsNullOrEmpty(sTempValue))
                        return true;
                }
            }

            // This runs before the line-break conversion, so the <BR> tags inserted below are not
            // passed through the HTML-to-plain conversion.
            if (bConvertToPlainText == true)
                sReturn = StringFunctions.gsConvertHTML2Plain(sReturn);

            // Zeilenumbrüche konvertieren
            if (bConvertCRLFToBR) {
                // CRLF is replaced first so that a CR LF pair becomes one tag. For example,
                // "a\r\nb" becomes "a<BR>b"; replacing CR or LF first would give "a<BR><BR>b".
                sReturn = sReturn.Replace(StringFunctions.vbCrLf(), "<BR>");
                sReturn = sReturn.Replace(StringFunctions.vbCr(), "<BR>");
                sReturn = sReturn.Replace(StringFunctions.vbLf(), "<BR>");
            }

            // Leertext
            if (string.IsNullOrEmpty(sReturn)) {

                // Wert leer
                if (bDontShowIfEmpty == true) return true;

                // Reached only when DontShowIfEmpty is off. A non-empty EmptyText stands in for
                // the empty value; otherwise the value stays empty and the surrounding tags are
                // still written.
                string sEmptyText = gsGetShortText("EmptyText");
                if (! string.IsNullOrEmpty(sEmptyText))
                    sReturn = sEmptyText;
            }

            // Translation comes after the default and empty-text substitution, so those substitute
            // texts are translated as well.
            if (bTranslateValue)
                sReturn = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sReturn, moPortalInfo.sLanguage);

            if (lMaxTextLength > 0) {
                if (Len(sReturn) > lMaxTextLength) {
                    if (bMaxTextLengthAddDots == true) {
                        // Three characters are kept free for "...". For example, a limit of 10 and
                        // a 15-character value give the first 7 characters plus "...", 10 in
                        // total. A limit below 3 clamps to 0, leaving only "...".
                        lMaxTextLength = lMaxTextLength - 3;
                        if (lMaxTextLength < 0) lMaxTextLength = 0;
                        sReturn = Left(sReturn, lMaxTextLength) + "...";
                    } else {
                        sReturn = Left(sReturn, lMaxTextLength);
                    }
                }
            }

            // Gesamt Tag
            if (!string.IsNullOrEmpty(sHTMLTag)) {
                // The outer tag carries the class and, unless NoID is set, the element name as id.
                // In editorial mode it also gets a new Guid as wfid on each draw. sEditorialMarkup
                // is appended in every case and stays empty outside editorial mode.
                osHTML.bAppend("<" + sHTMLTag);
                if (!string.IsNullOrEmpty(sClass))
                    osHTML.bAppend(" class=\"" + sClass + "\" ");
                if (bNoID == false)
                    osHTML.bAppend(" id=\"" + sElementName + "\"");
                if (bShowEditorialMark == true) 
                    osHTML.bAppend(" wfid=\"" + System.Guid.NewGuid().ToString() + "\"");
                osHTML.bAppend(sEditorialMarkup);
                osHTML.bAppend(" >");
            }

            // Label
            if ((bShowEditorialMark == true | bIsNotNullOrEmpty(sClassLabel)) && bIsNotNullOrEmpty(sLabelText)) {
                // A separate label element is drawn only for non-empty label text when a label
                // class is set or editorial mode is on. Its id is "lbl" followed by the element
                // name.
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"lbl" + sElementName + "\"");
                if (bIsNotNullOrEmpty(sClassLabel))
                    osHTML.bAppend(" class=\"" + sClassLabel + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sLabelText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // Wert
            if (string.IsNullOrEmpty(sHTMLTag)) {
                // Without an HTMLTag, the value is wrapped in the portal label tag. That tag
                // carries the id and class which would otherwise go on the outer tag.
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                if (bNoID == false)
                    osHTML.bAppend(" id=\"" + sElementName + "\"");
                if (bIsNotNullOrEmpty(sClass))
                    osHTML.bAppend(" class=\"" + sClass + "\" ");
                osHTML.bAppend(" >");
            }
            // The label text is written inline before the value exactly when the separate label
            // element above was skipped because there is no label class and no editorial mode.
            if (bIsNullOrEmpty(sClassLabel) && bShowEditorialMark == false)
                osHTML.bAppend(sLabelText);

            if (bShowEditorialMark == true) {
                // In editorial mode, an empty value is shown as the placeholder "{ leerer Text }"
                // when the client value WebportalEditorialModeShowEmpty is -1.
                if (string.IsNullOrEmpty(sReturn) && ClientValues.glGetClientValue(moPortalInfo.oClientInfo, "WebportalEditorialModeShowEmpty", 0) == -1) sReturn = "{ leerer Text }";
            }

            osHTML.bAppend(sReturn);
            // The after text is written inline under the same rule as the label: no after class
            // and no editorial mode.
            if (bIsNullOrEmpty(sClassAfter) && bShowEditorialMark == false)
                osHTML.bAppend(sAfterText);
            if (string.IsNullOrEmpty(sHTMLTag))
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());

            // The separate after element, with id "lbl2" followed by the element name, is written
            // after the value has been closed but still inside the outer HTMLTag.
            if (bIsNotNullOrEmpty(sAfterText) && (bShowEditorialMark == true | bIsNotNullOrEmpty(sClassAfter))) {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"lbl2" + sElementName + "\"");
                if (bIsNotNullOrEmpty(sClassAfter))
                    osHTML.bAppend(" class=\"" + sClassAfter + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sAfterText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // Gesamt Tag
            if (!string.IsNullOrEmpty(sHTMLTag))
                osHTML.bAppend("</" + sHTMLTag + ">");

            // BR
            if (bAddBR == true)
                osHTML.bAppend("<br />" + StringFunctions.vbCrLf());

            return true;
        }
    }
}
