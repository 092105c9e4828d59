/*
 * Embeds the current product's YouTube videos as iframes. It reads Link documents referenced to
 * the product as detail documents, in PosID order. These can be filtered by document group (with
 * or without its subgroups) and by display language. Each recognised link path is reduced to a
 * video ID and stored under its document ID. An iframe URL template gets the privacy host and the
 * related-video setting once, and the video ID for each entry. Nothing is written when there is no
 * product, no document or no recognised video link.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using dorrador.Sys.Data;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
    public class ProductVideos : Base.WPElement
    {
        /// <summary>
        /// Returns false only if the properties cannot be read. Every other path returns true.
        /// </summary>
        public override bool bDraw(FastString osHTML)
        {
            int lProductID;
            string sWidth;
            string sHeight;
            string sYoutubeVideoID = "";
            bool bPromoted;
            bool bPrivacy;
            string sDocumentGrp;
            bool bValidateLang;
            bool bSubGroups;
            string sClass = "";

            if (!bReadProps()) return false;

            bValidateLang = oProps.get_bProp("CheckLanguage", false);
            String sSize = oProps.get_sProp("Size", "");
            sWidth = oProps.get_sProp("Width", "");
            sHeight = oProps.get_sProp("Height", "");
            bPromoted = oProps.get_bProp("PromotedVideos", false);
            bPrivacy = oProps.get_bProp("ExtendedPrivacy", false);
            sDocumentGrp = oProps.get_sProp("DocumentGroup", "");
            bSubGroups = oProps.get_bProp("DocumentSubGroups", false);

            sClass = oProps.get_sProp("WPFormatVideoExt", "");
            if (string.IsNullOrEmpty(sClass)) sClass = oProps.get_sProp("ClassVideo", "");


            lProductID = Base.Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");

            if (lProductID == 0) return true;
            // provides document path and language.
            // only detail documents
            // only with reference to product
            // document group is important
            // only show documents of type 'Link'

            string sTables = "";
            string sWhere = "";

            sTables = "tdDocuments D INNER JOIN tdDocumentReferences DR ON d.DocumentID=DR.DocumentID INNER JOIN tsDocumentReferenceTypes DRT ON DR.TypeID=DRT.TypeID INNER JOIN tsDocumentTypes DT ON d.DocumentType=DT.DocumentTypeID INNER JOIN tdWebShopProductDocuments SPD ON SPD.DocumentID=D.DocumentID ";

            sWhere = sWhere.gsClauseAnd("SPD.Detail=-1");
            sWhere = sWhere.gsClauseAnd("DR.ReferenceID=" + lProductID);
            sWhere = sWhere.gsClauseAnd("SPD.ProductID=" + lProductID);
            sWhere = sWhere.gsClauseAnd("DT.DocumentType='Link'");
            sWhere = sWhere.gsClauseAnd("DRT.TypeID=2");

            if (!string.IsNullOrEmpty(sDocumentGrp))
            {
                // With DocumentSubGroups, the named group's DocumentGroupTree value T is read.
                // Groups whose tree matches LIKE 'T%' are included as well. If the group has no
                // tree value, only the named group is used.
                if (bSubGroups)
                {
                    string sGroupTree;
                    sGroupTree = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "DocumentGroupTree", "tdDocumentGroups", "DocumentGroupName=" + sDocumentGrp.gs2Sql(), "", PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);

                    if (string.IsNullOrEmpty(sGroupTree)) sWhere = sWhere.gsClauseAnd("d.documentgroup=" + sDocumentGrp.gs2Sql());
                    else sWhere = sWhere.gsClauseAnd("( d.documentgroup=" + sDocumentGrp.gs2Sql() + " OR d.DocumentGroup IN (SELECT DG.DocumentGroupName FROM tdDocumentGroups DG WHERE DG.DocumentGroupTree LIKE "
                                                + (sGroupTree + "%").gs2Sql() + " ) )");
                }
                else sWhere = sWhere.gsClauseAnd("d.documentgroup=" + sDocumentGrp.gs2Sql());
            }

            FastRecordset rst = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "D.DocumentID, D.DocumentPath, D.ShowLanguage", sTables, sWhere,
                                                                 "", "SPD.PosID",
                                                                 PublicEnums.wfEnumDataSources.WFEN_DS_READ_ONLY);

            if (rst.EOF) { rst.Close(); return true; }

            Dictionary<int, string> oVideosInDB = new Dictionary<int, string>();

            while (!rst.EOF)
            {
                // With CheckLanguage, a document passes when its ShowLanguage is empty, "*" or
                // equal to the portal language. MoveNext has to run before continue, or the loop
                // would stay on the same row.
                if (bValidateLang)
                {
                    var docLang = rst[2].sValue;
                    if (!string.IsNullOrEmpty(docLang) && docLang != "*" && docLang != moPortalInfo.sLanguage)
                    {
                        rst.MoveNext();
                        continue;
                    }
                }

                // A document returned by several rows keeps the video ID from its first row.
                if (!oVideosInDB.ContainsKey(rst[0].lValue))
                {
                    var path = rst[1].sValue;

                    // Paths containing "youtube" take everything after the last "v=", so
                    // ".../watch?v=abc" gives "abc". Short "youtu.be" links take the last path
                    // segment and cut any query string, so "youtu.be/abc?t=5" gives "abc". Other
                    // paths are skipped.
                    if (path.Contains("youtube"))
                    {
                        sYoutubeVideoID = path.Substring(path.LastIndexOf("v=") + 2);
                        oVideosInDB.Add(rst[0].lValue, sYoutubeVideoID);
                    }
                    else if (path.Contains("youtu.be"))
                    {
                        sYoutubeVideoID = path.Substring(path.LastIndexOf("/") + 1);
                        if (sYoutubeVideoID.Contains("?")) sYoutubeVideoID = sYoutubeVideoID.Substring(0, sYoutubeVideoID.IndexOf("?"));
                        oVideosInDB.Add(rst[0].lValue, sYoutubeVideoID);
                    }
                }
                rst.MoveNext();
            }
            rst.Close();
            if (oVideosInDB.Keys.Count > 0)
            {

                // Size in the form "WIDTHxHEIGHT" overrides Width and Height, e.g. "560x315"; a
                // value without "x" sets the width only.
                if (!string.IsNullOrEmpty(sSize))
                {
                    sWidth = sSize.Split('x')[0];
                    if (sSize.Contains("x"))
                        sHeight = sSize.Split('x')[1];
                }


                // youtube iframe url
                string sFrameURL = "//www.youtube$1.com/embed/$2";

                if (bPrivacy)
                    sFrameURL = sFrameURL.Replace("$1", "-nocookie");
                else
                    sFrameURL = sFrameURL.Replace("$1", "");

                // Without PromotedVideos, rel=0 is appended to every embed URL.
                if (!bPromoted)
                    sFrameURL += "?rel=0";

                osHTML.bAppend("<div id=\"" + sElementName + "\">");

                foreach (int lDocumentID in oVideosInDB.Keys)
                {
                    // The iframe ID combines the element and document IDs. For example, element 5
                    // and document 12 give video5_12.
                    osHTML.bAppend("<iframe id=\"video" + lElementID + "_" + lDocumentID + "\" ");
                    // Height and width are written even when they are empty.
                    osHTML.bAppend(" height=\"" + sHeight + "\" ");
                    osHTML.bAppend(" width=\"" + sWidth + "\" ");
                    osHTML.bAppend(" frameborder=\"0\" ");
                    osHTML.bAppend(" allowfullscreen ");
                    if (!string.IsNullOrEmpty(sClass)) osHTML.bAppend(" class=\"" + sClass + "\" ");
                    osHTML.bAppend(" src=\"" + sFrameURL.Replace("$2", oVideosInDB[lDocumentID]) + "\"> ");
                    osHTML.bAppend("</iframe>");
                }

                osHTML.bAppend("</div>");
            }

            return true;
        }
    }
}
