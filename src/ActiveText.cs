/*
 * Renders one labelled text element whose text and CSS class depend on a session flag. bDraw reads
 * the element properties and resolves two formats, the normal one and the active one. It then
 * reads WebPortal/Form/IsActive from the session cache, with 0 as the default, and converts it to
 * bool. Finally it writes an opening tag named by the portal's label tag, the selected text and
 * the closing tag.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    /// <summary>
    /// Diese WPElement zeigt einen Text an, wenn sich die Homepage im aktiven Modus befindet, 
    /// ansonsten wird ein anderer Text angezeigt. 
    /// In der Sessionvariable WebPortal / Form / IsActive wird dazu abgelegt, ob die Homepage aktiv ist. 
    /// </summary>
    public class ActiveText : Base.WPElement
    {
        #region public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)

        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            // If the properties cannot be read, nothing is written and false is returned to the
            // caller.
            if (!bReadProps())
                return false;
            else
            {
                string sFormat;
                string sFormatActive;
                string sText;
                bool bIsActive;

                // Each format prefers its WPFormat...Ext property, and only when that is empty is
                // the Class or ClassActive property used.
                sFormat = oProps.get_sProp("WPFormatExt", "");
                if (sFormat.bIsNullOrEmpty()) 
                    sFormat = oProps.get_sProp("Class", "");
                sFormatActive = oProps.get_sProp("WPFormatActiveExt", "");
                if (sFormatActive.bIsNullOrEmpty()) 
                    sFormatActive = oProps.get_sProp("ClassActive", "");
                bIsActive = DataTypeFunctions.gbCBool(moPortalInfo.oClientInfo.oSessionCache.glGetValue("WebPortal", "Form", "IsActive", 0));

                // Active mode uses the element text TextActive and otherwise Text, and the same
                // flag selects the class below.
                if (bIsActive)
                    sText = Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TextActive", false);
                else
                    sText = Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text", false);

                // Beginning of element
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                osHTML.bAppend(" id=\"" + sElementName + "\"");
                // The class attribute is left out entirely when the chosen format is empty, so an
                // inactive element with no Text class gets only an id.
                if (bIsActive)
                {
                    if (sFormatActive.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sFormatActive + "\"");
                }
                else
                {
                    if (sFormat.bIsNotNullOrEmpty())
                        osHTML.bAppend(" class=\"" + sFormat + "\"");
                }
                osHTML.bAppend(">" + StringFunctions.vbCrLf());
                osHTML.bAppend(sText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());

                return true;
            }            
        }

        #endregion
    }
}
