/*
 * Gives each test its own temp folder holding the database path and mail pickup folder, and seeds
 * portal 1 with pages 1 to 3. It then drives the page handler in-process through a fake worker
 * request that carries the verb, query, content type and body. Helpers add element rows,
 * properties and texts, build url-encoded or multipart bodies, read back written mails, and can
 * launch the host process on a copy of the example site. Since the constructor sets static paths
 * on DbAccess and MailTools, the assembly attribute turns off test parallelization so tests cannot
 * overwrite each other's paths.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Base of the tests: a fresh SQLite file from src/Schema.sql, element rows, and requests through the page handler
	/// with one client (session) per test.
	/// </summary>
	public class PortalTest : IDisposable
	{
		protected readonly ClientInfo moClient = new ClientInfo();
		/// <summary>
		/// The "N" format gives 32 hex digits without hyphens, so each test instance gets its own
		/// folder name.
		/// </summary>
		protected readonly string msDir = Path.Combine(Path.GetTempPath(), "portaltest" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Set through the out parameter of each Request call, so it only holds the result of the
		/// latest request.
		/// </summary>
		protected string msRedirect;

		public PortalTest()
		{
			Directory.CreateDirectory(msDir);
			// Must be set before the first Exec so the seed rows go into this test's database.
			DbAccess.gsDatabasePath = Path.Combine(msDir, "portal.db");
			MailTools.gsPickupDirectory = Path.Combine(msDir, "mail");
			Exec("INSERT INTO tdWPPortals (PortalID, PortalName) VALUES (1, 'Test')");
			Exec("INSERT INTO tdWPPages (PageID, PortalID) VALUES (1, 1), (2, 1), (3, 1)");
		}

		public void Dispose()
		{
			// A failed delete is swallowed so cleanup cannot fail the test.
			try { Directory.Delete(msDir, true); } catch { }
		}

		protected static int Exec(string sSql, params object[] aoParams)
		{
			return DbAccess.glExecute(sSql, aoParams);
		}

		protected static object Scalar(string sSql, params object[] aoParams)
		{
			return DbAccess.goScalar(sSql, aoParams);
		}

		/// <summary>
		/// Adds an element of class sClass to page lPageID below lParentID, with properties "Name=Value"; returns its ID.
		/// </summary>
		protected static int Element(int lPageID, int lParentID, string sClass, params string[] asProps)
		{
			// SortOrder is the count of all element rows before the insert, so elements sort in
			// insertion order. ElementName starts as the class name, since @p2 is used twice.
			Exec("INSERT INTO tdWPElements (PortalID, PageID, ParentID, SortOrder, ElementName, ClassName) VALUES (1, @p0, @p1, (SELECT COUNT(*) FROM tdWPElements), @p2, @p2)", lPageID, lParentID, sClass);
			// Takes the highest ID as the new row's ID, which holds only while IDs ascend and
			// nothing else inserts in between.
			int lID = Convert.ToInt32(Scalar("SELECT MAX(ElementID) FROM tdWPElements"));
			// Appends the ID to make names unique, e.g. class "Form" with ID 7 becomes "Form7".
			Exec("UPDATE tdWPElements SET ElementName=ElementName || ElementID WHERE ElementID=@p0", lID);
			foreach (string sProp in asProps)
			{
				// Splits at the first '=', so "Url=a=b" gives name "Url" and value "a=b". An entry
				// without '=' makes Substring throw.
				int i = sProp.IndexOf('=');
				Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, @p1, @p2)", lID, sProp.Substring(0, i), sProp.Substring(i + 1));
			}
			return lID;
		}

		protected static void Text(int lElementID, string sName, string sText, string sLanguage = "DE")
		{
			Exec("INSERT INTO tdWPElementTexts (ElementID, TextName, LanguageID, TextContent) VALUES (@p0, @p1, @p2, @p3)", lElementID, sName, sLanguage, sText);
		}

		protected string Get(string sQuery)
		{
			return Request("GET", sQuery, null, null);
		}

		/// <summary>
		/// Posts the form "name=value" pairs (url-encoded) to portal.aspx?sQuery.
		/// </summary>
		protected string Post(string sQuery, params string[] asForm)
		{
			var sbBody = new StringBuilder();
			foreach (string sField in asForm)
			{
				int i = sField.IndexOf('=');
				// Name and value are url-encoded separately and pairs are joined by '&', e.g. "a
				// b=x&y" becomes "a+b=x%26y".
				sbBody.Append(sbBody.Length == 0 ? "" : "&").Append(HttpUtility.UrlEncode(sField.Substring(0, i))).Append('=').Append(HttpUtility.UrlEncode(sField.Substring(i + 1)));
			}
			return Request("POST", sQuery, "application/x-www-form-urlencoded", Encoding.UTF8.GetBytes(sbBody.ToString()));
		}

		/// <summary>
		/// The .eml files of the pickup folder, oldest first, with base64 parts and encoded words (B, Q) decoded.
		/// </summary>
		protected string[] Mails()
		{
			if (!Directory.Exists(MailTools.gsPickupDirectory))
				return new string[0];
			// Ordered by last write time, so index 0 is the oldest mail.
			return Directory.GetFiles(MailTools.gsPickupDirectory, "*.eml").OrderBy(File.GetLastWriteTimeUtc).Select(sFile =>
			{
				// B words are base64-decoded. For Q words, underscores become spaces and each =XX
				// becomes one char, Latin-1 maps chars one-to-one to bytes, and those bytes are
				// read as UTF-8, e.g. "=C3=A4" gives "ä".
				string sMail = Regex.Replace(File.ReadAllText(sFile), @"=\?utf-8\?([BQ])\?([^?]*)\?=", m => Encoding.UTF8.GetString(m.Groups[1].Value == "B" ? Convert.FromBase64String(m.Groups[2].Value)
					: Encoding.GetEncoding(28591).GetBytes(Regex.Replace(m.Groups[2].Value.Replace('_', ' '), "=([0-9A-F]{2})", h => ((char)Convert.ToByte(h.Groups[1].Value, 16)).ToString()))), RegexOptions.IgnoreCase);
				// Keeps a base64 part's header block up to its blank line and replaces the base64
				// text that follows, line breaks included, with its UTF-8 decoding plus CRLF.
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
				// Field values go in unencoded, each in its own part behind the boundary XyZ.
				sbBody.Append("--XyZ\r\nContent-Disposition: form-data; name=\"" + sField.Substring(0, i) + "\"\r\n\r\n" + sField.Substring(i + 1) + "\r\n");
			}
			// The file part comes last and is followed by the closing boundary "--XyZ--".
			sbBody.Append("--XyZ\r\nContent-Disposition: form-data; name=\"" + sFileField + "\"; filename=\"" + sFileName + "\"\r\nContent-Type: text/plain\r\n\r\n" + sFileText + "\r\n--XyZ--\r\n");
			return Request("POST", sQuery, "multipart/form-data; boundary=XyZ", Encoding.UTF8.GetBytes(sbBody.ToString()));
		}

		protected string Request(string sVerb, string sQuery, string sContentType, byte[] abBody)
		{
			var oContext = new HttpContext(new TestRequest(sVerb, sQuery, sContentType, abBody));
			// The same moClient is passed on every call, so session state carries across the
			// requests of one test.
			return PortalPageHandler.gsHandleRequest(oContext.Request, moClient, out msRedirect);
		}

		/// <summary>
		/// Starts PortalHost on a copy of example/site whose database is this test's and whose RegistrationServiceUrl
		/// names the host's own web service; sHost is the host's base URL.
		/// </summary>
		protected Process StartHost(out string sHost)
		{
			string sSite = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up from the test binary folder until a folder holds example/PortalHost.csproj.
			while (!File.Exists(Path.Combine(sSite, "example", "PortalHost.csproj")))
				sSite = Path.GetDirectoryName(sSite.TrimEnd(Path.DirectorySeparatorChar));
			sSite = Path.Combine(sSite, "example", "site");
			Assert.True(File.Exists(Path.Combine(sSite, "bin", "PortalHost.exe")), "dotnet build example/PortalHost.csproj first");
			string sCopy = Path.Combine(msDir, "site");
			foreach (string sFile in Directory.GetFiles(sSite, "*", SearchOption.AllDirectories))
			{
				string sTarget = Path.Combine(sCopy, sFile.Substring(sSite.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
				// Folders are still created, but .db and .eml files are skipped, so the copy
				// starts without the example's data and mails.
				if (!sFile.EndsWith(".db") && !sFile.EndsWith(".eml"))
					File.Copy(sFile, sTarget);
			}
			// Port 0 lets the OS pick a free port. The listener is stopped again so the host can
			// bind it.
			var oPort = new TcpListener(IPAddress.Loopback, 0);
			oPort.Start();
			int lPort = ((IPEndPoint)oPort.LocalEndpoint).Port;
			oPort.Stop();
			sHost = $"http://127.0.0.1:{lPort}/";
			// Points the copied web.config at this test's database and replaces the example base
			// URL with sHost.
			File.WriteAllText(Path.Combine(sCopy, "web.config"), File.ReadAllText(Path.Combine(sSite, "web.config")).Replace("App_Data/portal.db", DbAccess.gsDatabasePath).Replace("http://127.0.0.1:8080/", sHost));

			var oHost = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(sCopy, "bin", "PortalHost.exe")}\" {lPort}") { UseShellExecute = false, RedirectStandardOutput = true });
			// Blocks until the host's first output line, which must start with "Listening". The
			// caller owns the returned process and must end it.
			Assert.StartsWith("Listening", oHost.StandardOutput.ReadLine());
			return oHost;
		}

		/// <summary>
		/// Serves the whole body as preloaded, so the handler never reads a stream.
		/// </summary>
		private class TestRequest : SimpleWorkerRequest
		{
			private readonly string msVerb;
			private readonly string msContentType;
			private readonly byte[] mabBody;

			public TestRequest(string sVerb, string sQuery, string sContentType, byte[] abBody)
				: base("/", AppDomain.CurrentDomain.BaseDirectory, "portal.aspx", sQuery, TextWriter.Null)
			{
				msVerb = sVerb;
				msContentType = sContentType;
				// A null body becomes empty, so Content-Length reports "0".
				mabBody = abBody ?? new byte[0];
			}

			public override string GetHttpVerbName() { return msVerb; }
			public override string GetServerName() { return "127.0.0.1"; }
			public override byte[] GetPreloadedEntityBody() { return mabBody; }
			public override bool IsEntireEntityBodyIsPreloaded() { return true; }

			/// <summary>
			/// Content-Type and Content-Length come from the constructor. Every other header falls
			/// back to the base class.
			/// </summary>
			public override string GetKnownRequestHeader(int lIndex)
			{
				if (lIndex == HeaderContentType)
					return msContentType;
				if (lIndex == HeaderContentLength)
					return mabBody.Length.ToString();
				return base.GetKnownRequestHeader(lIndex);
			}
		}
	}
}
