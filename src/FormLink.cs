/*
 * Renders a data-driven hyperlink between an optional wrapping HTMLTag and an optional after-text
 * element and <br />. A label element is always written first, even when its text is empty. The
 * anchor is built only when PageID is non-zero and both the data field value and DataSource are
 * non-empty. In that case the raw data value is turned into a portal page link by
 * Links.gsGetPageLink, chosen by the data source's item parameter name. The link text comes from a
 * text field or the element's Text and is translated and truncated as configured. ShowTitle
 * selects where the title attribute comes from. Child elements are drawn inside the anchor after
 * the text.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.FrontendApp.WebPortal.Elements;
using dorrador.Sys.Data;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;

using static dorrador.Sys.Tools.BasicFunctions;
using static dorrador.Sys.Tools.DataTypeFunctions;
using static dorrador.Sys.Tools.FileFunctions;
using static dorrador.Sys.Tools.Converters;
using static dorrador.Sys.Tools.StringFunctions;
using static dorrador.Sys.Tools.SpecialFunctions;
using static dorrador.Sys.Main.SpecialFunctions;
using static dorrador.Sys.Data.Extensions;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms {
    public class FormLink : WPElement {
        /// <summary>
        /// Returns false only when bReadProps fails. Every other path returns true, even when no
        /// anchor is written.
        /// </summary>
        public override bool bDraw(FastString osHTML) {
            string sDataSource, sClass, sClassAfter, sClassHTMLTag;
            bool bNoID = false;
            bool bAddBR;
            string sClassLink;
            int lPageID;
            bool bNewWindow;
            string sDataFieldExp;
            string sTextFieldExp;
            string sHREF = "";
            string sReturn = "";
            string sLabelText, sAfterText;
            bool bEmpty = false;
            int lMaxTextLength;
            bool bMaxTextLengthAddDots;
            int lShowTitle;
            bool bTranslateValueDesc;
            string sHTMLTag;
            string sTitle = string.Empty;
            if (!bReadProps())
                return false;


            // Read props
            sClass = oProps.get_sProp("WPFormatExt", "");
            if (bIsNullOrEmpty(sClass))
                sClass = oProps.get_sProp("Class", "");

            sClassAfter = oProps.get_sProp("WPFormatAfterExt", "");
            if (bIsNullOrEmpty(sClassAfter))
                sClassAfter = oProps.get_sProp("ClassAfter", "");

            sClassHTMLTag = oProps.get_sProp("WPFormatHTMLTagExt", "");
            if (bIsNullOrEmpty(sClassHTMLTag))
                sClassHTMLTag = oProps.get_sProp("ClassHTMLTag", "");

            sClassLink = oProps.get_sProp("WPFormatLinkExt", "");
            if (bIsNullOrEmpty(sClassLink))
                sClassLink = oProps.get_sProp("ClassLink", "");

            // A PageID of 0 disables the whole anchor section further down, leaving only the label
            // and after text.
            lPageID = oProps.get_lProp("PageID", 0);
            sDataFieldExp = oProps.get_sProp("DataFieldExp", "");
            if (bIsNullOrEmpty(sDataFieldExp))
                sDataFieldExp = oProps.get_sProp("DataField", "");
            sTextFieldExp = oProps.get_sProp("TextFieldExp", "");
            if (bIsNullOrEmpty(sTextFieldExp))
                sTextFieldExp = oProps.get_sProp("TextField", "");
            sDataSource = oProps.get_sProp("DataSource", "");
            bNewWindow = oProps.get_bProp("NewWindow", false);
            bAddBR = oProps.get_bProp("AddBR", false);
            bTranslateValueDesc = oProps.get_bProp("TranslateValueDesc", false);
            lMaxTextLength = oProps.get_lProp("MaxTextLength", 0);
            bMaxTextLengthAddDots = oProps.get_bProp("MaxTextLengthAddDots", false);
            // ShowTitle 1, 2 and 3 select the page description, the page content or the linked
            // context object as title source. Any other value leaves the title empty.
            lShowTitle = oProps.get_lProp("ShowTitle", 0);
            sHTMLTag = oProps.get_sProp("HTMLTag", "");
            bNoID = oProps.get_bProp("NoID", false);
            // The outer tag is opened before the label and stays open to the end of the method,
            // whether or not an anchor is drawn.
            if (!string.IsNullOrEmpty(sHTMLTag)) {
                osHTML.bAppend("<" + sHTMLTag);
                if (!string.IsNullOrEmpty(sClassHTMLTag))
                    osHTML.bAppend(" class=\"" + sClassHTMLTag + "\" ");
                osHTML.bAppend(">");
            }

            // Label
            sLabelText = gsGetShortText("LabelText");
            // The label is written unconditionally and uses the general Class, not a label class.
            // Its id is the element name followed by "_Label", and it is omitted with NoID.
            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
            if (bNoID == false)
                osHTML.bAppend(" id=\"" + sElementName + "_Label\"");
            if (bIsNotNullOrEmpty(sClass))
                osHTML.bAppend(" class=\"" + sClass + "\"");
            osHTML.bAppend(">");
            osHTML.bAppend(sLabelText);
            osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());

            if (bIsNullOrEmpty(sDataFieldExp)) {
                // Kein Datenfeld gesetzt
                if (moPortalInfo.bInEditMode)
                    osHTML.bAppend(Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte wählen Sie ein Datenfeld aus."));
            } else {
                // Datenwert aus dem Datenfeld lesen
                sHREF = FormTools.gsGetFormDataValue(moPortalInfo, sDataFieldExp, ref bEmpty);
                // Without a text field, the static element text "Text" is used as the link text.
                // Otherwise the text field's form value is used.
                if (bIsNullOrEmpty(sTextFieldExp))
                    sReturn = gsGetShortText("Text");
				else
                    sReturn = FormTools.gsGetFormDataValue(moPortalInfo, sTextFieldExp, ref bEmpty);
            }

            // Translation happens before truncation, so MaxTextLength counts the characters of the
            // translated text.
            if (bTranslateValueDesc == true)
                sReturn = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sReturn, moPortalInfo.sLanguage);

            // All three conditions must hold for any link, title or anchor output. A missing data
            // value or data source suppresses the anchor even when PageID is set.
            if (lPageID != 0 && bIsNotNullOrEmpty(sHREF) && bIsNotNullOrEmpty(sDataSource)) {
                string sValue = sHREF;
                // The item parameter name of the data source decides how the raw value is placed
                // into the page link.
                string sSourceParamName = DataSourceFunctions.gsGetItemParamName(this.moPortalInfo, sDataSource);
                switch (sSourceParamName) {
                    case "ProductID": {
                            // The value, converted with glCInt, is passed in the product argument
                            // position of gsGetPageLink.
                            sHREF = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "", 0, glCInt(sValue));  // Va, CRMEventID, Title, ProdID, CatID
                            break;
                        }
                    case "TextID": {
                            // Only the WPTexts data source passes the value directly as text
                            // argument. Any other source whose parameter name is TextID jumps to
                            // the default case and gets a generic "TextID=value" parameter.
                            if (sDataSource == "WPTexts" && sSourceParamName == "TextID") {
                                // Primärschlüssel ist "TextID"
                                sHREF = Links.gsGetPageLink(moPortalInfo, lPageID, glCInt(sValue), false, "", 0);
                                break;
                            }
                            goto default; // Kein break erforderlich - Wenn kein TextID Fall dann Default
                        }

                    // For this portal and catalog ID, the cached table tdProductCatalogWPPages is
                    // searched for a catalog page. If one is found it is linked instead of PageID;
                    // in both cases the catalog ID goes into the catalog argument.
                    case "CurrentCatalogID": {
                            // Die CatalogID wurde ggf. aus der WPTextVariablen geladen.
                            int lCatalogPageID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "PageID", "tdProductCatalogWPPages", "PortalID=" + moPortalInfo.lPortalID.ToString() + " AND CatalogID=" + glCInt(sValue).ToString(), 0, wfEnumDataSources.wfDSTCache);
                            // FindeCatalogPage aus WPCatalogs
                            if (lCatalogPageID != 0)
                                sHREF = Links.gsGetPageLink(moPortalInfo, lCatalogPageID, 0, false, "", 0, 0, glCInt(sValue));
                            else
                                sHREF = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "", 0, 0, glCInt(sValue));
                            break;
                        }

                    default: {
                            // Allgemeine Datenquelle
                            // Mögliche Parameter: "ProductID", "TextID", "CurrentCatalogID", "FAQID", "CampaignID", "CRMTicketID", "CRMEventID" via WPTextVariablen, via WPParams (gsReadWPParam)
                            string sParams = "";
                            // sValue is never empty here because of the check above, so only an
                            // empty parameter name leaves sParams empty. For example, parameter
                            // name FAQID and value 12 give "FAQID=12".
                            if (bIsNotNullOrEmpty(sValue) && bIsNotNullOrEmpty(sSourceParamName))
                                sParams = sSourceParamName + "=" + sValue;
                            sHREF = Links.gsGetPageLink(this.moPortalInfo, lPageID, 0, false, sParams);
                            break;
                        }
                }

                // Textlänge beschränken
                if (lMaxTextLength > 0) {
                    // Truncation mirrors the label element. For example, a limit of 5 with dots
                    // turns "Products" into "Pr..." (5 - 3 = 2 characters plus "..."); without
                    // dots it becomes "Produ".
                    if (Len(sReturn) > lMaxTextLength) {
                        if (bMaxTextLengthAddDots) {
                            lMaxTextLength = lMaxTextLength - 3;
                            if (lMaxTextLength < 0) lMaxTextLength = 0;
                            sReturn = Left(sReturn, lMaxTextLength) + "...";
                        } else {
                            sReturn = Left(sReturn, lMaxTextLength);
                        }
                    }
                }

                // Title
                switch (lShowTitle) {
                    // The page text PageDesc is used first. The page setting PageDesc is used only
                    // when that text is empty.
                    case 1: {
                            // PageTitle
                            sTitle = Toolfunctions.gsGetPageText(moPortalInfo, lPageID, "PageDesc", false);
                            if (string.IsNullOrEmpty(sTitle))
                                sTitle = Toolfunctions.gsGetPageSetting(moPortalInfo, lPageID, "PageDesc");
                            break;
                        }
                    // This reads the long page content of the target page in the current portal
                    // language from the cache, with an empty string as default.
                    case 2: {
                            // PageContent              
                            sTitle = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "TextContentLong", "tdWPPageTexts", "PageID=" + lPageID.ToString() + " AND LanguageID=" + gs2Sql(moPortalInfo.sLanguage), "", wfEnumDataSources.wfDSTCache);
                            break;
                        }
                    case 3: {
                            // Linked context object
                            int lLogValueID = Toolfunctions.glGetPageSetting(moPortalInfo, lPageID, "LogValueID");
                            if (lLogValueID > 0) {
                                
                                string tableName = string.Empty;
                                string valueName = "MetaDescription";
                                string filter = string.Empty;

                                switch (lLogValueID) {
                                    // Produkt
                                    case 3: {
                                            tableName = "tdWebShopProductDirectNames";
                                            filter = "LanguageID=" + gs2Sql(moPortalInfo.sLanguage) + " AND ProductID=" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID").ToString();
                                            break;
                                        }
                                    case 4: {
                                            // Katalog Desc
                                            tableName = "tdProductCatalogDesc";
                                            filter = "Language=" + gs2Sql(moPortalInfo.sLanguage) + " AND CatalogID=" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "CurrentCatalogID").ToString();
                                            break;
                                        }
                                    case 5: {
                                            // Texte
                                            tableName = "tdWPTextContents";
                                            filter = "LanguageID=" + gs2Sql(moPortalInfo.sLanguage) + " AND TextID=" + gs2Sql(Toolfunctions.gsGetWebPortalParam(moPortalInfo, "TextID"));
                                            break;
                                        }
                                    case 6: {
                                            // Veranstaltungen
                                            tableName = "tdCRMEvents";
                                            filter = "CRMEventID=" + Toolfunctions.glGetWebPortalParam(moPortalInfo, "CRMEventID").ToString();
                                            break;
                                        }
                                }

                                // execute query
                                if (!string.IsNullOrEmpty(tableName)) {
                                    sTitle = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo
                                        , valueName
                                        , tableName
                                        , filter
                                        , String.Empty, wfEnumDataSources.wfDSTCache);
                                }
                            }

                            break;
                        }
                }

                // Ausgabe
                osHTML.bAppend("<a");
                // The id, class, href, target and title attributes are each added only when their
                // condition holds. Only the title is HTML-attribute-encoded before output.
                if (bNoID == false)
                    osHTML.bAppend(" id=\"" + sElementName + "\" ");
                if (bIsNotNullOrEmpty(sClassLink))
                    osHTML.bAppend(" class=\"" + sClassLink + "\"");
                if (bIsNotNullOrEmpty(sHREF))
                    osHTML.bAppend(" href=\"" + sHREF + "\"");
                if (bNewWindow == true)
                    osHTML.bAppend(" target=\"_blank\" ");
                if (! string.IsNullOrEmpty(sTitle))
                    osHTML.bAppend(" title=\"" + System.Web.HttpUtility.HtmlAttributeEncode(sTitle) + "\" ");
                osHTML.bAppend(">");

                osHTML.bAppend(sReturn);
                // Child elements are rendered inside the anchor, after the link text and before
                // the closing tag.
                bDrawChildElements(osHTML);
                osHTML.bAppend("</a>" + StringFunctions.vbCrLf());
            }

            sAfterText = gsGetShortText("AfterText");
            // The after-text element is written whenever AfterText is non-empty, independent of
            // the anchor. Its id "lbl2" plus the element name is dropped with NoID.
            if (bIsNotNullOrEmpty(sAfterText)) {
                osHTML.bAppend("<" + moPortalInfo.sLabelTag);
                if (bNoID == false)
                    osHTML.bAppend(" id=\"lbl2" + sElementName + "\"");
                if (bIsNotNullOrEmpty(sClassAfter))
                    osHTML.bAppend(" class=\"" + sClassAfter + "\"");
                osHTML.bAppend(">");
                osHTML.bAppend(sAfterText);
                osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
            }

            // Gesamt Tag
            if (!string.IsNullOrEmpty(sHTMLTag))
                osHTML.bAppend("</" + sHTMLTag + ">");

            // BR
            if (bAddBR == true)
                osHTML.bAppend("<br />" + StringFunctions.vbCrLf());

            return true;
        }
    }
}
