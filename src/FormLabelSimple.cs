/*
 * Draws a form data value with fewer options than the full label element: no label or after text,
 * no classes, ids, truncation or line-break handling. The value comes from
 * FormTools.gsGetFormDataValue with number format and currency rounding. It falls back to
 * DefaultText when reported empty and to EmptyText when still empty. It is then optionally
 * translated and written bare or inside the HTMLTag element. Without a data field, only a
 * translated prompt is written, and only in edit mode.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Elements;
using dorrador.Sys.Data;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;

using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.FileFunctions;
using static dorrador.Sys.Tools.Converters;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Tools.SpecialFunctions;
using static dorrador.Sys.Main.SpecialFunctions;
using static dorrador.Sys.Data.Extensions;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms {
    public class FormLabelSimple : WPElement {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML) {
            string sNumberFormat;
            bool bRoundCurrency;
            string sDataFieldExp;
            string sReturn;
            bool bEmpty = false;
            string sHTMLTag;
            bool bTranslateValue;
            // Returns false only when bReadProps fails. Every other path returns true.
            if (!bReadProps())
                return false;

            // Read props
            sDataFieldExp = oProps.get_sProp("DataFieldExp", "");
            if (bIsNullOrEmpty(sDataFieldExp))
                sDataFieldExp = oProps.get_sProp("DataField", "");
            sNumberFormat = oProps.get_sProp("NumberFormat", "");
            bRoundCurrency = oProps.get_bProp("RoundCurrency", false);
            sHTMLTag = oProps.get_sProp("HTMLTag", "");
            bTranslateValue = oProps.get_bProp("TranslateValue", false);
            if (bIsNullOrEmpty(sDataFieldExp)) {
                // Kein Datenfeld gesetzt
                if (moPortalInfo.bInEditMode)
                    osHTML.bAppend(dorrador.Sys.Main.Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Datenfeld aus."));
            } else {
                // Datenwert aus dem Datenfeld lesen
                sReturn = FormTools.gsGetFormDataValue(moPortalInfo, sDataFieldExp, ref bEmpty, sNumberFormat, bRoundCurrency);
                // bEmpty comes from gsGetFormDataValue. Only a non-empty DefaultText replaces the
                // returned value.
                if (bEmpty == true) {
                    // Default Wert
                    string sDefault = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "DefaultText", false);
                    if (bIsNotNullOrEmpty(sDefault))
                        sReturn = sDefault;
                }

                // gsGetShortText ist auch public und daher hier nicht aufzurufen.
                if (string.IsNullOrEmpty(sReturn)) {
                    // Wert leer
                    // Leertext
                    string sEmptyText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "EmptyText", false);
                    // There is no DontShowIfEmpty here. An empty value with no EmptyText is still
                    // written, and with an HTMLTag this produces an empty element.
                    if (!string.IsNullOrEmpty(sEmptyText))
                        sReturn = sEmptyText;
                }

                // Translation runs after default and empty-text substitution, so those texts are
                // translated too.
                if (bTranslateValue)
                    sReturn = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sReturn, moPortalInfo.sLanguage);
                // The tag is written with no attributes, so this element has no id or class.
                if (!string.IsNullOrEmpty(sHTMLTag))
                    osHTML.bAppend("<" + sHTMLTag + ">");
                osHTML.bAppend(sReturn);
                if (!string.IsNullOrEmpty(sHTMLTag))
                    osHTML.bAppend("</" + sHTMLTag + ">");
            }

            return true;
        }
    }
}
