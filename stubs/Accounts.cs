// Stands in for the absent platform: accounts, logins, tasks, attributes, shop addresses and documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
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

		// "Feld = Wert, ..." der geänderten Felder (AddressEditForm sucht "EMail =" und "Country = " darin)
		public static bool gbBuildUpdateExpression(ClientInfo oClientInfo, DynamicObject oDyn, Recordset rs, string sExcludeFields, ref string sSQL)
		{
			sSQL = string.Join(", ", moFieldValues(oDyn, rs, sExcludeFields, true).Select(o => o.Key + " = " + DataTools.gsValue2Sql(o.Value)));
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

		// Liest die Eigenschaften aus dem XML von gsXml: ein Element je Eigenschaft, <Name>Wert</Name>
		public static bool gbInit(DynamicObject oDyn, string sXml)
		{
			if (string.IsNullOrEmpty(sXml))
				return false;
			foreach (XElement oProp in XElement.Parse(sXml).Elements())
				oDyn.set_Prop(XmlConvert.DecodeName(oProp.Name.LocalName), oProp.Value);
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
				oRoot.Add(new XElement(XmlConvert.EncodeLocalName(oProp.sName), DataTypeFunctions.gsCStr(oProp.vntValue)));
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
	// Portal-Kennwörter liegen gesalzen und gehasht (SHA256) in tdWPPortalPasswords; Kontotyp 1050 = Ansprechpartner, 1000 = Adresse
	public static class LogInFunctions
	{
		private static int mlAccountType(bool bContact)
		{
			return bContact ? 1050 : 1000;
		}

		private static string msHash(string sSalt, string sPWD)
		{
			using (SHA256 oSha = SHA256.Create())
				return Convert.ToBase64String(oSha.ComputeHash(Encoding.UTF8.GetBytes(sSalt + (sPWD ?? ""))));
		}

		public static bool gbHasPWD(PortalInfo oPortalInfo, int lID, bool bContact)
		{
			return DbAccess.goScalar("SELECT 1 FROM tdWPPortalPasswords WHERE AccountID=@p0 AND AccountType=@p1", lID, mlAccountType(bContact)) != null;
		}

		// Setzt das Kennwort des Kontos; bGenerateDefault: das Kennwort wurde für den Benutzer erzeugt
		public static bool gbSetPWD(PortalInfo oPortalInfo, int lID, bool bContact, string sPWD, bool bGenerateDefault = false)
		{
			if (lID == 0 || string.IsNullOrEmpty(sPWD))
				return false;
			byte[] abSalt = new byte[16];
			using (var oRandom = RandomNumberGenerator.Create())
				oRandom.GetBytes(abSalt);
			string sSalt = Convert.ToBase64String(abSalt);
			return DbAccess.glExecute("INSERT OR REPLACE INTO tdWPPortalPasswords (AccountID, AccountType, PwdSalt, PwdHash, DefaultPwd) VALUES (@p0, @p1, @p2, @p3, @p4)",
				lID, mlAccountType(bContact), sSalt, msHash(sSalt, sPWD), bGenerateDefault ? -1 : 0) == 1;
		}

		public static bool gbCheckPWD(PortalInfo oPortalInfo, int lID, bool bContact, string sPWD)
		{
			System.Data.DataTable dtPwd = DbAccess.gdtQuery("SELECT PwdSalt, PwdHash FROM tdWPPortalPasswords WHERE AccountID=@p0 AND AccountType=@p1", lID, mlAccountType(bContact));
			return dtPwd.Rows.Count == 1 && msHash(dtPwd.Rows[0][0].ToString(), sPWD) == dtPwd.Rows[0][1].ToString();
		}

		// Meldet die Adresse (und den Ansprechpartner, Kunden) ohne Kennwort am Portal an
		public static bool gbDirectLogin(PortalInfo oPortalInfo, int lAddressID, int lContactID, int lCustomerID)
		{
			if (lAddressID == 0)
				return false;
			return LogInInfo.gbLogIn(oPortalInfo.oClientInfo, lAddressID, lContactID, lCustomerID, 0);
		}
	}

	public static partial class Toolfunctions
	{
		// Legt die Veranstaltung als Kalenderdatei (.ics) unter Documents/ neben der Datenbank an und trägt sie in tdDocuments ein; Rückgabe: DocumentID
		public static int glGetCRMEventICSDocument(PortalInfo oPortalInfo, int lCRMEventID, string sEMailTo, string sOrganizerName, string sFrom)
		{
			System.Data.DataTable dtEvent = DbAccess.gdtQuery("SELECT CRMEventName, CRMEventDescShort, CRMEventCity, CRMEventDate, CRMEventDateTo FROM tdCRMEvents WHERE CRMEventID=@p0", lCRMEventID);
			if (dtEvent.Rows.Count == 0)
				return 0;
			System.Data.DataRow oRow = dtEvent.Rows[0];
			DateTime dtStart = DataTypeFunctions.gdtCDate(oRow[3]);
			DateTime dtEnd = DataTypeFunctions.gbDate(oRow[4]) ? DataTypeFunctions.gdtCDate(oRow[4]) : dtStart;
			Func<object, string> fText = o => DataTypeFunctions.gsCStr(o).Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r", "").Replace("\n", "\\n");
			string sIcs = string.Join("\r\n", "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//WebPortal//CRMEvent//DE", "METHOD:REQUEST", "BEGIN:VEVENT",
				"UID:CRMEvent" + lCRMEventID + "-" + Guid.NewGuid().ToString("N"), "DTSTAMP:" + DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'"),
				"DTSTART:" + dtStart.ToString("yyyyMMdd'T'HHmmss"), "DTEND:" + dtEnd.ToString("yyyyMMdd'T'HHmmss"),
				"SUMMARY:" + fText(oRow[0]), "DESCRIPTION:" + fText(oRow[1]), "LOCATION:" + fText(oRow[2]),
				"ORGANIZER;CN=" + fText(sOrganizerName) + ":mailto:" + sFrom, "ATTENDEE;RSVP=TRUE:mailto:" + sEMailTo, "END:VEVENT", "END:VCALENDAR", "");
			int lDocumentID = RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdDocuments");
			string sPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(DbAccess.gsDatabasePath)), "Documents", "CRMEvent" + lCRMEventID + "_" + lDocumentID + ".ics");
			System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(sPath));
			System.IO.File.WriteAllText(sPath, sIcs, new UTF8Encoding(false));
			DbAccess.glExecute("INSERT INTO tdDocuments (DocumentID, DocumentPath) VALUES (@p0, @p1)", lDocumentID, sPath);
			return lDocumentID;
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
			foreach (DynamicObjectProperty oProp in oMember)
			{
				// die Aufrufer geben CreationDate als SQL-Literal ('yyyy-MM-dd HH:mm:ss')
				string sValue = oProp.vntValue as string;
				if (sValue != null && sValue.Length > 2 && sValue[0] == '\'' && sValue.EndsWith("'") && DataTypeFunctions.gbDate(sValue.Trim('\'')))
					oMember.set_Prop(oProp.sName, sValue.Trim('\''));
			}
			DbAccess.glInsertRow("tdTasks", oMember);
			return lID;
		}
	}

	public static class DoubleCheck
	{
		// Dubletten einer Adresse (lEntityType 1000): gleiche E-Mail, oder gleicher Name, Straße und PLZ; sResult: die AddressIDs, durch ; getrennt
		public static bool gbDoubleCheck(ClientInfo oClientInfo, int lEntityType, DynamicObject oDyn, ref string sResult)
		{
			System.Data.DataTable dtFound = DbAccess.gdtQuery("SELECT AddressID FROM tdAddresses WHERE (EMail=@p0 AND EMail<>'') OR (Name1=@p1 AND Street=@p2 AND PostalCode=@p3) "
				+ "UNION SELECT AddressID FROM tdContacts WHERE EMail=@p0 AND EMail<>''", oDyn.get_sProp("EMail"), oDyn.get_sProp("Name1"), oDyn.get_sProp("Street"), oDyn.get_sProp("PostalCode"));
			sResult = string.Join(";", dtFound.Rows.Cast<System.Data.DataRow>().Select(o => o[0].ToString()));
			return dtFound.Rows.Count > 0;
		}
	}
}

