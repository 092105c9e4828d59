using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
	public class HostTests : PortalTest
	{
		/// <summary>
		/// The built host (example/site/bin/PortalHost.exe), run from a copy of the site on a free port, serves a seeded page.
		/// </summary>
		[Fact]
		public void HostServesAPageOverHttp()
		{
			string sSite = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/site"));
			string sCopy = Path.Combine(msDir, "site");
			foreach (string sFile in Directory.GetFiles(sSite, "*", SearchOption.AllDirectories))
			{
				string sTarget = Path.Combine(sCopy, sFile.Substring(sSite.Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
				if (!sFile.EndsWith(".db") && !sFile.EndsWith(".eml"))
					File.Copy(sFile, sTarget);
			}
			int lID = Element(1, 0, "ActiveText");
			Text(lID, "Text", "Hallo über HTTP");
			File.Copy(Path.Combine(msDir, "portal.db"), Path.Combine(sCopy, "App_Data", "portal.db"));

			var oListener = new TcpListener(IPAddress.Loopback, 0);
			oListener.Start();
			int lPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
			oListener.Stop();
			var oHost = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(sCopy, "bin", "PortalHost.exe") + "\" " + lPort) { UseShellExecute = false, RedirectStandardOutput = true });
			try
			{
				var tLine = oHost.StandardOutput.ReadLineAsync();
				Assert.True(tLine.Wait(20000) && tLine.Result.StartsWith("Listening on"));
				string sHTML = new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString("http://127.0.0.1:" + lPort + "/portal.aspx?PageID=1");
				Assert.Contains("<span id=\"ActiveText" + lID + "\">\r\nHallo über HTTP</span>", sHTML);
			}
			finally
			{
				oHost.Kill();
				oHost.WaitForExit();
			}
		}
	}
}
