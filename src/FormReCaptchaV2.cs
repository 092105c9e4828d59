/*
 * Renders a Google reCAPTCHA v2 widget for a portal form, using the site key, colour theme and
 * optional line break from the element's properties. If the portal supplies the ID of the current
 * form's submit element, it also writes two JavaScript callbacks named after this element's ID.
 * One enables that submit control when the challenge is solved, and the other disables it again
 * when the token expires. The widget div names both callbacks in its data attributes. Without a
 * site key nothing is drawn except a hint in edit mode.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System.Linq;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    /// <summary>
    /// Displays the googles successor of captcha from Google.
    /// </summary>
    class FormReCaptchaV2 : WPElement
    {
        /// <summary>
        /// Returns false only when the properties cannot be read. A missing key still returns true,
        /// so the rest of the page keeps rendering.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) return false;
            // Get settings from properties.
            string sHTMLKey = "";

            sHTMLKey = oProps.get_sProp("HTMLKey", "");

            if (string.IsNullOrWhiteSpace(sHTMLKey))
            {
                // In edit mode the editor sees a placeholder that names this element instead of an
                // empty spot.
                if (moPortalInfo.bInEditMode) osHTML.bAppend("{ Bitte geben Sie einen HTML-Key an für das Captcha-Element: " + sElementName + " }");
                return true;
            }
            // provide a unique callback method name
            string sSubmitButtonName = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "CurrentFormSumbmitElementID");
            bool bAddBR = oProps.get_bProp("AddBR", false);

            string sColorTheme = oProps.get_sProp("ColorTheme", "");
            if (string.IsNullOrWhiteSpace(sColorTheme)) sColorTheme = "light";

            string sCustomCaptchaReturnMethod = oProps.get_sProp("CustomDataCallbackSniped", "");

            // The element ID suffix keeps callback names distinct when a page holds several
            // captcha elements. For example, element 42 gets onDataCallback_42 and
            // onDataExpiredCallback_42.
            string sCallback = "onDataCallback_" + lElementID;
            string sExpiredCallback = "onDataExpiredCallback_" + lElementID;

            osHTML.bAppend("<script src=\"https://www.google.com/recaptcha/api.js\" async defer></script>");

            if(!string.IsNullOrWhiteSpace(sSubmitButtonName))
            {
                osHTML.bAppend("<script>");

                osHTML.bAppend("function " + sCallback + "() {");
                // The configured snippet is inserted verbatim as a JavaScript expression. If it
                // evaluates to the string 'cancel', the callback returns and the submit control
                // stays disabled.
                if (!string.IsNullOrWhiteSpace(sCustomCaptchaReturnMethod))
                {
                    osHTML.bAppend(" var sCustomEventValue = " + sCustomCaptchaReturnMethod + ";");
                    osHTML.bAppend(" if(sCustomEventValue === 'cancel') { return; } ");
                }
                // The existence check lets the callback run without a script error when the submit
                // control is not on the page.
                osHTML.bAppend("if(document.getElementById('"+ sSubmitButtonName + "')) document.getElementById('" + sSubmitButtonName + "').disabled = false;");
                osHTML.bAppend("}");

                osHTML.bAppend("function " + sExpiredCallback + "() {");
                osHTML.bAppend("if(document.getElementById('" + sSubmitButtonName + "')) document.getElementById('" + sSubmitButtonName + "').disabled = true;");
                osHTML.bAppend("}");

                osHTML.bAppend("</script>");
            }

            osHTML.bAppend("<div class=\"g-recaptcha\" data-sitekey=\"" + sHTMLKey + "\" data-callback=\"" + sCallback + "\" data-expired-callback=\"" + sExpiredCallback + "\"" + " data-theme=\"" + sColorTheme + "\"></div>");

            if (bAddBR) osHTML.bAppend("<br/>");

            return true;
        }        
    }
}
