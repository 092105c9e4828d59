using System.Net;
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
			int lID = Element(1, 0, "ActiveText");
			Text(lID, "Text", "Hallo über HTTP");
			var oHost = StartHost(out string sHost);
			try
			{
				string sHTML = new WebClient { Encoding = System.Text.Encoding.UTF8 }.DownloadString(sHost + "portal.aspx?PageID=1");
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
