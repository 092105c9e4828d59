using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.Sys.Data;
using Xunit;

namespace Tests
{
	/// <summary>
	/// EMailForm, FormNewsletterAdd, FormNewsletterRemove: the mails are .eml files in a pickup folder of the test's own.
	/// </summary>
	public class MailTests : PortalTest
	{
		public MailTests()
		{
			MailTools.gsPickupDirectory = Path.Combine(msDir, "mail");
		}

		/// <summary>
		/// The .eml files of the pickup folder, oldest first, with base64 parts and encoded words decoded.
		/// </summary>
		protected string[] Mails()
		{
			if (!Directory.Exists(MailTools.gsPickupDirectory))
				return new string[0];
			return Directory.GetFiles(MailTools.gsPickupDirectory, "*.eml").OrderBy(File.GetLastWriteTimeUtc).Select(sFile =>
			{
				string sMail = Regex.Replace(File.ReadAllText(sFile), @"=\?utf-8\?B\?([^?]*)\?=", m => Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[1].Value)), RegexOptions.IgnoreCase);
				return Regex.Replace(sMail, @"(Content-Transfer-Encoding: base64\r\n(?:.+\r\n)*\r\n)([A-Za-z0-9+/=\r\n]+)", m => m.Groups[1].Value + Encoding.UTF8.GetString(Convert.FromBase64String(m.Groups[2].Value)) + "\r\n", RegexOptions.IgnoreCase);
			}).ToArray();
		}

		/// <summary>
		/// Posts multipart/form-data: the fields "name=value" and one text file.
		/// </summary>
		protected string PostFile(string sQuery, string sFileField, string sFileName, string sFileText, params string[] asForm)
		{
			var sbBody = new StringBuilder();
			foreach (string sField in asForm)
			{
				int i = sField.IndexOf('=');
				sbBody.Append("--XyZ\r\nContent-Disposition: form-data; name=\"" + sField.Substring(0, i) + "\"\r\n\r\n" + sField.Substring(i + 1) + "\r\n");
			}
			sbBody.Append("--XyZ\r\nContent-Disposition: form-data; name=\"" + sFileField + "\"; filename=\"" + sFileName + "\"\r\nContent-Type: text/plain\r\n\r\n" + sFileText + "\r\n--XyZ--\r\n");
			return Request("POST", sQuery, "multipart/form-data; boundary=XyZ", Encoding.UTF8.GetBytes(sbBody.ToString()));
		}

		private void Filled(int lElementID, int lSeconds)
		{
			ClientValues.gbSetClientValue(moClient, "wfTS_" + lElementID, DateTime.Now.AddSeconds(-lSeconds).Ticks);
		}

		[Fact]
		public void EMailFormRendersFieldsBotTrapCaptchaHookAndButton()
		{
			int lID = Element(1, 0, "EMailForm", "NoBots=-1", "reCaptchaAPIKey=geheim", "ClassButton=btn");
			Element(1, lID, "FormInput", "DataField=Name");
			Element(1, lID, "FormReCaptchaV2", "HTMLKey=site");
			Text(lID, "CmdSend", "Senden");
			string sHTML = Get("PageID=1");
			Assert.Contains("<form id=\"frmEMailForm" + lID + "\" enctype=\"multipart/form-data\" method=\"post\" action=\"portal.aspx?PageID=1\">", sHTML);
			Assert.Contains("name=\"EMailwf\" style=\"display: none;\"", sHTML);
			Assert.Contains("name=\"Name\"", sHTML);
			Assert.Contains("document.getElementById('frm_submit_" + lID + "').disabled = false;", sHTML);
			Assert.Contains("<input type=\"submit\" value=\"Senden\" class=\"btn\" id=\"frm_submit_" + lID + "\"  disabled=\"true\" ><input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + lID + "\" ></form>", sHTML);
			Assert.NotEqual("0", ClientValues.gsGetClientValue(moClient, "wfTS_" + lID, "0"));
		}

		[Fact]
		public void EMailFormMailsTemplateWithUploadAndConfirmsToVisitor()
		{
			int lID = Element(1, 0, "EMailForm", "EMailSender=portal@example.com", "EMailReceiver=office@example.com", "MailTemplate=1", "MailTemplateInfo=2",
				"UseFormEMail=-1", "NoBots=-1", "TargetPageSuccess=2");
			Exec("INSERT INTO tdMailTemplateTexts (MailTemplateID, LanguageID, Subject, TemplateText) VALUES (1, '*', 'Anfrage von $Name$', '<p>$Name$ fragt: $Text$</p>'), (2, 'DE', 'Danke', 'Danke, $Name$!')");
			Filled(lID, 60);
			PostFile("PageID=1", "Datei", "notiz.txt", "Inhalt der Datei", "EMailwf=", "Name=Anna Alt", "EMailForm=anna@example.com", "Text=Wie teuer?", "txtWebPortalCmd=" + lID);
			Assert.Equal("portal.aspx?PageID=2", msRedirect);
			string[] asMails = Mails();
			Assert.Equal(2, asMails.Length);
			Assert.Contains("From: anna@example.com\r\nTo: office@example.com\r\nSubject: Anfrage von Anna Alt", asMails[0]);
			Assert.Contains("<p>Anna Alt fragt: Wie teuer?</p>", asMails[0]);
			Assert.Contains("name=notiz.txt", asMails[0]);
			Assert.Contains("Inhalt der Datei", asMails[0]);
			Assert.Contains("To: anna@example.com\r\nSubject: Danke", asMails[1]);
			Assert.Contains("Danke, Anna Alt!", asMails[1]);
			Assert.Contains("Inhalt der Datei", asMails[1]);
			Assert.Equal("Inhalt der Datei", File.ReadAllText(Convert.ToString(Scalar("SELECT DocumentPath FROM tdDocuments"))));
			Assert.Equal("Betreff: EMail-Formular", Scalar("SELECT LogInfo FROM tdWPLogResults WHERE LogText='E-Mail Formular abgeschickt'"));
		}

		[Fact]
		public void EMailFormRefusesBadAddressBotsAndHasteElseMailsFieldList()
		{
			int lID = Element(1, 0, "EMailForm", "EMailSender=portal@example.com", "EMailReceiver=office@example.com", "CheckFormEMail=-1", "NoBots=-1");
			Filled(lID, 60);
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=", "txtWebPortalCmd=" + lID);
			Assert.Equal("Bitte geben Sie eine E-Mail-Adresse an.", moClient.oErrors.sErrText());
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=bert@example", "txtWebPortalCmd=" + lID);
			Assert.Equal("Bitte geben Sie eine gültige E-Mail-Adresse an.", moClient.oErrors.sErrText());
			Post("PageID=1", "EMailwf=bot@example.com", "Name=Bert", "EMailForm=bert@example.com", "txtWebPortalCmd=" + lID);
			Assert.Contains("verstecktes E-Mail Feld", moClient.oErrors.sErrText());
			Filled(lID, 1);
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=bert@example.com", "txtWebPortalCmd=" + lID);
			Assert.Contains("Zeitvalidierung", moClient.oErrors.sErrText());
			Assert.Empty(Mails());
			Filled(lID, 60);
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=bert@example.com", "txtWebPortalCmd=" + lID);
			Assert.Equal("", moClient.oErrors.sErrText());
			string sMail = Assert.Single(Mails());
			Assert.Contains("From: portal@example.com\r\nTo: office@example.com\r\nSubject: EMail-Formular", sMail);
			Assert.Contains("EMailwf: <br />Name: Bert<br />EMailForm: bert@example.com<br />\r\n", sMail);
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM tdMails WHERE Sent=-1 AND MailTo='office@example.com'"));
		}
	}
}
