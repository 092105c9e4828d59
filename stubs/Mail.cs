// Stands in for the absent platform: mail templates and mail sending, record IDs, general properties, sales contacts, coupons.
using System;
using System.Configuration;
using System.Net.Configuration;
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.Sys.Email;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.BusinessTasks.CRM.Sales;

namespace dorrador.BusinessTasks.Base.MailTools
{
	public class SendMailTemplateParams
	{
		public int lTemplateID;
		public string[] asPlaceHolders;
		public string[] asPlaceHolderContents;
		public int lAddressID;
		public int lContactID;
		public int lReturnFolderID;
		public string sFixFrom;
		public string sDefaultFrom;
		public string sToEMail;
		public string sDocIDs;
		public string sForceLanguage;
	}

	public static class MailTools
	{
		public static bool gbSendMailTemplate(ClientInfo oClientInfo, SendMailTemplateParams oParams)
		{
			throw new NotImplementedException();
		}

		public static bool gbSendMailTemplate(ClientInfo oClientInfo, int lTemplateID, int lAddressID, int lContactID, string sFrom, string sToEMail, string[] asPlaceHolders, string[] asPlaceHolderContents, string sDocIDs = "", wfEnumImportance eImportance = wfEnumImportance.wfEmailImportanceNormal, string sCC = "", string sBCC = "", string sForceLanguage = "")
		{
			throw new NotImplementedException();
		}

		public static bool gbSaveMail(ClientInfo oClientInfo, ref int lMailID, ref int lFolderID, string sFrom, string sTo, string sCC, string sBCC, string sSubject, string sBody, int lImportance, bool bSend, string sParam1 = "", string sParam2 = "", string sParam3 = "", string sParam4 = "", string sDocIDs = "")
		{
			throw new NotImplementedException();
		}

		public static string gsGetTemplateText(ClientInfo oClientInfo, int lTemplateID, EMailAddress oAddress)
		{
			string sSubject = "";
			string sSignature = "";
			return gsGetTemplateText(oClientInfo, lTemplateID, oAddress, ref sSubject, ref sSignature);
		}

		public static string gsGetTemplateText(ClientInfo oClientInfo, int lTemplateID, EMailAddress oAddress, ref string sSubject, ref string sSignature)
		{
			throw new NotImplementedException();
		}

		public static bool gbGetTemplateAdresses(ClientInfo oClientInfo, int lTemplateID, ref Collection oTo, ref Collection oCC, ref Collection oBCC)
		{
			throw new NotImplementedException();
		}
	}
}

namespace dorrador.Sys.Email
{
	public enum wfEnumImportance
	{
		wfEmailImportanceNormal = 1
	}

	public class EMailAddress
	{
		public string sAddress { get; private set; }
		public int lAddressID { get; set; }
		public int lContactID { get; set; }

		// Liest die E-Mail-Adresse des Ansprechpartners, sonst die der Adresse
		public void SetEMail(ClientInfo oClientInfo)
		{
			if (lContactID != 0)
				sAddress = Convert.ToString(DbAccess.goScalar("SELECT EMail FROM tdContacts WHERE ContactID=@p0", lContactID));
			else
				sAddress = Convert.ToString(DbAccess.goScalar("SELECT EMail FROM tdAddresses WHERE AddressID=@p0", lAddressID));
		}

		public void SetEMailAlias(ClientInfo oClientInfo)
		{
			throw new NotImplementedException();
		}

		// Absender aus <system.net><mailSettings><smtp from="..."> der Konfiguration
		public static string GetDefaultFromEMail(ClientInfo oClientInfo)
		{
			SmtpSection oSmtp = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
			return oSmtp == null ? "" : oSmtp.From ?? "";
		}
	}
}

namespace dorrador.Sys.Data
{
	public static class RecordID
	{
		// Nächste freie ID: größter Wert der Schlüsselspalte + 1
		public static int glGetNextRecordID(ClientInfo oClientInfo, string sTable)
		{
			string sKey = Convert.ToString(DbAccess.goScalar("SELECT name FROM pragma_table_info(@p0) ORDER BY pk = 0, pk, cid LIMIT 1", sTable));
			return Convert.ToInt32(DbAccess.goScalar("SELECT IFNULL(MAX([" + sKey + "]), 0) + 1 FROM [" + sTable + "]"));
		}
	}

	public static class BaseNumberFormat
	{
		public static string gsFormatBaseNumberNew(ClientInfo oClientInfo, string sFormat, string sEntity)
		{
			throw new NotImplementedException();
		}
	}

