/*
 * Renders a text anchor to a portal page for the record the current form shows. It resolves the
 * target the same way as the image link: the session record ID and name, then an optional
 * DetailLinkRefType event that may replace them, with ProductID handled apart. The link text is
 * the element's "Text" entry, which bOnInsertNewElement seeds when the element is created.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.BusinessTasks.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    public class DetailLink : WPElement
    {
        /// <summary>
        /// Returns false only if bReadProps fails; otherwise it writes one anchor and returns true,
        /// even when PageID is 0 and no href is produced.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            string sWPFormatExt;
            int lPageID;
            string sLink = "";
            if (!bReadProps())
            {
                return false;
            }

            bool bNewWindow;
            string sDetailLinkRefType;
            bool bNoID;

            sWPFormatExt = oProps.get_sProp("WPFormatExt", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatExt))
            {
                sWPFormatExt = oProps.get_sProp("Class", "");
            }

            lPageID = oProps.get_lProp("PageID", 0);
            bNewWindow = oProps.get_bProp("NewWindow", false);

            sDetailLinkRefType = oProps.get_sProp("DetailLinkRefType", "");
            bNoID = oProps.get_bProp("NoID", false);

            // Hier noch das Ziel holen.
            if (lPageID != 0)
            {
                // sLinkParam stays empty unless a name other than ProductID and its ID are both
                // present; ProductID instead goes through the numeric argument of gsGetPageLink
                // after glCInt.
                string sLinkParam = "";

                string currentFormRecordId = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "ID");
                string currentFormRecordIdName = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "Name");

                // The event object carries ID, Name, DetailLinkRefType and ElementID; after the
                // before-event, the ID and Name read back from it are used, with an empty string
                // as the default.
                if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDetailLinkRefType))
                {
                    var oEventParams = new dorrador.Sys.Tools.DynamicObject();
                    oEventParams.set_Prop("ID", currentFormRecordId);
                    oEventParams.set_Prop("Name", currentFormRecordIdName);
                    oEventParams.set_Prop("DetailLinkRefType", sDetailLinkRefType);

                    oEventParams.set_Prop("ElementID", base.lElementID);

                    dorrador.Sys.Main.SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WebPortal", "DetailLinkParams", "", oEventParams);

                    currentFormRecordId = oEventParams.get_sProp("ID", "");
                    currentFormRecordIdName = oEventParams.get_sProp("Name", "");
                }

                if (currentFormRecordIdName == "ProductID")
                {
                    sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "", 0, dorrador.Sys.Tools.DataTypeFunctions.glCInt(currentFormRecordId));
                }
                else
                {
                    if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(currentFormRecordId) && dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(currentFormRecordIdName))
                    {
                        sLinkParam = string.Concat(currentFormRecordIdName, "=", currentFormRecordId);
                    }

                    sLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, sLinkParam);
                }
            }
            osHTML.bAppend("<a ");
            if (!bNoID)
            {
                osHTML.bAppend(string.Concat(" id=\"", base.sElementName, "\""));
            }

            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sWPFormatExt))
            {

                osHTML.bAppend(string.Concat(" class=\"", sWPFormatExt, "\""));
            }

            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sLink))
            {

                osHTML.bAppend(string.Concat(" href=\"", sLink, "\""));
            }

            if (bNewWindow)
            {
                osHTML.bAppend(" target=\"_blank\" ");
            }

            osHTML.bAppend(">");
            // The anchor body is the element's "Text" entry, and the closing tag follows directly,
            // so nothing else goes inside the link.
            osHTML.bAppend(Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Text"));

            osHTML.bAppend(string.Concat("</a>", dorrador.Sys.Tools.StringFunctions.vbCrLf()));

            return true;
        }

        public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            // Runs when the element is newly inserted and stores "Details" as its "Text" entry via
            // gbSetElementTextTrans, giving a new link a default label.
            dorrador.FrontendApp.WebPortal.BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "Text", "Details");
            return true;
        }

    }
}
