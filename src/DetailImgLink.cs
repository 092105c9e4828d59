/*
 * Renders a single image wrapped in an anchor whose target is a portal page for the record the
 * current form is showing. bDraw reads the element's properties and resolves a normal image URL
 * and an optional hover image URL. It pulls the alt and title texts for this element, then builds
 * the href from the session's current form record. A DetailLinkParams event may first replace that
 * record's ID and name. Markup goes straight into the caller's FastString, and optional attributes
 * with empty values are left out.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.BusinessTasks.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    public class DetailImgLink : FrontendApp.WebPortal.Base.WPElement
    {

        /// <summary>
        /// Returns false only when bReadProps fails, before anything is written; every other path
        /// appends one complete &lt;a&gt;&lt;img&gt;&lt;/a&gt; block and returns true.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            string sWPFormatExt;
            string sWPFormatImgExt;
            int lPageID;
            string sLink = "";
            if (!bReadProps() )
            {
                return false;
            }

            bool bNewWindow;
            string sDirectPath;
            string sImagePath;
            string sImgUrl;
            string sAltText;
            string sTitleText;
            string sWidth;
            string sHeight;
            string sDetailLinkRefType;
            string sDirectPathMO;
            string sImagePathMO;
            string sMOImgUrl;
            bool bNoID;

            // Each CSS class comes from the WPFormat* property first and falls back to the Class*
            // property when that is empty, so an element set up with either name keeps its
            // styling.
            sWPFormatExt = oProps.get_sProp("WPFormatExt", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatExt))
            {
                sWPFormatExt = oProps.get_sProp("Class", "");
            }

            lPageID = oProps.get_lProp("PageID", 0);
            bNewWindow = oProps.get_bProp("NewWindow", false);

            sWPFormatImgExt = oProps.get_sProp("WPFormatImgExt", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatImgExt))
            {
                sWPFormatImgExt = oProps.get_sProp("ClassImg", "");
            }

            sDirectPath = oProps.get_sProp("DirectPath", "");
            sImagePath = oProps.get_sProp("ImagePath", "");
            sWidth = oProps.get_sProp("Width", "");
            sHeight = oProps.get_sProp("Height", "");
            sDetailLinkRefType = oProps.get_sProp("DetailLinkRefType", "");

            sDirectPathMO = oProps.get_sProp("DirectPathMO", "");
            sImagePathMO = oProps.get_sProp("ImagePathMO", "");
            bNoID = oProps.get_bProp("NoID", false);

            // DirectPath wins and is used verbatim; otherwise ImagePath is joined to the portal
            // image folder, e.g. ImagePath "btn.png" gives "<image folder>/btn.png". With neither
            // set the URL stays empty and the img gets no src attribute.
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDirectPath))
            {
                sImgUrl = sDirectPath;
                // Bild aus dem Bilder-Ordner (Bildername des Elementes);
            }
            else if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sImagePath))
            {
                sImgUrl = string.Concat(Toolfunctions.gsGetImagePath(moPortalInfo, true, false), "/", sImagePath);
            }
            else
            {
                sImgUrl = "";
            }

            // The hover image follows the same precedence using the MO properties; an empty result
            // means no onmouseover or onmouseout handlers are written.
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sDirectPathMO))
            {
                sMOImgUrl = sDirectPathMO;
                // Bild aus dem Bilder-Ordner (Bildername des Elementes);
            }
            else if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sImagePathMO))
            {
                sMOImgUrl = string.Concat(Toolfunctions.gsGetImagePath(moPortalInfo, true, false), "/", sImagePathMO);
            }
            else
            {
                sMOImgUrl = "";
            }

            // These texts are read through gsGetElementText by element ID rather than from oProps;
            // an empty result suppresses the matching attribute below.
            sAltText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AltText", false);
            sTitleText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "TitleText", false);

            // Hier noch das Ziel holen.
            if (lPageID != 0)
            {
                // With PageID 0 this block is skipped, sLink stays empty and the anchor is written
                // without href. The record ID and its parameter name come from the session cache
                // entry WebPortal/CurrentFormRecordID.
                string sLinkParam = "";

                string currentFormRecordId = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "ID");
                string currentFormRecordIdName = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "Name");

                // When DetailLinkRefType is set, the ID and name are packed with the element ID
                // into an event object and DetailLinkParams is raised. Whatever ID and Name the
                // object holds afterwards replace the session values, so a handler can point the
                // link at a related record.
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

                // The name "ProductID" is handled apart: its ID goes through glCInt into a
                // separate numeric gsGetPageLink argument, with no query parameter. Any other name
                // becomes a "Name=ID" parameter, e.g. Name "OrderID" and ID "42" give
                // "OrderID=42". If either value is empty, the page link gets no parameter.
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
            // NoID suppresses the id on both the anchor and the image; otherwise the image id is
            // the element name with "Img" appended, keeping the two ids distinct.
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


            osHTML.bAppend("<img ");
            if (!bNoID)
            {
                osHTML.bAppend(string.Concat(" id=\"", base.sElementName, "Img\""));
            }
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sWPFormatImgExt))
            {
                osHTML.bAppend(string.Concat(" class=\"", sWPFormatImgExt, "\""));
            }

            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sImgUrl))
            {
                osHTML.bAppend(string.Concat(" src=\"", sImgUrl, "\""));
            }
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sWidth))
            {
                osHTML.bAppend(string.Concat(" width=\"", sWidth, "\""));
            }
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sHeight))
            {
                osHTML.bAppend(string.Concat(" height=\"", sHeight, "\""));
            }
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sAltText))
            {
                // Only double quotes in the alt and title texts are replaced with &quot;, because
                // those texts sit inside double-quoted attributes.
                sAltText = dorrador.Sys.Tools.StringFunctions.Replace(sAltText, "\"", "&quot;", true);
                osHTML.bAppend(string.Concat(" alt=\"", sAltText, "\""));
            }
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sTitleText))
            {
                sTitleText = dorrador.Sys.Tools.StringFunctions.Replace(sTitleText, "\"", "&quot;", true);
                osHTML.bAppend(string.Concat(" title=\"", sTitleText, "\""));
            }
            // onmouseout sets src back to sImgUrl, so when no normal image was resolved, leaving
            // the hover image sets an empty source.
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sMOImgUrl))
            {
                osHTML.bAppend(string.Concat(new string[] { " onmouseover=\"this.src='", sMOImgUrl, "'\" onmouseout = \"this.src='", sImgUrl, "'\" " }));
            }

            // XHTML output needs the self-closing slash on the img tag.
            if (moPortalInfo.bXHTML)
            {
                osHTML.bAppend(" /");
            }

            osHTML.bAppend(string.Concat(">", dorrador.Sys.Tools.StringFunctions.vbCrLf()));
            osHTML.bAppend(string.Concat("</a>", dorrador.Sys.Tools.StringFunctions.vbCrLf()));

            return true;

        }
    }
}
