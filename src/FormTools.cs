/*
 * Reads field values of the form record held in the session cache, and prepares that record from a
 * configured data source. gbGetDataSourceRecord either reuses a per-element record cached under
 * "FormRecord" or builds a query from the tdWPDataSources definition. Before-events may adjust the
 * query's clauses and act on the loaded recordset, and the result is stored under
 * "WebPortal/Form/CurrentRecord". gsGetFormDataValue reads from that key, or from a DynamicObject
 * under "CurrentDynValues" when no recordset is stored, and formats dates, numbers and rounded
 * currency amounts. So the record or dynamic values must be cached before values are read.
 */
using System;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Main;
using Recordset = dorrador.Sys.Data.Recordset;
using static dorrador.FrontendApp.WebPortal.Base.Toolfunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	public class FormTools
	{
		/// <summary>
		/// Overload for callers that don't need to know whether a record was available; the EOF
		/// flag is discarded.
		/// </summary>
		public static string gsGetFormDataValue(PortalInfo oPortalInfo, string sDataField)
		{
			bool bRecordEOF = false;
			return gsGetFormDataValue(oPortalInfo, sDataField, ref bRecordEOF);
		}


		/// <summary>
		/// Reads the value with no format and no currency rounding, passing an empty format and
		/// false on down the chain.
		/// </summary>
		public static string gsGetFormDataValue(PortalInfo oPortalInfo, string sDataField, ref bool bRecordEOF)
		{
			return gsGetFormDataValue(oPortalInfo, sDataField, ref bRecordEOF, "");
		}

		public static string gsGetFormDataValue(PortalInfo oPortalInfo, string sDataField, ref bool bRecordEOF, string sNumberFormat)
		{
			return gsGetFormDataValue(oPortalInfo, sDataField, ref bRecordEOF, sNumberFormat, false);
		}

		//sNumberFormat: "#,##0.00" -> currency
		//sNumberFormat: "#,###" -> number without decimals
		//sNumberFormat: "DateTime" -> Date and Time depending on client settings
		//sNumberFormat: "Date" -> Date depending on client settings
		//sNumberFormat: "Time" -> Time depending on client settings
		public static string gsGetFormDataValue(PortalInfo oPortalInfo, string sDataField, ref bool bRecordEOF, string sNumberFormat, bool bRoundCurrency)
		{
			// The cached recordset takes precedence, and the dynamic values are read only when no
			// recordset is cached. bRecordEOF is only ever set to true, so callers must set it to
			// false beforehand.
			Recordset rsForm;
			string sValue = "";
			rsForm = (Recordset)oPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentRecord", null);
			if (rsForm != null)
			{
				if (!(rsForm.EOF))
				{
					// Any exception while reading or formatting is caught, and its message is
					// returned as the field text.
					try
					{
						//Режим даты и времени по умолчанию
						if (StringFunctions.LCase(sNumberFormat) == "datetime")
						{
							// Format names are compared lower-cased, so "DateTime" and "DATETIME"
							// pick the same branch. A value that gbDate rejects leaves the result
							// empty.
							if (DataTypeFunctions.gbDate(rsForm[sDataField].dtValue)) sValue = rsForm[sDataField].dtValue.ToShortDateString() + " " + rsForm[sDataField].dtValue.ToShortTimeString();

						}
						else if (StringFunctions.LCase(sNumberFormat) == "date")
						{
							if (DataTypeFunctions.gbDate(rsForm[sDataField].dtValue)) sValue = rsForm[sDataField].dtValue.ToShortDateString();

						}
						else if (StringFunctions.LCase(sNumberFormat) == "time")
						{
							if (DataTypeFunctions.gbDate(rsForm[sDataField].dtValue)) sValue = rsForm[sDataField].dtValue.ToShortTimeString();

						}
						else if (!string.IsNullOrEmpty(sNumberFormat))
						{
							// Any other non-empty format is used as a Format pattern for the
							// field's decimal value, after optional rounding by
							// mcRoundCurrencyValue.
							decimal cValue = rsForm[sDataField].cValue;
							//округлить
							if (bRoundCurrency) cValue = mcRoundCurrencyValue(oPortalInfo, cValue);
							sValue = StringFunctions.Format(cValue, sNumberFormat);
						}
						else
						{
							// Without a format, rounding still reads the field as a decimal and
							// converts the rounded amount with gsCStr. Otherwise the raw string
							// value is returned.
							if (bRoundCurrency)
							{
								sValue = DataTypeFunctions.gsCStr(mcRoundCurrencyValue(oPortalInfo, rsForm[sDataField].cValue));
							}
							else
							{
								sValue = rsForm[sDataField].sValue;
							}
						}
						//Ersetzen von Document-Platzhaltern im Formular
						sValue = Toolfunctions.gsReplaceDocLinks(oPortalInfo, sValue);
					}
					catch (Exception e)
					{
						sValue = e.Message;
					}
				}
				else
				{
					// An exhausted recordset is reported through bRecordEOF. In edit mode the
					// field name is shown in braces, e.g. field "Price" yields "{Price}".
					bRecordEOF = true;
					if (oPortalInfo.bInEditMode) sValue = "{" + sDataField + "}";
				}
			}
			else {
				// This branch reads typed properties with defaults of DateTime(0), 0 and "".
				// Unlike the recordset branch, it has no try/catch and writes no edit-mode
				// placeholder.
				DynamicObject dynValues = (DynamicObject)oPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues", null);
				if (dynValues != null)
				{
					//Режим даты и времени по умолчанию
					if (StringFunctions.LCase(sNumberFormat) == "datetime")
					{
						if (DataTypeFunctions.gbDate(dynValues.get_dtProp(sDataField, new DateTime(0)))) sValue = dynValues.get_dtProp(sDataField, new DateTime(0)).ToShortDateString() + " " + dynValues.get_dtProp(sDataField, new DateTime(0)).ToShortTimeString();

					}
					else if (StringFunctions.LCase(sNumberFormat) == "date")
					{
						if (DataTypeFunctions.gbDate(dynValues.get_dtProp(sDataField, new DateTime(0)))) sValue = dynValues.get_dtProp(sDataField, new DateTime(0)).ToShortDateString();

					}
					else if (StringFunctions.LCase(sNumberFormat) == "time")
					{
						if (DataTypeFunctions.gbDate(dynValues.get_dtProp(sDataField, new DateTime(0)))) sValue = dynValues.get_dtProp(sDataField, new DateTime(0)).ToShortTimeString();

					}
					else if (!string.IsNullOrEmpty(sNumberFormat))
					{
						decimal cValue = dynValues.get_cProp(sDataField, 0);
						if (bRoundCurrency) cValue = mcRoundCurrencyValue(oPortalInfo, cValue);
						sValue = StringFunctions.Format(cValue, sNumberFormat);
					}
					else
					{
						if (bRoundCurrency)
						{
							sValue = DataTypeFunctions.gsCStr(mcRoundCurrencyValue(oPortalInfo, dynValues.get_cProp(sDataField, 0)));
						}
						else
						{
							sValue = dynValues.get_sProp(sDataField, "");
						}
					}
					//Ersetzen von Document-Platzhaltern im Formular
					sValue = Toolfunctions.gsReplaceDocLinks(oPortalInfo, sValue);
				}
				else
				{
					// When neither a recordset nor dynamic values are cached, the result is
					// reported like an exhausted recordset and an empty string is returned.
					bRecordEOF = true;
				}
			}
			return sValue;
		}

		/// <summary>
		/// The shorter overloads fill in empty strings for the omitted clause, override and field
		/// arguments.
		/// </summary>
		public static bool gbGetDataSourceRecord(PortalInfo oPortalInfo, string sDataSource, int lElementID)
		{
			return gbGetDataSourceRecord(oPortalInfo, sDataSource, lElementID, "");
		}


		public static bool gbGetDataSourceRecord(PortalInfo oPortalInfo, string sDataSource, int lElementID, string sDataSourceClause)
		{
			return gbGetDataSourceRecord(oPortalInfo, sDataSource, lElementID, sDataSourceClause, "");
		}


		public static bool gbGetDataSourceRecord(PortalInfo oPortalInfo, string sDataSource, int lElementID, string sDataSourceClause, string sItemClauseOverwrite)
		{
			return gbGetDataSourceRecord(oPortalInfo, sDataSource, lElementID, sDataSourceClause, sItemClauseOverwrite, "");
		}

		public static bool gbGetDataSourceRecord(PortalInfo oPortalInfo, string sDataSource, int lElementID, string sDataSourceClause, string sItemClauseOverwrite, string sTablesOverwrite)
		{
			return gbGetDataSourceRecord(oPortalInfo, sDataSource, lElementID, sDataSourceClause, sItemClauseOverwrite, sTablesOverwrite, string.Empty);
		}


		/// <summary>
		/// Returns true once a recordset is placed in CurrentRecord, even if it holds no rows. It
		/// returns false when the data source name is empty, its definition row is missing, its
		/// table list is empty or no SQL fields are resolved.
		/// </summary>
		public static bool gbGetDataSourceRecord(PortalInfo oPortalInfo, string sDataSource, int lElementID, string sDataSourceClause, string sItemClauseOverwrite, string sTablesOverwrite, string sManuelSelectedFields)
		{
			DynamicObject oArgs;
			Recordset rsData;
			string sDBTables;
			string sClause;
			string sItemClause;
			string sGroup;
			string sOrder;
			string sSQLFields = "";

			Recordset rsForm = null;
			// A non-zero element ID first checks for a recordset cached for that element, and
			// lookup errors are swallowed. A hit is copied to CurrentRecord and returned at once,
			// without querying or raising any event.
			if (lElementID != 0)
			{
				try
				{
					rsForm = (Recordset)oPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "FormRecord", lElementID.ToString(), null);
				}
				catch
				{
				}
				if (rsForm != null)
				{
					oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", rsForm);
					return true;
				}
			}
			if (string.IsNullOrEmpty(sDataSource)) return false;

			// The definition row is looked up by name, quoted through gsStr2Sql.
			rsData = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, "DBTables,ItemClause,DefaultClause,SelectAllFields,GroupField,OrderField", "tdWPDataSources", "DataSourceName=" + DataTools.gsStr2Sql(sDataSource), "", "");
			if (rsData.EOF) return false;

			sDBTables = rsData["DBTables"].sValue;
			// The emptiness check below runs after this substitution, so an override can supply
			// tables that the definition lacks.
			if (sTablesOverwrite.bIsNotNullOrEmpty()) sDBTables = sTablesOverwrite;

			sClause = rsData["DefaultClause"].sValue;
			sGroup = rsData["GroupField"].sValue;
			sOrder = rsData["OrderField"].sValue;
			//Item-Clause
			if (string.IsNullOrEmpty(sItemClauseOverwrite))
				sItemClauseOverwrite = rsData["ItemClause"].sValue;

			//Ersetzen von Platzhaltern
			sClause = gsReplaceWPParams(oPortalInfo, sClause);
			// Placeholders are replaced in the default and item clauses before the events see
			// them, and in the table list only after its emptiness check.
			sItemClause = gsReplaceWPParams(oPortalInfo, sItemClauseOverwrite);
			if (string.IsNullOrEmpty(sDBTables)) return false;
			//Ersetzen von Platzhaltern
			sDBTables = gsReplaceWPParams(oPortalInfo, sDBTables);

			//Event-Aufruf
			oArgs = new DynamicObject();
			oArgs.set_Prop("DataSourceName", sDataSource);
			oArgs.set_Prop("DataSourceClause", sDataSourceClause);
			oArgs.set_Prop("PortalInfo", oPortalInfo);
			oArgs.set_Prop("ItemClause", sItemClause);
			// The item clause is read back from the event arguments unconditionally, so a handler
			// that clears it drops the item restriction. Any "Clause" the handler sets is ANDed
			// onto the default clause.
			SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "DataSourceGeneralClause", sDataSource, oArgs);
			//Mögliche Änderungen aus Event übernehmen
			sItemClause = oArgs.get_sProp("ItemClause", "");

			if (oArgs.get_sProp("Clause", "").bIsNotNullOrEmpty()) 
				sClause = DataTools.gsClauseAnd(sClause, oArgs.get_sProp("Clause", ""));

			if (sDataSourceClause.bIsNotNullOrEmpty())
			{
				// The named clause from tdWPDataSourceClauses has its placeholders replaced and is
				// handed to a second event as "Clause". Whatever comes back is ANDed on, e.g.
				// default "A" and clause "B" become gsClauseAnd("A", "B").
				string sSourceClause = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "SQLClause", "tdWPDataSourceClauses", "ClauseName=" + sDataSourceClause.gs2Sql(), "");
				//Event-Aufruf
				oArgs = new DynamicObject();
				oArgs.set_Prop("DataSourceName", sDataSource);
				oArgs.set_Prop("DataSourceClause", sDataSourceClause);
				oArgs.set_Prop("PortalInfo", oPortalInfo);
				oArgs.set_Prop("ItemClause", sItemClause);
				oArgs.set_Prop("Clause", gsReplaceWPParams(oPortalInfo, sSourceClause));
				SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "DataSourceClause", sDataSourceClause, oArgs);
				//Mögliche Änderungen aus Event übernehmen
				sItemClause = oArgs.get_sProp("ItemClause", "");

				if (oArgs.get_sProp("Clause", "").bIsNotNullOrEmpty()) 
					sClause = DataTools.gsClauseAnd(sClause, oArgs.get_sProp("Clause", ""));
			}
			// The item clause is combined last, after both event stages have had a chance to
			// change it.
			sClause = DataTools.gsClauseAnd(sClause, sItemClause);
			// SelectAllFields selects "*"; otherwise the field list comes from
			// DataSourceFunctions, with sManuelSelectedFields passed along.
			if (rsData["SelectAllFields"].bValue)
				sSQLFields = "*";
			else
				sSQLFields = DataSourceFunctions.gsGetDataSourceSQLFields(oPortalInfo, sDataSource, sManuelSelectedFields);
			if (string.IsNullOrEmpty(sSQLFields)) return false;

			rsForm = DataMethods.grsGetDBRecordset(oPortalInfo.oClientInfo, sSQLFields, sDBTables, sClause, sGroup, sOrder);
			//Event-Aufruf
			oArgs = new DynamicObject();
			oArgs.set_Prop("DataSourceName", sDataSource);
			oArgs.set_Prop("Recordset", rsForm);
			oArgs.set_Prop("PortalInfo", oPortalInfo);
			// Handlers receive the loaded recordset before it is stored as the current record.
			SysEvents.gbRaiseBeforeEventObject(oPortalInfo.oClientInfo, "WebPortal", "DataSourceRecord", sDataSource, oArgs);

			oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentRecord", rsForm);
			return true;
		}

		/// <summary>
		/// Returns the cached current record, or null when none has been stored.
		/// </summary>
		public static Recordset grsGetCurrentFormRecord(PortalInfo oPortalInfo)
		{
			return (Recordset)oPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentRecord", null);
		}

		/// <summary>
		/// Rounds an amount for the current currency. The decimal count is 2 when no currency unit
		/// is set; otherwise it is read from tdCurrencies with 0 as the lookup default. The amount
		/// is rounded in commercial mode and then passed through the currency's cash rounding, so a
		/// unit without a matching row rounds to 0 decimals before cash rounding.
		/// </summary>
		private static decimal mcRoundCurrencyValue(PortalInfo oPortalInfo, decimal cValue)
		{
			int nDecimals = 2;
			string sCurrUnit = Shop.ShoppingCartFunctions.gsGetCurrUnit(oPortalInfo);
			if (!string.IsNullOrEmpty(sCurrUnit))
			{
				nDecimals = DataMethods.glGetDBValue(oPortalInfo.oClientInfo, "CurrDecimals", "tdCurrencies", "CurrUnit=" + sCurrUnit.gs2Sql(), 0);
			}
			cValue = DataTypeFunctions.gcRound(cValue, nDecimals, DataTypeFunctions.wfEnumRoundMode.Kaufmännisch);
			return Currencies.gcCurrRoundCash(oPortalInfo.oClientInfo, cValue, sCurrUnit);
		}
	}
}
