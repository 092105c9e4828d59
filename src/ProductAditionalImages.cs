/*
 * Renders the additional images of the product named by the ProductID page parameter as a div of
 * img tags. One query collects image documents linked to the product that are flagged as detail,
 * are not private and, if configured, belong to a document group, ordered by position. Their
 * portal paths are gathered keyed by document ID. If nothing is found, a configured default image
 * is shown; otherwise DontDrawIfEmpty suppresses all output or an empty div is drawn. Alt texts
 * are looked up per image and language.
 */
using System;
using System.Collections.Generic;
using dorrador.Sys.Data;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    public class ProductAditionalImages : WPElement
    {
        public override bool bDraw(FastString osHTML)
        {
            if (!this.bReadProps())
                return false;

            int lProductID = Toolfunctions.glGetWebPortalParam(this.moPortalInfo, "ProductID");

            // Without a product there is nothing to show, so the element draws nothing.
            if (lProductID == 0)
                return true;


            string sImgPath = oProps.get_sProp("ImagePath", "");
            string sSubHeight = oProps.get_sProp("HeightSub", "");
            string sSubWidth = oProps.get_sProp("WidthSub", "");
            bool bSubForceAlt = oProps.get_bProp("ForceAltText", false); //Alternativtext verpfichtend
            bool bNotDrawElementIfEmpty = oProps.get_bProp("DontDrawIfEmpty", false);
            string sDocGroup = oProps.get_sProp("DocumentGroup", ""); // Dokumentengruppe angeben

            
            string sFormatSub = oProps.get_sProp("WPFormatSubPictureExt", "");
            if (sFormatSub.bIsNullOrEmpty())
                sFormatSub = oProps.get_sProp("ClassSubPicture", "");
            string sFormatGallery = oProps.get_sProp("WPFormatImgGalleryExt", "");
            if (sFormatGallery.bIsNullOrEmpty())
                sFormatGallery = oProps.get_sProp("ClassImgGallery", "");


            bool bUseSSL = false;
            bool bRelativLinks = true;
            string sClause = "";

            string sOrder = "SPD.PosID";
            string sAltText = "";

            string sDBAltText = "";

            // The product matchcode is needed only as the fallback alt text when alt texts are
            // forced.
            if (bSubForceAlt)
                sAltText = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "Matchcode", "tdProducts", "ProductID=" + lProductID.ToString(), "", wfEnumDataSources.wfDBDataSource);
           
            string sOutputTables = "tdDocuments D INNER JOIN tdDocumentReferences DR ON d.DocumentID=DR.DocumentID INNER JOIN tsDocumentReferenceTypes DRT ON DR.TypeID=DRT.TypeID  INNER JOIN tsDocumentTypes DT ON d.DocumentType=DT.DocumentTypeID";
            sOutputTables += "  INNER JOIN tdWebShopProductDocuments SPD ON SPD.DocumentID=D.DocumentID ";

            // Each condition is ANDed onto the clause, so a document must be both a detail image
            // in tdWebShopProductDocuments and referenced by this product.
            sClause = Extensions.gsClauseAnd(sClause, "SPD.Detail=-1");
            sClause = Extensions.gsClauseAnd(sClause, "DR.ReferenceID=" + lProductID.ToString());
            sClause = Extensions.gsClauseAnd(sClause, "SPD.ProductID=" + lProductID.ToString());
            sClause = Extensions.gsClauseAnd(sClause, "DT.DocumentType='IMAGE'");
            sClause = Extensions.gsClauseAnd(sClause, "DRT.TypeID=2");
            sClause = Extensions.gsClauseAnd(sClause, "ISNULL(d.PrivateDocID,0)<=0");
            
            // The group value passes through gs2Sql before it is added to the clause.
            if (!String.IsNullOrEmpty(sDocGroup))
                sClause = Extensions.gsClauseAnd(sClause, "d.documentgroup=" + sDocGroup.gs2Sql());

            // Absolute links use the portal's SSL setting; relative links leave both SSL off and
            // relative mode on.
            if (this.moPortalInfo.bUseAbsoluteLinks)
            {
                bUseSSL = this.moPortalInfo.bSSL;
                bRelativLinks = false;
            }

            FastRecordset rs = DataMethods.gfrsGetFastRecordset(this.moPortalInfo.oClientInfo, "D.DocumentID", sOutputTables, sClause, "", sOrder, wfEnumDataSources.wfDBDataSource);

            //Bilder holen
            Dictionary<int, string> oImages = new Dictionary<int, string>();

            // The default image has no document, so it is stored under the key -1.
            if (rs.EOF)
            {
                //Falls wir o / Leersatz erhalten: Standardproduktbild falls ein Standardbild in den Eigenschaften verfügbar ist
                if (!String.IsNullOrEmpty(sImgPath))
                    oImages.Add(-1, Toolfunctions.gsGetImagePath(this.moPortalInfo, true, false) + "/" + sImgPath);
                else if (bNotDrawElementIfEmpty)
                {
                    // The recordset is closed before this early return, just as on the normal path
                    // below.
                    rs.Close();
                    return true;   // wir hören hier auf!
                }
            }
            else
            {
                //Alle anderen Produktbilder holen und die Pfade ermitteln und in oImages speichern
                while (!rs.EOF)
                {
                    String sPath = "";
                    // The dictionary keeps one path per document ID, so a document returned by
                    // several joined rows appears only once.
                    if (!oImages.ContainsKey(rs[0].lValue))
                        oImages.Add(rs[0].lValue, Toolfunctions.gsGetDocumentPortalPath(this.moPortalInfo, bUseSSL, rs[0].lValue, false, "", ref sPath, "", bRelativLinks));

                    rs.MoveNext();
                }
            }
            rs.Close();

            //Element zeichnen
            osHTML.bAppend("<div id=\"" + this.sElementName + "\" " + StringFunctions.vbCrLf());

            if (!String.IsNullOrEmpty(sFormatGallery))
                osHTML.bAppend(" class=\"" + sFormatGallery + "\" ");

            osHTML.bAppend(">");

            // Wenn keine Bilder vorhanden (gallery leer, aber Standard gesetzt)
            if (oImages.Keys.Count == 0)
            {
                // With no images and no default image, only the empty div is written.
                osHTML.bAppend("</div>");
                return true;
            }


            //Bilder zeichnen
            foreach (KeyValuePair<int, String> oImg in oImages)
            {
                osHTML.bAppend("<img src=\"" + oImg.Value + "\" ");

                if (!String.IsNullOrEmpty(sFormatSub))
                    osHTML.bAppend(" class=\"" + sFormatSub + "\" ");

                if (!String.IsNullOrEmpty(sSubWidth))
                    osHTML.bAppend(" width=\"" + sSubWidth + "\" ");

                if (!String.IsNullOrEmpty(sSubHeight))
                    osHTML.bAppend(" height=\"" + sSubHeight + "\" ");


                // The alt text is looked up per key in the current language, the default image's
                // key -1 included; if it is empty and alt texts are forced, the product matchcode
                // is used.
                sDBAltText = DataMethods.gsGetDBValue(this.moPortalInfo.oClientInfo, "AltText", "tdWPDocumentAltTexts", "DocumentID=" + oImg.Key.ToString() + " AND LanguageID=" + this.moPortalInfo.sLanguage.gs2Sql(), "", wfEnumDataSources.wfDBDataSource);
                if (String.IsNullOrEmpty(sDBAltText) & bSubForceAlt) sDBAltText = sAltText;
                // Both quote characters are stripped so the text cannot close the alt attribute
                // early.
                sDBAltText = sDBAltText.Replace("\"", "").Replace("'", "");
                if (!String.IsNullOrEmpty(sDBAltText))
                    osHTML.bAppend(" alt=\"" + sDBAltText + "\" ");

                osHTML.bAppend(" >");
            }
            
            osHTML.bAppend( "</div>" + StringFunctions.vbCrLf());
            

            return true;
        }

    }
}
