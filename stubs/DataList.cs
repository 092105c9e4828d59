// Stand-in for the absent platform: the list, which draws its children once for each record of its data source.
using dorrador.Sys.Data;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Base
{
	/// <summary>
	/// Draws its children once for each record of its data source (props DataSource and DataSourceClause, as DataForm):
	/// the record is the form's current record, WebPortal/CurrentFormRecordID holds the source's ItemParamName (Name)
	/// and the record's value of that field (ID), WebPortal/Form/IsActive whether that value is the request's parameter
	/// of that name. All of them are cleared after the last record.
	/// </summary>
	public class DataList : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			bReadProps();
			string sDataSource = oProps.get_sProp("DataSource", "");
			var rsSource = new Recordset(DbAccess.gdtQuery("SELECT DBTables, DefaultClause, GroupField, OrderField, SelectAllFields, ItemParamName FROM tdWPDataSources WHERE DataSourceName=@p0", sDataSource));
			if (rsSource.EOF)
				return false;
			string sClause = Toolfunctions.gsReplaceWPParams(moPortalInfo, rsSource["DefaultClause"].sValue);
			string sDataSourceClause = oProps.get_sProp("DataSourceClause", "");
			if (sDataSourceClause != "")
				sClause = DataTools.gsClauseAnd(sClause, Toolfunctions.gsReplaceWPParams(moPortalInfo, DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT SQLClause FROM tdWPDataSourceClauses WHERE ClauseName=@p0", sDataSourceClause))));
			string sFields = rsSource["SelectAllFields"].bValue ? "*" : DataSourceFunctions.gsGetDataSourceSQLFields(moPortalInfo, sDataSource, "");
			Recordset rsRecords = DataMethods.grsGetDBRecordset(moPortalInfo.oClientInfo, sFields, Toolfunctions.gsReplaceWPParams(moPortalInfo, rsSource["DBTables"].sValue), sClause, rsSource["GroupField"].sValue, rsSource["OrderField"].sValue);
			string sItemParamName = rsSource["ItemParamName"].sValue;
			SessionCache oCache = moPortalInfo.oClientInfo.oSessionCache;
			for (; !rsRecords.EOF; rsRecords.MoveNext())
			{
				string sID = rsRecords.Fields.get_bItemExists(sItemParamName) ? rsRecords[sItemParamName].sValue : "";
				oCache.gbSetValue("WebPortal", "Form", "CurrentRecord", rsRecords);
				oCache.gbSetValue("WebPortal", "CurrentFormRecordID", "Name", sItemParamName);
				oCache.gbSetValue("WebPortal", "CurrentFormRecordID", "ID", sID);
				oCache.gbSetValue("WebPortal", "Form", "IsActive", sID != "" && sID == Toolfunctions.gsGetWebPortalParam(moPortalInfo, sItemParamName) ? -1 : 0);
				bDrawChildElements(osHTML);
			}
			oCache.gbClearValue("WebPortal", "Form", "CurrentRecord");
			oCache.gbClearValue("WebPortal", "CurrentFormRecordID", "Name");
			oCache.gbClearValue("WebPortal", "CurrentFormRecordID", "ID");
			oCache.gbClearValue("WebPortal", "Form", "IsActive");
			return true;
		}
	}
}
