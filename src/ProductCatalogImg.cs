/*
 * Draws the small or large image of the catalog named by the CurrentCatalogID page parameter,
 * optionally wrapped in a link to a target page that carries the catalog ID. With
 * DocumentByLanguage, a document from tdProductCatalogDesc for the current language is preferred
 * over the catalog's own one. Without a document, a configured default image path is used; with
 * neither, nothing is drawn. The element ID goes on the link when there is one, otherwise on the
 * image.
 */
using System;

using dorrador.Sys.Data;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    /// <summary>
    /// Zeigt ein Bild um Katalog an
    /// </summary>
    public class ProductCatalogImg : WPElement
    {
        /// <summary>
        /// Zeichnet Element
        /// </summary>
        /// <param name="osHTML">HTML-Puffer</param>
        /// <returns></returns>
        public override bool bDraw(FastString osHTML)
        {
            string sCSSClass, sCSSClassLink;
            string sWidth;
            string sHeight;
            int lDocType;
            string sImgPath;
            bool bNoID;
            bool bWithLink;
            int lLinkTargetPageID;
            bool bAltForce; //Alternativtext verpfichtend
            bool bDocByLang; //Sprachabhängiges Dokument holen

            string sHRef = "";

            int lCatalogID;
            int lImgDoc = 0;

            string sLang = this.moPortalInfo.sLanguage;
            string sImgPathComplete = "";

            string sAltText = "";

            if (!this.bReadProps())
                return false;

            sCSSClass = oProps.get_sProp("WPFormatExt", "");
            if (sCSSClass.bIsNullOrEmpty())
                sCSSClass = oProps.get_sProp("Class", "");
            sWidth = oProps.get_sProp("Width", "");
            sHeight = oProps.get_sProp("Height", "");
            lDocType = oProps.get_lProp("DocType", 0);
            sImgPath = oProps.get_sProp("ImagePath", "");
            bNoID = oProps.get_bProp("NoID", false);
            bWithLink = oProps.get_bProp("WithPageLink", false);
            lLinkTargetPageID = oProps.get_lProp("TargetPageID", 0);
            bAltForce = oProps.get_bProp("ForceAltText", false);
            bDocByLang = oProps.get_bProp("DocumentByLanguage", false);

            sCSSClassLink = oProps.get_sProp("WPFormatLinkExt", "");
            if (sCSSClassLink.bIsNullOrEmpty())
                sCSSClassLink = oProps.get_sProp("ClassLink", "");

            lCatalogID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "CurrentCatalogID");


            string sTable = "tdProductCatalogs ";
            string sFields = "tdProductCatalogs.DocumentIDSmall";
            string sClause = "tdProductCatalogs.CatalogID=" + lCatalogID.ToString();

            // The LEFT JOIN keeps the catalog row even when no description exists for the current
            // language.
            if (bDocByLang)
            {
                sTable += " LEFT JOIN tdProductCatalogDesc ON tdProductCatalogDesc.CatalogID=tdProductCatalogs.CatalogID AND tdProductCatalogDesc.Language=" + sLang.gs2Sql();
                sFields += ",tdProductCatalogDesc.DocumentIDSmall";
            }

            // DocType 1 switches every selected column to the large image, e.g.
            // "tdProductCatalogs.DocumentIDLarge,tdProductCatalogDesc.DocumentIDLarge" when
            // selecting by language.
            if (lDocType == 1)
                sFields = sFields.Replace("DocumentIDSmall", "DocumentIDLarge");


            FastRecordset rs = DataMethods.gfrsGetFastRecordset(this.moPortalInfo.oClientInfo, sFields, sTable, sClause, "", "", wfEnumDataSources.wfDBDataSource);

            if (!rs.EOF)
            {
                // Column 1 holds the language document; when it is 0, column 0, the catalog's own
                // document, is used instead. An empty result leaves lImgDoc at 0.
                if (bDocByLang)
                    lImgDoc = rs[1].lValue;

                if (lImgDoc == 0)
                    lImgDoc = rs[0].lValue;
            }
            rs.Close();

            if (lImgDoc == 0)
            {
                //Falls kein Dokument im Katalog vorhanden, nehmen wir das Standardbild falls angegeben
                if (sImgPath.bIsNotNullOrEmpty())
                    sImgPathComplete = Toolfunctions.gsGetImagePath(this.moPortalInfo, true, false) + "/" + sImgPath;
            }
            else
            {

                //Bestimmen, ob relative oder absolute Links ausgegeben werden sollen
                bool bUseSSL = false;
                bool bRelativLinks = true;
                // Absolute links take the portal's SSL setting; otherwise the path stays relative
                // and SSL stays off.
                if (this.moPortalInfo.bUseAbsoluteLinks)
                {
                    bUseSSL = this.moPortalInfo.bSSL;
                    bRelativLinks = false;
                }
                string sTemp = "";
                sImgPathComplete = Toolfunctions.gsGetDocumentPortalPath(this.moPortalInfo, bUseSSL, lImgDoc, false, "", ref sTemp, "", bRelativLinks);

                // The alt text is fetched for the document in the current language, passing the
                // ForceAltText flag on.
                sAltText = Toolfunctions.gsGetDocumentAltText(this.moPortalInfo, lImgDoc, this.moPortalInfo.sLanguage, bAltForce);
            }

            // Without a document or a default image path, nothing is drawn.
            if (sImgPathComplete.bIsNullOrEmpty())
                return true;

            //Zielseite ermitteln
            if (bWithLink && (lLinkTargetPageID != 0))
                sHRef = Links.gsGetPageLink(this.moPortalInfo, lLinkTargetPageID, 0, false, "", 0, 0, lCatalogID);

            // The anchor is opened only when WithPageLink and a non-zero target page produced a
            // link.
            if (sHRef.bIsNotNullOrEmpty())
            {
                // Link zeichnen
                osHTML.bAppend("<a ");

                if (!bNoID)
                    osHTML.bAppend(" id=\"" + this.sElementName + "\"");
                if (sCSSClassLink.bIsNotNullOrEmpty())
                    osHTML.bAppend(" class=\"" + sCSSClassLink + "\"");
                if (sHRef.bIsNotNullOrEmpty())
                    osHTML.bAppend(" href=\"" + sHRef + "\"");

                osHTML.bAppend(">");
            }

            // Bild zeichnen           
            osHTML.bAppend("<img ");
            // With a link, the element ID stays on the anchor and the image gets the _img suffix,
            // so the IDs stay distinct; NoID suppresses both.
            if (sHRef.bIsNotNullOrEmpty())
            {
                if (!bNoID)
                    osHTML.bAppend(" id=\"" + this.sElementName + "_img\"");
            }
            else
            {
                if (!bNoID)
                    osHTML.bAppend(" id=\"" + this.sElementName + "\"");
            }

            if (sCSSClass.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sCSSClass + "\"");
            if (sImgPathComplete.bIsNotNullOrEmpty())
                osHTML.bAppend(" src=\"" + sImgPathComplete + "\"");
            if (sWidth.bIsNotNullOrEmpty())
                osHTML.bAppend(" width=\"" + sWidth + "\"");
            if (sHeight.bIsNotNullOrEmpty())
                osHTML.bAppend(" height=\"" + sHeight + "\"");

            if (!String.IsNullOrEmpty(sAltText))
                osHTML.bAppend(" alt=\"" + sAltText + "\" ");

            // In XHTML mode the img tag is self-closed.
            if (this.moPortalInfo.bXHTML)
                osHTML.bAppend(" /");

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            if (sHRef.bIsNotNullOrEmpty())
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            return true;
        }
    }
}