namespace dorrador.BusinessTasks.Base.Attributes
{
	// Merkmalswerte: eine Zeile von tdAttributeValues je Datensatz (EntityID, RecordID), eine Spalte je Merkmal aus tdAttributes
	public static class AttributeFields
	{
		public static bool gbSetAttributeValue(ClientInfo oClientInfo, int lParentType, int lParentID, string sAttributeName, object vntValue)
		{
			if (DbAccess.goScalar("SELECT 1 FROM tdAttributes WHERE AttributeName=@p0", sAttributeName ?? "") == null)
				return false;
			string sColumn = "[" + sAttributeName.Replace("]", "]]") + "]";
			if (DbAccess.goScalar("SELECT 1 FROM pragma_table_info('tdAttributeValues') WHERE name=@p0 COLLATE NOCASE", sAttributeName) == null)
				DbAccess.glExecute("ALTER TABLE tdAttributeValues ADD COLUMN " + sColumn + " TEXT");
			DbAccess.glExecute("INSERT OR IGNORE INTO tdAttributeValues (EntityID, RecordID) VALUES (@p0, @p1)", lParentType, lParentID);
			return DbAccess.glExecute("UPDATE tdAttributeValues SET " + sColumn + "=@p2 WHERE EntityID=@p0 AND RecordID=@p1", lParentType, lParentID, DataTypeFunctions.gsCStr(vntValue)) == 1;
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

		// Vorlagekunde: der feste, sonst der des Landes, sonst der für EU-Länder bzw. der allgemeine (tdTemplateCustomers)
		public static int glGetTemplateCustomerID(PortalInfo oPortalInfo, ClientInfo oClientInfo, int lFixTemplateCustomerID, string sCountryID, bool bIsEUCountry)
		{
			if (lFixTemplateCustomerID != 0)
				return lFixTemplateCustomerID;
			return DataTypeFunctions.glCInt(DbAccess.goScalar("SELECT CustomerID FROM tdTemplateCustomers WHERE (Country=@p0 AND Country<>'') OR (Country='' AND EUCountry=@p1) ORDER BY Country='' LIMIT 1",
				sCountryID ?? "", bIsEUCountry ? -1 : 0));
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
		// Bezeichnung eines Datensatzes: Typ 1 der Name, sonst Nummer und Name
		public static string gsGetEntityDesc(ClientInfo oClientInfo, string sEntity, int lID, int lDescType)
		{
			string sSql;
			switch (sEntity)
			{
				case "Addresses": sSql = "SELECT AddressNumber, Matchcode FROM tdAddresses WHERE AddressID=@p0"; break;
				case "Contacts": sSql = "SELECT ContactNumber, Matchcode FROM tdContacts WHERE ContactID=@p0"; break;
				case "PartnerModules": sSql = "SELECT ModuleID, ModuleName FROM tdPartnerModules WHERE ModuleID=@p0"; break;
				default: return "";
			}
			System.Data.DataTable dtDesc = DbAccess.gdtQuery(sSql, lID);
			if (dtDesc.Rows.Count == 0)
				return "";
			string sName = DataTypeFunctions.gsCStr(dtDesc.Rows[0][1]);
			return lDescType == 1 ? sName : (DataTypeFunctions.gsCStr(dtDesc.Rows[0][0]) + " " + sName).Trim();
		}
	}

	public static class Tools
	{
		// Ein sicheres Kennwort hat mindestens 8 Zeichen, Buchstaben und Ziffern
		public static bool gbCheckPasswordSecurity(ClientInfo oClientInfo, string sPassword, ref string sError)
		{
			sPassword = sPassword ?? "";
			if (sPassword.Length >= 8 && sPassword.Any(char.IsLetter) && sPassword.Any(char.IsDigit))
				return true;
			sError = Dictionary.gsTranslate(oClientInfo, "Das Kennwort muss mindestens 8 Zeichen lang sein und Buchstaben und Ziffern enthalten.");
			return false;
		}
	}
}

namespace dorrador.Sys.Document
{
	public static class DocDocumentsT
	{
		public static bool gbAddDocumentRef(ClientInfo oClientInfo, int lDocumentID, int lReferenceID, int lReferenceType)
		{
			return DbAccess.glExecute("INSERT OR IGNORE INTO tdDocumentReferences (DocumentID, ReferenceID, TypeID) VALUES (@p0, @p1, @p2)", lDocumentID, lReferenceID, lReferenceType) == 1;
		}

		// Löscht ein vom System erzeugtes Dokument: Datei, Verweise und Zeile
		public static bool gbDeleteSysDocument(ClientInfo oClientInfo, int lDocumentID)
		{
			string sPath = DataTypeFunctions.gsCStr(DbAccess.goScalar("SELECT DocumentPath FROM tdDocuments WHERE DocumentID=@p0", lDocumentID));
			if (sPath != "" && System.IO.File.Exists(sPath))
				System.IO.File.Delete(sPath);
			DbAccess.glExecute("DELETE FROM tdDocumentReferences WHERE DocumentID=@p0", lDocumentID);
			return DbAccess.glExecute("DELETE FROM tdDocuments WHERE DocumentID=@p0", lDocumentID) == 1;
		}
	}
}
