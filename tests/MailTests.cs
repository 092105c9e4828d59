/*
 * Exercises the portal's mail and newsletter form elements from start to finish. Each test builds
 * elements on page 1 with Element and Text and seeds tables with Exec. It then renders with Get or
 * submits with Post or PostFile, and checks the error text, the redirect, rows read back by Scalar
 * and the mails returned by Mails. The bot checks depend on the client value wfTS_<elementID>, a
 * render timestamp that Filled backdates so a post looks filled in slowly or in haste. Token
 * rebuilds the confirm token, so a newsletter confirmation can be requested without reading a
 * registration mail first.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using Xunit;

namespace Tests
{
	/// <summary>
	/// EMailForm, FormNewsletterAdd, FormNewsletterRemove: the mails are .eml files in a pickup folder of the test's own.
	/// </summary>
	public class MailTests : PortalTest
	{
		/// <summary>
		/// Stores the form's render timestamp lSeconds in the past, as ticks, so the time
		/// validation sees that many seconds between render and post. Tests pass 60 to satisfy it
		/// and 1 or 2 to trip it, and they call it again before each post whose timing matters.
		/// </summary>
		private void Filled(int lElementID, int lSeconds)
		{
			ClientValues.gbSetClientValue(moClient, "wfTS_" + lElementID, DateTime.Now.AddSeconds(-lSeconds).Ticks);
		}

		[Fact]
		public void EMailFormRendersFieldsBotTrapCaptchaHookAndButton()
		{
			// NoBots adds the hidden EMailwf trap field and the timestamp. The reCAPTCHA key
			// together with a FormReCaptchaV2 child adds the captcha. The asserts check that the
			// form posts multipart to its own page and names the element in txtWebPortalCmd, the
			// field every post in these tests uses to reach the element.
			int lID = Element(1, 0, "EMailForm", "NoBots=-1", "reCaptchaAPIKey=geheim", "ClassButton=btn");
			Element(1, lID, "FormInput", "DataField=Name");
			Element(1, lID, "FormReCaptchaV2", "HTMLKey=site");
			Text(lID, "CmdSend", "Senden");
			string sHTML = Get("PageID=1");
			Assert.Contains("<form id=\"frmEMailForm" + lID + "\" enctype=\"multipart/form-data\" method=\"post\" action=\"portal.aspx?PageID=1\">", sHTML);
			Assert.Contains("name=\"EMailwf\" style=\"display: none;\"", sHTML);
			Assert.Contains("name=\"Name\"", sHTML);
			Assert.Contains("<input type=\"submit\" value=\"Senden\" class=\"btn\" id=\"frm_submit_" + lID + "\"", sHTML);
			Assert.Contains("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + lID + "\" ></form>", sHTML);
			// Rendering alone stores the timestamp that a later post is validated against; "0" is
			// only the fallback when none is stored.
			Assert.NotEqual("0", ClientValues.gsGetClientValue(moClient, "wfTS_" + lID, "0"));
		}

		[Fact]
		public void EMailFormMailsTemplateWithUploadAndConfirmsToVisitor()
		{
			// MailTemplate selects the mail to the receiver and MailTemplateInfo the confirmation
			// to the visitor. UseFormEMail makes the visitor's EMailForm field the sender, as the
			// From line of the first mail shows.
			int lID = Element(1, 0, "EMailForm", "EMailSender=portal@example.com", "EMailReceiver=office@example.com", "MailTemplate=1", "MailTemplateInfo=2",
				"UseFormEMail=-1", "NoBots=-1", "TargetPageSuccess=2");
			// Template 1 uses LanguageID '*' and template 2 'DE'. $Name$ and $Text$ are replaced
			// with the posted fields of those names.
			Exec("INSERT INTO tdMailTemplateTexts (MailTemplateID, LanguageID, Subject, TemplateText) VALUES (1, '*', 'Anfrage von $Name$', '<p>$Name$ fragt: $Text$</p>'), (2, 'DE', 'Danke, $Name$', 'Danke!')");
			// The posted upload field name writes the group's underscore as $wfUnderscore$, and
			// the stored group reads back as Bau_Plan. The underscore therefore survives being
			// embedded in the field name.
			int lUpload = Element(1, lID, "FormDocUpload", "DocumentGroup=Bau_Plan");
			Filled(lID, 60);
			PostFile("PageID=1", "wfDocumentUpload_" + lUpload + "_Bau$wfUnderscore$Plan", "notiz.txt", "Inhalt der Datei", "EMailwf=", "Name=Jürgen Groß", "EMailForm=anna@example.com", "Text=Wie teuer?", "txtWebPortalCmd=" + lID);
			// TargetPageSuccess=2 turns a successful send into a redirect to page 2.
			Assert.Equal("portal.aspx?PageID=2", msRedirect);
			string[] asMails = Mails();
			Assert.Equal(2, asMails.Length);
			// The subject keeps the umlauts as they are, while the HTML body encodes them as
			// numeric entities: ü as &#252; and ß as &#223;.
			Assert.Contains("From: anna@example.com\r\nTo: office@example.com\r\nSubject: Anfrage von Jürgen Groß\r\n", asMails[0]);
			Assert.Contains("<p>J&#252;rgen Gro&#223; fragt: Wie teuer?</p>", asMails[0]);
			Assert.Contains("name=notiz.txt", asMails[0]);
			Assert.Contains("Inhalt der Datei", asMails[0]);
			// The visitor's confirmation carries the upload too. The file is stored on disk, with
			// a tdDocuments row holding its path and group.
			Assert.Contains("To: anna@example.com\r\nSubject: Danke, Jürgen Groß\r\n", asMails[1]);
			Assert.Contains("Inhalt der Datei", asMails[1]);
			Assert.Equal("Inhalt der Datei", File.ReadAllText(Convert.ToString(Scalar("SELECT DocumentPath FROM tdDocuments"))));
			Assert.Equal("Bau_Plan", Scalar("SELECT DocumentGroup FROM tdDocuments"));
			// The log entry names the subject EMail-Formular, not the template subject used in the
			// mail.
			Assert.Equal("Betreff: EMail-Formular", Scalar("SELECT LogInfo FROM tdWPLogResults WHERE LogText='E-Mail Formular abgeschickt'"));
		}

		[Fact]
		public void EMailFormRefusesBadAddressCaptchaBotsAndHasteElseMailsFieldList()
		{
			// CheckFormEMail makes the visitor's address mandatory and validated. With no
			// MailTemplate, the body is a plain list of the posted fields.
			int lID = Element(1, 0, "EMailForm", "EMailSender=portal@example.com", "EMailReceiver=office@example.com", "CheckFormEMail=-1", "NoBots=-1", "reCaptchaAPIKey=geheim");
			Filled(lID, 60);
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=", "txtWebPortalCmd=" + lID);
			Assert.Equal("Bitte geben Sie eine E-Mail-Adresse an.", moClient.oErrors.sErrText());
			// An address whose domain has no dot gets a message distinct from the one for an empty
			// address.
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=bert@example", "txtWebPortalCmd=" + lID);
			Assert.Equal("Bitte geben Sie eine gültige E-Mail-Adresse an.", moClient.oErrors.sErrText());
			// With a reCAPTCHA key set, an empty g-recaptcha-response leaves no error text here.
			// No mail results either, as the empty mailbox checked below shows.
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=bert@example.com", "g-recaptcha-response=", "txtWebPortalCmd=" + lID);
			Assert.Equal("", moClient.oErrors.sErrText());
			// Any value in the hidden EMailwf field marks the post as coming from a bot.
			Post("PageID=1", "EMailwf=bot@example.com", "Name=Bert", "EMailForm=bert@example.com", "g-recaptcha-response=tok", "txtWebPortalCmd=" + lID);
			Assert.Contains("verstecktes E-Mail Feld", moClient.oErrors.sErrText());
			// One second between render and post is too fast for the time validation.
			Filled(lID, 1);
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=bert@example.com", "g-recaptcha-response=tok", "txtWebPortalCmd=" + lID);
			Assert.Contains("Zeitvalidierung", moClient.oErrors.sErrText());
			Assert.Empty(Mails());
			// Backdating to 60 seconds again lets the same post pass every check.
			Filled(lID, 60);
			Post("PageID=1", "EMailwf=", "Name=Bert", "EMailForm=bert@example.com", "g-recaptcha-response=tok", "txtWebPortalCmd=" + lID);
			Assert.Equal("", moClient.oErrors.sErrText());
			string sMail = Assert.Single(Mails());
			Assert.Contains("From: portal@example.com\r\nTo: office@example.com\r\nSubject: EMail-Formular", sMail);
			// Fields appear in post order as name: value<br />, including the trap field and the
			// captcha token.
			Assert.Contains("EMailwf: <br />Name: Bert<br />EMailForm: bert@example.com<br />g-recaptcha-response: tok<br />\r\n", sMail);
			// The sent mail is also logged in tdMails with Sent=-1.
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM tdMails WHERE Sent=-1 AND MailTo='office@example.com'"));
		}

		// The token of the confirm link that a registration mails for sEMail
		private static string Token(string sEMail)
		{
			// Protects the UTF-8 bytes with MachineKey under the purpose FormNewsletterAdd and
			// URL-token-encodes them. The result is only accepted where the same machine key and
			// purpose unprotect it.
			return System.Web.HttpServerUtility.UrlTokenEncode(System.Web.Security.MachineKey.Protect(Encoding.UTF8.GetBytes(sEMail), "FormNewsletterAdd"));
		}

		/// <summary>
		/// Seeds address 7 with its contact 8, both with NoNewsletters=-1, the opted-out state that
		/// a confirmation clears. The login and unsubscribe tests rely on these IDs.
		/// </summary>
		private static void Subscriber()
		{
			Exec("INSERT INTO tdAddresses (AddressID, EMail, NoNewsletters) VALUES (7, 'firma@example.com', -1)");
			Exec("INSERT INTO tdContacts (ContactID, AddressID, EMail, NoNewsletters) VALUES (8, 7, 'eva@example.com', -1)");
		}

		[Fact]
		public void NewsletterAddRendersInputOrHiddenAddressOfLoggedInUser()
		{
			// An anonymous visitor gets a text input for the address. Once logged in, the form
			// carries the address hidden instead and renders no text input.
			int lID = Element(1, 0, "FormNewsletterAdd", "ClassInput=in");
			Text(lID, "Placeholder", "Ihre E-Mail");
			string sHTML = Get("PageID=1");
			// The form posts back with Confirm=0 and a hidden Page=Registration, the same values
			// the registration tests post.
			Assert.Contains("<form method=\"post\"   action=\"portal.aspx?PageID=1&Confirm=0\"><input type=\"hidden\" name=\"Page\" value=\"Registration\"><input type=\"text\" name=\"EMail\"  class=\"in\"  placeholder=\"Ihre E-Mail\" >", sHTML);
			Assert.Contains("value=\"Abonnieren\"  id=\"frm_submit_" + lID + "\" ><input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + lID + "\" ></form>", sHTML);
			Subscriber();
			// Logs in address 7 and contact 8. The hidden value that follows is the contact's
			// address, not the address record's.
			LogInInfo.gbLogIn(moClient, 7, 8, 0, 0);
			sHTML = Get("PageID=1");
			Assert.Contains("<input type=\"hidden\" name=\"EMail\" value=\"eva@example.com\">", sHTML);
			Assert.DoesNotContain("type=\"text\"", sHTML);
		}

		[Fact]
		public void NewsletterAddRegistrationMailsConfirmLinkThatSubscribesKnownContact()
		{
			Subscriber();
			// ConfirmPageID=2 is where a confirmed link redirects, and NewsletterTypeID=3 is the
			// newsletter the confirmation subscribes to.
			int lID = Element(1, 0, "FormNewsletterAdd", "MailTemplateID=1", "NewsletterTypeID=3", "CheckExists=-1", "ConfirmPageID=2");
			Exec("INSERT INTO tdMailTemplates (MailTemplateID, MailTemplateFrom) VALUES (1, 'news@example.com')");
			Exec("INSERT INTO tdMailTemplateTexts (MailTemplateID, Subject, TemplateText) VALUES (1, 'Bitte bestätigen', 'Für $ShopNewsletterConfirmEMail$: $ShopNewsletterConfirmLink$')");
			// The plus sign checks that the link encodes + as %2B and @ as %40.
			Exec("UPDATE tdContacts SET EMail='eva+news@example.com'");
			Post("PageID=1&Confirm=0", "Page=Registration", "EMail=eva+news@example.com", "txtWebPortalCmd=" + lID);
			string sMail = Assert.Single(Mails());
			// The link is cut out of the mail with a pattern whose token part allows only word
			// characters and hyphens, the URL-token alphabet. The pattern also fixes the parameter
			// order EMail, Token, OriginInfo, ElementID.
			string sLink = Regex.Match(sMail, @"portal\.aspx\?PageID=1&EMail=eva%2Bnews%40example\.com&Token=[\w-]+&OriginInfo=-1&ElementID=" + lID).Value;
			Assert.Contains("From: news@example.com\r\nTo: eva+news@example.com\r\nSubject: Bitte bestätigen", sMail);
			Assert.Contains("Für eva+news@example.com: " + sLink, sMail);
			// without the mailed token the link confirms nothing
			Get("PageID=1&EMail=eva%2Bnews%40example.com&OriginInfo=-1&ElementID=" + lID);
			Assert.Equal(-1L, Scalar("SELECT NoNewsletters FROM tdContacts"));
			// Substring(12) drops the 12 characters of "portal.aspx?", leaving only the query
			// string to request.
			Get(sLink.Substring(12));
			Assert.Equal("portal.aspx?PageID=2", msRedirect);
			// Confirming clears NoNewsletters on both the address and the contact and sets both
			// registration states to 1.
			Assert.Equal("0|0|1|1", Scalar("SELECT A.NoNewsletters || '|' || C.NoNewsletters || '|' || A.NewsletterRegistrationState || '|' || C.NewsletterRegistrationState FROM tdAddresses A, tdContacts C"));
			// A single receiver row ties newsletter type 3 to address 7 and contact 8.
			Assert.Equal("3/7/8", Scalar("SELECT group_concat(NewsletterID || '/' || AddressID || '/' || ContactID) FROM tdNewsletterReceivers"));
			// The stored comment holds the template text with its placeholders unreplaced.
			Assert.StartsWith("Folgender Inhalt wurde bestätigt: Für $ShopNewsletterConfirmEMail$", Convert.ToString(Scalar("SELECT NewsletterRegistrationComment FROM tdContacts")));
		}

		[Fact]
		public void NewsletterConfirmOfUnknownAddressCreatesAddressCouponMailAndSalesContact()
		{
			// No address matches, so confirming creates one. MailTemplateID2 is the welcome mail,
			// and CouponID names the coupon whose number that mail carries.
			int lID = Element(1, 0, "FormNewsletterAdd", "MailTemplateID=1", "MailTemplateID2=2", "CouponID=5", "NewsletterTypeID=3", "AddressGroup=NL");
			// With the numbering template W-*, the first new address is numbered W-1. The other
			// two properties make the confirmation record a sales contact of type 4.
			Exec("INSERT INTO tdGeneralProperties (Name, Value) VALUES ('Template_WebshopAddressNumber', 'W-*'), ('NewsletterContactCreate', '-1'), ('NewsletterContactType', '4')");
			Exec("INSERT INTO tdCoupons (CouponID) VALUES (5)");
			Exec("INSERT INTO tdMailTemplates (MailTemplateID, MailTemplateFrom) VALUES (2, 'news@example.com')");
			Exec("INSERT INTO tdMailTemplateTexts (MailTemplateID, Subject, TemplateText) VALUES (1, 'Bestätigen', 'Link'), (2, 'Willkommen', 'Ihr Gutschein: $Gutscheinnummer$')");
			// The confirm link is built directly with a fresh token, so no registration mail is
			// sent; the only mail is the welcome mail.
			Get("PageID=1&EMail=neu@example.com&Token=" + Token("neu@example.com") + "&OriginInfo=-1&ElementID=" + lID);
			Assert.Equal("1|W-1|neu@example.com|NL|0|1|7400|1", Scalar("SELECT AddressID || '|' || AddressNumber || '|' || EMail || '|' || AddressGroup || '|' || NoNewsletters || '|' || NewsletterRegistrationState || '|' || NewsletterReferenceType || '|' || NewsletterReferenceID FROM tdAddresses"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM tdNewsletterReceivers WHERE NewsletterID=3 AND AddressID=1 AND ContactID=0"));
			// The sales contact's text is the text of template 1, the confirmation mail, here
			// 'Link'.
			Assert.Equal("1|Addresses|1|4|Newsletteranmeldung durch Double-Opt-In Verfahren bestätigt|Link", Scalar("SELECT AddressID || '|' || ReferenceType || '|' || ReferenceID || '|' || ContactType || '|' || ContactDesc || '|' || ContactDescText FROM tdSalesContacts"));
			// A number of coupon 5 is issued to address 1 as both owner and sender, and the
			// welcome mail replaces $Gutscheinnummer$ with it.
			string sNumber = Convert.ToString(Scalar("SELECT CouponNumber FROM tdCouponNumbers WHERE CouponID=5 AND AddressID=1 AND SendAddressID=1"));
			string sMail = Assert.Single(Mails());
			Assert.Contains("To: neu@example.com\r\nSubject: Willkommen", sMail);
			Assert.Contains("Ihr Gutschein: " + sNumber, sMail);
		}

		[Fact]
		public void NewsletterAddRefusesBadAddressBotsAndUnknownCoupon()
		{
			// CouponID=9 has no row in tdCoupons, so confirming cannot issue a number and sends no
			// welcome mail.
			int lID = Element(1, 0, "FormNewsletterAdd", "MailTemplateID=1", "NoBots=-1", "MailTemplateID2=2", "CouponID=9");
			Exec("INSERT INTO tdMailTemplateTexts (MailTemplateID, Subject, TemplateText) VALUES (1, 'Bestätigen', '$ShopNewsletterConfirmLink$'), (2, 'Willkommen', '$Gutscheinnummer$')");
			Filled(lID, 60);
			// An address without @ is refused with its own message.
			Post("PageID=1&Confirm=0", "EMailwf=", "Page=Registration", "EMail=ohne-at.example.com", "txtWebPortalCmd=" + lID);
			Assert.Equal("Bitte tragen Sie eine gültige E-Mail Adresse ein", moClient.oErrors.sErrText());
			Filled(lID, 60);
			Post("PageID=1&Confirm=0", "EMailwf=x@example.com", "Page=Registration", "EMail=udo@example.com", "txtWebPortalCmd=" + lID);
			Assert.Contains("verstecktes E-Mail Feld", moClient.oErrors.sErrText());
			// Two seconds is still too fast for the time validation.
			Filled(lID, 2);
			Post("PageID=1&Confirm=0", "EMailwf=", "Page=Registration", "EMail=udo@example.com", "txtWebPortalCmd=" + lID);
			Assert.Contains("Zeitvalidierung", moClient.oErrors.sErrText());
			// Even a valid token fails on the coupon, leaving the mailbox empty.
			Get("PageID=1&EMail=udo@example.com&Token=" + Token("udo@example.com") + "&OriginInfo=-1&ElementID=" + lID);
			Assert.Equal("Es konnte keine neue Gutscheinnummer ermittelt werden", moClient.oErrors.sErrText());
			Assert.Empty(Mails());
		}

		[Fact]
		public void NewsletterRemoveUnsubscribesTypeAndRecordsSalesContact()
		{
			Subscriber();
			// Contact 8 receives newsletters 1 and 2, and the address alone receives newsletter 1.
			Exec("INSERT INTO tdNewsletterReceivers (NewsletterID, AddressID, ContactID) VALUES (1, 7, 8), (1, 7, 0), (2, 7, 8)");
			// NewsletterTypeID picks the newsletter that is dropped, and TargetPageID sets the
			// form's action page. CreateSalesContact records the removal as a sales contact with
			// the given type and description.
			int lID = Element(1, 0, "FormNewsletterRemove", "NewsletterTypeID=1", "TargetPageID=3", "CreateSalesContact=-1", "SalesContactDesc=Abgemeldet", "SalesContactType=6");
			Assert.Contains("<form method=\"post\" action=\"portal.aspx?PageID=3&Confirm=0\"><input type=\"text\" name=\"EMail\" ><input type=\"submit\"  value=\"Abbestellen\" ><input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + lID + "\" ></form>", Get("PageID=1"));
			// Both records start out receiving newsletters, so the change made by the removal is
			// visible.
			Exec("UPDATE tdAddresses SET NoNewsletters=0; UPDATE tdContacts SET NoNewsletters=0");
			Post("PageID=3&Confirm=0", "EMail=ohne-at", "txtWebPortalCmd=" + lID);
			Assert.Equal("Bitte tragen Sie eine gültige E-Mail Adresse ein", moClient.oErrors.sErrText());
			// A refused address removes no receiver rows.
			Assert.Equal(3L, Scalar("SELECT COUNT(*) FROM tdNewsletterReceivers"));
			Post("PageID=3&Confirm=0", "EMail=eva@example.com", "txtWebPortalCmd=" + lID);
			// Unsubscribing by the contact's address sets NoNewsletters only on the contact and
			// deletes only its type 1 row. The address's own row and the contact's type 2 row
			// remain.
			Assert.Equal("0|-1", Scalar("SELECT A.NoNewsletters || '|' || C.NoNewsletters FROM tdAddresses A, tdContacts C"));
			Assert.Equal("1/7/0,2/7/8", Scalar("SELECT group_concat(NewsletterID || '/' || AddressID || '/' || ContactID) FROM tdNewsletterReceivers"));
			// The sales contact's text is the address that unsubscribed.
			Assert.Equal("6|Abgemeldet|eva@example.com", Scalar("SELECT ContactType || '|' || ContactDesc || '|' || ContactDescText FROM tdSalesContacts"));
		}
	}
}
