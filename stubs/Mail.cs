// Stands in for the absent platform: mail templates and mail sending, record IDs, general properties, sales contacts, coupons.
using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text;
using System.Web;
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
			return mbSendMailTemplate(oClientInfo, oParams, "", "");
		}

		public static bool gbSendMailTemplate(ClientInfo oClientInfo, int lTemplateID, int lAddressID, int lContactID, string sFrom, string sToEMail, string[] asPlaceHolders, string[] asPlaceHolderContents, string sDocIDs = "", wfEnumImportance eImportance = wfEnumImportance.wfEmailImportanceNormal, string sCC = "", string sBCC = "", string sForceLanguage = "")
		{
			return mbSendMailTemplate(oClientInfo, new SendMailTemplateParams { lTemplateID = lTemplateID, lAddressID = lAddressID, lContactID = lContactID, sFixFrom = sFrom, sToEMail = sToEMail,
				asPlaceHolders = asPlaceHolders, asPlaceHolderContents = asPlaceHolderContents, sDocIDs = sDocIDs, sForceLanguage = sForceLanguage }, sCC, sBCC);
		}

		// Vorlagentext in der Sprache mit ersetzten Platzhaltern; Empfänger: sToEMail, sonst die E-Mail des Ansprechpartners/der Adresse, dazu die der Vorlage
		private static bool mbSendMailTemplate(ClientInfo oClientInfo, SendMailTemplateParams oParams, string sCC, string sBCC)
		{
			DataRow oText = moGetTemplateText(oClientInfo, oParams.lTemplateID, oParams.sForceLanguage);
			if (oText == null)
				return false;
			string sSubject = Convert.ToString(oText["Subject"]);
			string sBody = Convert.ToString(oText["TemplateText"]);
			for (int i = 0; oParams.asPlaceHolders != null && i < oParams.asPlaceHolders.Length; i++)
			{
				if (string.IsNullOrEmpty(oParams.asPlaceHolders[i]))
					continue;
				// the values come encoded for the HTML body; the subject is plain text
				sSubject = sSubject.Replace(oParams.asPlaceHolders[i], System.Net.WebUtility.HtmlDecode(oParams.asPlaceHolderContents[i] ?? ""));
				sBody = sBody.Replace(oParams.asPlaceHolders[i], oParams.asPlaceHolderContents[i] ?? "");
			}
			string sTo = oParams.sToEMail;
			if (string.IsNullOrEmpty(sTo))
			{
				var oAddress = new EMailAddress { lAddressID = oParams.lAddressID, lContactID = oParams.lContactID };
				oAddress.SetEMail(oClientInfo);
				sTo = oAddress.sAddress;
			}
			DataTable dtTemplate = DbAccess.gdtQuery("SELECT MailTemplateFrom, MailTemplateTo, MailTemplateCC, MailTemplateBCC FROM tdMailTemplates WHERE MailTemplateID=@p0", oParams.lTemplateID);
			string sFrom = oParams.sFixFrom;
			if (dtTemplate.Rows.Count > 0)
			{
				DataRow oRow = dtTemplate.Rows[0];
				sTo += ";" + oRow["MailTemplateTo"];
				sCC += ";" + oRow["MailTemplateCC"];
				sBCC += ";" + oRow["MailTemplateBCC"];
				if (string.IsNullOrEmpty(sFrom))
					sFrom = Convert.ToString(oRow["MailTemplateFrom"]);
			}
			if (string.IsNullOrEmpty(sFrom))
				sFrom = oParams.sDefaultFrom;
			if (string.IsNullOrEmpty(sFrom))
				sFrom = EMailAddress.GetDefaultFromEMail(oClientInfo);
			int lMailID = 0;
			int lFolderID = oParams.lReturnFolderID;
			return gbSaveMail(oClientInfo, ref lMailID, ref lFolderID, sFrom, sTo, sCC, sBCC, sSubject, sBody, (int)wfEnumImportance.wfEmailImportanceNormal, true, "", "", "", "", oParams.sDocIDs);
		}

		// Speichert die Mail in tdMails (Ordner lFolderID) und verschickt sie mit bSend über SmtpClient; Adressen mit ; (oder ,) getrennt, sDocIDs sind DocumentIDs der Anhänge
		public static bool gbSaveMail(ClientInfo oClientInfo, ref int lMailID, ref int lFolderID, string sFrom, string sTo, string sCC, string sBCC, string sSubject, string sBody, int lImportance, bool bSend, string sParam1 = "", string sParam2 = "", string sParam3 = "", string sParam4 = "", string sDocIDs = "")
		{
			try
			{
				using (var oMail = new MailMessage())
				{
					oMail.From = new MailAddress(sFrom);
					mbAddAddresses(oMail.To, sTo);
					mbAddAddresses(oMail.CC, sCC);
					mbAddAddresses(oMail.Bcc, sBCC);
					oMail.Subject = sSubject ?? "";
					oMail.Body = sBody ?? "";
					oMail.IsBodyHtml = true;
					oMail.SubjectEncoding = Encoding.UTF8;
					oMail.BodyEncoding = new UTF8Encoding(false);
					foreach (string sDocID in (sDocIDs ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
						oMail.Attachments.Add(new Attachment(Convert.ToString(DbAccess.goScalar("SELECT DocumentPath FROM tdDocuments WHERE DocumentID=@p0", DataTypeFunctions.glCInt(sDocID)))));
					lMailID = RecordID.glGetNextRecordID(oClientInfo, "tdMails");
					DbAccess.glExecute("INSERT INTO tdMails (MailID, FolderID, MailFrom, MailTo, MailCC, MailBCC, Subject, Body, DocIDs, MailDate, Sent) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10)",
						lMailID, lFolderID, oMail.From.Address, oMail.To.ToString(), oMail.CC.ToString(), oMail.Bcc.ToString(), oMail.Subject, oMail.Body, sDocIDs ?? "", DateTime.Now, bSend ? -1 : 0);
					if (bSend)
					{
						using (SmtpClient oSmtp = moCreateSmtpClient())
							oSmtp.Send(oMail);
					}
				}
				return true;
			}
			catch (Exception e)
			{
				oClientInfo.LogSysEvent("gbSaveMail: " + e.Message);
				return false;
			}
		}

		private static void mbAddAddresses(MailAddressCollection oList, string sAddresses)
		{
			foreach (string sAddress in (sAddresses ?? "").Split(';'))
			{
				if (sAddress.Trim() != "")
					oList.Add(sAddress.Trim());
			}
		}

		private static string msPickupDirectory;

		// Abholordner der Mails: specifiedPickupDirectory aus <system.net><mailSettings><smtp>, relativ zum Anwendungsordner (Tests setzen ihn)
		public static string gsPickupDirectory
		{
			get
			{
				if (msPickupDirectory == null)
				{
					SmtpSection oSection = ConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
					if (oSection != null && oSection.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
						msPickupDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, oSection.SpecifiedPickupDirectory.PickupDirectoryLocation);
				}
				return msPickupDirectory;
			}
			set { msPickupDirectory = value; }
		}

		// Mono's SmtpClient liest die Zustellart aus der Konfiguration nicht: ohne Abholordner bleibt es beim Versand über das Netz
		private static SmtpClient moCreateSmtpClient()
		{
			var oSmtp = new SmtpClient();
			if (gsPickupDirectory != null)
			{
				oSmtp.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
				oSmtp.PickupDirectoryLocation = gsPickupDirectory;
				Directory.CreateDirectory(gsPickupDirectory);
			}
			return oSmtp;
		}

		// Betreff und Text der Vorlage: Sprache sLanguage (sonst die des Benutzers), sonst sprachneutral ('*'), sonst irgendeine
		private static DataRow moGetTemplateText(ClientInfo oClientInfo, int lTemplateID, string sLanguage)
		{
			if (string.IsNullOrEmpty(sLanguage))
				sLanguage = oClientInfo.oClientProperties.sCurrentLanguage;
			DataTable dtText = DbAccess.gdtQuery("SELECT Subject, TemplateText FROM tdMailTemplateTexts WHERE MailTemplateID=@p0 ORDER BY (LanguageID=@p1) DESC, (LanguageID='*') DESC LIMIT 1", lTemplateID, sLanguage);
			return dtText.Rows.Count == 0 ? null : dtText.Rows[0];
		}

		public static string gsGetTemplateText(ClientInfo oClientInfo, int lTemplateID, EMailAddress oAddress)
		{
			string sSubject = "";
			string sSignature = "";
			return gsGetTemplateText(oClientInfo, lTemplateID, oAddress, ref sSubject, ref sSignature);
		}

		public static string gsGetTemplateText(ClientInfo oClientInfo, int lTemplateID, EMailAddress oAddress, ref string sSubject, ref string sSignature)
		{
			DataRow oText = moGetTemplateText(oClientInfo, lTemplateID, "");
			if (oText == null)
				return "";
			sSubject = Convert.ToString(oText["Subject"]);
			return Convert.ToString(oText["TemplateText"]);
		}

		// Empfänger (An, Kopie, Blindkopie) der Vorlage, je eine EMailAddress
		public static bool gbGetTemplateAdresses(ClientInfo oClientInfo, int lTemplateID, ref Collection oTo, ref Collection oCC, ref Collection oBCC)
		{
			oTo = new Collection();
			oCC = new Collection();
			oBCC = new Collection();
			DataTable dtTemplate = DbAccess.gdtQuery("SELECT MailTemplateTo, MailTemplateCC, MailTemplateBCC FROM tdMailTemplates WHERE MailTemplateID=@p0", lTemplateID);
			if (dtTemplate.Rows.Count == 0)
				return false;
			Collection[] aoLists = { oTo, oCC, oBCC };
			for (int i = 0; i < 3; i++)
			{
				foreach (string sAddress in Convert.ToString(dtTemplate.Rows[0][i]).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
					aoLists[i].Add(new EMailAddress { sAddress = sAddress.Trim() });
			}
			return true;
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
		public string sAddress { get; internal set; }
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

		// Setzt den Anzeigenamen vor die E-Mail-Adresse: Vor- und Nachname des Ansprechpartners, sonst Name1 der Adresse
		public void SetEMailAlias(ClientInfo oClientInfo)
		{
			string sAlias = Convert.ToString(lContactID != 0
				? DbAccess.goScalar("SELECT TRIM(IFNULL(FirstName, '') || ' ' || IFNULL(LastName, '')) FROM tdContacts WHERE ContactID=@p0", lContactID)
				: DbAccess.goScalar("SELECT Name1 FROM tdAddresses WHERE AddressID=@p0", lAddressID));
			if (!string.IsNullOrEmpty(sAddress) && !string.IsNullOrEmpty(sAlias))
				sAddress = new MailAddress(sAddress, sAlias).ToString();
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
		// Nächste laufende Nummer der Entität (tdBaseNumbers), für '*' ins Format eingesetzt
		public static string gsFormatBaseNumberNew(ClientInfo oClientInfo, string sFormat, string sEntity)
		{
			DbAccess.glExecute("INSERT OR IGNORE INTO tdBaseNumbers (Entity) VALUES (@p0)", sEntity);
			DbAccess.glExecute("UPDATE tdBaseNumbers SET LastNumber=LastNumber+1 WHERE Entity=@p0", sEntity);
			string sNumber = Convert.ToString(DbAccess.goScalar("SELECT LastNumber FROM tdBaseNumbers WHERE Entity=@p0", sEntity));
			return string.IsNullOrEmpty(sFormat) ? sNumber : sFormat.Replace("*", sNumber);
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
			DbAccess.glInsertRow("tdSalesContacts", oMember);
			return lID;
		}
	}
}

namespace dorrador.BusinessTasks.Sales.Coupons
{
	public static class CouponMethods
	{
		// Neue Gutscheinnummer (zehn Zeichen) des Gutscheins in tdCouponNumbers; gibt die NumberID, 0 für einen unbekannten Gutschein
		public static int glCreateNewNumber(ClientInfo oClientInfo, int lCouponID)
		{
			if (DbAccess.goScalar("SELECT CouponID FROM tdCoupons WHERE CouponID=@p0", lCouponID) == null)
				return 0;
			int lNumberID = RecordID.glGetNextRecordID(oClientInfo, "tdCouponNumbers");
			DbAccess.glExecute("INSERT INTO tdCouponNumbers (NumberID, CouponID, CouponNumber) VALUES (@p0, @p1, @p2)", lNumberID, lCouponID, Guid.NewGuid().ToString("N").Substring(0, 10).ToUpper());
			return lNumberID;
		}
	}
}

namespace dorrador.FrontendApp.WebPortal.Base
{
	public static partial class Toolfunctions
	{
		// Steht für Googles Prüfung (siteverify): ist ein geheimer Schlüssel gesetzt, gilt ein nicht leeres Antwort-Token; ohne Schlüssel ist kein Captcha im Spiel
		public static bool gbValidateReCaptchaV2(PortalInfo oPortalInfo, string sSecretKey, string sResponse)
		{
			// Any non-empty response token passes here, and oPortalInfo goes unused. Google's
			// siteverify service instead checks the token against the secret key and rejects
			// tokens that are invalid, expired or already used.
			return string.IsNullOrEmpty(sSecretKey) || !string.IsNullOrEmpty(sResponse);
		}

		// Speichert die hochgeladenen Dateien des Formulars unter Uploads/<DocumentID>/ neben der Datenbank, je eine Zeile in tdDocuments
		// (mit lReferenceID auch in tdDocumentReferences), mit der Dokumentgruppe aus dem Feldnamen; gibt die DocumentIDs mit Komma getrennt
		public static string gsUploadFormularDocuments(PortalInfo oPortalInfo, int lReferenceType, int lReferenceID)
		{
			string sDocIDs = "";
			string sFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(DbAccess.gsDatabasePath)), "Uploads");
			HttpFileCollection oFiles = oPortalInfo.oRequest.Files;
			for (int i = 0; i < oFiles.Count; i++)
			{
				if (oFiles[i].ContentLength == 0)
					continue;
				int lDocID = RecordID.glGetNextRecordID(oPortalInfo.oClientInfo, "tdDocuments");
				string sPath = Path.Combine(sFolder, lDocID.ToString(), Path.GetFileName(oFiles[i].FileName));
				Directory.CreateDirectory(Path.GetDirectoryName(sPath));
				oFiles[i].SaveAs(sPath);
				// FormDocUpload names the field wfDocumentUpload_<ElementID>_<Group>[_CartPos_<PosID>], "_" of the group as $wfUnderscore$
				string[] asNameParts = oFiles.AllKeys[i].Split('_');
				string sGroup = asNameParts[0] == "wfDocumentUpload" && asNameParts.Length > 2 ? asNameParts[2].Replace("$wfUnderscore$", "_") : "";
				DbAccess.glExecute("INSERT INTO tdDocuments (DocumentID, DocumentGroup, DocumentPath) VALUES (@p0, @p1, @p2)", lDocID, sGroup, sPath);
				if (lReferenceID != 0)
					DbAccess.glExecute("INSERT INTO tdDocumentReferences (DocumentID, ReferenceID, TypeID) VALUES (@p0, @p1, @p2)", lDocID, lReferenceID, lReferenceType);
				sDocIDs += (sDocIDs == "" ? "" : ",") + lDocID.ToString();
			}
			return sDocIDs;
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
