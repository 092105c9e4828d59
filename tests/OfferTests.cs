/*
 * Tests the offer response form and the registration form of the portal. The constructor seeds
 * four offers, a user, a login as address 10, contact 20, customer 30, and an ErrText element so
 * that refusal messages appear in returned pages. Each test then adds a FormOrderResponse or
 * DorradorRegistrationForm element. Respond posts an action to the response form's own link, and
 * Rows joins the first column of a query with semicolons so multi-row results compare as one
 * string. One registration test talks to a separate host process over HTTP and kills it in a
 * finally block.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using Xunit;

namespace Tests
{
	public class OfferTests : PortalTest
	{
		/// <summary>
		/// ID of the FormOrderResponse element; each offer test sets it before calling Respond,
		/// which builds its link from it.
		/// </summary>
		private int mlForm;

		// Angebote 1 (gültig) und 3 (gültig, ohne Bearbeiter) der Adresse 10, 2 abgelaufen, 4 einer fremden Adresse
		public OfferTests()
		{
			// Dates are relative to today: 30 days ahead stays valid and yesterday is expired,
			// whenever the test runs.
			string sFuture = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"), sPast = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");
			// @p0 and @p1 bind sFuture and sPast in that order. Offer 3 has an empty UserName, so
			// it has no user of its own.
			Exec("INSERT INTO tdSalesOrders (OrderID, OrderNumber, AddressID, PortalOffer, ValidTo, Matchcode, Name1, OrderSumGross, CurrUnit, CustomerNumber, UserName) VALUES " +
				"(1, 'A-100', 10, -1, @p0, 'MUSTER', 'Muster GmbH', 1234.5, 'EUR', 'K-7', 'bert'), (2, 'A-101', 10, -1, @p1, 'MUSTER', 'Muster GmbH', 10, 'EUR', 'K-7', 'bert'), " +
				"(3, 'A-102', 10, -1, @p0, 'MUSTER', 'Muster GmbH', 99, 'EUR', 'K-7', ''), (4, 'A-103', 11, -1, @p0, 'ANDERE', 'Andere AG', 5, 'EUR', 'K-8', '')", sFuture, sPast);
			Exec("INSERT INTO tdUsers (UserName, EMail) VALUES ('bert', 'bert@firma.example')");
			LogInInfo.gbLogIn(moClient, 10, 20, 30, 0);
			// The ErrText element renders the command's error text into the page, which is where
			// Respond's returned HTML gets the refusal messages.
			Element(1, 0, "ErrText");
		}

		// Posts the response form to its ACTION link, as the buttons do
		private string Respond(int lOrderID, string sAction, string sText)
		{
			// The form's ACTION carries OrderID and ElementID in the query. The chosen button is
			// posted as the field action, with the values accept, decline or request.
			return Post($"PageID=1&OrderID={lOrderID}&ElementID={mlForm}", "ResponseText=" + sText, "action=" + sAction);
		}

		[Fact]
		public void OfferShowsButtonsAsItsStateAllows()
		{
			// DontDeclineAccpeted=-1 disables decline once the offer is accepted, as the title
			// checked after Respond shows.
			mlForm = Element(1, 0, "FormOrderResponse", "DontDeclineAccpeted=-1");
			Text(mlForm, "BtnAccept", "Annehmen");
			Element(1, mlForm, "FormInputLong", "DataField=ResponseText");
			string sHTML = Get("PageID=1&OrderID=1");
			// The FormInputLong child renders as an empty textarea named ResponseText inside the
			// form, the field that Respond posts.
			Assert.Matches($"ACTION=\"portal.aspx\\?PageID=1&OrderID=1&ElementID={mlForm}\" >.*<textarea .* name=\"ResponseText\" >\\s*</textarea>\\s*<div ", sHTML);
			Assert.Contains($"value=\"accept\" id=\"FormOrderResponse{mlForm}_Accept\" >Annehmen</button>", sHTML);
			Assert.Contains($"value=\"decline\" id=\"FormOrderResponse{mlForm}_Decline\" >", sHTML);
			Assert.Contains("value=\"request\"", sHTML);

			Respond(1, "accept", "");
			Assert.Contains("title=\"Das Angebot wurde bereits angenommen und kann nicht mehr abgelehnt werden\"  disabled=\"disabled\"", Get("PageID=1&OrderID=1"));
			// Offer 2 is expired, so its buttons render disabled with an expiry title.
			Assert.Contains("title=\"Das Angebot ist abgelaufen\"  disabled=\"disabled\" >", Get("PageID=1&OrderID=2"));
			// Offer 4 belongs to address 11, not the logged-in address 10. No form renders, and
			// the error text says the offer could not be found.
			Assert.DoesNotContain("<form", Get("PageID=1&OrderID=4"));
			Assert.Equal("Das Angebot konnte leider nicht ermittelt werden.", moClient.oErrors.sErrText());

			// The element already exists, so NoRequests goes straight into the property table; it
			// removes the request button.
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'NoRequests', '-1')", mlForm);
			Assert.DoesNotContain("value=\"request\"", Get("PageID=1&OrderID=3"));
		}

		[Fact]
		public void OfferResponseRecordsActionTaskContactAndRedirects()
		{
			// TaskUser and TaskForOrderUser make one task for the named user and, where the offer
			// has a user, one for that user. CreateContact with the Contact* numbers records a
			// sales contact whose result depends on the action. InfoMailToOrderUser adds the offer
			// user to the info mail's receivers.
			mlForm = Element(1, 0, "FormOrderResponse", "TaskUser=anna", "TaskForOrderUser=-1", "CreateContact=-1", "ContactType=3", "ContactTopic=4",
				"ContactResultAccept=5", "ContactResultRequest=6", "TargetPageSuccess=2", "InfoMailTo=verkauf@firma.example", "InfoMailToOrderUser=-1", "InfoMailFrom=portal@firma.example");
			// the offer's last day is valid to its end
			Exec("UPDATE tdSalesOrders SET ValidTo=@p0 WHERE OrderID=1", DateTime.Today.ToString("yyyy-MM-dd"));
			Respond(1, "accept", "Passt so");
			Assert.Equal("portal.aspx?PageID=2", msRedirect);
			// Offer 3 has no user, so its request yields a task only for TaskUser and a mail only
			// to the InfoMailTo receiver.
			Respond(3, "request", "Geht es günstiger?");

			// Accept is stored as action type 1 and request as 3. Each row records the logged-in
			// address, contact and customer.
			Assert.Equal("1|1|Passt so|10|20|30;3|3|Geht es günstiger?|10|20|30", Rows("SELECT OrderID || '|' || ActionType || '|' || RequestText || '|' || AddressID || '|' || ContactID || '|' || CustomerID FROM tdWPOfferActions ORDER BY EntryID"));
			Assert.Equal("anna|SalesOrders;1|Das Angebot A-100 wurde angenommen;bert|SalesOrders;1|Das Angebot A-100 wurde angenommen;anna|SalesOrders;3|Das Angebot A-102 wurde auf Rückfrage gestellt",
				Rows("SELECT UserName || '|' || TaskCommand || '|' || TaskDesc FROM tdTasks ORDER BY TaskID"));
			// The amount 1234.5 is written 1.234.50; the dots in the pattern match any character,
			// so another thousands separator would also pass.
			Assert.Matches("^Das Angebot A-100 über 1.234.50 EUR des Kunden MUSTER \\(K-7 - Muster GmbH\\)  wurde im Webportal am .* angenommen. Kommentar des Kunden: Passt so$", (string)Scalar("SELECT TaskText FROM tdTasks WHERE TaskID=1"));
			Assert.Equal("10|20|3|4|5|1;10|20|3|4|6|3", Rows("SELECT AddressID || '|' || ContactPartner || '|' || ContactType || '|' || ContactTopic || '|' || ContactResult || '|' || ReferenceSalesOrderID FROM tdSalesContacts ORDER BY ContactID"));
			Assert.EndsWith("Kommentar des Kunden: Geht es günstiger?", (string)Scalar("SELECT ContactDescText FROM tdSalesContacts WHERE ContactID=2"));
			string[] asMails = Mails();
			Assert.Equal(2, asMails.Length);
			// The accept mail goes to the configured receiver and to the offer user's address from
			// tdUsers, separated by a comma.
			Assert.Contains("From: portal@firma.example\r\nTo: verkauf@firma.example, bert@firma.example\r\nSubject: Das Angebot A-100 wurde angenommen\r\n", asMails[0]);
			Assert.Contains("To: verkauf@firma.example\r\nSubject: Das Angebot A-102 wurde auf Rückfrage", asMails[1]);
		}

		[Fact]
		public void OfferResponseRefusesWhatItsRulesForbid()
		{
			// ForceDeclineReason requires a text for declining. A request without text is refused
			// with no property asking for it.
			mlForm = Element(1, 0, "FormOrderResponse", "ForceDeclineReason=-1", "DontDeclineAccpeted=-1");
			Assert.Contains("Das Angebot ist bereits abgelaufen.", Respond(2, "accept", "ok"));
			Assert.Contains("Bitte geben Sie einen Grund an, warum Sie das Angebot ablehnen.", Respond(1, "decline", ""));
			Assert.Contains("Bitte geben Sie einen Text für Ihre Rückfrage an.", Respond(1, "request", ""));
			Assert.Contains("Das Angebot konnte leider nicht ermittelt werden.", Respond(4, "accept", ""));
			// Clearing the portal flag of offer 3 makes it unavailable, a message distinct from
			// not found.
			Exec("UPDATE tdSalesOrders SET PortalOffer=0 WHERE OrderID=3");
			Assert.Contains("Das Angebot steht nicht mehr zur Verfügung.", Respond(3, "accept", ""));
			// None of the refused responses is recorded.
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM tdWPOfferActions"));

			Respond(1, "accept", "");
			// After acceptance, a decline is refused even with a reason, leaving only the accept
			// row.
			Assert.Contains("Das Angebot wurde bereits angenommen und kann nicht mehr abgelehnt werden.", Respond(1, "decline", "zu teuer"));
			Assert.Equal("1", Rows("SELECT ActionType FROM tdWPOfferActions"));
		}

		[Fact]
		public void InsertingSetsButtonTextsAndDataSource()
		{
			// Inserting through the InsertElement parameter sets each element's DataSource
			// property and the three button texts.
			Get("PageID=1&InsertElement=FormOrderResponse");
			Get("PageID=2&InsertElement=DorradorRegistrationForm");
			// The ErrText placed by the constructor is left out of the comparison.
			Assert.Equal("FormOrderResponse|DataSource|SalesOrderOffers;DorradorRegistrationForm|DataSource|DorradorRegistration",
				Rows("SELECT ClassName || '|' || PropName || '|' || PropValue FROM tdWPElementProps P JOIN tdWPElements E ON E.ElementID=P.ElementID WHERE ClassName<>'ErrText' ORDER BY E.ElementID"));
			Assert.Equal("BtnAccept=Angebot annehmen;BtnDecline=Angebot ablehnen;BtnRequest=Rückfrage stellen", Rows("SELECT TextName || '=' || TextContent FROM tdWPElementTexts ORDER BY TextName"));
		}

		[Fact]
		public void RegistrationCallsTheServiceAndGoesToItsTargetPage()
		{
			// Page 4 hosts the second registration form. Pages 2 and 3 carry the success and
			// already-registered texts that the asserts look for.
			Exec("INSERT INTO tdWPPages (PageID, PortalID) VALUES (4, 1)");
			// RegistrationType 1 and 2 are the services named Demo and Team-ON in the tasks and
			// log. TargetPageExists is where a repeated registration lands.
			int lDemo = Element(1, 0, "DorradorRegistrationForm", "RegistrationType=1", "TargetPageSuccess=2", "TargetPageExists=3", "CheckAGB=-1");
			int lTeamOn = Element(4, 0, "DorradorRegistrationForm", "RegistrationType=2", "TargetPageSuccess=2", "TargetPageExists=3");
			Text(Element(2, 0, "ActiveText"), "Text", "Danke");
			Text(Element(3, 0, "ActiveText"), "Text", "Schon angemeldet");
			// The registration runs in a host process reached over HTTP at sHost. It is killed in
			// finally, so a failed assert does not leave it running.
			Process oHost = StartHost(out string sHost);
			try
			{
				Assert.Contains(">\r\nDanke<", Register(1, lDemo, "Alpha GmbH", "max@alpha.example", sHost));
				Assert.Contains(">\r\nDanke<", Register(1, lDemo, "Beta AG", "eva@beta.example", sHost));
				// Registering the same company and address again lands on the exists page and
				// still creates a task, marked as a repeated registration.
				Assert.Contains(">\r\nSchon angemeldet<", Register(1, lDemo, "Alpha GmbH", "max@alpha.example", sHost));
				Assert.Equal("Demo-Account Anmeldung;Demo-Account Anmeldung;Demo-Account Anmeldung (Erneute Anmeldung!)", Rows("SELECT TaskDesc FROM tdTasks ORDER BY TaskID"));
				Assert.Contains("Firma: Beta AG\r\nAnrede: Herr\r\nVorname: Max\r\nNachname: Muster\r\nEMail: eva@beta.example", (string)Scalar("SELECT TaskText FROM tdTasks WHERE TaskID=2"));

				Assert.Contains(">\r\nDanke<", Register(4, lTeamOn, "Gamma KG", "ina@gamma.example", sHost));
				// Polls up to 100 times, 100 ms apart (about 10 seconds), until the type 2 account
				// row appears. Only then is the repeated Team-ON post sent, since it expects the
				// account to exist.
				for (int i = 0; i < 100 && Scalar("SELECT AccountID FROM tdRegistrationAccounts WHERE AccountType=2") == null; i++)
					Thread.Sleep(100);
				Assert.Contains(">\r\nSchon angemeldet<", Register(4, lTeamOn, "Gamma KG", "ina@gamma.example", sHost));
			}
			finally
			{
				oHost.Kill();
			}
			// Team-ON registrations add no tasks; all three come from the Demo registrations.
			Assert.Equal(3L, Scalar("SELECT COUNT(*) FROM tdTasks"));
			// Every registration, repeated ones included, writes one log row with the service name
			// and the address.
			Assert.Equal("Demo Registrierung|max@alpha.example;Demo Registrierung|eva@beta.example;Demo Registrierung|max@alpha.example;Team-ON Registrierung|ina@gamma.example;Team-ON Registrierung|ina@gamma.example",
				Rows("SELECT LogText || '|' || LogInfo FROM tdWPLogResults ORDER BY LogID"));
		}

		[Fact]
		public void RegistrationFormRendersFieldsBotTrapAndSelfLockingButton()
		{
			// ClassButtonLock is the class the button switches to while the script submits. The
			// button is of type button, so the form submits only through mOnSubmitButtonClick.
			int lID = Element(1, 0, "DorradorRegistrationForm", "NoBots=-1", "ClassButton=btn", "ClassButtonLock=btn-wait");
			Element(1, lID, "FormInput", "DataField=Companyname");
			Text(lID, "CmdSend", "Testen");
			Assert.Matches($"<form id='frmDorradorRegistrationForm{lID}'.*<input ID=\"_T_EMail_T_{lID}\" type=\"EMail\" for=\"EMail\" name=\"EMailwf\" style=\"display: none;\"  /> <input type=\"text\" .* name=\"Companyname\"", Get("PageID=1"));
			Assert.Contains($"oBtn.setAttribute('class', 'btn-wait');  oBtn.setAttribute('value', 'Bitte warten ... ');  oBtn.setAttribute('disabled', 'disabled');  document.getElementById('frmDorradorRegistrationForm{lID}').submit(); }} </script>" +
				$"<input type=\"button\" id=\"btnDorradorRegistrationForm{lID}\" value=\"Testen\" class=\"btn\" onclick=\" mOnSubmitButtonClick(); \"><input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"{lID}\" ></form>", Get("PageID=1"));
		}

		[Fact]
		public void RegistrationRefusesIncompleteFormsAndBots()
		{
			// The ErrorText label puts the refusal messages into the returned page.
			int lID = Element(1, 0, "DorradorRegistrationForm", "RegistrationType=1", "TargetPageSuccess=2", "CheckAGB=-1", "NoBots=-1");
			Element(1, lID, "FormLabelSimple", "DataField=ErrorText");
			// This Get stores a fresh render timestamp, so the post that follows comes too fast.
			Get("PageID=1");
			Assert.Contains("Fehler innerhalb der Zeitvalidierung. Anfrage zu schnell oder zu langsam.", Register(1, lID, "Alpha GmbH", "max@alpha.example"));
			// Backdating by 10 seconds passes the time check, so the filled hidden field is what
			// refuses the next post.
			ClientValues.gbSetClientValue(moClient, "wfTS_" + lID, DateTime.Now.AddSeconds(-10).Ticks);
			Assert.Contains("Fehler innerhalb der Feldvalidierung. Es wurde eine verstecktes EMail Feld befüllt.", Post("PageID=1", "EMailwf=bot@x.example", "Companyname=X", "txtWebPortalCmd=" + lID));
			Assert.Contains("Bitte geben Sie einen Firmennamen an", Register(1, lID, "", "max@alpha.example"));
			// This post omits ReadAGB, the field Register sets to -1 to satisfy CheckAGB.
			Assert.Contains("Bitte akzeptieren Sie die AGBs und Datenschutzbestimmungen", Post("PageID=1", "Companyname=X", "Salutation=Frau", "Firstname=A", "Lastname=B", "EMail=a@b.example", "txtWebPortalCmd=" + lID));
			// RegistrationType 0 turns the service off.
			Exec("UPDATE tdWPElementProps SET PropValue='0' WHERE ElementID=@p0 AND PropName='RegistrationType'", lID);
			Assert.Contains("Zur Zeit ist dieser Registrierungsdienst nicht verfügbar.", Register(1, lID, "Alpha GmbH", "max@alpha.example"));
			// No refused post writes a task or a log row.
			Assert.Equal(0L, Scalar("SELECT (SELECT COUNT(*) FROM tdTasks) + (SELECT COUNT(*) FROM tdWPLogResults)"));
		}

		// Posts the registration form in this process, or to the host at sHost
		private string Register(int lPageID, int lElementID, string sCompany, string sEMail, string sHost = null)
		{
			// The field names match the registration form's DataFields, and ReadAGB=-1 satisfies
			// CheckAGB.
			string[] asForm = { "Companyname=" + sCompany, "Salutation=Herr", "Firstname=Max", "Lastname=Muster", "EMail=" + sEMail, "Password=geheim", "ReadAGB=-1", "PhoneNumber=0711 123", "txtWebPortalCmd=" + lElementID };
			if (sHost == null)
				return Post("PageID=" + lPageID, asForm);
			// For the host, each pair is split at its first = into a form collection, posted by
			// WebClient, and the response is read as UTF-8.
			var oForm = new NameValueCollection();
			foreach (string sField in asForm)
				oForm.Add(sField.Substring(0, sField.IndexOf('=')), sField.Substring(sField.IndexOf('=') + 1));
			using (var oWeb = new WebClient())
				return Encoding.UTF8.GetString(oWeb.UploadValues(sHost + "portal.aspx?PageID=" + lPageID, oForm));
		}

		private static string Rows(string sSql)
		{
			// Reads only the first column; Convert.ToString turns a DB null into an empty string,
			// and no rows give an empty result.
			return string.Join(";", DbAccess.gdtQuery(sSql).Rows.Cast<System.Data.DataRow>().Select(oRow => Convert.ToString(oRow[0])));
		}
	}
}
