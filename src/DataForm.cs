/*
 * Wraps a data form in an optional div, assigns the form's data source record and then draws the
 * child elements inside it. In text editorial mode it also writes to the session cache which data
 * source the children belong to and whether their texts may be edited. Once the children are drawn
 * it puts the earlier values back, so a nested form inherits its parent's state and then hands it
 * back. The session writes must come before bDrawChildElements and the restore after it.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	/// <summary>
	/// Rahmen für ein Datenformular
	/// </summary>
	public class DataForm : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
            // Eigenschaften lesen
            if (!bReadProps())
				return false;

            string sFormat;
            string sDataSource;
			string sDataSourceClause;
			bool bNoDiv = true;
			bool bNoID = false;

            // WPFormatExt takes precedence; the Class property is used only when it is empty.
            sFormat = oProps.get_sProp("WPFormatExt", "");
            if (sFormat.bIsNullOrEmpty())
                sFormat = oProps.get_sProp("Class", "");

            sDataSource = oProps.get_sProp("DataSource", "");
			sDataSourceClause = oProps.get_sProp("DataSourceClause", "");
			bNoDiv = oProps.get_bProp("NoDiv", false);
			bNoID = oProps.get_bProp("NoID", false);

			// With NoDiv set, no wrapper is written at all, so NoID and the format have no effect.
			if (!bNoDiv)
			{
				osHTML.bAppend("<div");
				if (!bNoID)
					osHTML.bAppend(" id=\"" + sElementName + "\"");
				if (sFormat.bIsNotNullOrEmpty())
					osHTML.bAppend(" class=\"" + sFormat + "\"");
				osHTML.bAppend(">" + StringFunctions.vbCrLf());
			}

			// Einbau der Editorial-Information, was aus welcher Quelle kommt um im Frontend bearbeiten zu können
			string sPreviousIsEditableTextSource = "0";
			string sPreviousDataSourceName = string.Empty;

			if (moPortalInfo.bTextEditorialMode)
			{
				// The values from before this element are kept so they can be written back after
				// the children are drawn.
				sPreviousIsEditableTextSource = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "EditorialInfo", "IsEditableTextSource", "");
				sPreviousDataSourceName = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "EditorialInfo", "DataSourceName", "");

				// Wenn keine DataSource zugewiesen wurde, wird Datenquelle des übergeordneten Containerelements verwendet
				string sFinalDataSource = sDataSource;
				if (string.IsNullOrEmpty(sFinalDataSource))
					sFinalDataSource = moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "EditorialInfo", "DataSourceName", "");

				moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "EditorialInfo", "DataSourceName", sFinalDataSource);

				string sIsEditableTextSource = "0";
				// ToLower makes the check case-insensitive, so WPTexts and wptexts both set the
				// flag to -1; any other source, including an inherited one, gives 0.
				if (sFinalDataSource.ToLower() == "wptexts")
				{
					// Nur wenn der Datensatz aus WPTexts kommt ist dieser auch editierbar, ansonsten sind alle Kindelemente (auch Text-Elemente nicht editierbar)
					sIsEditableTextSource = "-1";
				}
				moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "EditorialInfo", "IsEditableTextSource", sIsEditableTextSource);
			}

			// The field list is this element's stored text named SelectedFields, passed on
			// unchanged to gbGetDataSourceRecord.
			string sSelectedFields = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "TextContentLong",
				"tdWPElementTexts", "TextName='SelectedFields' AND ElementID=" + lElementID.ToString());

			// Datensatz für das Formular zuweisen
			FormTools.gbGetDataSourceRecord(moPortalInfo, sDataSource, lElementID, sDataSourceClause,
				string.Empty, string.Empty, sSelectedFields);

			// Children run after the record is assigned and the editorial state is set, so they
			// read both.
			bDrawChildElements(osHTML);



			if (!bNoDiv)
				osHTML.bAppend("</div>" + StringFunctions.vbCrLf());

			// Editorial-Info wieder auf original zurücksetzen
			if (moPortalInfo.bTextEditorialMode)
			{
				// Without this restore, elements drawn after this form would still see its data
				// source and editable flag.
				moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "EditorialInfo", "IsEditableTextSource", sPreviousIsEditableTextSource);
				moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "EditorialInfo", "DataSourceName", sPreviousDataSourceName);
			}

			return true;
		}

	}
}
