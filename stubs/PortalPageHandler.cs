// Stand-in for the absent platform: the portal page handler that loads the elements for portal.aspx?PageID=N.
using System;
using System.Data;
using System.Web;
using System.Web.SessionState;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Base
{
	public class PortalPageHandler : IHttpHandler, IRequiresSessionState
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext oContext)
		{
			var oClientInfo = oContext.Session["ClientInfo"] as ClientInfo;
			if (oClientInfo == null)
			{
				oClientInfo = new ClientInfo();
				oContext.Session["ClientInfo"] = oClientInfo;
			}
			string sHTML = gsHandleRequest(oContext.Request, oClientInfo, out string sRedirectLink);
			if (!string.IsNullOrEmpty(sRedirectLink))
			{
				oContext.Response.Redirect(sRedirectLink, false);
				return;
			}
			oContext.Response.ContentType = "text/html";
			oContext.Response.Charset = "utf-8";
			oContext.Response.Write(sHTML);
		}

		/// <summary>
		/// Inserts an element (InsertElement=ClassName, ParentID) or runs the posted element's command
		/// (txtWebPortalCmd=ElementID), then draws the target page, or gives the link to redirect to.
		/// </summary>
		public static string gsHandleRequest(HttpRequest oRequest, ClientInfo oClientInfo, out string sRedirectLink)
		{
			oClientInfo.oErrors.Clear();
			// the current form record (FormTools) belongs to one request: no record of an earlier page
			oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", "CurrentRecord");
			oClientInfo.oSessionCache.gbClearValue("WebPortal", "Form", "CurrentDynValues");
			int lPageID = DataTypeFunctions.glCInt(oRequest.QueryString["PageID"]);
			var oPortalInfo = new PortalInfo { oClientInfo = oClientInfo, oRequest = oRequest, bInEditMode = DataTypeFunctions.gbCBool(oRequest.QueryString["EditMode"]) };
			var oPage = new WPPage(oPortalInfo, lPageID);
			mbReadPortal(oPortalInfo, lPageID);

			string sInsertClass = oRequest.QueryString["InsertElement"];
			if (!string.IsNullOrEmpty(sInsertClass) && WPPage.goFindElementType(sInsertClass) != null)
			{
				int lParentID = DataTypeFunctions.glCInt(oRequest.QueryString["ParentID"]);
				DbAccess.glExecute("INSERT INTO tdWPElements (PortalID, PageID, ParentID, SortOrder, ElementName, ClassName) SELECT @p0, @p1, @p2, IFNULL(MAX(SortOrder),0)+1, @p3, @p3 FROM tdWPElements WHERE PageID=@p1", oPortalInfo.lPortalID, lPageID, lParentID, sInsertClass);
				int lNewID = Convert.ToInt32(DbAccess.goScalar("SELECT MAX(ElementID) FROM tdWPElements"));
				DbAccess.glExecute("UPDATE tdWPElements SET ElementName=ElementName || ElementID WHERE ElementID=@p0", lNewID);
				oPage.goCreateElement(lNewID, null).bOnInsertNewElement(oClientInfo);
			}

			int lCmdElementID = DataTypeFunctions.glCInt(oRequest.Form["txtWebPortalCmd"]);
			// a link of Links.gsGetPageLink with an element (confirmation links) runs that element's command
			if (lCmdElementID == 0)
				lCmdElementID = DataTypeFunctions.glCInt(oRequest.QueryString["ElementID"]);
			if (lCmdElementID != 0)
			{
				WPElement oElement = oPage.goCreateElement(lCmdElementID, null);
				if (oElement != null)
					oElement.bExecuteCmd();
			}
			sRedirectLink = oPortalInfo.sRedirectLink;
			if (!string.IsNullOrEmpty(sRedirectLink))
				return "";
			if (oPortalInfo.lTargetPage != 0)
				oPage = new WPPage(oPortalInfo, oPortalInfo.lTargetPage);

			var osBody = new FastString();
			oPage.gbDrawElements(null, osBody);
			var osHTML = new FastString();
			osHTML.bAppend("<!DOCTYPE html>\r\n<html>\r\n<head>\r\n<meta charset=\"utf-8\" />\r\n");
			foreach (string sScript in oPortalInfo.gasHeaderScripts)
				osHTML.bAppend("<script src=\"" + sScript + "\"></script>\r\n");
			osHTML.bAppend("</head>\r\n<body>\r\n" + osBody.sString + "</body>\r\n</html>\r\n");
			return osHTML.sString;
		}

		private static void mbReadPortal(PortalInfo oPortalInfo, int lPageID)
		{
			DataTable dtPortal = DbAccess.gdtQuery("SELECT P.PortalID, P.PortalName, P.Language, P.LabelTag, P.XHTML, P.UseAbsoluteLinks FROM tdWPPortals P INNER JOIN tdWPPages G ON G.PortalID=P.PortalID WHERE G.PageID=@p0", lPageID);
			if (dtPortal.Rows.Count == 0)
				return;
			DataRow oRow = dtPortal.Rows[0];
			oPortalInfo.lPortalID = DataTypeFunctions.glCInt(oRow["PortalID"]);
			oPortalInfo.sPortalName = DataTypeFunctions.gsCStr(oRow["PortalName"]);
			if (DataTypeFunctions.gsCStr(oRow["Language"]) != "")
				oPortalInfo.sLanguage = DataTypeFunctions.gsCStr(oRow["Language"]);
			if (DataTypeFunctions.gsCStr(oRow["LabelTag"]) != "")
				oPortalInfo.sLabelTag = DataTypeFunctions.gsCStr(oRow["LabelTag"]);
			oPortalInfo.bXHTML = DataTypeFunctions.gbCBool(oRow["XHTML"]);
			oPortalInfo.bUseAbsoluteLinks = DataTypeFunctions.gbCBool(oRow["UseAbsoluteLinks"]);
		}
	}
}
