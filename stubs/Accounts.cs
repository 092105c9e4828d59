// Stands in for the absent platform: accounts, logins, tasks, attributes, shop addresses and documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.Sys.Data
{
	public static class DynamicObjectTools
	{
		// Die Eigenschaften von oDyn, die Felder von rs sind und nicht in sExcludeFields stehen, mit dem Feldnamen aus rs
		private static List<KeyValuePair<string, object>> moFieldValues(DynamicObject oDyn, Recordset rs, string sExcludeFields, bool bChangedOnly)
		{
			var asExclude = new HashSet<string>((sExcludeFields ?? "").Split(',').Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
			var aoResult = new List<KeyValuePair<string, object>>();
			foreach (string sField in rs.gasFieldNames())
			{
				if (asExclude.Contains(sField) || !oDyn.bPropExists(sField))
					continue;
				object vntValue = oDyn.get_oProp(sField, null);
				if (bChangedOnly && !rs.EOF && DataTools.gsValue2Sql(vntValue) == DataTools.gsValue2Sql(rs[sField].Value))
					continue;
				aoResult.Add(new KeyValuePair<string, object>(sField, vntValue));
			}
			return aoResult;
		}

		// "Feld=Wert, ..." der geänderten Felder
		public static bool gbBuildUpdateExpression(ClientInfo oClientInfo, DynamicObject oDyn, Recordset rs, string sExcludeFields, ref string sSQL)
		{
			sSQL = string.Join(", ", moFieldValues(oDyn, rs, sExcludeFields, true).Select(o => o.Key + "=" + DataTools.gsValue2Sql(o.Value)));
			return true;
		}

		// Feldliste und Werteliste für ein INSERT
		public static bool gbBuildInsertExpression(ClientInfo oClientInfo, DynamicObject oDyn, Recordset rs, string sExcludeFields, ref string sFields, ref string sValues)
		{
			var aoValues = moFieldValues(oDyn, rs, sExcludeFields, false);
			sFields = string.Join(",", aoValues.Select(o => o.Key));
			sValues = string.Join(",", aoValues.Select(o => DataTools.gsValue2Sql(o.Value)));
			return true;
		}

		// Liest die Eigenschaften aus dem XML von gsXml
		public static bool gbInit(DynamicObject oDyn, string sXml)
		{
			if (string.IsNullOrEmpty(sXml))
				return false;
			foreach (XElement oProp in XElement.Parse(sXml).Elements("Prop"))
				oDyn.set_Prop((string)oProp.Attribute("Name"), oProp.Value);
			return true;
		}

		public static bool gbInit(DynamicObject oDyn, Recordset rs)
		{
			return oDyn.gbInit(rs);
		}

		public static string gsXml(DynamicObject oDyn)
		{
			var oRoot = new XElement("DynamicObject");
			foreach (DynamicObjectProperty oProp in oDyn)
				oRoot.Add(new XElement("Prop", new XAttribute("Name", oProp.sName), DataTypeFunctions.gsCStr(oProp.vntValue)));
			return oRoot.ToString(SaveOptions.DisableFormatting);
		}
	}
}

namespace dorrador.Sys.Data.PublicEnums
{
	public enum wfEnumAttributeType
	{
		wfCheckBox = 4,
		LogicalAttribute = 4
	}

	public enum wfEnumAttributeParentType
	{
		AttributeParentTypeAddresses = 1000
	}
}

namespace dorrador.FrontendApp.WebPortal.Base
{
	public static class LogInFunctions
	{
		public static bool gbHasPWD(PortalInfo oPortalInfo, int lID, bool bContact)
		{
			throw new NotImplementedException();
		}

		public static bool gbSetPWD(PortalInfo oPortalInfo, int lID, bool bContact, string sPWD, bool bGenerateDefault = false)
		{
			throw new NotImplementedException();
		}

		public static bool gbCheckPWD(PortalInfo oPortalInfo, int lID, bool bContact, string sPWD)
		{
			throw new NotImplementedException();
		}

		public static bool gbDirectLogin(PortalInfo oPortalInfo, int lAddressID, int lContactID, int lCustomerID)
		{
			throw new NotImplementedException();
		}
	}

	public static partial class Toolfunctions
	{
		public static int glGetCRMEventICSDocument(PortalInfo oPortalInfo, int lCRMEventID, string sEMailTo, string sOrganizerName, string sFrom)
		{
			throw new NotImplementedException();
		}
	}
}

namespace dorrador.BusinessTasks.Base.General
{
	// Eine Aufgabe ist eine Zeile von tdTasks; oMember hält ihre Spalten
	public class Task
	{
		public DynamicObject oMember { get; private set; }

		public bool gbNew(ClientInfo oClientInfo)
		{
			oMember = new DynamicObject();
			return true;
		}

		public int glSave(ClientInfo oClientInfo, bool bFlag1, bool bFlag2)
		{
			int lID = RecordID.glGetNextRecordID(oClientInfo, "tdTasks");
			oMember.set_Prop("TaskID", lID);
			string sFields = "";
			string sValues = "";
			object[] aoValues = new object[oMember.lPropertyCount];
			int i = 0;
			foreach (DynamicObjectProperty oProp in oMember)
			{
				sFields += (i > 0 ? ", " : "") + "[" + oProp.sName + "]";
				sValues += (i > 0 ? ", " : "") + "@p" + i.ToString();
				aoValues[i++] = oProp.vntValue;
			}
			DbAccess.glExecute("INSERT INTO tdTasks (" + sFields + ") VALUES (" + sValues + ")", aoValues);
			return lID;
		}
	}

	public static class DoubleCheck
	{
		public static bool gbDoubleCheck(ClientInfo oClientInfo, int lEntityType, DynamicObject oDyn, ref string sResult)
		{
			throw new NotImplementedException();
		}
	}
}

namespace dorrador.BusinessTasks.Base.Attributes
{
	public static class AttributeFields
	{
		public static bool gbSetAttributeValue(ClientInfo oClientInfo, int lParentType, int lParentID, string sAttributeName, object vntValue)
		{
			throw new NotImplementedException();
		}
	}
}

namespace dorrador.FrontendApp.WebPortal.Shop
{
	public static class ShopFunctions
	{
		public static int glGetTemplateCustomerID(PortalInfo oPortalInfo, int lFixTemplateCustomerID, string sCountryID, bool bIsEUCountry)
		{
			return glGetTemplateCustomerID(oPortalInfo, oPortalInfo.oClientInfo, lFixTemplateCustomerID, sCountryID, bIsEUCountry);
		}

		public static int glGetTemplateCustomerID(PortalInfo oPortalInfo, ClientInfo oClientInfo, int lFixTemplateCustomerID, string sCountryID, bool bIsEUCountry)
		{
			throw new NotImplementedException();
		}
	}

	public static partial class ShoppingCartFunctions
	{
		// Liefer- und Rechnungsadresse des Warenkorbs liegen in der Sitzung
		public static bool gbSetDeliveryAddressID(PortalInfo oPortalInfo, int lAddressID)
		{
			return oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ShoppingCart", "DeliveryAddressID", lAddressID);
		}

		public static bool gbSetPaymentAddressID(PortalInfo oPortalInfo, int lAddressID)
		{
			return oPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "ShoppingCart", "PaymentAddressID", lAddressID);
		}
	}
}

namespace dorrador.Sys.Main
{
	public static class Entities
	{
		public static string gsGetEntityDesc(ClientInfo oClientInfo, string sEntity, int lID, int lDescType)
		{
			throw new NotImplementedException();
		}
	}

	public static class Tools
	{
		public static bool gbCheckPasswordSecurity(ClientInfo oClientInfo, string sPassword, ref string sError)
		{
			throw new NotImplementedException();
		}
	}
}

namespace dorrador.Sys.Document
{
	public static class DocDocumentsT
	{
		public static bool gbAddDocumentRef(ClientInfo oClientInfo, int lDocumentID, int lReferenceID, int lReferenceType)
		{
			throw new NotImplementedException();
		}

		public static bool gbDeleteSysDocument(ClientInfo oClientInfo, int lDocumentID)
		{
			throw new NotImplementedException();
		}
	}
}
