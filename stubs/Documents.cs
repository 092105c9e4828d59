// Stands in for the absent platform: image and document paths of the web portal.
// Static pictures lie in the site's folder "images", documents in its folder "docs" under the file name of DocumentPath.
using System;
using System.IO;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Base
{
	public static partial class Toolfunctions
	{
		// Ordner der Bilder, relativ zur Seite oder als absolute URL (https bei bSSL)
		public static string gsGetImagePath(PortalInfo oPortalInfo, bool bRelative, bool bSSL = false)
		{
			return msGetSiteFolder(oPortalInfo, "images", bRelative, bSSL);
		}

		// URL der Datei eines Dokuments; "" ohne Dokument oder Datei
		public static string gsGetDocumentPortalPath(PortalInfo oPortalInfo, bool bSSL, int lDocumentID, bool bFlag, string sSize, ref string sFileType, string sLanguage, bool bRelative)
		{
			string sFile = Path.GetFileName(DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT DocumentPath FROM tdDocuments WHERE DocumentID=@p0", lDocumentID)).Replace('\\', '/'));
			if (sFile == "")
				return "";
			return msGetSiteFolder(oPortalInfo, "docs", bRelative, bSSL) + "/" + Uri.EscapeDataString(sFile);
		}

		// Alternativtext des Dokuments in der Sprache, sonst der sprachneutrale; erzwungen sonst der Dateiname ohne Endung
		public static string gsGetDocumentAltText(PortalInfo oPortalInfo, int lDocumentID, string sLanguage, bool bForceAltText)
		{
			string sAltText = DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT AltText FROM tdWPDocumentAltTexts WHERE DocumentID=@p0 AND LanguageID IN (@p1, '', '*') ORDER BY (LanguageID=@p1) DESC LIMIT 1", lDocumentID, sLanguage));
			if (sAltText == "" && bForceAltText)
				sAltText = Path.GetFileNameWithoutExtension(DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT DocumentPath FROM tdDocuments WHERE DocumentID=@p0", lDocumentID)).Replace('\\', '/'));
			return sAltText.Replace("\"", "");
		}

		// CSS-Klasse nach der Regel der Elemente: WPFormat<Name>Ext, sonst Class<Name>
		public static string gsGetClassName(DynamicObject oProps, string sName)
		{
			string sClass = oProps.get_sProp("WPFormat" + sName + "Ext", "");
			return sClass != "" ? sClass : oProps.get_sProp("Class" + sName, "");
		}

		private static string msGetSiteFolder(PortalInfo oPortalInfo, string sFolder, bool bRelative, bool bSSL)
		{
			if (bRelative || oPortalInfo.oRequest == null)
				return sFolder;
			Uri oUrl = oPortalInfo.oRequest.Url;
			return (bSSL ? "https" : oUrl.Scheme) + "://" + oUrl.Authority + oPortalInfo.oRequest.ApplicationPath.TrimEnd('/') + "/" + sFolder;
		}
	}
}