	public static class GeneralProperties
	{
		private static object moGetProperty(string sName)
		{
			return DbAccess.goScalar("SELECT Value FROM tdGeneralProperties WHERE Name=@p0", sName);
		}

		public static bool gbGetGeneralProperty(ClientInfo oClientInfo, string sName, bool bDefault = false, int lUserID = 0, int lTeamID = 0)
		{
			object vntValue = moGetProperty(sName);
			return vntValue == null || vntValue is DBNull ? bDefault : DataTypeFunctions.gbCBool(vntValue);
		}

		public static int glGetGeneralProperty(ClientInfo oClientInfo, string sName, object vntDefault = null, int lUserID = 0, int lTeamID = 0)
		{
			object vntValue = moGetProperty(sName);
			return DataTypeFunctions.glCInt(vntValue == null || vntValue is DBNull ? vntDefault : vntValue);
		}

		public static string gsGetGeneralProperty(ClientInfo oClientInfo, string sName, string sDefault = "", int lUserID = 0, int lTeamID = 0)
		{
			object vntValue = moGetProperty(sName);
			return vntValue == null || vntValue is DBNull ? sDefault : Convert.ToString(vntValue);
		}
	}
}

namespace dorrador.BusinessTasks.CRM.Sales
{
	// Ein Verkaufskontakt ist eine Zeile von tdSalesContacts; oMember hält ihre Spalten
	public class SalesContact
	{
		public DynamicObject oMember { get; private set; }

		public bool gbNew(ClientInfo oClientInfo)
		{
			oMember = new DynamicObject();
			return true;
		}

		public int glSave(ClientInfo oClientInfo)
		{
			int lID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesContacts");
			oMember.set_Prop("ContactID", lID);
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
			DbAccess.glExecute("INSERT INTO tdSalesContacts (" + sFields + ") VALUES (" + sValues + ")", aoValues);
			return lID;
		}
	}
}

namespace dorrador.BusinessTasks.Sales.Coupons
{
	public static class CouponMethods
	{
		public static int glCreateNewNumber(ClientInfo oClientInfo, int lCouponID)
		{
			throw new NotImplementedException();
		}
	}
}

namespace dorrador.FrontendApp.WebPortal.Base
{
	public static partial class Toolfunctions
	{
		// Steht für Googles Prüfung (siteverify): gültig ist ein nicht leeres Antwort-Token, wenn ein geheimer Schlüssel gesetzt ist
		public static bool gbValidateReCaptchaV2(PortalInfo oPortalInfo, string sSecretKey, string sResponse)
		{
			return !string.IsNullOrEmpty(sSecretKey) && !string.IsNullOrEmpty(sResponse);
		}

		public static string gsUploadFormularDocuments(PortalInfo oPortalInfo, int lReferenceType, int lReferenceID)
		{
			throw new NotImplementedException();
		}

		// Protokolliert ein Ergebnis des Portals in tdWPLogResults
		public static bool gbSaveLogResult(PortalInfo oPortalInfo, string sText, int lResultType, int lResultID, string sInfo)
		{
			return DbAccess.glExecute("INSERT INTO tdWPLogResults (LogDate, PortalID, LogText, ResultType, ResultID, LogInfo) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
				DateTime.Now, oPortalInfo.lPortalID, sText, lResultType, lResultID, sInfo) == 1;
		}

		public static bool gbCreateSalesContact(PortalInfo oPortalInfo, int lAddressID, int lContactID, string sEMail, string sCommentText, int lContactType, int lContactTopic, int lContactResult)
		{
			SalesContact oSalesContact = new SalesContact();
			oSalesContact.gbNew(oPortalInfo.oClientInfo);
			oSalesContact.oMember.set_Prop("AddressID", lAddressID);
			oSalesContact.oMember.set_Prop("ContactPartner", lContactID);
			oSalesContact.oMember.set_Prop("ContactDate", DateTime.Now);
			oSalesContact.oMember.set_Prop("ContactType", lContactType);
			oSalesContact.oMember.set_Prop("ContactTopic", lContactTopic);
			oSalesContact.oMember.set_Prop("ContactResult", lContactResult);
			oSalesContact.oMember.set_Prop("ContactDesc", sCommentText);
			oSalesContact.oMember.set_Prop("ContactDescText", sEMail);
			oSalesContact.oMember.set_Prop("UserName", oPortalInfo.oClientInfo.oClientProperties.sCurrentUser);
			return oSalesContact.glSave(oPortalInfo.oClientInfo) > 0;
		}
	}
}
