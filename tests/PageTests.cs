using Xunit;

namespace Tests
{
	public class PageTests : PortalTest
	{
		[Fact]
		public void ActiveTextShowsTextOrActiveText()
		{
			int lID = Element(1, 0, "ActiveText", "Class=info", "ClassActive=open");
			Text(lID, "Text", "Geschlossen");
			Text(lID, "TextActive", "Geöffnet");
			Assert.Contains("<span id=\"ActiveText" + lID + "\" class=\"info\">\r\nGeschlossen</span>", Get("PageID=1"));
			moClient.oSessionCache.gbSetValue("WebPortal", "Form", "IsActive", -1);
			Assert.Contains("class=\"open\">\r\nGeöffnet</span>", Get("PageID=1"));
		}
	}
}
