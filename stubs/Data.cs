// Stand-in for the absent platform: dorrador.Sys.Data database access, with SQLite in place of SQL Server.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;
using dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Tools;

namespace dorrador.Sys.Data.PublicEnums
{
	/// <summary>
	/// The data source names of the elements; all of them read and write the one SQLite database.
	/// </summary>
	public enum wfEnumDataSources
	{
		NormalData,
		Backoffice,
		Core,
		dsVWAdmin,
		ERP,
		eSqlServer,
		ReadAll,
		wfDBDataSource,
		wfdsERPDB,
		wfDSTCache,
		WFEN_DS_READ_ONLY
	}
}

namespace dorrador.Sys.Data
{
	/// <summary>
	/// The SQLite file of the stand-in; SQL of the elements is bridged from SQL Server's dialect.
	/// </summary>
	public static class DbAccess
	{
		private static string msDatabasePath;
		private static readonly object moLock = new object();

		public static string gsDatabasePath
		{
			get
			{
				if (msDatabasePath == null)
					msDatabasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["Database"] ?? "App_Data/portal.db");
				return msDatabasePath;
			}
			set { msDatabasePath = value; }
		}

		public static SqliteConnection goOpen()
		{
			lock (moLock)
			{
				bool bNew = !File.Exists(gsDatabasePath);
				if (bNew)
					Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(gsDatabasePath)));
				var oConnection = new SqliteConnection("Data Source=" + gsDatabasePath + ";DateTimeFormat=ISO8601");
				oConnection.Open();
				if (bNew)
				{
					using (var oCommand = new SqliteCommand(File.ReadAllText(msSchemaFile()), oConnection))
						oCommand.ExecuteNonQuery();
				}
				return oConnection;
			}
		}

		private static string msSchemaFile()
		{
			string sBase = AppDomain.CurrentDomain.BaseDirectory;
			foreach (string sPath in new[] { Path.Combine(sBase, "Schema.sql"), Path.Combine(sBase, "bin", "Schema.sql") })
				if (File.Exists(sPath))
					return sPath;
			throw new FileNotFoundException("Schema.sql not found beside " + sBase);
		}

		private static SqliteCommand moCommand(SqliteConnection oConnection, string sSql, object[] aoParams)
		{
			var oCommand = new SqliteCommand(sSql, oConnection);
			for (int i = 0; i < aoParams.Length; i++)
				oCommand.Parameters.AddWithValue("@p" + i, aoParams[i] ?? DBNull.Value);
			return oCommand;
		}

		public static int glExecute(string sSql, params object[] aoParams)
		{
			using (var oConnection = goOpen())
			using (var oCommand = moCommand(oConnection, sSql, aoParams))
				return oCommand.ExecuteNonQuery();
		}

		public static object goScalar(string sSql, params object[] aoParams)
		{
			using (var oConnection = goOpen())
			using (var oCommand = moCommand(oConnection, sSql, aoParams))
				return oCommand.ExecuteScalar();
		}

		public static DataTable gdtQuery(string sSql, params object[] aoParams)
		{
			using (var oConnection = goOpen())
			using (var oCommand = moCommand(oConnection, sSql, aoParams))
			using (var oReader = oCommand.ExecuteReader())
			{
				var dtData = new DataTable();
				for (int i = 0; i < oReader.FieldCount; i++)
					dtData.Columns.Add(dtData.Columns.Contains(oReader.GetName(i)) ? null : oReader.GetName(i), typeof(object));
				while (oReader.Read())
				{
					object[] aoValues = new object[oReader.FieldCount];
					oReader.GetValues(aoValues);
					dtData.Rows.Add(aoValues);
				}
				return dtData;
			}
		}

		/// <summary>
		/// Inserts the properties of oRow as the columns of a new row of sTable.
		/// </summary>
		public static int glInsertRow(string sTable, DynamicObject oRow)
		{
			var asFields = new List<string>();
			var aoValues = new List<object>();
			foreach (DynamicObjectProperty oProp in oRow)
			{
				asFields.Add("[" + oProp.sName + "]");
				aoValues.Add(oProp.vntValue);
			}
			return glExecute("INSERT INTO " + sTable + " (" + string.Join(", ", asFields) + ") VALUES (" + string.Join(", ", asFields.Select((o, i) => "@p" + i)) + ")", aoValues.ToArray());
		}

		/// <summary>
		/// SQL Server's dialect as the elements write it: TOP n at the head of the field list becomes LIMIT n at the end,
		/// ISNULL(a,b) becomes IFNULL(a,b).
		/// </summary>
		public static string gsBridgeSql(string sSql)
		{
			sSql = Regex.Replace(sSql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
			Match oTop = Regex.Match(sSql, @"^\s*SELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
			if (oTop.Success)
				sSql = "SELECT " + sSql.Substring(oTop.Length) + " LIMIT " + oTop.Groups[1].Value;
			return sSql;
		}

		public static string gsSelect(string sFields, string sTables, string sClause, string sGroup = "", string sOrder = "")
		{
			string sSql = "SELECT " + sFields + " FROM " + sTables;
			if (!string.IsNullOrEmpty(sClause))
				sSql += " WHERE " + sClause;
			if (!string.IsNullOrEmpty(sGroup))
				sSql += " GROUP BY " + sGroup;
			if (!string.IsNullOrEmpty(sOrder))
				sSql += " ORDER BY " + sOrder;
			return gsBridgeSql(sSql);
		}
	}

	/// <summary>
	/// One field of the current record of a Recordset or FastRecordset.
	/// </summary>
	public class RecordsetField
	{
		private readonly DataRow moRow;
		private readonly DataColumn moColumn;

		internal RecordsetField(DataRow oRow, DataColumn oColumn)
		{
			moRow = oRow;
			moColumn = oColumn;
		}

		public object Value
		{
			get { return moRow == null ? null : moRow[moColumn]; }
			set { moRow[moColumn] = value ?? DBNull.Value; }
		}

		public string sValue { get { return DataTypeFunctions.gsCStr(Value); } }
		public int lValue { get { return DataTypeFunctions.glCInt(Value); } }
		public bool bValue { get { return DataTypeFunctions.gbCBool(Value); } }
		public decimal cValue { get { return DataTypeFunctions.gcCDec(Value); } }
		public DateTime dtValue { get { return DataTypeFunctions.gdtCDate(Value); } }
	}

	public class RecordsetFields
	{
		private readonly DataTable moTable;

		internal RecordsetFields(DataTable oTable)
		{
			moTable = oTable;
		}

		public bool get_bItemExists(string sName)
		{
			return moTable.Columns.Contains(sName);
		}

		public void Remove(string sName)
		{
			if (moTable.Columns.Contains(sName))
				moTable.Columns.Remove(sName);
		}
	}

	/// <summary>
	/// The rows of a query, read into memory, with a current record.
	/// </summary>
	public class Recordset
	{
		protected readonly DataTable mdtData;
		protected int mlPosition;

		public Recordset(DataTable dtData)
		{
			mdtData = dtData;
		}

		public bool EOF
		{
			get { return mlPosition >= mdtData.Rows.Count; }
		}

		public int RecordCount
		{
			get { return mdtData.Rows.Count; }
		}

		public void MoveNext()
		{
			mlPosition++;
		}

		public void Close()
		{
		}

		public IEnumerable<string> gasFieldNames()
		{
			return mdtData.Columns.Cast<DataColumn>().Select(o => o.ColumnName);
		}

		protected RecordsetField moField(DataColumn oColumn)
		{
			if (oColumn == null)
				throw new IndexOutOfRangeException("Feld nicht im Recordset");
			return new RecordsetField(EOF ? null : mdtData.Rows[mlPosition], oColumn);
		}

		[System.Runtime.CompilerServices.IndexerName("Field")]
		public RecordsetField this[string sName]
		{
			get { return moField(mdtData.Columns[sName]); }
		}

		public RecordsetField get_Item(string sName)
		{
			return this[sName];
		}

		public RecordsetField get_Fields(string sName)
		{
			return this[sName];
		}

		public RecordsetFields Fields
		{
			get { return new RecordsetFields(mdtData); }
		}
	}

	/// <summary>
	/// A forward-only recordset whose fields are read by their position in the field list.
	/// </summary>
	public class FastRecordset : Recordset
	{
		public FastRecordset(DataTable dtData) : base(dtData)
		{
		}

		[System.Runtime.CompilerServices.IndexerName("Field")]
		public RecordsetField this[int lIndex]
		{
			get { return moField(lIndex < mdtData.Columns.Count ? mdtData.Columns[lIndex] : null); }
		}
	}

	public static class DataMethods
	{
		private static DataTable mdtQuery(ClientInfo oClientInfo, string sSql)
		{
			try
			{
				return DbAccess.gdtQuery(sSql);
			}
			catch (SqliteException e)
			{
				oClientInfo?.LogSysEvent(e.Message + ": " + sSql);
				return new DataTable();
			}
		}

		private static object moGetValue(ClientInfo oClientInfo, string sField, string sTable, string sClause)
		{
			DataTable dtData = mdtQuery(oClientInfo, DbAccess.gsSelect(sField, sTable, sClause));
			return dtData.Rows.Count == 0 || dtData.Columns.Count == 0 ? null : dtData.Rows[0][0];
		}

		public static string gsGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sClause, string sDefault = "", wfEnumDataSources iDataSource = wfEnumDataSources.NormalData)
		{
			object vntValue = moGetValue(oClientInfo, sField, sTable, sClause);
			return vntValue == null || vntValue is DBNull ? sDefault : DataTypeFunctions.gsCStr(vntValue);
		}

		public static int glGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sClause, int lDefault = 0, wfEnumDataSources iDataSource = wfEnumDataSources.NormalData)
		{
			object vntValue = moGetValue(oClientInfo, sField, sTable, sClause);
			return vntValue == null || vntValue is DBNull ? lDefault : DataTypeFunctions.glCInt(vntValue);
		}

		public static bool gbGetDBValue(ClientInfo oClientInfo, string sField, string sTable, string sClause, bool bDefault = false, wfEnumDataSources iDataSource = wfEnumDataSources.NormalData)
		{
			object vntValue = moGetValue(oClientInfo, sField, sTable, sClause);
			return vntValue == null || vntValue is DBNull ? bDefault : DataTypeFunctions.gbCBool(vntValue);
		}

		public static bool gbDBExists(ClientInfo oClientInfo, string sField, string sTable, string sClause, wfEnumDataSources iDataSource = wfEnumDataSources.NormalData)
		{
			return mdtQuery(oClientInfo, DbAccess.gsSelect(sField, sTable, sClause) + " LIMIT 1").Rows.Count > 0;
		}

		public static Recordset grsGetDBRecordset(ClientInfo oClientInfo, string sFields, string sTables, string sClause = "", string sGroup = "", string sOrder = "", wfEnumDataSources iDataSource = wfEnumDataSources.NormalData)
		{
			return new Recordset(mdtQuery(oClientInfo, DbAccess.gsSelect(sFields, sTables, sClause, sGroup, sOrder)));
		}

		public static FastRecordset gfrsGetFastRecordset(ClientInfo oClientInfo, string sFields, string sTables, string sClause = "", string sGroup = "", string sOrder = "", wfEnumDataSources iDataSource = wfEnumDataSources.NormalData)
		{
			return new FastRecordset(mdtQuery(oClientInfo, DbAccess.gsSelect(sFields, sTables, sClause, sGroup, sOrder)));
		}

		public static FastRecordset gfrsGetFastRecordsetCache(ClientInfo oClientInfo, string sFields, string sTables, string sClause, string sGroup, string sOrder, wfEnumDataSources iDataSource)
		{
			return gfrsGetFastRecordset(oClientInfo, sFields, sTables, sClause, sGroup, sOrder, iDataSource);
		}
	}

	public static class DataMethods2
	{
		public static int glDBExecute(ClientInfo oClientInfo, string sSql)
		{
			try
			{
				return DbAccess.glExecute(DbAccess.gsBridgeSql(sSql));
			}
			catch (SqliteException e)
			{
				oClientInfo?.LogSysEvent(e.Message + ": " + sSql);
				return -1;
			}
		}

		public static int glDBUpdate(ClientInfo oClientInfo, string sTable, string sSet, string sClause)
		{
			return glDBExecute(oClientInfo, "UPDATE " + sTable + " SET " + sSet + (string.IsNullOrEmpty(sClause) ? "" : " WHERE " + sClause));
		}

		public static int glDBDelete(ClientInfo oClientInfo, string sTable, string sClause)
		{
			return glDBExecute(oClientInfo, "DELETE FROM " + sTable + (string.IsNullOrEmpty(sClause) ? "" : " WHERE " + sClause));
		}

		public static bool gbUpdateMemo(ClientInfo oClientInfo, string sTable, string sField, string sValue, string sClause)
		{
			return DbAccess.glExecute("UPDATE " + sTable + " SET " + sField + "=@p0 WHERE " + sClause, sValue) > 0;
		}
	}

	public static class DataTools
	{
		public static string gsStr2Sql(string sValue)
		{
			return "'" + (sValue ?? "").Replace("'", "''") + "'";
		}

		public static string gsDateTime2Sql(DateTime dtValue)
		{
			return "'" + dtValue.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
		}

		public static string gsClauseAnd(string sClause1, string sClause2)
		{
			if (string.IsNullOrEmpty(sClause1))
				return sClause2 ?? "";
			if (string.IsNullOrEmpty(sClause2))
				return sClause1;
			return "(" + sClause1 + ") AND (" + sClause2 + ")";
		}

		public static string gsValue2Sql(object vntValue)
		{
			if (vntValue == null || vntValue is DBNull)
				return "NULL";
			if (vntValue is bool b)
				return b ? "-1" : "0";
			if (vntValue is DateTime dt)
				return gsDateTime2Sql(dt);
			if (vntValue is string s)
				return gsStr2Sql(s);
			if (vntValue is IFormattable oNumber)
				return oNumber.ToString(null, CultureInfo.InvariantCulture);
			return gsStr2Sql(vntValue.ToString());
		}

		/// <summary>
		/// The INSERT statement of the current record into sTable.
		/// </summary>
		public static string gsGetInsertStmt(Recordset rsData, string sTable)
		{
			List<string> asFields = rsData.gasFieldNames().ToList();
			return "INSERT INTO " + sTable + " (" + string.Join(",", asFields) + ") VALUES ("
				+ string.Join(",", asFields.Select(s => gsValue2Sql(rsData[s].Value))) + ")";
		}
	}

	public static class Extensions
	{
		public static bool bIsNullOrEmpty(this string sValue) { return string.IsNullOrEmpty(sValue); }
		public static bool bIsNotNullOrEmpty(this string sValue) { return !string.IsNullOrEmpty(sValue); }

		// The same as plain static methods: four elements call them by simple name through `using static`.
		public static bool bIsNullOrEmpty(object vntValue) { return string.IsNullOrEmpty(vntValue as string); }
		public static bool bIsNotNullOrEmpty(object vntValue) { return !string.IsNullOrEmpty(vntValue as string); }
		public static string gs2Sql(object vntValue) { return DataTools.gsStr2Sql(vntValue as string); }

		public static string gs2Sql(this string sValue) { return DataTools.gsStr2Sql(sValue); }

		public static string gs2Sql(this DateTime dtValue, bool bWithTime = false)
		{
			return bWithTime ? DataTools.gsDateTime2Sql(dtValue) : "'" + dtValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
		}

		public static string gsClauseAnd(this string sClause1, string sClause2) { return DataTools.gsClauseAnd(sClause1, sClause2); }

		public static string Left(this string sValue, int lLength) { return StringFunctions.Left(sValue, lLength); }

		public static bool bContainsIgnoreCase(this string sValue, string sFind)
		{
			return sValue != null && sFind != null && sValue.IndexOf(sFind, StringComparison.OrdinalIgnoreCase) >= 0;
		}

		public static string gsFormatNumber(this decimal cValue, int lDecimals)
		{
			return cValue.ToString("N" + lDecimals, CultureInfo.CurrentCulture);
		}
	}

	/// <summary>
	/// Values kept for the visitor's client during the session.
	/// </summary>
	public static class ClientValues
	{
		public static bool gbSetClientValue(ClientInfo oClientInfo, string sName, object vntValue)
		{
			oClientInfo.moClientValues[sName] = vntValue;
			return true;
		}

		public static string gsGetClientValue(ClientInfo oClientInfo, string sName, string sDefault)
		{
			return oClientInfo.moClientValues.TryGetValue(sName, out object vntValue) ? DataTypeFunctions.gsCStr(vntValue) : sDefault;
		}

		public static int glGetClientValue(ClientInfo oClientInfo, string sName, int lDefault)
		{
			return oClientInfo.moClientValues.TryGetValue(sName, out object vntValue) ? DataTypeFunctions.glCInt(vntValue) : lDefault;
		}
	}

	public static class Currencies
	{
		/// <summary>
		/// Cash rounding: to the currency's CashRounding step (e.g. 0.05) when tdCurrencies sets one.
		/// </summary>
		public static decimal gcCurrRoundCash(ClientInfo oClientInfo, decimal cValue, string sCurrUnit)
		{
			decimal cStep = DataTypeFunctions.gcCDec(DbAccess.goScalar("SELECT CashRounding FROM tdCurrencies WHERE CurrUnit=@p0", sCurrUnit ?? ""));
			return cStep <= 0 ? cValue : Math.Round(cValue / cStep, MidpointRounding.AwayFromZero) * cStep;
		}
	}
}
