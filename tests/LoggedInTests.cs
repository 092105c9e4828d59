using dorrador.FrontendApp.WebPortal.Base;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Forms of a logged-in user: AddressEditForm, ContactPartnerForm, PartnerSolutionForm.
	/// </summary>
	public class LoggedInTests : PortalTest
	{
		public LoggedInTests()
		{
			Exec("INSERT INTO tdAddresses (AddressID, AddressNumber, Name1, EMail, Country) VALUES (1, 'A1', 'Alpha GmbH', 'info@alpha.de', 'DE'), (2, 'A2', 'Beta AG', 'info@beta.ch', 'CH')");
			Exec("INSERT INTO tdContacts (ContactID, AddressID, ContactNumber, FirstName, LastName, EMail) VALUES (5, 1, 'A1.1', 'Anna', 'Alt', 'anna@alpha.de'), (6, 2, 'A2.1', 'Bert', 'Bauer', 'bert@beta.ch')");
		}

		private void LogIn(int lAddressID, int lContactID = 0)
		{
			LogInInfo.gbLogIn(moClient, lAddressID, lContactID, 0, 0);
		}

		// The form with an input for each field name, on page 1
		private static int Form(string sClass, string[] asFields, params string[] asProps)
		{
			int lID = Element(1, 0, sClass, asProps);
			foreach (string sField in asFields)
				Element(1, lID, "FormInput", "DataField=" + sField);
			Element(1, 0, "ErrText");
			return lID;
		}

		[Fact]
		public void InsertingTheFormsSetsTheirDataSourceAndTaskText()
		{
			foreach (string sClass in new[] { "AddressEditForm", "ContactPartnerForm", "PartnerSolutionForm" })
				Get("PageID=2&InsertElement=" + sClass);
			Assert.Equal("Addresses,ContactPartner,PartnerSolution", Scalar("SELECT group_concat(PropValue) FROM (SELECT PropValue FROM tdWPElementProps WHERE PropName='DataSource' ORDER BY ElementID)"));
			Assert.Equal("Partnerlösung via Webportal eingereicht: $1", Scalar("SELECT PropValue FROM tdWPElementProps WHERE PropName='CreateTaskDesc'"));
		}

		[Fact]
		public void AddressEditFormShowsTheAddressOfItsOrigin()
		{
			int lID = Form("AddressEditForm", new[] { "Name1", "AddressPhone" }, "AddressOrigin=0");
			Exec("UPDATE tdAddresses SET PhoneNr='0711 1' WHERE AddressID=1");
			Assert.DoesNotContain("<form", Get("PageID=1"));
			LogIn(1);
			string sHTML = Get("PageID=1");
			Assert.Contains("name=\"Name1\" value=\"Alpha GmbH\"", sHTML);
			Assert.Contains("name=\"AddressPhone\" value=\"0711 1\"", sHTML);
			Assert.Contains("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + lID + "\" >", sHTML);

			Exec("UPDATE tdWPElementProps SET PropValue='2' WHERE ElementID=@p0", lID);
			Assert.Contains("value=\"Beta AG\"", Get("PageID=1&ContactID=6"));
		}

		[Fact]
		public void ContactPartnerFormShowsTheContactOfItsEditType()
		{
			int lID = Form("ContactPartnerForm", new[] { "FirstName", "ContactPhone" }, "EditType=2", "DataSource=ContactPartner");
			Exec("UPDATE tdContacts SET PhoneNr='0711 5' WHERE ContactID=5");
			LogIn(1, 5);
			string sHTML = Get("PageID=1");
			Assert.Contains("name=\"FirstName\" value=\"Anna\"", sHTML);
			Assert.Contains("name=\"ContactPhone\" value=\"0711 5\"", sHTML);
			Exec("UPDATE tdWPElementProps SET PropValue='0' WHERE ElementID=@p0 AND PropName='EditType'", lID);
			Assert.Contains("name=\"FirstName\" value=\"\"", Get("PageID=1"));
		}

		[Fact]
		public void PartnerSolutionFormShowsOnlyAModuleOfTheLoggedInAddress()
		{
			Exec("INSERT INTO tdPartnerModules (ModuleID, AddressID, ModuleName) VALUES (10, 1, 'Lager'), (11, 2, 'Kasse')");
			Form("PartnerSolutionForm", new[] { "ModuleName", "Name1" }, "Mode=1");
			LogIn(1, 5);
			string sHTML = Get("PageID=1&ModuleID=10");
			Assert.Contains("name=\"ModuleName\" value=\"Lager\"", sHTML);
			Assert.Contains("name=\"Name1\" value=\"Alpha GmbH\"", sHTML);
			Assert.Contains("<input type=\"hidden\" name=\"ModuleID\" value=\"10\"></input>", sHTML);
			sHTML = Get("PageID=1&ModuleID=11");
			Assert.Contains("einem andren Partner (Adresse) zugeordnet", sHTML);
			Assert.DoesNotContain("<form", sHTML);
		}
	}
}
