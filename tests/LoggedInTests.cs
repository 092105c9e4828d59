/*
 * Drives the address, contact and partner-module forms as a logged-in portal user, by posting form
 * values to page 1 and then checking the database, the redirect target, the mails and the redrawn
 * HTML. The constructor seeds two addresses, each with one contact, and LogIn sets the session's
 * address and contact before the requests that need them. Form builds a form element with one
 * input per field and a separate error-text element that shows the forms' messages. Each post
 * names the form by its element ID in txtWebPortalCmd, so the ID returned by Form routes the
 * submission. Passwords are set and checked through LogInFunctions directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.FrontendApp.WebPortal.Base;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Forms of a logged-in user: AddressEditForm, ContactPartnerForm, PartnerSolutionForm.
	/// </summary>
	public class LoggedInTests : PortalTest
	{
		/// <summary>
		/// Address 1 with contact 5 is the user who logs in, and address 2 with contact 6 is the
		/// other partner that must stay untouched.
		/// </summary>
		public LoggedInTests()
		{
			Exec("INSERT INTO tdAddresses (AddressID, AddressNumber, Name1, EMail, Country) VALUES (1, 'A1', 'Alpha GmbH', 'info@alpha.de', 'DE'), (2, 'A2', 'Beta AG', 'info@beta.ch', 'CH')");
			Exec("INSERT INTO tdContacts (ContactID, AddressID, ContactNumber, FirstName, LastName, EMail) VALUES (5, 1, 'A1.1', 'Anna', 'Alt', 'anna@alpha.de'), (6, 2, 'A2.1', 'Bert', 'Bauer', 'bert@beta.ch')");
		}

		private void LogIn(int lAddressID, int lContactID = 0)
		{
			// An address ID of 0 means not logged in, as the guest test below relies on.
			LogInInfo.gbLogIn(moClient, lAddressID, lContactID, 0, 0);
		}

		// The form with an input for each field name, on page 1
		private static int Form(string sClass, string[] asFields, params string[] asProps)
		{
			// asProps passes straight to Element, so each entry is a Name=Value property of the
			// form.
			int lID = Element(1, 0, sClass, asProps);
			foreach (string sField in asFields)
				Element(1, lID, "FormInput", "DataField=" + sField);
			// The error text sits at the top level so that messages are drawn even when the form
			// itself is not.
			Element(1, 0, "ErrText");
			return lID;
		}

		[Fact]
		public void InsertingTheFormsSetsTheirDataSourceAndTaskText()
		{
			foreach (string sClass in new[] { "AddressEditForm", "ContactPartnerForm", "PartnerSolutionForm" })
				Get("PageID=2&InsertElement=" + sClass);
			// Ordering by ElementID keeps the data sources in the same order as the inserts above.
			Assert.Equal("Addresses,ContactPartner,PartnerSolution", Scalar("SELECT group_concat(PropValue) FROM (SELECT PropValue FROM tdWPElementProps WHERE PropName='DataSource' ORDER BY ElementID)"));
			Assert.Equal("Partnerlösung via Webportal eingereicht: $1", Scalar("SELECT PropValue FROM tdWPElementProps WHERE PropName='CreateTaskDesc'"));
		}

		[Fact]
		public void AddressEditFormShowsTheAddressOfItsOrigin()
		{
			// AddressOrigin=0 draws the logged-in address; the AddressPhone field is filled from
			// the address's PhoneNr.
			int lID = Form("AddressEditForm", new[] { "Name1", "AddressPhone" }, "AddressOrigin=0");
			Exec("UPDATE tdAddresses SET PhoneNr='0711 1' WHERE AddressID=1");
			// Before anyone logs in, the form is not drawn at all.
			Assert.DoesNotContain("<form", Get("PageID=1"));
			LogIn(1);
			string sHTML = Get("PageID=1");
			Assert.Contains("name=\"Name1\" value=\"Alpha GmbH\"", sHTML);
			Assert.Contains("name=\"AddressPhone\" value=\"0711 1\"", sHTML);
			Assert.Contains("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + lID + "\" >", sHTML);

			// This update sets every property of the form to '2', here only AddressOrigin, so the
			// address is now taken from the contact in the ContactID parameter, e.g. contact 6
			// gives address 2.
			Exec("UPDATE tdWPElementProps SET PropValue='2' WHERE ElementID=@p0", lID);
			Assert.Contains("value=\"Beta AG\"", Get("PageID=1&ContactID=6"));
			// The uploaded document is linked to that same address: the reference row with TypeID
			// 1 points at address 2.
			PostFile("PageID=1&ContactID=6", "Upload", "plan.txt", "Plan", "Name1=Beta AG", "action=save", "txtWebPortalCmd=" + lID);
			Assert.Equal(2L, Scalar("SELECT ReferenceID FROM tdDocumentReferences WHERE TypeID=1"));
		}

		[Fact]
		public void ContactPartnerFormShowsTheContactOfItsEditType()
		{
			// EditType=2 fills the inputs from the logged-in contact 5.
			int lID = Form("ContactPartnerForm", new[] { "FirstName", "ContactPhone" }, "EditType=2", "DataSource=ContactPartner");
			Exec("UPDATE tdContacts SET PhoneNr='0711 5' WHERE ContactID=5");
			LogIn(1, 5);
			string sHTML = Get("PageID=1");
			Assert.Contains("name=\"FirstName\" value=\"Anna\"", sHTML);
			Assert.Contains("name=\"ContactPhone\" value=\"0711 5\"", sHTML);
			// With EditType 0 the form is drawn for a new contact, so the fields are empty.
			Exec("UPDATE tdWPElementProps SET PropValue='0' WHERE ElementID=@p0 AND PropName='EditType'", lID);
			Assert.Contains("name=\"FirstName\" value=\"\"", Get("PageID=1"));
		}

		[Fact]
		public void PartnerSolutionFormShowsOnlyAModuleOfTheLoggedInAddress()
		{
			Exec("INSERT INTO tdPartnerModules (ModuleID, AddressID, ModuleName) VALUES (10, 1, 'Lager'), (11, 2, 'Kasse')");
			Form("PartnerSolutionForm", new[] { "ModuleName", "Name1" }, "Mode=1");
			LogIn(1, 5);
			// Module 10 belongs to address 1 and is shown together with the address's Name1 and a
			// hidden ModuleID.
			string sHTML = Get("PageID=1&ModuleID=10");
			Assert.Contains("name=\"ModuleName\" value=\"Lager\"", sHTML);
			Assert.Contains("name=\"Name1\" value=\"Alpha GmbH\"", sHTML);
			Assert.Contains("<input type=\"hidden\" name=\"ModuleID\" value=\"10\"></input>", sHTML);
			// Module 11 belongs to address 2, so only the message is drawn and no form.
			sHTML = Get("PageID=1&ModuleID=11");
			Assert.Contains("einem andren Partner (Adresse) zugeordnet", sHTML);
			Assert.DoesNotContain("<form", sHTML);
		}

		[Fact]
		public void AddressEditFormKeepsTheAddressOnAnEmptyRequiredFieldAndOnCancel()
		{
			// Check_Name1 makes Name1 required, and TargetPageCancel gives the page that cancel
			// redirects to.
			int lID = Form("AddressEditForm", new[] { "Name1" }, "Check_Name1=Name1", "TargetPageCancel=3");
			string[] asForm = { "Name1=", "EMail=info@alpha.de", "action=save", "txtWebPortalCmd=" + lID };
			// A guest gets no required-field message, because the post is refused before checking.
			Assert.DoesNotContain("Bitte", Post("PageID=1", asForm));
			LogIn(1);
			string sHTML = Post("PageID=1", asForm);
			Assert.Contains("Bitte geben Sie einen Wert für das Feld Name 1 an.", sHTML);
			Assert.Contains("name=\"Name1\" value=\"\"", sHTML);
			// The failed save leaves the address unchanged while the form redraws with the empty
			// value.
			Assert.Equal("Alpha GmbH", Scalar("SELECT Name1 FROM tdAddresses WHERE AddressID=1"));
			Post("PageID=1", "action=cancel", "txtWebPortalCmd=" + lID);
			Assert.Equal("portal.aspx?PageID=3", msRedirect);
			Assert.Contains("value=\"Alpha GmbH\"", Get("PageID=1"));
			// a form without an e-mail field saves
			Post("PageID=1", "Name1=Alpha AG", "action=save", "txtWebPortalCmd=" + lID);
			Assert.Equal("Alpha AG|info@alpha.de", Scalar("SELECT Name1 || '|' || EMail FROM tdAddresses WHERE AddressID=1"));
		}

		[Fact]
		public void ContactPartnerFormRefusesAGuestAnEmptyFieldAndAWrongPassword()
		{
			int lID = Form("ContactPartnerForm", new[] { "LastName" }, "EditType=2", "DataSource=ContactPartner", "Check_LastName=LastName");
			LogIn(1, 5);
			// The page is fetched once before the posts, so the form is drawn in the session
			// before its submissions.
			Get("PageID=1");
			Assert.Contains("Bitte geben Sie einen Wert für das Feld Nachname an.", Post("PageID=1", "LastName=", "txtWebPortalCmd=" + lID));
			LogInFunctions.gbSetPWD(null, 5, true, "geheim1");
			// A wrong old password is refused even though the new password and its repeat agree.
			Assert.Contains("Das angegebene Kennwort ist nicht korrekt.", Post("PageID=1", "LastName=Neu", "PortalPwdOld=falsch", "PortalPwd=neu", "PortalPwdCheck=neu", "txtWebPortalCmd=" + lID));
			LogIn(0);
			Assert.Contains("Sie sind nicht eingeloggt.", Post("PageID=1", "LastName=Ernst", "txtWebPortalCmd=" + lID));
			// Both original last names are still present, so none of the three refused posts saved
			// anything.
			Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM tdContacts WHERE LastName IN ('Alt', 'Bauer')"));
			Assert.True(LogInFunctions.gbCheckPWD(null, 5, true, "geheim1"));
		}

		[Fact]
		public void PartnerSolutionFormRefusesANamelessModuleAndAnotherAddressesModule()
		{
			// Module 11 belongs to address 2 with InternalState 1; the final check proves it stays
			// the only row and keeps that state.
			Exec("INSERT INTO tdPartnerModules (ModuleID, AddressID, ModuleName, InternalState) VALUES (11, 2, 'Kasse', 1)");
			int lID = Form("PartnerSolutionForm", new[] { "ModuleName" });
			LogIn(1, 5);
			Post("PageID=1", "ModuleName=", "action=save", "txtWebPortalCmd=" + lID);
			// The message is read from the next page load, after the refused post.
			Assert.Contains("Bitte geben Sie eine Bezeichnung für das neue Partnermodul an.", Get("PageID=1"));
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'Mode', '1')", lID);
			// With Mode=1 the posted ModuleID 11 picks a module of another address, so the save is
			// refused and the user is redirected back to page 1.
			Post("PageID=1", "ModuleName=Fremd", "action=save", "ModuleID=11", "txtWebPortalCmd=" + lID);
			Assert.Equal("portal.aspx?PageID=1", msRedirect);
			Assert.Contains("einem andren Partner (Adresse) zugeordnet", Get("PageID=1"));
			Assert.Equal("Kasse|1|1", Scalar("SELECT ModuleName || '|' || InternalState || '|' || COUNT(*) FROM tdPartnerModules"));
		}

		[Fact]
		public void AddressEditFormSavesAddressAttributesSectorsAndTaxation()
		{
			// TargetPageSuccess=2 is where a successful save redirects.
			int lID = Form("AddressEditForm", new[] { "Name1", "EMail", "EMailCheck", "AddressPhone", "Country" }, "TargetPageSuccess=2");
			Exec("INSERT INTO tdAttributes (AttributeName) VALUES ('Branche')");
			// Customer 30 with address 0 is a template; its row in the template table ties it to
			// the country AT.
			Exec("INSERT INTO tdCustomers (CustomerID, AddressID, EUVATNumber, Taxation) VALUES (20, 1, 'DE1', 1), (30, 0, '', 3)");
			Exec("INSERT INTO tdTemplateCustomers (CustomerID, Country, EUCountry) VALUES (30, 'AT', 0)");
			LogIn(1);
			// Attr_Branche fills the Branche attribute, and each checked
			// wfAddressIndustrySector_<id> box adds that sector to the address.
			Post("PageID=1", "Name1=Alpha KG", "EMail=neu@alpha.de", "EMailCheck=neu@alpha.de", "AddressPhone=0711 9", "Country=AT", "Attr_Branche=Handel", "wfAddressIndustrySector_3=on", "action=save", "txtWebPortalCmd=" + lID);
			Assert.Equal("portal.aspx?PageID=2", msRedirect);
			Assert.Equal("Alpha KG|neu@alpha.de|0711 9|AT", Scalar("SELECT Name1 || '|' || EMail || '|' || PhoneNr || '|' || Country FROM tdAddresses WHERE AddressID=1"));
			Assert.Equal("Handel", Scalar("SELECT Branche FROM tdAttributeValues WHERE EntityID=1000 AND RecordID=1"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM tdAddressSectors WHERE AddressID=1 AND IndustrySectorID=3"));
			// The new country AT matches template customer 30, so its Taxation 3 replaces the 1 of
			// the address's customer 20.
			Assert.Equal(3L, Scalar("SELECT Taxation FROM tdCustomers WHERE CustomerID=20"));
			// Address 2 is unchanged, so the save touched only the logged-in address.
			Assert.Equal("Beta AG", Scalar("SELECT Name1 FROM tdAddresses WHERE AddressID=2"));
		}

		[Fact]
		public void AddressEditFormRefusesAChangedEMailThatItsRepeatDoesNotMatch()
		{
			int lID = Form("AddressEditForm", new[] { "EMail" });
			LogIn(1);
			// The repeat field does not match the new e-mail, so neither the address nor the
			// uploaded file is saved.
			PostFile("PageID=1", "Upload", "plan.txt", "Plan", "Name1=Alpha KG", "EMail=neu@alpha.de", "EMailCheck=alt@alpha.de", "action=save", "txtWebPortalCmd=" + lID);
			Assert.Contains("Die angegebenen E-Mail Adressen stimmen nicht überein.", Get("PageID=1"));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM tdDocumentReferences"));
			Assert.Equal("Alpha GmbH|info@alpha.de", Scalar("SELECT Name1 || '|' || EMail FROM tdAddresses WHERE AddressID=1"));
		}

		[Fact]
		public void ContactPartnerFormAddsAContactWithPortalAccessTaskAndMails()
		{
			// No EditType is given, so the post creates a new contact under the logged-in address,
			// with portal access, a task and two mails driven by these properties.
			int lID = Form("ContactPartnerForm", new[] { "LastName" }, "DataSource=ContactPartner", "CheckPwd=1", "SetPortalAccess=1", "PortalAccessGroup=7", "AllowedPermissions=8",
				"CreateTaskUser=vertrieb", "CreateTaskDesc=Neu: $1", "MailTemplate=1", "MailTemplateInfo=2", "TargetPageSuccess=2", "RedirectToTargetPage=1");
			// Of the two posted permissions, only catalog 8 matches AllowedPermissions=8; catalog
			// 9 is not granted.
			Exec("INSERT INTO tdCMSUserCatalogs (CatalogID, CatalogName) VALUES (8, 'Downloads'), (9, 'Preise')");
			// Template 1 has no fixed recipient and goes to the new contact, while template 2 goes
			// to its own recipient.
			Exec("INSERT INTO tdMailTemplates (MailTemplateID, MailTemplateFrom, MailTemplateTo) VALUES (1, 'portal@alpha.de', ''), (2, 'portal@alpha.de', 'vertrieb@alpha.de')");
			Exec("INSERT INTO tdMailTemplateTexts (MailTemplateID, Subject, TemplateText) VALUES (1, 'Ihr Zugang', 'Kennwort: $Password$'), (2, 'Neuer Ansprechpartner', 'Bitte pruefen')");
			LogIn(1, 5);
			Post("PageID=1", "FirstName=Eva", "LastName=Ernst", "EMail=eva@alpha.de", "ContactPhone=0711 7", "PortalPwd=geheim7", "PortalPwdCheck=geheim7",
				"SetPermission_Downloads=on", "SetPermission_Preise=on", "txtWebPortalCmd=" + lID);
			Assert.Equal("portal.aspx?PageID=2", msRedirect);
			// The new contact number continues the address's numbering, A1.1 giving A1.2, and the
			// matchcode is built as last name, comma, first name.
			Assert.Equal("1|A1.2|Ernst, Eva|0711 7|-1", Scalar("SELECT AddressID || '|' || ContactNumber || '|' || Matchcode || '|' || PhoneNr || '|' || CMSEntry FROM tdContacts WHERE ContactID=7"));
			Assert.True(LogInFunctions.gbCheckPWD(null, 7, true, "geheim7"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM tdCMSUsers WHERE CMSAccount=7 AND CMSAccountType=1050"));
			// The memberships are PortalAccessGroup 7 and the allowed catalog 8, in ascending
			// order.
			Assert.Equal("7,8", Scalar("SELECT group_concat(CatalogID) FROM (SELECT CatalogID FROM tdCMSUserCatalogMembers WHERE AccountID=7 AND AccountType=1050 ORDER BY CatalogID)"));
			// $1 in the task description is replaced by the contact number and matchcode, and the
			// task command points at the new contact 7.
			Assert.Equal("vertrieb|Neu: A1.2 Ernst, Eva|Contacts;7", Scalar("SELECT UserName || '|' || TaskDesc || '|' || TaskCommand FROM tdTasks"));
			string[] asMails = Mails();
			Assert.Equal(2, asMails.Length);
			// The $Password$ placeholder in template 1 is replaced by the password posted for the
			// new contact.
			Assert.Contains(asMails, s => s.Contains("To: eva@alpha.de") && s.Contains("Kennwort: geheim7"));
			Assert.Contains(asMails, s => s.Contains("To: vertrieb@alpha.de") && s.Contains("Eva Ernst"));
		}

		[Fact]
		public void ContactPartnerFormChangesTheLoggedInContactAndItsPassword()
		{
			int lID = Form("ContactPartnerForm", new[] { "LastName" }, "EditType=2", "DataSource=ContactPartner", "CheckPwd=1");
			LogIn(1, 5);
			// The old password must match this value for the change below to go through.
			LogInFunctions.gbSetPWD(null, 5, true, "geheim1");
			Get("PageID=1");
			Post("PageID=1", "LastName=Neumann", "PortalPwdOld=geheim1", "PortalPwd=geheim2", "PortalPwdCheck=geheim2", "txtWebPortalCmd=" + lID);
			// Only LastName was posted; the first name and address stay, and the change user is
			// recorded as WebPortal.
			Assert.Equal("Anna|Neumann|1|WebPortal", Scalar("SELECT FirstName || '|' || LastName || '|' || AddressID || '|' || ChangeUser FROM tdContacts WHERE ContactID=5"));
			Assert.True(LogInFunctions.gbCheckPWD(null, 5, true, "geheim2"));
			Assert.Equal("Bauer", Scalar("SELECT LastName FROM tdContacts WHERE ContactID=6"));
		}

		[Fact]
		public void ContactPartnerFormSavesTheOwnContactAsDrawn()
		{
			// The repeat and password fields are drawn empty even for the logged-in contact, while
			// EMail shows the stored value.
			int lID = Form("ContactPartnerForm", new[] { "EMail", "EMailCheck", "PortalPwdOld", "PortalPwd", "PortalPwdCheck", "ContactPhone" }, "EditType=2", "DataSource=ContactPartner");
			LogIn(1, 5);
			string sHTML = Get("PageID=1");
			Assert.Contains("name=\"EMail\" value=\"anna@alpha.de\"", sHTML);
			foreach (string sField in new[] { "EMailCheck", "PortalPwdOld", "PortalPwd", "PortalPwdCheck" })
				Assert.Contains("name=\"" + sField + "\" value=\"\"", sHTML);
			// An unchanged e-mail needs no repeat, and empty password fields leave the password
			// alone, so only the phone changes.
			Post("PageID=1", "EMail=anna@alpha.de", "EMailCheck=", "PortalPwdOld=", "PortalPwd=", "PortalPwdCheck=", "ContactPhone=0711 8", "txtWebPortalCmd=" + lID);
			Assert.Equal("0711 8|anna@alpha.de", Scalar("SELECT PhoneNr || '|' || EMail FROM tdContacts WHERE ContactID=5"));
		}

		[Fact]
		public void PartnerSolutionFormAddsAModuleAndUpdatesItWithAnUpload()
		{
			Exec("INSERT INTO tdAttributes (AttributeName) VALUES ('Version')");
			// With no Mode the form adds a new module; CreateTaskTeam names the team of the
			// created task.
			int lID = Form("PartnerSolutionForm", new[] { "ModuleName" }, "CreateTaskTeam=4", "TargetPageSuccess=2");
			LogIn(1, 5);
			Post("PageID=1", "ModuleName=Lager", "Attr_Version=2.1", "action=save", "txtWebPortalCmd=" + lID);
			Assert.Equal("portal.aspx?PageID=2", msRedirect);
			Assert.Contains("name=\"ModuleName\" value=\"\"", Get("PageID=1"));
			// The new module gets ID 1, the logged-in address 1 and InternalState 0.
			Assert.Equal("1|Lager|0", Scalar("SELECT AddressID || '|' || ModuleName || '|' || InternalState FROM tdPartnerModules WHERE ModuleID=1"));
			// The Version attribute is stored for the new module as record 1.
			Assert.Equal("2.1", Scalar("SELECT Version FROM tdAttributeValues WHERE EntityID=30000 AND RecordID=1"));
			Assert.Equal("4|2|Partnerlösung via Webportal eingereicht: Lager|PartnerModules;1", Scalar("SELECT TaskTeam || '|' || TaskType || '|' || TaskDesc || '|' || TaskCommand FROM tdTasks"));

			// InternalState is set to 1 here so the update below can be seen resetting it to 0.
			Exec("UPDATE tdPartnerModules SET InternalState=1");
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'Mode', '1')", lID);
			// The posted AddressID=2 is ignored: the module keeps address 1, and the upload is
			// linked to module 1 with TypeID 22.
			PostFile("PageID=1", "Upload", "lager.txt", "Handbuch", "ModuleName=Lager", "AddressID=2", "action=save", "ModuleID=1", "txtWebPortalCmd=" + lID);
			Assert.Equal("1|Lager|0", Scalar("SELECT AddressID || '|' || ModuleName || '|' || InternalState FROM tdPartnerModules WHERE ModuleID=1"));
			Assert.Equal(1L, Scalar("SELECT COUNT(*) FROM tdDocumentReferences WHERE ReferenceID=1 AND TypeID=22"));
		}
	}
}
