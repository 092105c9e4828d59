/*
 * Renders one product image as an img tag, optionally wrapped in a link to a target page.
 * SourceType decides where the product or document comes from: the current product, a shopping
 * cart position (whose coupon layout may supply a preview document) or a sales order position. A
 * GetData before-event may then replace the product ID. Next, the first matching master or detail
 * image document is looked up, optionally swapped for a size variant, and turned into a portal
 * path with an alt text. Without a document the ImagePath property is used as a fallback, and with
 * no path at all nothing is written.
 */
using System;
using System.Linq;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    public class ProductImg : Base.WPElement
    {
        /// <summary>
        /// Returns false only if the properties cannot be read. Every other path returns true,
        /// including the case where no image is found.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            string sClass;
            string sLinkClass;
            string sImagePath = "";
            int lDocumentID = 0;
            int lProductID = 0;
            int lShoppingCartPos = 0;
            int lOrderPos = 0;
            int lPreviewDocumentID = 0;
            string sWidth;
            string sHeight;
            int lDocType;
            string sImageSizeName;
            bool bNoId;
            bool bForceAltText;
            bool bWithPageLink;
            int lTargetPageID;
            string sPageLink = "";
            int lSourceType;
            string sImagePathOverwrite;
            string sDocAlt = "";

            if (!bReadProps()) return false;

            {
                // The WPFormat...Ext properties take precedence. The plain Class and ClassLink
                // properties are read only when those are empty.
                sClass = oProps.get_sProp("WPFormatExt", "");
                if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");
                sWidth = oProps.get_sProp("Width", "");
                sHeight = oProps.get_sProp("Height", "");
                lDocType = oProps.get_lProp("DocType", 0);
                sImagePathOverwrite = oProps.get_sProp("ImagePath", "");
                sImageSizeName = oProps.get_sProp("ImageSizeName", "");
                bNoId = oProps.get_bProp("NoID", false);
                bForceAltText = oProps.get_bProp("ForceAltText", false);
                bWithPageLink = oProps.get_bProp("WithPageLink", false);
                lTargetPageID = oProps.get_lProp("TargetPageID", 0);
                sLinkClass = oProps.get_sProp("WPFormatLinkExt", "");
                if (sLinkClass.bIsNullOrEmpty()) sLinkClass = oProps.get_sProp("ClassLink", "");
                lSourceType = oProps.get_lProp("SourceType", 0);


                // SourceType 0 reads the ProductID portal parameter, 1 a shopping cart position
                // and 2 a sales order position. Any other value leaves the product ID at 0.
                if (lSourceType == 0)
                {
                    lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                }
                else if (lSourceType == 1)
                {
                    PublicEnums.wfEnumDataSources oDataSource = PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY;

                    lShoppingCartPos = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID");
                    Recordset rst = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo,
                                                                  "P.VariantID, P.ProductID, L.PreviewDocumentID",
                                                                  "tdWPShoppingCartPos P LEFT JOIN tdCouponPrintLayouts L ON L.LayoutID=P.SaleCouponLayoutID",
                                                                  "P.PosID=" + lShoppingCartPos,
                                                                  "",
                                                                  "",
                                                                  oDataSource);

                    // With no row for the cart position, both IDs stay 0. A preview document from
                    // the joined layout becomes the document to show directly. The product ID is
                    // read only when there is no preview document, so with one it stays 0.
                    if (!rst.EOF)
                    {
                        lPreviewDocumentID = rst.get_Item("PreviewDocumentID").lValue;
                        lDocumentID = lPreviewDocumentID;

                        if (lPreviewDocumentID == 0)
                        {
                            lProductID = rst.get_Item("ProductID").lValue;
                        }
                    }
                    rst.Close();
                }
                else if (lSourceType == 2)
                {
                    lOrderPos = Toolfunctions.glGetWebPortalParam(moPortalInfo, "OrderPosID");

                    // Without an order position no query runs and the product ID stays 0.
                    if (lOrderPos > 0)
                    {
                        lProductID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo,
                                                              "ProductID",
                                                              "tdSalesOrderPos",
                                                              "OrderPosID=" + lOrderPos,
                                                              0,
                                                              PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);
                    }
                }
            }

            // Handlers of the GetData before-event receive the element, the product ID and the
            // portal info through this object. The product ID is read back from the same object
            // afterwards, so a handler can replace it.
            var oDynObject = new DynamicObject();
            oDynObject.set_Prop("Element", this);
            oDynObject.set_Prop("ProductID", lProductID);
            oDynObject.set_Prop("PortalInfo", moPortalInfo);


            SysEvents.gbRaiseBeforeEventObject(moPortalInfo.oClientInfo, "WPElement_ProductImg", "GetData", "", oDynObject);

            lProductID = oDynObject.get_lProp("ProductID", 0);


            // A preview document from a cart position skips the product document lookup. The
            // product ID from the event then only affects the alt text fallback and the page link.
            if (lPreviewDocumentID == 0)
            {
                string sWhere = "ProductID=" + lProductID;

                // DocType 0 selects a document flagged in the Master column, and any other value
                // one flagged in the Detail column. Appending ORDER BY PosID makes the lowest
                // position win when several documents match.
                if (lDocType == 0)
                    sWhere = DataTools.gsClauseAnd(sWhere, "Master=-1");
                else
                    sWhere = DataTools.gsClauseAnd(sWhere, "Detail=-1");

                sWhere = sWhere.gsClauseAnd("DT.DocumentType = 'Image'");
                sWhere = string.Concat(sWhere, " ORDER BY PosID");

                lDocumentID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo,
                                                       "WPD.DocumentID",
                                                       "tdWebShopProductDocuments WPD INNER JOIN tdDocuments D ON D.DocumentID=WPD.DocumentID INNER JOIN tsDocumentTypes DT ON DT.DocumentTypeID=D.DocumentType",
                                                       sWhere,
                                                       0,
                                                       PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);
            }
            // has source image size name.
            if (!string.IsNullOrEmpty(sImageSizeName) && lDocumentID > 0)
            {
                // The current document ID is passed as the default, so the original document is
                // kept when no variant exists for this size name.
                lDocumentID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo,
                                                       "ImageDocumentID",
                                                       "tdWebShopProductImages",
                                                       "MainDocumentID=" + lDocumentID + " AND ImageSizeName=" + sImageSizeName.gs2Sql(),
                                                       lDocumentID,
                                                       PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);
            }

            // With no document, the ImagePath property is appended to the portal image path. If
            // that property is empty as well, the path stays empty and the method returns before
            // drawing anything.
            if (lDocumentID == 0)
            {
                if (sImagePathOverwrite.bIsNotNullOrEmpty()) sImagePath = Toolfunctions.gsGetImagePath(moPortalInfo, true) + "/" + sImagePathOverwrite;
            }
            else
            {
                bool bSSL = false;
                bool bLocalImages = true;

                // With absolute links, the path follows the portal's SSL setting and is not built
                // as a local image path. Otherwise the defaults of false and true apply.
                if (moPortalInfo.bUseAbsoluteLinks)
                {
                    bSSL = moPortalInfo.bSSL;
                    bLocalImages = false;
                }

                string sFileType = "";
                sImagePath = Toolfunctions.gsGetDocumentPortalPath(moPortalInfo, bSSL, lDocumentID, false, "", ref sFileType, "", bLocalImages);

                // The alt text is looked up for the chosen document in the portal's current
                // language.
                sDocAlt = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo,
                                                   "AltText",
                                                   "tdWPDocumentAltTexts",
                                                   "DocumentID=" + lDocumentID + " AND LanguageID=" + moPortalInfo.sLanguage.gs2Sql(),
                                                   "",
                                                   PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);

                // The product's Name1 serves as the alt text only when ForceAltText is set and no
                // alt text exists. Quotes are stripped afterwards so the text cannot close the alt
                // attribute early.
                if (string.IsNullOrEmpty(sDocAlt) && bForceAltText) sDocAlt = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID, "", PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);
                sDocAlt = sDocAlt.Replace("\"", "").Replace("'", "");
            }

            if (sImagePath.bIsNullOrEmpty()) return true;


            // A link is built only when WithPageLink is set and a target page is given. The
            // product ID is passed to the link builder along with the page.
            if (bWithPageLink && lTargetPageID != 0)
            {
                sPageLink = Links.gsGetPageLink(moPortalInfo, lTargetPageID, 0, false, "", 0, lProductID);
            }

            if (sPageLink.bIsNotNullOrEmpty())
            {
                osHTML.bAppend("<a ");

                // NoID suppresses the id attribute on both the anchor and the image.
                if (!bNoId) osHTML.bAppend(" id=\"" + sElementName + "\"");

                if (sLinkClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sLinkClass + "\"");

                if (sPageLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sPageLink + "\"");

                osHTML.bAppend(">");
            }

            osHTML.bAppend("<img ");

            // Only one tag may carry the plain element name. For example, an element named pic
            // gives the anchor id pic and the image id pic_img.
            if (sPageLink.bIsNotNullOrEmpty())
            {
                if (!bNoId) osHTML.bAppend(" id=\"" + sElementName + "_img\""); // alternates for img element and a element of a linked img.
            }
            else
            {
                if (!bNoId) osHTML.bAppend(" id=\"" + sElementName + "\"");
            }

            if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");

            if (sImagePath.bIsNotNullOrEmpty()) osHTML.bAppend(" src=\"" + sImagePath + "\"");

            if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend(" width=\"" + sWidth + "\"");

            if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");

            if (!string.IsNullOrEmpty(sDocAlt)) osHTML.bAppend(" alt=\"" + sDocAlt + "\"");

            // XHTML output needs the self-closing slash on the img tag.
            if (moPortalInfo.bXHTML) osHTML.bAppend(" /");

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            // The anchor is closed only when one was opened above, because both checks use the
            // same page link value.
            if (sPageLink.bIsNotNullOrEmpty()) osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

            return true;

        }

    }
}
