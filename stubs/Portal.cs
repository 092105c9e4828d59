// Stand-in for the absent platform: the web portal's element base class, page, portal info and tools.
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Web;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Base
{
	/// <summary>
	/// The base class of all elements: a row of tdWPElements with its properties (tdWPElementProps) and texts.
	/// </summary>
	public class WPElement
	{
		protected int mlElementID;
		protected PortalInfo moPortalInfo;
		protected WPPage moPage;
		protected DynamicObject moProps = new DynamicObject();

		public int lElementID { get { return mlElementID; } }
		public string sElementName { get; private set; }
		public WPElement oParentElement { get; private set; }
		public DynamicObject oProps { get { return moProps; } }

		internal void Init(int lElementID, string sElementName, PortalInfo oPortalInfo, WPPage oPage, WPElement oParentElement)
		{
			mlElementID = lElementID;
			this.sElementName = sElementName;
			moPortalInfo = oPortalInfo;
			moPage = oPage;
			this.oParentElement = oParentElement;
		}

		public virtual bool bDraw(FastString osHTML)
		{
			return true;
		}

		public virtual bool bExecuteCmd()
		{
			return true;
		}

		public virtual bool bOnInsertNewElement(ClientInfo oClientInfo)
		{
			return true;
		}

		public bool bReadProps()
		{
			moProps = new DynamicObject();
			foreach (DataRow oRow in DbAccess.gdtQuery("SELECT PropName, PropValue FROM tdWPElementProps WHERE ElementID=@p0", mlElementID).Rows)
				moProps.set_Prop(oRow[0].ToString(), oRow[1]);
			return true;
		}

		public bool bDrawChildElements(FastString osHTML)
		{
			return moPage.gbDrawElements(this, osHTML);
		}

		public string gsGetShortText(string sTextName)
		{
			return Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, sTextName, true);
		}
	}

	/// <summary>
	/// A page of the portal: the rows of tdWPElements with its PageID, drawn in SortOrder, children below their parent.
	/// </summary>
	public class WPPage
	{
		private readonly PortalInfo moPortalInfo;

		public int lCurrentPageID { get; private set; }

		public WPPage(PortalInfo oPortalInfo, int lPageID)
		{
			moPortalInfo = oPortalInfo;
			lCurrentPageID = lPageID;
		}

		/// <summary>
		/// Creates the element of a tdWPElements row by its ClassName, from the loaded element assemblies or the platform's own.
		/// </summary>
		public WPElement goCreateElement(int lElementID, WPElement oParentElement)
		{
			DataTable dtElement = DbAccess.gdtQuery("SELECT ElementName, ClassName FROM tdWPElements WHERE ElementID=@p0", lElementID);
			if (dtElement.Rows.Count == 0)
				return null;
			Type oType = goFindElementType(dtElement.Rows[0]["ClassName"].ToString());
			if (oType == null)
				return null;
			var oElement = (WPElement)Activator.CreateInstance(oType);
			oElement.Init(lElementID, dtElement.Rows[0]["ElementName"].ToString(), moPortalInfo, this, oParentElement);
			return oElement;
		}

		public static Type goFindElementType(string sClassName)
		{
			System.Reflection.Assembly.Load("wfAspWPElementsForms");
			foreach (System.Reflection.Assembly oAssembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type oType = oAssembly.GetType(sClassName, false, true) ?? oAssembly.GetType("dorrador.FrontendApp.WebPortal.Elements.Forms." + sClassName, false, true)
					?? oAssembly.GetType(typeof(WPElement).Namespace + "." + sClassName, false, true);
				if (oType != null && typeof(WPElement).IsAssignableFrom(oType))
					return oType;
			}
			return null;
		}

		public bool gbDrawElements(WPElement oParentElement, FastString osHTML)
		{
			int lParentID = oParentElement == null ? 0 : oParentElement.lElementID;
			DataTable dtElements = DbAccess.gdtQuery("SELECT ElementID FROM tdWPElements WHERE PageID=@p0 AND IFNULL(ParentID,0)=@p1 ORDER BY SortOrder, ElementID", lCurrentPageID, lParentID);
			foreach (DataRow oRow in dtElements.Rows)
			{
				WPElement oElement = goCreateElement(Convert.ToInt32(oRow[0]), oParentElement);
				if (oElement != null)
					oElement.bDraw(osHTML);
			}
			return true;
		}
	}

	public class PortalInfo
	{
		private readonly List<string> masHeaderScripts = new List<string>();

		/// <summary>
		/// The web-portal parameters this request set.
		/// </summary>
		internal readonly HashSet<string> oParamsSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		public ClientInfo oClientInfo { get; set; }
		public HttpRequest oRequest { get; set; }
		public LogInInfo oLogInInfo { get { return new LogInInfo(oClientInfo); } }
		public string sLabelTag { get; set; } = "span";
		public string sLanguage { get; set; } = "DE";
		public int lPortalID { get; set; }
		public string sPortalName { get; set; } = "";
		public string sUserAgent { get { return oRequest?.UserAgent ?? ""; } }
		public bool bInEditMode { get; set; }
		public bool bTextEditorialMode { get; set; }
		public bool bXHTML { get; set; }
		public bool bSSL { get { return oRequest != null && oRequest.IsSecureConnection; } }
		public bool bUseAbsoluteLinks { get; set; }
		public int lTargetPage { get; set; }
		public string sRedirectLink { get; set; }

		/// <summary>
		/// "IE" and the version for Internet Explorer (IE5 ... IE11), else the browser's name.
		/// </summary>
		public string sBrowserType
		{
			get
			{
				Match oIE = Regex.Match(sUserAgent, @"MSIE (\d+)");
				if (oIE.Success)
					return "IE" + oIE.Groups[1].Value;
				Match oBrowser = Regex.Match(sUserAgent, @"(Edge|Chrome|Firefox|Safari|curl)", RegexOptions.IgnoreCase);
				return oBrowser.Success ? oBrowser.Value : "Other";
			}
		}

		public string[] gasHeaderScripts { get { return masHeaderScripts.ToArray(); } }

		public bool gbAddHeaderScriptInclude(string sScript)
		{
			if (masHeaderScripts.Contains(sScript))
				return false;
			masHeaderScripts.Add(sScript);
			return true;
		}
	}

	/// <summary>
	/// Who is logged in on the client; kept in the session cache under WebPortal/LogIn.
	/// </summary>
	public class LogInInfo
	{
		public bool bLoggedIn { get; private set; }
		public int lAddressID { get; private set; }
		public int lContactID { get; private set; }
		public int lCustomerID { get; private set; }
		public int lRepresentativeID { get; private set; }

		public LogInInfo(ClientInfo oClientInfo)
		{
			SessionCache oCache = oClientInfo.oSessionCache;
			lAddressID = oCache.glGetValue("WebPortal", "LogIn", "AddressID", 0);
			lContactID = oCache.glGetValue("WebPortal", "LogIn", "ContactID", 0);
			lCustomerID = oCache.glGetValue("WebPortal", "LogIn", "CustomerID", 0);
			lRepresentativeID = oCache.glGetValue("WebPortal", "LogIn", "RepresentativeID", 0);
			bLoggedIn = lAddressID > 0;
		}

		public static bool gbLogIn(ClientInfo oClientInfo, int lAddressID, int lContactID, int lCustomerID, int lRepresentativeID)
		{
			SessionCache oCache = oClientInfo.oSessionCache;
			oCache.gbSetValue("WebPortal", "LogIn", "AddressID", lAddressID);
			oCache.gbSetValue("WebPortal", "LogIn", "ContactID", lContactID);
			oCache.gbSetValue("WebPortal", "LogIn", "CustomerID", lCustomerID);
			oCache.gbSetValue("WebPortal", "LogIn", "RepresentativeID", lRepresentativeID);
			return true;
		}
	}

	public static class Links
	{
		/// <summary>
		/// The link of a portal page with the item parameters; absolute when asked for, for SSL or when the portal
		/// uses absolute links.
		/// </summary>
		public static string gsGetPageLink(PortalInfo oPortalInfo, int lPageID, int lTextID = 0, bool bSSL = false, string sParams = "", int lElementID = 0, int lProductID = 0, int lCatalogID = 0, bool bAbsolute = false)
		{
			string sLink = "portal.aspx?PageID=" + lPageID;
			if (lTextID != 0)
				sLink += "&TextID=" + lTextID;
			if (lProductID != 0)
				sLink += "&ProductID=" + lProductID;
			if (lCatalogID != 0)
				sLink += "&CurrentCatalogID=" + lCatalogID;
			if (!string.IsNullOrEmpty(sParams))
				sLink += "&" + sParams.TrimStart('&', '?');
			if (lElementID != 0)
				sLink += "&ElementID=" + lElementID;
			if ((bAbsolute || bSSL || oPortalInfo.bUseAbsoluteLinks) && oPortalInfo.oRequest != null)
			{
				Uri oUrl = oPortalInfo.oRequest.Url;
				sLink = (bSSL ? "https" : oUrl.Scheme) + "://" + oUrl.Authority + oPortalInfo.oRequest.ApplicationPath.TrimEnd('/') + "/" + sLink;
			}
			return sLink;
		}

		public static string gsGetPageLink(PortalInfo oPortalInfo, int lPageID, string sParams)
		{
			return gsGetPageLink(oPortalInfo, lPageID, 0, false, sParams);
		}
	}

	public static partial class Toolfunctions
	{
		/// <summary>
		/// A text of the element in the portal's language (else in any language); the long text wins unless only the
		/// short one is asked for.
		/// </summary>
		public static string gsGetElementText(PortalInfo oPortalInfo, int lElementID, string sTextName, bool bShortText = false)
		{
			DataTable dtText = DbAccess.gdtQuery("SELECT TextContent, TextContentLong FROM tdWPElementTexts WHERE ElementID=@p0 AND TextName=@p1 ORDER BY (LanguageID=@p2) DESC LIMIT 1", lElementID, sTextName, oPortalInfo.sLanguage);
			if (dtText.Rows.Count == 0)
				return "";
			string sLong = DataTypeFunctions.gsCStr(dtText.Rows[0][1]);
			return bShortText || sLong == "" ? DataTypeFunctions.gsCStr(dtText.Rows[0][0]) : sLong;
		}

		public static string gsGetInfoText(PortalInfo oPortalInfo)
		{
			return oPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "InfoText", "Text", "");
		}

		public static bool gbSetInfoText(PortalInfo oPortalInfo, string sText)
		{
			return oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "InfoText", "Text", sText);
		}

		/// <summary>
		/// A web-portal parameter: the request's query or form value, unless the request set it by gbSetWebPortalParam;
		/// a set value is kept in the session and counts for later requests that give none.
		/// </summary>
		public static string gsGetWebPortalParam(PortalInfo oPortalInfo, string sName)
		{
			object vntValue = oPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Params", sName, null);
			string sRequestValue = oPortalInfo.oRequest?.QueryString[sName] ?? oPortalInfo.oRequest?.Form[sName];
			if (vntValue != null && (sRequestValue == null || oPortalInfo.oParamsSet.Contains(sName)))
				return DataTypeFunctions.gsCStr(vntValue);
			return sRequestValue ?? "";
		}

		public static int glGetWebPortalParam(PortalInfo oPortalInfo, string sName)
		{
			return DataTypeFunctions.glCInt(gsGetWebPortalParam(oPortalInfo, sName));
		}

		public static bool gbSetWebPortalParam(PortalInfo oPortalInfo, string sName, object vntValue)
		{
			oPortalInfo.oParamsSet.Add(sName);
			return oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Params", sName, vntValue);
		}

		/// <summary>
		/// Replaces each placeholder $Name$ by the web-portal parameter Name.
		/// </summary>
		public static string gsReplaceWPParams(PortalInfo oPortalInfo, string sText)
		{
			if (string.IsNullOrEmpty(sText))
				return sText ?? "";
			return Regex.Replace(sText, @"\$(\w+)\$", m => gsGetWebPortalParam(oPortalInfo, m.Groups[1].Value));
		}

		/// <summary>
		/// Replaces each placeholder $DocLink:ID$ by the portal path of document ID.
		/// </summary>
		public static string gsReplaceDocLinks(PortalInfo oPortalInfo, string sText)
		{
			if (string.IsNullOrEmpty(sText) || sText.IndexOf("$DocLink:", StringComparison.OrdinalIgnoreCase) < 0)
				return sText ?? "";
			return Regex.Replace(sText, @"\$DocLink:(\d+)\$", m =>
			{
				string sLanguageCode = oPortalInfo.sLanguage;
				return gsGetDocumentPortalPath(oPortalInfo, oPortalInfo.bSSL, int.Parse(m.Groups[1].Value), false, "", ref sLanguageCode, "", false);
			}, RegexOptions.IgnoreCase);
		}
	}

	public static partial class DataSourceFunctions
	{
		/// <summary>
		/// The SQL field list of a data source: its fields in tdWPDataSourceFields, limited to the selected fields
		/// (comma separated) when given; a form-only field (no SQLField) is in the record, empty.
		/// </summary>
		public static string gsGetDataSourceSQLFields(PortalInfo oPortalInfo, string sDataSource, string sSelectedFields)
		{
			var asSelected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (string sField in (sSelectedFields ?? "").Split(new[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				asSelected.Add(sField.Trim());
			var asFields = new List<string>();
			foreach (DataRow oRow in DbAccess.gdtQuery("SELECT FieldName, SQLField FROM tdWPDataSourceFields WHERE DataSourceName=@p0 ORDER BY rowid", sDataSource).Rows)
			{
				string sName = oRow[0].ToString();
				string sSQL = DataTypeFunctions.gsCStr(oRow[1]);
				if (asSelected.Count == 0 || asSelected.Contains(sName))
					asFields.Add((sSQL == "" ? "''" : sSQL) + " AS " + sName);
			}
			return string.Join(", ", asFields);
		}
	}
}

namespace dorrador.FrontendApp.WebPortal.Shop
{
	using dorrador.FrontendApp.WebPortal.Base;

	public static partial class ShoppingCartFunctions
	{
		/// <summary>
		/// The currency unit of the portal (tdWPPortals.CurrUnit).
		/// </summary>
		public static string gsGetCurrUnit(PortalInfo oPortalInfo)
		{
			return DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT CurrUnit FROM tdWPPortals WHERE PortalID=@p0", oPortalInfo.lPortalID));
		}
	}
}
