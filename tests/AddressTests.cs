/*
 * Tests for the address registration form, driven through requests to page 1 and checked against
 * the rows it writes, the HTML it returns and the mails it sends. Form creates the form element
 * and keeps its ID in mlForm, and Register posts to it with that ID in txtWebPortalCmd, so Form
 * must run before Register. Seed supplies the template customer, attributes, titles, sectors, the
 * event and the mail templates that several tests build on, and every row it writes gets ID 100 or
 * lower, so new addresses start at 101. Count and Scalar read the results back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using dorrador.BusinessTasks.Base.Attributes;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The address registration form (AddressForm) and its industry sectors.
	/// </summary>
	public class AddressTests : PortalTest
	{
		/// <summary>
		/// Element ID of the AddressForm created by Form; Register sends it as the command value,
		/// so it is only valid after Form.
		/// </summary>
		private int mlForm;

		private void Form(params string[] asProps)
		{
			// Creates the form at the top level of page 1 (parent 0) with the given "Name=Value"
			// properties.
			mlForm = Element(1, 0, "AddressForm", asProps);
		}

		// Posts the registration (the command field last, as the form draws it)
		private string Register(params string[] asFields)
		{
			// The form's element ID in txtWebPortalCmd selects which element handles the post; it
			// is appended after all the field values.
			return Post("PageID=1", asFields.Concat(new[] { "txtWebPortalCmd=" + mlForm }).ToArray());
		}

		// A page that shows a text
		private void PageText(int lPageID, string sText)
		{
			// Puts an ActiveText element on the given page so a test can recognise that page by
			// its text.
			Text(Element(lPageID, 0, "ActiveText"), "Text", sText);
		}

		private static long Count(string sTable, string sWhere = "1=1", params object[] aoParams)
		{
			return Convert.ToInt64(Scalar("SELECT COUNT(*) FROM " + sTable + " WHERE " + sWhere, aoParams));
		}

		[Fact]
		public void IndustrySectorsInListsAndStoredOnesTicked()
		{
			// Group A holds sectors 1 to 3 and group B holds Bank, which must not appear because
			// the element is limited to group A.
			Exec("INSERT INTO tdIndustrySectors (SectorID, SectorDesc, GroupName) VALUES (1,'Handel','A'),(2,'Bau','A'),(3,'IT','A'),(4,'Bank','B')");
			// Address 7 already has sector 3 stored, which shows once the edit form mode and the
			// login are set below.
			Exec("INSERT INTO tdAddressSectors (AddressID, IndustrySectorID) VALUES (7, 3)");
			int lID = Element(1, 0, "AddressIndustrySectors", "SectorGroup=A", "MaxListItemCount=2", "ClassList=sec");
			string sHTML = Get("PageID=1");
			// With MaxListItemCount=2 the three group A sectors go into two lists of at most two
			// items each, so splitting on the list's opening tag gives three parts and 3 - 1 = 2
			// lists.
			Assert.Equal(2, sHTML.Split(new[] { "<ul id=\"AddressIndustrySectors" + lID + "\"  class=\"sec\" >" }, StringSplitOptions.None).Length - 1);
			// Bau closes a list, so the lists break after two items.
			Assert.Contains("<li ><input type=\"checkbox\" name=\"wfAddressIndustrySector_2\" /><span>Bau</span></li></ul>", sHTML);
			// Replacing "checked" with "Bank" makes one assertion prove both that Bank is missing
			// and that no box is ticked while nobody is logged in.
			Assert.DoesNotContain("Bank", sHTML.Replace("checked", "Bank"));

			// UseForAddressEditForm makes the element show the stored sectors of the logged-in
			// address.
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'UseForAddressEditForm', '-1')", lID);
			// The first argument, 7, matches the address that holds sector 3.
			LogInInfo.gbLogIn(moClient, 7, 0, 0, 0);
			sHTML = Get("PageID=1");
			// A ticked sector is preceded by a hidden field with value false under the same name,
			// so a post made after unticking it still carries a value.
			Assert.Contains("<input type=\"hidden\" name=\"wfAddressIndustrySector_3\" value=\"false\" /><input type=\"checkbox\" name=\"wfAddressIndustrySector_3\"  checked />", sHTML);
			// A sector the address does not have is drawn unticked and without the hidden field.
			Assert.Contains("<input type=\"checkbox\" name=\"wfAddressIndustrySector_1\" />", sHTML);
		}

		[Fact]
		public void FormRendersChildrenBotTrapCaptchaAndErrorOfFailedPost()
		{
			// NoBots draws the hidden EMailwf field and starts the timing check; Check_LastName
			// makes LastName mandatory, CheckLen_LastName asks for at least 3 characters, and
			// CheckEMail validates the address.
			Form("NoBots=-1", "reCaptchaAPIKey=k", "Class=reg", "Check_LastName=LastName", "CheckLen_LastName=3", "CheckEMail=-1");
			Text(mlForm, "CmdSend", "Registrieren");
			Element(1, mlForm, "FormInput", "DataField=LastName");
			Element(1, mlForm, "FormLabel", "DataField=ErrorText");
			Element(1, mlForm, "FormReCaptchaV2", "HTMLKey=site");
			string sHTML = Get("PageID=1");
			// The form posts multipart data back to the same page, wrapped in a div that has the
			// form's ID and its Class.
			Assert.Contains("<div id=\"AddressForm" + mlForm + "\" class=\"reg\">\r\n<form id=\"frmAddressForm" + mlForm + "\" enctype=\"multipart/form-data\" method=\"post\" action=\"portal.aspx?PageID=1\">", sHTML);
			// Honeypot field: it is hidden from people, so only a bot would fill it in.
			Assert.Contains("name=\"EMailwf\" style=\"display: none;\"", sHTML);
			Assert.Contains("name=\"LastName\" value=\"\"", sHTML);
			Assert.Contains("<input type=\"submit\" value=\"Registrieren\" id=\"frm_submit_" + mlForm + "\"", sHTML);
			// The command field closes the form, carrying the form's element ID.
			Assert.Contains("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlForm + "\" ></form></div>", sHTML);

			// a post within 3 seconds of drawing is refused as a bot
			sHTML = Register("EMailwf=", "LastName=Huber", "EMail=a@b.de", "g-recaptcha-response=t");
			// The error ("request too fast or too slow") is shown on the redrawn form.
			Assert.Contains("Anfrage zu schnell oder zu langsam.</span>", sHTML);
			// The redrawn form keeps the value that was posted.
			Assert.Contains("name=\"LastName\" value=\"Huber\"", sHTML);
			// Moving the stored draw time 5 seconds back lets the following posts pass the timing
			// check, so each one stops at its own error.
			ClientValues.gbSetClientValue(moClient, "wfTS_" + mlForm, DateTime.Now.AddSeconds(-5).Ticks);
			// A filled honeypot field is refused even with valid data.
			Assert.Contains("Es wurde eine verstecktes EMail Feld befüllt.", Register("EMailwf=x@y.de", "LastName=Huber", "EMail=a@b.de", "g-recaptcha-response=t"));
			// A LastName of a single space counts as empty.
			Assert.Contains(">Bitte geben Sie einen Wert für das Feld Nachname an.</span>", Register("EMailwf=", "LastName= ", "EMail=a@b.de", "g-recaptcha-response=t"));
			// "Hu" has 2 characters, one short of CheckLen_LastName=3.
			Assert.Contains(">Bitte geben Sie im Feld Nachname mindestens 3 Zeichen an.</span>", Register("EMailwf=", "LastName=Hu", "EMail=a@b.de", "g-recaptcha-response=t"));
			// "a@b" has no domain part and fails the e-mail check.
			Assert.Contains(">Die angegebene E-Mail Adresse ist nicht gültig.</span>", Register("EMailwf=", "LastName=Huber", "EMail=a@b", "g-recaptcha-response=t"));
			// None of the refused posts created an address.
			Assert.Equal(0, Count("tdAddresses"));
		}

		// A template customer (with conditions, division data and attributes), titles, sectors, attributes, an event and two mail templates
		private void Seed()
		{
			// Address 100 is the highest ID seeded, so the first registered address becomes 101.
			Exec("INSERT INTO tdAddresses (AddressID, Name1) VALUES (100, 'Vorlage')");
			// Template customer 50 holds CustomerType 3 and Taxation 2, which a new customer takes
			// over.
			Exec("INSERT INTO tdCustomers (CustomerID, CustomerNumber, AddressID, CustomerType, Taxation) VALUES (50, 'V1', 100, 3, 2)");
			Exec("INSERT INTO tdTemplateCustomers (CustomerID) VALUES (50)");
			// One payment, one shipment and one division row for the template; they are copied to
			// each new customer.
			Exec("INSERT INTO tdCustomerPaymentConditions VALUES (7, 50); INSERT INTO tdCustomerShipmentConditions VALUES ('Post', 50); INSERT INTO tdCustomerDivisionData VALUES (50, 1)");
			// Newsletter has type 4 and is posted as a checkbox; Quelle and Rabatt have type 0.
			Exec("INSERT INTO tdAttributes VALUES ('Newsletter', 4), ('Quelle', 0), ('Rabatt', 0)");
			// The template address's attributes: Quelle is overridden by the post, Rabatt is
			// carried over unchanged.
			AttributeFields.gbSetAttributeValue(moClient, 1000, 100, "Quelle", "Vorlage");
			AttributeFields.gbSetAttributeValue(moClient, 1000, 100, "Rabatt", "5");
			// Title Herr with its letter salutation and contact name patterns.
			Exec("INSERT INTO tdAddressTitles VALUES ('Herr', '$ContactTitle$ Sehr geehrter Herr $ContactLastName$', 'Herr $ContactFirstName$ $ContactLastName$')");
			Exec("INSERT INTO tdIndustrySectors (SectorID, SectorDesc) VALUES (1, 'Handel'), (2, 'Bau')");
			Exec("INSERT INTO tdCRMEvents (CRMEventID, CRMEventName, CRMEventCity, CRMEventDate) VALUES (5, 'Messe', 'Bern', '2027-03-01 10:00:00')");
			// Template 10 has a fixed recipient; 11 and 12 have none, and their mails go to the
			// registering e-mail address.
			Exec("INSERT INTO tdMailTemplates (MailTemplateID, MailTemplateFrom, MailTemplateTo) VALUES (10, 'shop@shop.de', 'office@shop.de'), (11, 'shop@shop.de', ''), (12, 'shop@shop.de', '')");
			Exec("INSERT INTO tdMailTemplateTexts (MailTemplateID, LanguageID, Subject, TemplateText) VALUES (10, 'DE', 'Neue Registrierung', 'Neu:'), "
				+ "(11, 'DE', 'Willkommen', 'Kennwort $Password$ für $Login_PWDMailEmail$, $CRMEventName$ in $CRMEventCity$'), (12, 'DE', 'Bitte bestätigen', 'Link: $RegistrationConfirmLink$ für $LastName$')");
		}

		/// <summary>
		/// A complete registration for Max Huber: matching e-mail and password pairs, forum nick,
		/// sales contact text, sector 2 ticked and two attributes.
		/// </summary>
		private static readonly string[] masMax = { "AddrTitle=Herr", "FirstName=Max", "LastName=Huber", "Street=Gasse 1", "PostalCode=3000", "City=Bern", "Country=CH",
			"EMail=max@huber.ch", "EMailCheck=max@huber.ch", "PortalPwd=Geheim123", "PortalPwdCheck=Geheim123", "ForumNick=maxh", "SalesContactText=Bitte Katalog",
			"wfAddressIndustrySector_2=on", "Attr_Newsletter=on", "Attr_Quelle=Messe" };

		[Fact]
		public void SubmitCreatesAddressContactCustomerLoginAndMore()
		{
			Seed();
			// The address number pattern A-* numbers new addresses A-1, A-2 and so on.
			Exec("INSERT INTO tdGeneralProperties (Name, Value) VALUES ('Template_WebshopAddressNumber', 'A-*')");
			Form("CheckEMail=-1", "CheckPwd=-1", "CheckPwdSecurity=-1", "Check_LastName=LastName", "CreateCustomer=-1", "CreateProspect=-1", "ProspectGroup=Web",
				"SetPortalAccess=-1", "PortalAccessGroup=3", "CreateForumData=-1", "CreateSalesContact=-1", "SalesContactType=4", "CreateTaskUser=anna",
				"CreateTaskDesc=Neu: $1", "MailTemplateInfo=10", "MailTemplate=11", "CRMEventID=5", "AttachCRMEventICS=-1", "CRMEventICSOrganizer=Shop", "TargetPageSuccess=2");
			Text(mlForm, "InfoTextSuccess", "Danke für Ihre Registrierung");
			Element(2, 0, "InfoText");
			// Success shows InfoTextSuccess on page 2 through its InfoText element.
			Assert.Contains("Danke für Ihre Registrierung", Register(masMax));
			// A second, company registration with no title, first name or nick.
			Register("Name1=Bau AG", "LastName=Meier", "City=Thun", "EMail=m@bau.ch", "PortalPwd=Kennwort9", "PortalPwdCheck=Kennwort9");

			// Without Name1, Name1 takes the last name and Name2 the first name, and the address
			// is private (-1); the salutation starts with a space because $ContactTitle$ resolves
			// to nothing.
			Assert.Equal("A-1|Huber, Max - Bern|Huber|Max|-1|-1| Sehr geehrter Herr Huber", Scalar("SELECT AddressNumber||'|'||Matchcode||'|'||Name1||'|'||Name2||'|'||IsPrivateAddress||'|'||CMSEntry||'|'||FormOfAddress FROM tdAddresses WHERE AddressID=101"));
			// A posted Name1 makes a company address (IsPrivateAddress 0) whose matchcode is the
			// name and the city.
			Assert.Equal("A-2|Bau AG, Thun|0", Scalar("SELECT AddressNumber||'|'||Matchcode||'|'||IsPrivateAddress FROM tdAddresses WHERE AddressID=102"));
			// The contact number is the address number plus ".1".
			Assert.Equal("A-1.1|Huber, Max|Herr Max Huber|max@huber.ch|-1|-1", Scalar("SELECT ContactNumber||'|'||Matchcode||'|'||ContactName||'|'||EMail||'|'||MainContact||'|'||CMSEntry FROM tdContacts WHERE AddressID=101"));
			Assert.Equal(2L, Scalar("SELECT IndustrySectorID FROM tdAddressSectors WHERE AddressID=101"));
			// Newsletter "on" is stored as -1, the posted Quelle "Messe" replaces the template's
			// "Vorlage", and Rabatt 5 is copied from address 100.
			Assert.Equal("-1|Messe|5", Scalar("SELECT Newsletter||'|'||Quelle||'|'||Rabatt FROM tdAttributeValues WHERE EntityID=1000 AND RecordID=101"));
			// Customer 51 follows template customer 50 and takes its CustomerType 3 and Taxation
			// 2; its number starts at 1.
			Assert.Equal("101|1|3|2", Scalar("SELECT AddressID||'|'||CustomerNumber||'|'||CustomerType||'|'||Taxation FROM tdCustomers WHERE CustomerID=51"));
			// Template 50 and both new customers each have one payment, shipment and division row:
			// 3 tables × 3 rows = 9.
			Assert.Equal(9L, Count("tdCustomerPaymentConditions") + Count("tdCustomerShipmentConditions") + Count("tdCustomerDivisionData", "DivisionNr=1"));
			Assert.Equal("Web", Scalar("SELECT ProspectGroup FROM tdProspects WHERE AddressID=101"));
			// The sum of 8 covers the login rows and the catalogue 3 memberships of both
			// registrations.
			Assert.Equal(8L, Count("tdCMSUsers") + Count("tdCMSUserCatalogMembers", "CatalogID=3"));
			var oPortalInfo = new PortalInfo { oClientInfo = moClient };
			// The password is checked for contact 1 (true) and for address 101 (false).
			Assert.True(LogInFunctions.gbCheckPWD(oPortalInfo, 1, true, "Geheim123") && LogInFunctions.gbCheckPWD(oPortalInfo, 101, false, "Geheim123"));
			// Contact 2 belongs to the company registration, whose password is Kennwort9.
			Assert.False(LogInFunctions.gbCheckPWD(oPortalInfo, 2, true, "Geheim123"));
			Assert.Equal("maxh", Scalar("SELECT ForumNick FROM tdForumMemberData WHERE AddressID=101 AND ContactID=1"));
			Assert.Equal("4|1|Bitte Katalog", Scalar("SELECT ContactType||'|'||ContactPartner||'|'||ContactDescText FROM tdSalesContacts WHERE AddressID=101"));
			// In CreateTaskDesc, $1 became the address number and matchcode, and the task opens
			// address 101.
			Assert.Equal("Neu: A-1 Huber, Max - Bern|anna|Addresses;101", Scalar("SELECT TaskDesc||'|'||UserName||'|'||TaskCommand FROM tdTasks WHERE TaskID=1"));
			// Both registrations were entered as participants of event 5.
			Assert.Equal(2L, Count("tdCRMEventParticipants", "CRMEventID=5"));
			// Without DirectLogin, registering does not log the user in.
			Assert.False(oPortalInfo.oLogInInfo.bLoggedIn);

			// Each registration sends an info mail and a welcome mail, 4 in all, with Max's two
			// first.
			string[] asMails = Mails();
			Assert.Equal(4, asMails.Length);
			Assert.Contains("To: office@shop.de", asMails[0]);
			// The info mail lists the posted fields after the template text; Telefon is empty
			// because no phone was posted.
			Assert.Contains("Telefon: <br>E-Mail: max@huber.ch<br>Anfrage: Bitte Katalog", asMails[0]);
			// The welcome mail fills in the password, the login e-mail and the event's name and
			// city.
			Assert.Matches("To: max@huber.ch[\\s\\S]*Kennwort Geheim123 für max@huber.ch, Messe in Bern", asMails[1]);
			// Attaching the event's ICS file left no row in tdDocuments.
			Assert.Equal(0L, Count("tdDocuments"));
		}

		[Fact]
		public void SubmitRefusesMismatchesWeakPasswordAndTakenNick()
		{
			Form("CheckEMail=-1", "CheckPwd=-1", "CheckPwdSecurity=-1", "CreateForumData=-1");
			Element(1, mlForm, "FormLabel", "DataField=ErrorText");
			// Nick maxh is already used by address 9.
			Exec("INSERT INTO tdForumMemberData (AddressID, ForumNick) VALUES (9, 'maxh')");
			// Each post differs from masMax in one field and must fail with that field's message.
			Assert.Contains(">Die angegebenen E-Mail Adressen stimmen nicht überein.<", Register(masMax.Select(s => s.Replace("EMailCheck=max@", "EMailCheck=moritz@")).ToArray()));
			Assert.Contains(">Die angegebenen Kennworte stimmen nicht überein.<", Register(masMax.Select(s => s.Replace("PortalPwdCheck=Geheim123", "PortalPwdCheck=Geheim124")).ToArray()));
			// Replacing "=Geheim123" changes both password fields to "geheim", which has fewer
			// than 8 characters and no digit.
			Assert.Contains(">Das Kennwort muss mindestens 8 Zeichen lang sein und Buchstaben und Ziffern enthalten.<", Register(masMax.Select(s => s.Replace("=Geheim123", "=geheim")).ToArray()));
			// The unchanged post passes the other checks and fails only on the nick taken by
			// address 9.
			Assert.Contains(">Der gewählte Mitgliedsname wurde bereits vergeben. Bitte wählen Sie einen anderen.<", Register(masMax));
			// No address or contact was written by any refused post.
			Assert.Equal(0L, Count("tdAddresses") + Count("tdContacts"));
		}

		[Fact]
		public void DuplicatesGoToTheirPageOrAreContinued()
		{
			Seed();
			PageText(3, "Sie sind schon registriert");
			// Address 1 has Max's last name, street, postal code and e-mail.
			Exec("INSERT INTO tdAddresses (AddressID, Name1, Street, PostalCode, EMail) VALUES (1, 'Huber', 'Gasse 1', '3000', 'max@huber.ch')");
			Form("DoubleCheck=1", "TargetPageDoubleCheck=3", "CreateCustomer=-1");
			// With DoubleCheck=1 the post matches address 1 and shows page 3.
			Assert.Contains("Sie sind schon registriert", Register(masMax));
			// Only template 100 and address 1 exist, so nothing new was created.
			Assert.Equal(2L, Count("tdAddresses"));
			Assert.Equal(0L, Count("tdContacts") + Count("tdCustomers", "CustomerID<>50"));

			// continued: the known address gets the contact, sectors, attributes, login and customer
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'DoubleCheckContinue', '-1')", mlForm);
			// DoubleCheckContinue makes the same post proceed with address 1.
			Register(masMax);
			Assert.Equal(2L, Count("tdAddresses"));
			// The contact is attached to address 1 instead of a new address.
			Assert.Equal("1|Huber, Max", Scalar("SELECT AddressID||'|'||Matchcode FROM tdContacts"));
			Assert.Equal(1L, Count("tdAddressSectors", "AddressID=1 AND IndustrySectorID=2"));
			Assert.Equal("Messe", Scalar("SELECT Quelle FROM tdAttributeValues WHERE RecordID=1"));
			Assert.Equal(1L, Count("tdCustomers", "AddressID=1"));
			Assert.True(LogInFunctions.gbCheckPWD(new PortalInfo { oClientInfo = moClient }, 1, true, "Geheim123"));

			// DoubleCheck 2 finds the address by name, street and postal code, and its contact by name
			Exec("UPDATE tdWPElementProps SET PropValue='2' WHERE ElementID=@p0 AND PropName='DoubleCheck'", mlForm);
			// Only the e-mail changes, so the match has to come from name, street and postal code.
			Register(masMax.Select(s => s.Replace("max@huber.ch", "max@neu.ch")).ToArray());
			Assert.Equal(2L, Count("tdAddresses"));
			// The contact was found by name and reused, and no second customer was created.
			Assert.Equal(1L, Count("tdContacts"));
			Assert.Equal(1L, Count("tdCustomers", "AddressID=1"));
		}

		[Fact]
		public void DoubleOptInKeepsDataUntilTheMailedLinkComesBack()
		{
			Seed();
			// Double opt-in: the data waits for 60 minutes, a confirmation mail is sent from
			// template 12, page 3 is shown, and the link returns to page 2.
			Form("UseDoubleOptIn=1", "DoubleOptInMailTemplate=12", "DoubleOptInConfirmPageID=3", "DoubleOptInReturnPageID=2", "DoubleOptInLifeTime=60", "CRMEventID=5", "MailTemplate=11");
			Text(mlForm, "InfoTextSuccess", "Registrierung bestätigt");
			Element(2, 0, "InfoText");
			Element(2, 0, "ErrText");
			PageText(3, "Bitte bestätigen Sie den Link");
			Assert.Contains("Bitte bestätigen Sie den Link", Register(masMax));
			// A second pending registration, Hofer, for the expired link case below.
			Register(masMax.Select(s => s.Replace("Huber", "Hofer").Replace("max@", "hofer@")).ToArray());
			// Only the template address exists until a link is confirmed.
			Assert.Equal(1L, Count("tdAddresses"));
			// A lifetime of 60 puts the expiry of both pending rows more than 59 minutes ahead.
			Assert.Equal(2L, Count("tsTempUnconfirmedAddresses", "ElementID=@p0 AND CRMEventID=5 AND ExpireDateTime>datetime('now', 'localtime', '+59 minutes')", mlForm));
			Assert.Contains("To: max@huber.ch", Mails()[0]);
			// Captures each confirmation link's query from the mails; "für H" matches both Huber
			// and Hofer, so asLinks[0] is Huber's and asLinks[1] Hofer's.
			string[] asLinks = Mails().Select(s => Regex.Match(s, @"Link: http://127\.0\.0\.1/portal\.aspx\?(PageID=2&RegistrationConfirmationInfo=\d+&ElementID=" + mlForm + ") für H").Groups[1].Value).ToArray();
			// Following the link creates the registration and shows the success text on page 2.
			Assert.Contains("Registrierung bestätigt", Get(asLinks[0]));
			Assert.Equal("Huber, Max - Bern|Herr Max Huber", Scalar("SELECT A.Matchcode||'|'||C.ContactName FROM tdAddresses A JOIN tdContacts C ON C.AddressID=A.AddressID"));
			// The event participation is made only when the link is confirmed.
			Assert.Equal(1L, Count("tdCRMEventParticipants", "CRMAddressID=101"));
			// The confirmed registration's pending row is deleted.
			Assert.Equal(0L, Count("tsTempUnconfirmedAddresses", "DataString LIKE '%max@huber%'"));
			// Mails 0 and 1 are the two confirmation mails, so the welcome mail is the third.
			Assert.Contains("Kennwort Geheim123 für max@huber.ch", Mails()[2]);
			// A second use of the same link is refused as already confirmed.
			Assert.Contains("Ihre Registrierung wurde bereits bestätigt.", Get(asLinks[0]));

			// an expired link is refused and dropped
			Exec("UPDATE tsTempUnconfirmedAddresses SET ExpireDateTime='2000-01-01 00:00:00'");
			// Hofer's link, now past its expiry, is refused.
			Assert.Contains("Der von Ihnen verwendete Bestätigungslink ist leider nicht mehr gültig.", Get(asLinks[1]));
			// Still only the template and Huber's address.
			Assert.Equal(2L, Count("tdAddresses"));
			// The expired pending row was removed as well.
			Assert.Equal(0L, Count("tsTempUnconfirmedAddresses"));
		}

		[Fact]
		public void DirectLoginLogsTheNewUserIn()
		{
			Seed();
			PageText(3, "Bitte melden Sie sich an");
			// DirectLogin logs in after registering, and DoubleCheckContinue lets a post matching
			// a known address proceed.
			Form("DirectLogin=-1", "CreateCustomer=-1", "DoubleCheck=1", "DoubleCheckContinue=-1");
			Element(1, mlForm, "FormLabel", "DataField=ErrorText");
			Register(masMax);
			LogInInfo oLogIn = new LogInInfo(moClient);
			// The new user is logged in with address 101, contact 1 and customer 51.
			Assert.Equal("101|1|51", oLogIn.lAddressID + "|" + oLogIn.lContactID + "|" + oLogIn.lCustomerID);

			// a known address can't log in directly: its own page, else the error on the form
			LogInInfo.gbLogIn(moClient, 0, 0, 0, 0);
			// The same data now matches address 101, and the form shows the error because no page
			// for this case is set.
			Assert.Contains("Ein direktes Anmelden am Portal ist leider nicht möglich", Register(masMax));
			// With TargetPageDoubleCheckLogIn set, the same case shows page 3.
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'TargetPageDoubleCheckLogIn', '3')", mlForm);
			Assert.Contains("Bitte melden Sie sich an", Register(masMax));
			// Neither refused post logged the user in.
			Assert.False(new LogInInfo(moClient).bLoggedIn);
		}

		[Fact]
		public void InsertingTheFormSetsItsDataSource()
		{
			// Inserting the form through the page request also stores its DataSource property.
			Get("PageID=1&InsertElement=AddressForm");
			Assert.Equal("Contacts", Scalar("SELECT PropValue FROM tdWPElementProps P JOIN tdWPElements E ON E.ElementID=P.ElementID WHERE ClassName='AddressForm' AND PropName='DataSource'"));
		}
	}
}
