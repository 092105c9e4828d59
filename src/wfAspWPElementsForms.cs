/*
 * Renders three portal elements into an HTML buffer: a product image picked through a chain of
 * database lookups, a jQuery UI date or date-time picker input bound to form data, and a file
 * upload control with client-side checks. Each class overrides bDraw. bDraw calls bReadProps
 * before reading any property and returns false if it fails. It then reads settings from oProps,
 * where a newer WPFormat*Ext name falls back to an older Class* name, appends markup to the
 * FastString it is given, and returns true. The picker and upload classes also override
 * bOnInsertNewElement to store default property values when a new element is created. Shared
 * request state comes from moPortalInfo: portal params, session cache, language and output flags.
 */
namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    using System;
    using dorrador.Sys.Data;
    using dorrador.Sys.Tools;
    using dorrador.Sys.Main;
    using dorrador.FrontendApp.WebPortal.BaseUpdates;
    using dorrador.FrontendApp.WebPortal.Base;

    /// <summary>
    /// Draws an img tag for a product-related document, optionally wrapped in a page link. When no
    /// image path can be resolved, it writes nothing and still returns true.
    /// </summary>
    public class DynamicProductImg : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        /// <summary>
        /// Tries sources in order: the cart position's preview document, then the main picture of
        /// the current variant, then the first Master or Detail document of the product, then a
        /// static ImagePath under the portal image folder. The first source that yields a value
        /// wins.
        /// </summary>
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
                string sWPFormatExt;
                // These IDs start at 0 because only some SourceType branches assign them, and
                // every later check treats 0 as not found.
                int lProductID = 0;
                short iDocType;
                string sImagePath;
                string sImageSizeName;
                string sWidth;
                string sHeight;
                bool bForceAltText;
                string sImgPath = "";
                bool bWithPageLink;
                int lTargetPageID;
                string sLink = "";
                string sWPFormatLinkExt;
                int iSourceType;
                int lShoppingCartPosID;
                int lDocumentID = 0;
                string sWhere;
                string sAltText = "";
                int lVariantID = 0;
            if (!(bReadProps()))
            {
                return false;
            }
                sWPFormatExt = oProps.get_sProp("WPFormatExt", "");
                if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatExt))
                {
                    sWPFormatExt = oProps.get_sProp("Class", "");
                }
                sWidth = oProps.get_sProp("Width", "");
                sHeight = oProps.get_sProp("Height", "");
                // DocType 0 selects the product's Master documents; any other value selects its
                // Detail documents.
                iDocType = System.Convert.ToInt16(oProps.get_lProp("DocType", 0));
                sImagePath = oProps.get_sProp("ImagePath", "");
                // When set, ImageSizeName replaces the found product document with its sized
                // counterpart from tdWebShopProductImages.
                sImageSizeName = oProps.get_sProp("ImageSizeName", "");
                bForceAltText = oProps.get_bProp("ForceAltText", false);
                bWithPageLink = oProps.get_bProp("WithPageLink", false);
                lTargetPageID = oProps.get_lProp("TargetPageID", 0);
                sWPFormatLinkExt = oProps.get_sProp("WPFormatLinkExt", "");
                if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatLinkExt))
                {
                    sWPFormatLinkExt = oProps.get_sProp("ClassLink", "");
                }
                // SourceType 0 takes product and variant from portal params, and 1 takes them from
                // the current shopping cart position. Any other value leaves all IDs at 0, so only
                // the static ImagePath can still produce an image.
                iSourceType = oProps.get_lProp("SourceType", 0);
                if (iSourceType == 0)
                {
                    lProductID = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
                    // This portal param can be reset to 0 further down when the variant it names
                    // does not belong to the product being shown.
                    lVariantID = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentProductImgVariantID");
                }
                else if (iSourceType == 1)
                {
                    lShoppingCartPosID = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID");
                    // The LEFT JOIN keeps the cart position row even when it has no matching
                    // coupon print layout.
                    var rsCartPos = dorrador.Sys.Data.DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, "P.VariantID, P.ProductID, L.PreviewDocumentID", "tdWPShoppingCartPos P LEFT JOIN tdCouponPrintLayouts L ON L.LayoutID=P.SaleCouponLayoutID", "P.PosID=" + lShoppingCartPosID.ToString(), "", "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.ReadAll);
                    if (!(rsCartPos.EOF))
                    {
                        lDocumentID = rsCartPos.get_Item("PreviewDocumentID").lValue;
                        // A coupon preview document takes precedence. Product and variant are read
                        // only when there is no preview, so with a preview both stay 0 and the
                        // lookups below are skipped.
                        if (lDocumentID == 0)
                        {
                            lProductID = rsCartPos.get_Item("ProductID").lValue;
                            lVariantID = rsCartPos.get_Item("VariantID").lValue;
                        }
                    }
                }
                // A variant is consulted only while no document has been found. For example,
                // variant 12 belonging to product 5 while product 7 is shown resets the param, and
                // the product documents of 7 are used instead.
                if ((lDocumentID == 0) && (lVariantID > 0))
                {
                    // The fifth argument is the fallback value, so a variant without a row in
                    // tdProductVariants yields 0 here.
                    long productOfVariant = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ProductID", "tdProductVariants", "VariantID=" + lVariantID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.ReadAll);
                    // Wenn die zuletzt angezeigte Variante zu einem anderen Artikel als den gerade angezeigten gehört, 
                    // vergessen wir die zuletzt angezeigte Variante wieder.
                    if (lProductID != productOfVariant)
                    {
                        dorrador.FrontendApp.WebPortal.Base.Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentProductImgVariantID", 0);
                        lVariantID = 0;
                    }
                    else
                    {
                        // Takes the variant's reference flagged IsMainPicture = -1 with TypeID=38.
                        // If none exists, lDocumentID stays 0 and the product-level lookup below
                        // runs.
                        lDocumentID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "DocumentID", "tdDocumentReferences", "IsMainPicture = -1 AND TypeID=38 AND ReferenceID=" + lVariantID.ToString(), 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.ReadAll);
                    }
                }
                if (lDocumentID == 0)
                {
                    // Reached when neither the cart position nor the variant produced a document;
                    // with lProductID 0 this query can only match rows whose ProductID is 0.
                    sWhere = "ProductID=" + lProductID.ToString();
                    if (iDocType == 0)
                    {
                        sWhere = DataTools.gsClauseAnd(sWhere, "Master=-1");
                    }
                    else
                    {
                        sWhere = DataTools.gsClauseAnd(sWhere, "Detail=-1");
                    }
                    // The ORDER BY is appended to the where text so the lowest PosID is returned
                    // first. Any further condition has to be joined with gsClauseAnd before this
                    // suffix is added.
                    sWhere = sWhere + " ORDER BY PosID";
                    lDocumentID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "DocumentID", "tdWebShopProductDocuments", sWhere, 0, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.ReadAll);
                    if (!(System.String.IsNullOrEmpty(sImageSizeName)) && (lDocumentID > 0))
                    {
                        // The main document ID is passed as the fallback, so a missing size keeps
                        // the main document. For example, main document 40 with no row for the
                        // requested size still yields 40.
                        lDocumentID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ImageDocumentID", "tdWebShopProductImages", "MainDocumentID=" + lDocumentID.ToString() + " AND ImageSizeName=" + Extensions.gs2Sql(sImageSizeName), lDocumentID, dorrador.Sys.Data.PublicEnums.wfEnumDataSources.ReadAll);
                    }

                }
                // The static ImagePath is used only when every document lookup failed. If it is
                // also empty, sImgPath stays empty and the method returns early below.
                if (lDocumentID == 0)
                {
                    if (Extensions.bIsNotNullOrEmpty(sImagePath))
                    {
                        sImgPath = Toolfunctions.gsGetImagePath(moPortalInfo, true, false) + "/" + sImagePath;
                    }
                }
                else
                {
                        // With absolute links disabled, the path flags stay at relative plus temp.
                        // With absolute links enabled, the absolute flag follows bSSL and the temp
                        // flag is cleared.
                        bool bAbsolut = false;
                        bool bUserTemp = true;
                    if (moPortalInfo.bUseAbsoluteLinks)
                    {
                        bAbsolut = moPortalInfo.bSSL;
                        bUserTemp = false;
                    }
                        string sAltTexts = "";
                        sImgPath = Toolfunctions.gsGetDocumentPortalPath(moPortalInfo, bAbsolut, lDocumentID, false, "", ref sAltTexts, "", bUserTemp);
                        // Alt text is stored per document and per language and is looked up for
                        // the portal's current language.
                        sAltText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "AltText", "tdWPDocumentAltTexts", "DocumentID=" + lDocumentID.ToString() + " AND LanguageID=" + Extensions.gs2Sql(moPortalInfo.sLanguage), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.ReadAll);
                        // The product's Name1 is used as alt text only when ForceAltText is set
                        // and no language-specific text was found.
                        if (System.String.IsNullOrEmpty(sAltText) & bForceAltText)
                        {
                            sAltText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "Name1", "tdProducts", "ProductID=" + lProductID.ToString(), "", dorrador.Sys.Data.PublicEnums.wfEnumDataSources.ReadAll);
                        }
                        // Quote characters are stripped because the alt text is written,
                        // unencoded, into a double-quoted attribute.
                        sAltText = sAltText.Replace("\"", "").Replace("'", "");
                }
                if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sImgPath))
                {
                    return true;
                }
                // A link needs both WithPageLink and a nonzero TargetPageID; the product ID is
                // passed into the generated page link.
                if (bWithPageLink && lTargetPageID != 0)
                {
                    sLink = dorrador.FrontendApp.WebPortal.Base.Links.gsGetPageLink(moPortalInfo, lTargetPageID, 0, false, "", 0, lProductID);
                }
                if (Extensions.bIsNotNullOrEmpty(sLink))
                {
                    // When linked, the anchor takes the element name as its id and the img gets a
                    // "_img" suffix, so the two ids never collide.
                    osHTML.bAppend("<a ");
                    osHTML.bAppend(" id=\"" + base.sElementName + "\"");
                    if (Extensions.bIsNotNullOrEmpty(sWPFormatLinkExt))
                    {
                        osHTML.bAppend(" class=\"" + sWPFormatLinkExt + "\"");
                    }
                    if (Extensions.bIsNotNullOrEmpty(sLink))
                    {
                        osHTML.bAppend(" href=\"" + sLink + "\"");
                    }
                    osHTML.bAppend(">");
                }
                osHTML.bAppend("<img ");
                if (Extensions.bIsNotNullOrEmpty(sLink))
                {
                    osHTML.bAppend(" id=\"" + base.sElementName + "_img\"");
                }
                else
                {
                    osHTML.bAppend(" id=\"" + base.sElementName + "\"");
                }
                if (Extensions.bIsNotNullOrEmpty(sWPFormatExt))
                {
                    osHTML.bAppend(" class=\"" + sWPFormatExt + "\"");
                }
                if (Extensions.bIsNotNullOrEmpty(sImgPath))
                {
                    osHTML.bAppend(" src=\"" + sImgPath + "\"");
                }
                if (Extensions.bIsNotNullOrEmpty(sWidth))
                {
                    osHTML.bAppend(" width=\"" + sWidth + "\"");
                }
                if (Extensions.bIsNotNullOrEmpty(sHeight))
                {
                    osHTML.bAppend(" height=\"" + sHeight + "\"");
                }
                if (!(string.IsNullOrEmpty(sAltText)))
                {
                    osHTML.bAppend(" alt=\"" + sAltText + "\"");
                }
                // In XHTML mode the img tag is written self-closed.
                if (moPortalInfo.bXHTML)
                {
                    osHTML.bAppend(" /");
                }

                osHTML.bAppend(">" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                if (Extensions.bIsNotNullOrEmpty(sLink))
                {
                    osHTML.bAppend("</a>" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                }
                return true;
        }
    }

    /// <summary>
    /// Renders an optional label, a text input prefilled from form data, and an inline script that
    /// attaches a jQuery UI picker to that input by id.
    /// </summary>
    public class FormDatePicker : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (!(bReadProps()))
            {
                return false;
            }
                string sDataField;
                DateTime dtValue = new DateTime();
                int iInputType;
                string sInputClass;
                string sLabelClass;
                string sLabelText;
                string sInputValue;
                bool bWithBR;
                bool bNoAutocomplete;
                string sOptions = string.Empty;
                string sInputName = base.sElementName;

                sDataField = oProps.get_sProp("DataField", "");
                bWithBR = oProps.get_bProp("WithBR", false);
                bNoAutocomplete = oProps.get_bProp("NoAutocomplete", false);
                iInputType = oProps.get_lProp("InputType", 0);
                sInputClass = oProps.get_sProp("WPFormatInputExt", "");
                if (Extensions.bIsNullOrEmpty(sInputClass))
                {
                    sInputClass = oProps.get_sProp("ClassInput", "");
                }
                sLabelClass = oProps.get_sProp("WPFormatLabelExt", "");
                if (Extensions.bIsNullOrEmpty(sLabelClass))
                {
                    sLabelClass = oProps.get_sProp("ClassLabel", "");
                }
                // InputType 0 uses the jQuery UI datepicker. Any positive value uses
                // datetimepicker from the timepicker addon included below; msGetSettings adds
                // timeOnly for value 1.
                string sInputType = "datepicker";
                if (iInputType > 0)
                {
                        sInputType = "datetimepicker";
                }
                // The label is written only when this element text is non-empty, and it uses the
                // portal's configured label tag.
                sLabelText = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText", false);
                // The prefill comes from the form data stored for DataField. It is reformatted
                // below only when it parses as a date.
                sInputValue = FormTools.gsGetFormDataValue(moPortalInfo, sDataField);
                if (DataTypeFunctions.gbDate(sInputValue))
                {
                    dtValue = DataTypeFunctions.gdtCDate(sInputValue);
                }
                if (!(Extensions.bIsNullOrEmpty(sLabelText)))
                {
                    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                    osHTML.bAppend(" id=\"lbl" + base.sElementName + "\"");
                    if (Extensions.bIsNotNullOrEmpty(sLabelClass))
                    {
                        osHTML.bAppend(" class=\"" + sLabelClass + "\"");
                    }
                    osHTML.bAppend(">");
                    osHTML.bAppend(sLabelText);
                    osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
                }
                // A form record ID in the session cache suffixes both the id and the name, so
                // inputs for different records stay distinct. For example, DataField "Birthday"
                // with record "17" is posted as "Birthday_17".
                string sCurrentFormRecordID = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "ID", "");
                string sInputNameCurnt = sDataField;
                
                if (!System.String.IsNullOrEmpty(sCurrentFormRecordID))
                {
                    sInputNameCurnt = sInputNameCurnt + "_" + sCurrentFormRecordID;
                    sInputName = sInputName + "_" + sCurrentFormRecordID;
                }

                osHTML.bAppend("<input type=\"text\" ");
                osHTML.bAppend(" id=\"" + sInputName + "\"");
                // The name is built from DataField rather than the element name, so the posted
                // value is keyed by the data field plus any record suffix.
                osHTML.bAppend(" name=\"" + sInputNameCurnt + "\"");
                if (!(System.String.IsNullOrEmpty(sInputClass)))
                {
                    osHTML.bAppend(" class=\"" + sInputClass + "\" ");
                }
                if (bNoAutocomplete) 
                {
                    osHTML.bAppend(" autocomplete=\"off\" ");
                }
                osHTML.bAppend(" value=\"");
                // The server-side format must match the picker's own format, or the picker
                // misreads the value. Type 0 uses dd.MM.yyyy, which corresponds to the default
                // dateFormat "dd.mm.yy". Other InputType values leave the raw value unchanged.
                if (!System.String.IsNullOrEmpty(sInputValue) && DataTypeFunctions.gbDate(sInputValue))
                {
                    System.DateTime dtInputValue = DataTypeFunctions.gdtCDate(sInputValue);
                    // Case 1 writes only the time, matching timeOnly in the generated options.
                    // Case 2 writes date and time for the datetimepicker.
                    switch (iInputType)
                    {
                        case 0:
                            {
                                sInputValue = dtInputValue.ToString("dd.MM.yyyy");
                                break;
                            }

                        case 1:
                            {
                                sInputValue = dtInputValue.ToString("HH:mm");
                                break;
                            }

                        case 2:
                            {
                                sInputValue = dtInputValue.ToString("dd.MM.yyyy HH:mm");
                                break;
                            }

                    }
                }
                // The value is HTML-attribute-encoded, so quotes or ampersands in stored form data
                // cannot end the value attribute early.
                osHTML.bAppend(System.Web.HttpUtility.HtmlAttributeEncode(sInputValue));
                osHTML.bAppend("\"");
                osHTML.bAppend(" />");

                // ManualSetting replaces the generated options entirely and is inserted verbatim,
                // so it must be valid JavaScript object members.
                sOptions = base.oProps.get_sProp("ManualSetting", "");
                if (string.IsNullOrEmpty(sOptions))
                {
                    sOptions = msGetSettings(base.oProps);
                }
                if (!string.IsNullOrEmpty(sOptions))
                {
                    // Wraps the members in an object literal; when the options are empty, the
                    // plugin is called with no arguments.
                    sOptions = " { " + sOptions + " } ";
                }
                // The timepicker addon is registered as a header script for every picker,
                // including the plain datepicker case.
                moPortalInfo.gbAddHeaderScriptInclude("/web/jqueryAddons/jquery-ui-timepicker-addon.js");
                osHTML.bAppend("<script>");
                        // The script runs on DOM ready and selects the input by sInputName, so it
                        // relies on the record suffix having been applied to the id above.
                        osHTML.bAppend("$( function() { $( '#" + sInputName + "' )." + sInputType + "(" + sOptions + "); } );");
                        osHTML.bAppend("</script>");
                if (bWithBR)
                {
                    osHTML.bAppend("<br>");
                }
                return true;
        }
        /// <summary>
        /// Builds a comma-separated list of JavaScript option members. Each step adds a comma only
        /// when something precedes it, so there is never a leading comma. The result always
        /// contains dateFormat and ends with firstDay.
        /// </summary>
        private string msGetSettings(DynamicObject oProps)
        {
            string sSettings = string.Empty;
            string sDateFormat = oProps.get_sProp("DateFormat", "");
            // Without this default, the dateFormat member would be missing and the picker would
            // fall back to its own format, which the server-side dd.MM.yyyy output might not
            // match.
            if (string.IsNullOrEmpty(sDateFormat))
            {
                sDateFormat = "dd.mm.yy";
            }
            if (!string.IsNullOrEmpty(sDateFormat))
            {
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                sSettings = sSettings + "dateFormat: '" + sDateFormat + "'";
            }
            if (oProps.get_lProp("InputType", 0) == 1)
            {
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                sSettings += "timeOnly: true";
            }
            // A fixed minDateFix date takes precedence over the free-form minDate. It becomes a
            // JavaScript Date constructor with the month reduced by one, because JavaScript months
            // are zero-based: month 3 becomes 2.
            string constDate = oProps.get_sProp("minDateFix", "");
            System.DateTime dtConst = new System.DateTime();
            if (!string.IsNullOrEmpty(constDate) && DataTypeFunctions.gbDate(constDate))
            {
                dtConst = DataTypeFunctions.gdtCDate(constDate);
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                sSettings = sSettings + "minDate: new Date(" + dtConst.Year + "," + (dtConst.Month - 1) + "," + dtConst.Day + ")";
            }
            else if (!string.IsNullOrEmpty(oProps.get_sProp("minDate", "")))
            {
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                // The minDate text is inserted raw, so it must already be a valid JavaScript
                // expression such as a number or a quoted string.
                sSettings = sSettings + "minDate: " + oProps.get_sProp("minDate", "");
            }
            constDate = oProps.get_sProp("maxDateFix", "");
            // dtConst is reset before the max-date handling, which follows the same
            // fixed-before-free-form precedence as the min date.
            dtConst = default(System.DateTime);
            if (!string.IsNullOrEmpty(constDate) && DataTypeFunctions.gbDate(constDate))
            {
                dtConst = DataTypeFunctions.gdtCDate(constDate);
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                sSettings = sSettings + "maxDate: new Date(" + dtConst.Year + "," + (dtConst.Month - 1) + "," + dtConst.Day + ")";
            }
            else if (!string.IsNullOrEmpty(oProps.get_sProp("maxDate", "")))
            {
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                // Like minDate, the maxDate text is inserted unquoted and must be a valid
                // JavaScript value.
                sSettings = sSettings + "maxDate: " + oProps.get_sProp("maxDate", "");
            }
            if (oProps.get_bProp("onlyHours", false))
            {
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                // onlyHours turns off the minute selector of the timepicker addon.
                sSettings += "showMinute: false";
            }
            if (oProps.get_bProp("NoWeekends", false))
            {
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                // Uses jQuery UI's built-in noWeekends helper, which makes Saturdays and Sundays
                // unselectable.
                sSettings += "beforeShowDay: $.datepicker.noWeekends";
            }
            if (!string.IsNullOrEmpty(oProps.get_sProp("hourGrid", "")))
            {
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                // The hourGrid and minuteGrid values are inserted unquoted and are expected to be
                // numbers.
                sSettings = sSettings + "hourGrid: " + oProps.get_sProp("hourGrid", "");
            }
            if (!string.IsNullOrEmpty(oProps.get_sProp("minuteGrid", "")))
            {
                if (!string.IsNullOrEmpty(sSettings))
                {
                    sSettings += ",";
                }
                sSettings = sSettings + "minuteGrid: " + oProps.get_sProp("minuteGrid", "");
            }
            if (!string.IsNullOrEmpty(sSettings))
            {
                sSettings += ",";
            }
            // firstDay 1 makes the calendar weeks start on Monday.
            sSettings += "firstDay: 1";
            return sSettings;
        }
        /// <summary>
        /// Stores dateFormat "dd.mm.yy" on a newly created element, matching the default that
        /// msGetSettings applies when the property is empty.
        /// </summary>
        public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, base.lElementID, "DateFormat", "dd.mm.yy");
            return true;
        }
    }

    /// <summary>
    /// Renders a container with a clickable button and a reset control, a hidden file input, and an
    /// inline onchange handler. The handler updates the button and enforces size and extension
    /// limits in the browser.
    /// </summary>
    public class FormDocUpload : dorrador.FrontendApp.WebPortal.Base.WPElement
    {
        public override bool bDraw(dorrador.Sys.Tools.FastString osHTML)
        {
            if (!(bReadProps()))
            {
                return false;
            }
                string sWPFormatButtonExt;
                string sWPFormatContainerExt;
                string sWPFormatButtonActiveExt;
                string sWPFormatButtonDeleteExt;
                string sButtonText;
                string sAccept;
                string sErrorSizeText;
                string sErrorExtensionText;
                int iMaxFileSize;
                string sDocumentGroup;
                bool bSetFileName;
                bool bWithBR;
                string sReferenceTo;
                // The current tick count is appended to the inner ids and the handler name, so
                // each render of this element gets its own set of names.
                long ticks = System.DateTime.Now.Ticks;
                string sContainer;
                string sElement;
                string sInput;
                string sDelete;
                string sOnchangeFunction;
                dorrador.Sys.Tools.FastString osScript;

                sWPFormatButtonExt = oProps.get_sProp("WPFormatButtonExt", "");
                if (string.IsNullOrEmpty(sWPFormatButtonExt))
                {
                    sWPFormatButtonExt = oProps.get_sProp("ClassButton", "");
                }
                sWPFormatContainerExt = oProps.get_sProp("WPFormatContainerExt", "");
                if (string.IsNullOrEmpty(sWPFormatContainerExt))
                {
                    sWPFormatContainerExt = oProps.get_sProp("ClassContainer", "");
                }
                sWPFormatButtonActiveExt = oProps.get_sProp("WPFormatButtonActiveExt", "");
                if (string.IsNullOrEmpty(sWPFormatButtonActiveExt))
                {
                    sWPFormatButtonActiveExt = oProps.get_sProp("ClassButtonActive", "");
                }
                sWPFormatButtonDeleteExt = oProps.get_sProp("WPFormatButtonDeleteExt", "");
                if (string.IsNullOrEmpty(sWPFormatButtonDeleteExt))
                {
                    sWPFormatButtonDeleteExt = oProps.get_sProp("ClassButtonDelete", "");
                }
                sAccept = oProps.get_sProp("Accept", "");
                sDocumentGroup = oProps.get_sProp("DocumentGroup", "");
                iMaxFileSize = oProps.get_lProp("MaxFileSize", 0);
                bSetFileName = oProps.get_bProp("SetFileName", false);
                bWithBR = oProps.get_bProp("WithBR", false);
                sReferenceTo = oProps.get_sProp("ReferenceTo", "");
                sButtonText = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ButtonText", false);
                sContainer = base.sElementName;
                // The onchange function name embeds the ticks. The reset control, the file input
                // and the script all call it by this exact name.
                sOnchangeFunction = base.sElementName + "_" + ticks + "_Change";
                sElement = base.sElementName + "_Button" + ticks;
                sInput = base.sElementName + "_Input" + ticks;
                sDelete = base.sElementName + "_Delete" + ticks;

                // The outer container takes the plain element name as its id and holds the button
                // and reset divs; the file input is written after it.
                osHTML.bAppend("<DIV id=\"" + sContainer + "\" ");
                if (!string.IsNullOrEmpty(sWPFormatContainerExt))
                {
                    osHTML.bAppend(" class=\"" + sWPFormatContainerExt + "\" ");
                }
                osHTML.bAppend(">");

                osHTML.bAppend("<DIV style=\"cursor: pointer;\" id=\"" + sElement + "\" ");
                if (!string.IsNullOrEmpty(sWPFormatButtonExt))
                {
                    osHTML.bAppend(" class=\"" + sWPFormatButtonExt + "\" ");
                }

                // Clicking the styled div forwards the click to the hidden file input, which opens
                // the browser's file dialog.
                osHTML.bAppend(" onclick=\" document.getElementById('" + sInput + "').click();  \" ");

                    
                osHTML.bAppend(">");
                osHTML.bAppend(sButtonText);
                osHTML.bAppend("</DIV>");

                osHTML.bAppend("<DIV id=\"" + sDelete + "\" ");
                // The reset control's tooltip text is translated into the portal language.
                osHTML.bAppend(" title=\"" + dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Zurücksetzen", moPortalInfo.sLanguage) + "\" ");
                if (!string.IsNullOrEmpty(sWPFormatButtonDeleteExt))
                {
                    osHTML.bAppend(" class=\"" + sWPFormatButtonDeleteExt + "\" ");
                }
                    
                // Reset clears the file input and then calls the change handler, so the button
                // text and class go back to their defaults.
                osHTML.bAppend(" onclick=\"document.getElementById('" + sInput + "').value = ''; " + sOnchangeFunction + "(); \" ");
                osHTML.bAppend(">");
                osHTML.bAppend("</DIV>");

                
                osHTML.bAppend("</DIV>");

                osHTML.bAppend("<input style=\"display: none;\" type=\"file\" id=\"" + sInput + "\" ");
                if (!string.IsNullOrEmpty(sAccept))
                {
                    osHTML.bAppend(" accept=\"" + sAccept + "\" ");
                }
                // Underscores in the group are escaped because the field name uses underscores as
                // separators. For example, element 9 with group "Doc_A" gives
                // "wfDocumentUpload_9_Doc$wfUnderscore$A".
                if (!string.IsNullOrEmpty(sDocumentGroup) && sDocumentGroup.Contains("_"))
                {
                    sDocumentGroup = sDocumentGroup.Replace("_", "$wfUnderscore$");
                }

                // With ReferenceTo "CartPos", the current shopping cart position ID from portal
                // params is appended to the field name.
                if (sReferenceTo == "CartPos")
                {
                    osHTML.bAppend(" name=\"wfDocumentUpload_" + base.lElementID.ToString() + "_" + sDocumentGroup + "_CartPos_" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "ShoppingCartPosID").ToString() + "\" ");
                }
                else
                {
                    osHTML.bAppend(" name=\"wfDocumentUpload_" + base.lElementID.ToString() + "_" + sDocumentGroup + "\" ");
                }
                         

                
                osHTML.bAppend(" onchange=\"" + sOnchangeFunction + "();\" ");
                osHTML.bAppend(" />");


                    osScript = new dorrador.Sys.Tools.FastString();

                    osScript.bAppend(" <script> ");
                    // The handler first exits if either the input or the button is missing from
                    // the page.
                    osScript.bAppend(" function " + sOnchangeFunction + "() { " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    osScript.bAppend(" var oInputElement = document.getElementById('" + sInput + "');  " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    osScript.bAppend(" var oButtonElement = document.getElementById('" + sElement + "'); " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    osScript.bAppend(" if(!oInputElement) { return; } " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    osScript.bAppend(" if(!oButtonElement) { return; } " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    osScript.bAppend(" var sValue =  oInputElement.value || ''; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    osScript.bAppend(" if(sValue != '') " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    osScript.bAppend(" { " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    // With SetFileName on, the button shows the selected file's name in place of
                    // its text.
                    if(bSetFileName == true)
                    {
                        osScript.bAppend(" oButtonElement.innerHTML = oInputElement.files[0].name; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    }
                        
                    // A non-empty active class marks the button as holding a file.
                    if (!string.IsNullOrEmpty(sWPFormatButtonActiveExt))
                    {
                        osScript.bAppend(" oButtonElement.className = '" + sWPFormatButtonActiveExt + "';" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    }

                    osScript.bAppend(" } ");
                    osScript.bAppend(" else { " + dorrador.Sys.Tools.StringFunctions.vbCrLf());

                        if (bSetFileName == true)
                        {
                            osScript.bAppend(" oButtonElement.innerHTML = '" + sButtonText + "'; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());

                            if (!string.IsNullOrEmpty(sWPFormatButtonExt))
                            {
                                osScript.bAppend(" oButtonElement.className = '" + sWPFormatButtonExt + "';" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                            }
                        }
                        // When the selection is empty, the handler always restores the base button
                        // class, even when that class is empty.
                        osScript.bAppend(" oButtonElement.className = '" + sWPFormatButtonExt + "'; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                        
                    osScript.bAppend(" } " + dorrador.Sys.Tools.StringFunctions.vbCrLf());



                    // The size check is emitted only when MaxFileSize is positive. The limit is
                    // given in megabytes and converted to bytes: 5 becomes 5 * 1024 * 1024 =
                    // 5242880.
                    if (iMaxFileSize > 0)
                    {
                        sErrorSizeText = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "SizeErrorText", false);
                        if (string.IsNullOrEmpty(sErrorSizeText))
                        {
                            // Without element text, a translated default message is used, with {0}
                            // filled by the MaxFileSize value.
                            sErrorSizeText = string.Format(dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Die Datei darf eine Größe von {0} MB nicht überschreiten.", moPortalInfo.sLanguage), iMaxFileSize);
                        }

                            osScript.bAppend(" try {  " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                            // An oversized file triggers an alert and clears the input, and the
                            // button is reset when SetFileName is on. The surrounding try/catch
                            // discards any script error so the extension check can still run.
                            osScript.bAppend(" if (oInputElement.value && oInputElement.value != '' && oInputElement.files[0] && oInputElement.files[0].size > " + (iMaxFileSize * 1024 * 1024).ToString() + ") " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                            osScript.bAppend("{ " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                            osScript.bAppend(" alert('" + sErrorSizeText + "'); " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                            osScript.bAppend(" sValue = ''; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                            osScript.bAppend(" oInputElement.value = ''; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());

                            if (bSetFileName == true)
                            {
                                osScript.bAppend(" oButtonElement.innerHTML = '" + sButtonText + "'; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                osScript.bAppend(" oButtonElement.className = '" + sWPFormatButtonExt + "';" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                            }

                            osScript.bAppend("} } catch(ex1) { } " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                            
                    }

                    // Spaces and then asterisks are trimmed from both ends, and the result is
                    // lowercased. For example, " *.PDF,.jpg" becomes ".pdf,.jpg"; asterisks inside
                    // the list stay.
                    sAccept = sAccept.Trim(new char[] { ' ' }).Trim(new char[] { '*' }).ToLower();
                    if (!string.IsNullOrEmpty(sAccept))
                    {
                        sErrorExtensionText = dorrador.FrontendApp.WebPortal.Base.Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "ExtensionErrorText", false);
                        if (string.IsNullOrEmpty(sErrorExtensionText))
                        {
                            // The default message lists the accepted types with a space before
                            // each dot: ".pdf,.jpg" becomes " .pdf, .jpg".
                            sErrorExtensionText = dorrador.Sys.Main.Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Ungültiges Dateiformat. Erlaubt sind", moPortalInfo.sLanguage) + ": " + sAccept.Replace(".", " .");
                        }

                            osScript.bAppend(" try { " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                osScript.bAppend(" if (oInputElement.value && oInputElement.value != '') " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                osScript.bAppend(" { " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    // The extension runs from the last dot and is lowercased. It
                                    // is accepted when it occurs anywhere in the cleaned accept
                                    // text; for example, ".jpg" is found in ".pdf,.jpg".
                                    osScript.bAppend(" var sExtension =  oInputElement.value.substr(oInputElement.value.lastIndexOf('.')); " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    osScript.bAppend(" sExtension = sExtension.toLowerCase(); " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    osScript.bAppend(" if('" + sAccept + "'.indexOf(sExtension) === -1)  " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    osScript.bAppend(" { " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    osScript.bAppend(" alert('" + sErrorExtensionText + "'); " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    osScript.bAppend(" sValue = ''; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    osScript.bAppend(" oInputElement.value = ''; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());

                                    if (bSetFileName == true)
                                    {
                                        osScript.bAppend(" oButtonElement.innerHTML = '" + sButtonText + "'; " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                        osScript.bAppend(" oButtonElement.className = '" + sWPFormatButtonExt + "';" + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                                    }
                                    
                                // These braces close the extension-mismatch block, the
                                // non-empty-value block and the try block.
                                osScript.bAppend(" } } } catch(ex2) { } " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
                    }
                    

                    // This closing brace ends the onchange function. The script is built in its
                    // own buffer and then appended after the file input.
                    osScript.bAppend(" } " + dorrador.Sys.Tools.StringFunctions.vbCrLf());
					osScript.bAppend(" </script> " + dorrador.Sys.Tools.StringFunctions.vbCrLf());

					osHTML.bAppend(osScript.sString);

                // WithBR appends a line break after the control.
                if (bWithBR)
                {
                    osHTML.bAppend("<BR>");
                }

                return true;
        }

        /// <summary>
        /// A newly created upload element gets MaxFileSize 5, SetFileName stored as "-1", and a
        /// translatable default button text.
        /// </summary>
        public override bool bOnInsertNewElement(dorrador.Sys.Data.ClientInfo oClientInfo)
        {
            EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "MaxFileSize", "5");
            EditTools.gbSetElementPropertyValue(oClientInfo, mlElementID, "SetFileName", "-1");
            EditTools.gbSetElementTextTrans(oClientInfo, mlElementID, "ButtonText", "Datei auswählen", false);
            return true;
        }
    }
}
