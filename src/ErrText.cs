/*
 * Shows the current client's collected error text inside the portal's label tag, and draws nothing
 * at all when there is no error text.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.BusinessTasks.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    public class ErrText : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            string sWPFormatExt;

            // This check comes before bReadProps, so an element with no errors returns true
            // without reading its properties or writing markup.
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(moPortalInfo.oClientInfo.oErrors.sErrText()))
            {
                return true;
            }

            if (!bReadProps() )
            {
                return false;
            }

            sWPFormatExt = oProps.get_sProp("WPFormatExt", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatExt))
            {
                sWPFormatExt = oProps.get_sProp("Class", "");
            }

            osHTML.bAppend(string.Concat("<", moPortalInfo.sLabelTag));
            osHTML.bAppend(string.Concat(" id=\"", base.sElementName, "\""));
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sWPFormatExt))
            {

                osHTML.bAppend(string.Concat(" class=\"", sWPFormatExt, "\""));
            }

            osHTML.bAppend(string.Concat(">", dorrador.Sys.Tools.StringFunctions.vbCrLf()));
            // The error text is appended as returned by sErrText, wrapped in the tag named by
            // sLabelTag with this element's id and class.
            osHTML.bAppend(moPortalInfo.oClientInfo.oErrors.sErrText());
            osHTML.bAppend(string.Concat("</", moPortalInfo.sLabelTag, ">", dorrador.Sys.Tools.StringFunctions.vbCrLf()));
            return true;
        }
    }
}
