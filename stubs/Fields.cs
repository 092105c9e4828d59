// Stands in for the absent platform: data combos, data-source item params, page settings and element edit tools.
using System;
using System.Collections.Generic;
using System.Data;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendSystem.AspTools
{
	public static class AspCombo
	{
		// Werte und Beschreibungen der Datenkombo (tdDataComboValues), je mit ";" getrennt, in der Sprache des Clients,
		// sonst sprachneutral ('*'); auf Wunsch mit leerem ersten Eintrag. sFilter und bFlag geben die Aufrufer leer.
		public static bool gbGetDataComboValues(ClientInfo oClientInfo, string sDataCombo, bool bEmptyEntry, ref string sValues, ref string sDataDesc, string sFilter, bool bFlag)
		{
			DataTable dtEntries = DbAccess.gdtQuery("SELECT Value, Description FROM tdDataComboValues WHERE DataCombo=@p0 AND LanguageID=(SELECT LanguageID FROM tdDataComboValues WHERE DataCombo=@p0 AND LanguageID IN (@p1, '*') ORDER BY LanguageID='*' LIMIT 1) ORDER BY SortOrder, rowid", sDataCombo ?? "", oClientInfo.oClientProperties.sCurrentLanguage ?? "");
			var asValues = new List<string>();
			var asDesc = new List<string>();
			if (bEmptyEntry)
			{
				asValues.Add("");
				asDesc.Add("");
			}
			foreach (DataRow oRow in dtEntries.Rows)
			{
				asValues.Add(DataTypeFunctions.gsCStr(oRow[0]));
				asDesc.Add(DataTypeFunctions.gsCStr(oRow[1]));
			}
			sValues = string.Join(";", asValues);
			sDataDesc = string.Join(";", asDesc);
			return dtEntries.Rows.Count > 0;
		}
	}
}

namespace dorrador.FrontendApp.WebPortal.Base
{
	public static partial class DataSourceFunctions
	{
		// Name des Seitenparameters, der einen Datensatz der Datenquelle wählt
		public static string gsGetItemParamName(PortalInfo oPortalInfo, string sDataSource)
		{
			return DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT ItemParamName FROM tdWPDataSources WHERE DataSourceName=@p0", sDataSource));
		}
	}

	public static partial class Toolfunctions
	{
		// Text der Seite in der Sprache des Portals, sonst in einer anderen
		public static string gsGetPageText(PortalInfo oPortalInfo, int lPageID, string sTextName, bool bShortText)
		{
			DataTable dtText = DbAccess.gdtQuery("SELECT TextContent, TextContentLong FROM tdWPPageTexts WHERE PageID=@p0 AND TextName=@p1 ORDER BY (LanguageID=@p2) DESC LIMIT 1", lPageID, sTextName, oPortalInfo.sLanguage);
			if (dtText.Rows.Count == 0)
				return "";
			string sLong = DataTypeFunctions.gsCStr(dtText.Rows[0][1]);
			return bShortText || sLong == "" ? DataTypeFunctions.gsCStr(dtText.Rows[0][0]) : sLong;
		}

		// Einstellung der Seite: die gleichnamige Spalte von tdWPPages
		public static string gsGetPageSetting(PortalInfo oPortalInfo, int lPageID, string sSettingName)
		{
			return DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT [" + sSettingName + "] FROM tdWPPages WHERE PageID=@p0", lPageID));
		}

		public static int glGetPageSetting(PortalInfo oPortalInfo, int lPageID, string sSettingName)
		{
			return DataTypeFunctions.glCInt(gsGetPageSetting(oPortalInfo, lPageID, sSettingName));
		}

		// Attribute, mit denen der Redaktionsmodus das Feld eines Textes zum Bearbeiten öffnet
		public static string gsGetEditorialEditorCmd(PortalInfo oPortalInfo, int lTextID, string sDataFieldExp)
		{
			return " data-wftextid=\"" + lTextID + "\" data-wffield=\"" + System.Web.HttpUtility.HtmlAttributeEncode(sDataFieldExp) + "\"";
		}
	}
}

namespace dorrador.FrontendApp.WebPortal.BaseUpdates
{
	public static class EditTools
	{
		// Schreibt eine Eigenschaft des Elements nach tdWPElementProps (ersetzt einen vorhandenen Wert)
		public static bool gbSetElementPropertyValue(ClientInfo oClientInfo, int lElementID, string sPropName, string sPropValue)
		{
			DbAccess.glExecute("DELETE FROM tdWPElementProps WHERE ElementID=@p0 AND PropName=@p1", lElementID, sPropName);
			return DbAccess.glExecute("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, @p1, @p2)", lElementID, sPropName, sPropValue) == 1;
		}

		// Schreibt einen Text des Elements für alle Sprachen ('*'), auf Wunsch übersetzt
		public static bool gbSetElementTextTrans(ClientInfo oClientInfo, int lElementID, string sTextName, string sText, bool bTranslate = true)
		{
			if (bTranslate)
				sText = Dictionary.gsTranslate(oClientInfo, sText);
			return DbAccess.glExecute("INSERT OR REPLACE INTO tdWPElementTexts (ElementID, TextName, LanguageID, TextContent) VALUES (@p0, @p1, '*', @p2)", lElementID, sTextName, sText) == 1;
		}
	}
}
