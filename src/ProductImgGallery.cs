/*
 * Draws a product image gallery: a main image followed by thumbnails, where clicking a thumbnail
 * copies its source into the main image through inline JavaScript. The images are the detail image
 * documents referenced to the product from the ProductID portal parameter, in PosID order. They
 * can be limited to one document group and swapped for a size variant. Each image is stored in a
 * dictionary keyed by document ID, and that dictionary drives both the main image (its first
 * entry) and the thumbnail loop. Alt texts are looked up per document in the portal language, and
 * the ImagePath property supplies a fallback image when the product has no documents.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;
using System.Collections.Generic;
using System.Linq;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    /// <summary>
    /// This element changes the displayed picture based on what is clicked.
    /// Use the Pic (and his PicGallery) from a Product to fill the main picture and the gallery images.
    /// </summary>
    public class ProductImgGallery : Base.WPElement
    {
        /// <summary>
        /// Returns false only if the properties cannot be read. Without a product ID in the portal
        /// parameters, it returns true and draws nothing.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            if (!bReadProps()) return false;

            int lProductID;
            string sClass, sSubPictureClass, sMainPictureClass;
            string sWidth, sHeight, sImagePath, sWidthSub, sHeightSub;
            string sImageSizeName;
            FastRecordset rst;
            string sWhere;
            Dictionary<int, string> oImages;
            bool bForceAltText, bDontDrawIfEmpty;
            string sDocumentGrp;

            string sAltText = "";
            string sForceAltText = "";
            string sTables = "";

            {
                sImagePath = oProps.get_sProp("ImagePath", "");
                sHeight = oProps.get_sProp("HeightMain", "");
                sWidth = oProps.get_sProp("WidthMain", "");
                sHeightSub = oProps.get_sProp("HeightSub", "");
                sWidthSub = oProps.get_sProp("WidthSub", "");
                sImageSizeName = oProps.get_sProp("ImageSizeName", "");
                bForceAltText = oProps.get_bProp("ForceAltText", false);
                bDontDrawIfEmpty = oProps.get_bProp("DontDrawIfEmpty", false);

                sDocumentGrp = oProps.get_sProp("DocumentGroup", "");

                // Each class falls back from its WPFormat...Ext property to the matching Class...
                // property when the first one is empty.
                sMainPictureClass = oProps.get_sProp("WPFormatMainPictureExt", "");
                if (sMainPictureClass.bIsNullOrEmpty()) sMainPictureClass = oProps.get_sProp("ClassMainPicture", "");
                sSubPictureClass = oProps.get_sProp("WPFormatSubPictureExt", "");
                if (sSubPictureClass.bIsNullOrEmpty()) sSubPictureClass = oProps.get_sProp("ClassSubPicture", "");
                sClass = oProps.get_sProp("WPFormatImgGalleryExt", "");
                if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("ClassImgGallery", "");
            }

            lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");

            if (lProductID == 0) return true;


            bool bSSL = false;
            bool bLocalImages = true;

            // The product's Matchcode is read once here and reused as the fallback alt text for
            // every image.
            if (bForceAltText) sForceAltText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "Matchcode", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);

            // only detail documents
            // only with reference to product
            // document group is important
            // only show documents of type 'Image'

            sTables = "";
            sWhere = "";

            // The joins reach the reference type, the document type and the web shop product
            // document row. A document therefore has to be referenced to the product and also
            // assigned to it as a detail document.
            sTables = "tdDocuments D INNER JOIN tdDocumentReferences DR ON d.DocumentID=DR.DocumentID INNER JOIN tsDocumentReferenceTypes DRT ON DR.TypeID=DRT.TypeID INNER JOIN tsDocumentTypes DT ON d.DocumentType=DT.DocumentTypeID INNER JOIN tdWebShopProductDocuments SPD ON SPD.DocumentID=D.DocumentID ";

            sWhere = sWhere.gsClauseAnd("SPD.Detail=-1");            
            sWhere = sWhere.gsClauseAnd("DR.ReferenceID=" + lProductID);
            sWhere = sWhere.gsClauseAnd("SPD.ProductID=" + lProductID);
            sWhere = sWhere.gsClauseAnd("DT.DocumentType='IMAGE'");
            sWhere = sWhere.gsClauseAnd("DRT.TypeID=2");
            // Documents with a positive PrivateDocID are excluded. A null value counts as 0 and
            // passes.
            sWhere = sWhere.gsClauseAnd("ISNULL(d.PrivateDocID,0)<=0");

            if (!string.IsNullOrEmpty(sDocumentGrp)) sWhere = sWhere.gsClauseAnd("d.documentgroup=" + sDocumentGrp.gs2Sql());

            // With absolute links, the paths follow the portal's SSL setting and are not built as
            // local image paths.
            if (moPortalInfo.bUseAbsoluteLinks)
            {
                bSSL = moPortalInfo.bSSL;
                bLocalImages = false;
            }

            rst = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo,
                                                   "D.DocumentID",
                                                   sTables,
                                                   sWhere,
                                                   "",
                                                   "SPD.PosID",
                                                   PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);
            
            oImages = new Dictionary<int, string>();

            // With no documents, a non-empty ImagePath becomes the only entry, under key -1.
            // Without one, DontDrawIfEmpty returns before any markup is written; otherwise only an
            // empty div is drawn further down.
            if (rst.EOF)
            {
                if (!string.IsNullOrEmpty(sImagePath)) oImages.Add(-1, Toolfunctions.gsGetImagePath(moPortalInfo, true) + "/" + sImagePath);
                else if (bDontDrawIfEmpty) { rst.Close(); return true; }
            }
            else
            {

                while (!rst.EOF)
                {
                    // A document returned by several rows is added only once, at its first
                    // position.
                    if (!oImages.ContainsKey(rst[0].lValue))
                    {
                        var id = rst[0].lValue;
                        var sFileType = "";

                        // The size variant lookup defaults to the document itself. The dictionary
                        // key stays the main document ID while the path may point to the variant,
                        // so alt texts are looked up for the main document.
                        if (!string.IsNullOrEmpty(sImageSizeName)) id = DataMethods.glGetDBValue(moPortalInfo.oClientInfo,
                                                       "ImageDocumentID",
                                                       "tdWebshopProductImages",
                                                       "MainDocumentID=" + id + " AND ImageSizeName=" + sImageSizeName.gs2Sql(),
                                                       id,
                                                       PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);


                        oImages.Add(rst[0].lValue, Toolfunctions.gsGetDocumentPortalPath(moPortalInfo,
                                                                                     bSSL,
                                                                                     id,
                                                                                     false,
                                                                                     "",
                                                                                     ref sFileType,
                                                                                     "",
                                                                                     bLocalImages));
                    }

                    rst.MoveNext();
                }
            }

            rst.Close();

            osHTML.bAppend("<div id=\"" + sElementName + "\" " + StringFunctions.vbCrLf());

            if (!string.IsNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\" ");

            osHTML.bAppend(">");

            if (oImages.Keys.Count == 0)
            {
                osHTML.bAppend("</div>");
                return true;
            }

            // Add the main picture - the first in the dictionary.
            osHTML.bAppend("<img id=\"img_" + lElementID + "\" " + "src=\"" + oImages.First().Value + "\" ");

            if (!string.IsNullOrEmpty(sMainPictureClass)) osHTML.bAppend(" class=\"" + sMainPictureClass + "\" ");

            if (!string.IsNullOrEmpty(sWidth)) osHTML.bAppend(" width=\"" + sWidth + "\" ");

            if (!string.IsNullOrEmpty(sHeight)) osHTML.bAppend(" height=\"" + sHeight + "\" ");


            // The fallback entry under key -1 gets no alt text here, not even the forced one.
            if (oImages.First().Key != -1)
            {
                sAltText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "AltText",
                                                                    "tdWPDocumentAltTexts",
                                                                    "DocumentID=" + oImages.First().Key + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(),
                                                                    "",
                                                                    PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);

                // Both operands are bool, so the non-short-circuit & gives the same result as &&.
                // Quotes are stripped so the text cannot close the alt attribute.
                if (string.IsNullOrEmpty(sAltText) & bForceAltText) sAltText = sForceAltText;
                sAltText = sAltText.Replace("\"", "").Replace("'", "");
            }

            if (!string.IsNullOrEmpty(sAltText)) osHTML.bAppend(" alt=\"" + sAltText + "\" ");


            osHTML.bAppend(" >");
            osHTML.bAppend("<br>");

            // The loop includes the first entry again, so the main image also appears as the first
            // thumbnail.
            foreach (var oImg in oImages)
            {

                // The onclick handler sets the main image, whose id is img_ followed by the
                // element ID, to this thumbnail's path. The path is written inside single quotes.
                string sImageAndScripts = " onclick=\"document.getElementById('img_" + lElementID + "').src='" + oImg.Value + "' \"";

                // Add the thumbnails of the gallery.
                osHTML.bAppend("<img " + sImageAndScripts + " src=\"" + oImg.Value + "\" ");

                if (!string.IsNullOrEmpty(sSubPictureClass)) osHTML.bAppend(" class=\"" + sSubPictureClass + "\" ");

                if (!string.IsNullOrEmpty(sWidthSub)) osHTML.bAppend(" width=\"" + sWidthSub + "\" ");

                if (!string.IsNullOrEmpty(sHeightSub)) osHTML.bAppend(" height=\"" + sHeightSub + "\" ");


                // The alt text is queried once per thumbnail, using the same fallback and quote
                // stripping as the main image.
                sAltText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "AltText",
                                                                   "tdWPDocumentAltTexts",
                                                                   "DocumentID=" + oImg.Key + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(),
                                                                   "",
                                                                   PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);

                if (string.IsNullOrEmpty(sAltText) & bForceAltText) sAltText = sForceAltText;
                sAltText = sAltText.Replace("\"", "").Replace("'", "");


                if (!string.IsNullOrEmpty(sAltText)) osHTML.bAppend(" alt=\"" + sAltText + "\" ");


                osHTML.bAppend(" >");
            }

            osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
            return true;
        }
    }
}
