// Stands in for the absent platform: image and document paths of the web portal.
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Base
{
	public static partial class Toolfunctions
	{
		public static string gsGetImagePath(PortalInfo oPortalInfo, bool bAbsolute, bool bSSL = false)
		{
			throw new NotImplementedException();
		}

		public static string gsGetDocumentPortalPath(PortalInfo oPortalInfo, bool bSSL, int lDocumentID, bool bFlag, string sSize, ref string sFileType, string sLanguage, bool bRelative)
		{
			throw new NotImplementedException();
		}

		// Alternativtext des Dokuments in der Sprache, sonst der sprachneutrale
		public static string gsGetDocumentAltText(PortalInfo oPortalInfo, int lDocumentID, string sLanguage, bool bForceAltText)
		{
			return DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT AltText FROM tdWPDocumentAltTexts WHERE DocumentID=@p0 AND LanguageID IN (@p1, '') ORDER BY (LanguageID=@p1) DESC LIMIT 1", lDocumentID, sLanguage));
		}

		public static string gsGetClassName(DynamicObject oProps, string sDefaultClass)
		{
			throw new NotImplementedException();
		}
	}
}
