// Stands in for the absent platform's outside registration web service (services/dorradorWin/RegistrationService.asmx):
// it keeps the accounts it registered in tdRegistrationAccounts and answers from them.
using System;
using System.Web.Services;
using System.Xml.Linq;
using dorrador.Sys.Data;

namespace dorrador.Services
{
	[WebService(Namespace = "http://tempuri.org/")]
	public class RegistrationService : WebService
	{
		private const int mlDEMO = 1;
		private const int mlTEAMON = 2;

		// Der Server für Team-ON-Konten ist dieser selbst
		[WebMethod]
		public string gsGetTeamOnRegistrationServer(string sKey)
		{
			return Context.Request.Url.GetLeftPart(UriPartial.Authority) + Context.Request.ApplicationPath.TrimEnd('/');
		}

		[WebMethod]
		public string gsCheckUsernameWithEMail(string sKey, string sUserName, string sXML, bool bCheckEMail)
		{
			string sEMail = bCheckEMail ? msGetValue(sXML, "txtContactEMail") : "";
			object vntFound = DbAccess.goScalar("SELECT AccountID FROM tdRegistrationAccounts WHERE AccountType=@p0 AND (UserName=@p1 OR (@p2<>'' AND EMail=@p2))", mlTEAMON, sUserName, sEMail);
			return vntFound == null ? "OK;" : "EXISTS;";
		}

		// OK;1: neu angelegt, OK;2: der Benutzer war schon zur Demo angemeldet
		[WebMethod]
		public string gbRegisterDemoAccountFinal(string sKey, string sXML, string sSource)
		{
			return mbRegister(mlDEMO, sXML, sSource) ? "OK;1" : "OK;2";
		}

		[WebMethod]
		public bool gbNewTeamONRegistrationFinal(string sKey, string sXML, string sSource)
		{
			return mbRegister(mlTEAMON, sXML, sSource);
		}

		// Legt das Konto an, wenn es den Benutzernamen für diese Kontoart noch nicht gibt
		private static bool mbRegister(int lAccountType, string sXML, string sSource)
		{
			return DbAccess.glExecute("INSERT INTO tdRegistrationAccounts (AccountType, UserName, EMail, Companyname, Source, CreationDate) SELECT @p0, @p1, @p2, @p3, @p4, @p5 WHERE NOT EXISTS (SELECT 1 FROM tdRegistrationAccounts WHERE AccountType=@p0 AND UserName=@p1)",
				lAccountType, msGetValue(sXML, "txtContactUserName"), msGetValue(sXML, "txtContactEMail"), msGetValue(sXML, "txtName1"), sSource, DateTime.Now) == 1;
		}

		private static string msGetValue(string sXML, string sName)
		{
			return (string)XElement.Parse(sXML).Element(sName) ?? "";
		}
	}
}
