using System;
using System.IO;
using System.Linq;
using dorrador.Sys.Data;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The address registration form (AddressForm) and its industry sectors.
	/// </summary>
	public class AddressTests : PortalTest
	{
		private int mlForm;

		// AddressForm on page 1 with the given properties
		private int Form(params string[] asProps)
		{
			mlForm = Element(1, 0, "AddressForm", asProps);
			return mlForm;
		}

		// Posts the registration (the command field last, as the form draws it)
		private string Register(params string[] asFields)
		{
			return Post("PageID=1", asFields.Concat(new[] { "txtWebPortalCmd=" + mlForm }).ToArray());
		}

		private static long Count(string sTable, string sWhere = "1=1")
		{
			return Convert.ToInt64(Scalar("SELECT COUNT(*) FROM " + sTable + " WHERE " + sWhere));
		}

		[Fact]
		public void IndustrySectorsInListsAndStoredOnesTicked()
		{
			Exec("INSERT INTO tdIndustrySectors (SectorID, SectorDesc, GroupName) VALUES (1,'Handel','A'),(2,'Bau','A'),(3,'IT','A'),(4,'Bank','B')");
			Exec("INSERT INTO tdAddressSectors (AddressID, IndustrySectorID) VALUES (7, 3)");
			int lID = Element(1, 0, "AddressIndustrySectors", "SectorGroup=A", "MaxListItemCount=2", "ClassList=sec");
			string sHTML = Get("PageID=1");
			Assert.Equal(2, sHTML.Split(new[] { "<ul id=\"AddressIndustrySectors" + lID + "\"  class=\"sec\" >" }, StringSplitOptions.None).Length - 1);
			Assert.Contains("<li ><input type=\"checkbox\" name=\"wfAddressIndustrySector_2\" /><span>Bau</span></li></ul>", sHTML);
			Assert.DoesNotContain("Bank", sHTML);
			Assert.DoesNotContain("checked", sHTML);

			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'UseForAddressEditForm', '-1')", lID);
			dorrador.FrontendApp.WebPortal.Base.LogInInfo.gbLogIn(moClient, 7, 0, 0, 0);
			sHTML = Get("PageID=1");
			Assert.Contains("<input type=\"hidden\" name=\"wfAddressIndustrySector_3\" value=\"false\" /><input type=\"checkbox\" name=\"wfAddressIndustrySector_3\"  checked />", sHTML);
			Assert.Contains("<input type=\"checkbox\" name=\"wfAddressIndustrySector_1\" />", sHTML);
		}

		[Fact]
		public void FormRendersChildrenBotTrapCaptchaAndErrorOfFailedPost()
		{
			Form("NoBots=-1", "reCaptchaAPIKey=k", "Class=reg", "Check_LastName=LastName", "CheckEMail=-1");
			Text(mlForm, "CmdSend", "Registrieren");
			Element(1, mlForm, "FormInput", "DataField=LastName");
			Element(1, mlForm, "FormLabel", "DataField=ErrorText");
			string sHTML = Get("PageID=1");
			Assert.Contains("<div id=\"AddressForm" + mlForm + "\" class=\"reg\">\r\n<form id=\"frmAddressForm" + mlForm + "\" enctype=\"multipart/form-data\" method=\"post\" action=\"portal.aspx?PageID=1\">", sHTML);
			Assert.Contains("name=\"EMailwf\" style=\"display: none;\"", sHTML);
			Assert.Contains("name=\"LastName\" value=\"\"", sHTML);
			Assert.Contains("<input type=\"submit\" value=\"Registrieren\" id=\"frm_submit_" + mlForm + "\"  disabled=\"true\" ><input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlForm + "\" ></form></div>", sHTML);

			// a post within 3 seconds of drawing is refused as a bot
			sHTML = Register("EMailwf=", "LastName=Huber", "EMail=a@b.de", "g-recaptcha-response=t");
			Assert.Contains("Anfrage zu schnell oder zu langsam.</span>", sHTML);
			Assert.Contains("name=\"LastName\" value=\"Huber\"", sHTML);
			ClientValues.gbSetClientValue(moClient, "wfTS_" + mlForm, DateTime.Now.AddSeconds(-5).Ticks);
			Assert.Contains("Es wurde eine verstecktes EMail Feld befüllt.", Register("EMailwf=x@y.de", "LastName=Huber", "EMail=a@b.de", "g-recaptcha-response=t"));
			Assert.Contains(">Bitte geben Sie einen Wert für das Feld Nachname an.</span>", Register("EMailwf=", "LastName= ", "EMail=a@b.de", "g-recaptcha-response=t"));
			Assert.Contains(">Die angegebene E-Mail Adresse ist nicht gültig.</span>", Register("EMailwf=", "LastName=Huber", "EMail=a@b", "g-recaptcha-response=t"));
			Assert.Equal(0, Count("tdAddresses"));
		}
	}
}
