/*
 * Tests for the picture, gallery, video and field image elements, each created on a page and then
 * requested with a product, cart position, order position, catalogue or manufacturer ID. Docs
 * seeds three products, their pictures, document references, a size variant and alt texts that
 * most tests share, and FormChild puts an element inside a DataForm whose record comes from
 * CurrentCatalogID. The assertions show which document an element chooses, how the src is built
 * from the docs or images folder, when the alt text is written and when nothing is drawn.
 */
using Xunit;

namespace Tests
{
	/// <summary>
	/// Product, catalogue and manufacturer pictures, galleries, videos and field images: a document is served from the
	/// site's folder docs under its file name, a static picture from images.
	/// </summary>
	public class DocumentTests : PortalTest
	{
		// Stuhl (1): Master 10 (klein: 13), Details 12, 11, privat 17, Zubehör 18; Tisch (2): 14; Lampe (3): keine Bilder
		private static void Docs()
		{
			// Document type 1 is a picture, type 2 a link, used for videos.
			Exec("INSERT INTO tsDocumentTypes VALUES (1, 'Image'), (2, 'Link')");
			Exec("INSERT INTO tsDocumentReferenceTypes VALUES (2), (27), (38)");
			// Products 1 and 2 refer to manufacturer 5 and product 3 to none; product 1's name has
			// quotes, which the alt text leaves out.
			Exec("INSERT INTO tdProducts VALUES (1, 'STUHL', 'Stuhl \"Rot\"', 5), (2, 'TISCH', 'Tisch', 5), (3, 'LAMPE', 'Lampe', 0)");
			// Document 10 stores a full path, but the page links only its file name under docs;
			// document 17 has a PrivateDocID and is kept out of galleries.
			Exec("INSERT INTO tdDocuments (DocumentID, DocumentType, DocumentGroup, DocumentPath, PrivateDocID) VALUES (10, 1, '', 'C:\\Docs\\stuhl.jpg', 0), (11, 1, 'Galerie', 'seite.jpg', 0), (12, 1, 'Galerie', 'hinten.jpg', 0), (13, 1, '', 'stuhl_klein.jpg', 0), (14, 1, '', 'tisch.jpg', 0), (15, 1, '', 'blau.jpg', 0), (16, 1, '', 'logo.png', 0), (17, 1, '', 'privat.jpg', 1), (18, 1, 'Zubehoer', 'kissen.jpg', 0)");
			// Product 1 has master 10 and details 12, 11, 17 and 18; product 2's picture 14 is
			// both master and detail.
			Exec("INSERT INTO tdWebShopProductDocuments (ProductID, DocumentID, Master, Detail) VALUES (1, 10, -1, 0), (1, 12, 0, -1), (1, 11, 0, -1), (1, 17, 0, -1), (1, 18, 0, -1), (2, 14, -1, -1)");
			Exec("INSERT INTO tdDocumentReferences VALUES (11, 1, 2, 0), (12, 1, 2, 0), (17, 1, 2, 0), (18, 1, 2, 0), (14, 2, 2, 0), (16, 5, 27, -1), (15, 7, 38, -1)");
			// The size "klein" of picture 10 is document 13.
			Exec("INSERT INTO tdWebShopProductImages VALUES (10, 'klein', 13)");
			// German alt texts for pictures 10, 11 and 16; other pictures have none.
			Exec("INSERT INTO tdWPDocumentAltTexts VALUES (10, 'DE', 'Stuhl vorn'), (11, 'DE', 'Stuhl seitlich'), (16, 'DE', 'Logo')");
		}

		// A DataForm over the catalogues (record by CurrentCatalogID) holding one child element
		private static int FormChild(string sClass, params string[] asProps)
		{
			// The ItemClause reads the catalogue from the request's CurrentCatalogID.
			Exec("INSERT INTO tdWPDataSources (DataSourceName, DBTables, ItemClause, SelectAllFields) VALUES ('Catalogs', 'tdProductCatalogs', 'CatalogID=$CurrentCatalogID$', -1)");
			// The inner Element call makes the DataForm on page 1 and its ID becomes the parent of
			// the tested element.
			return Element(1, Element(1, 0, "DataForm", "DataSource=Catalogs", "NoDiv=-1"), sClass, asProps);
		}

		[Fact]
		public void ProductImgShowsPictureOfProductCartOrOrderPosition()
		{
			Docs();
			// Cart position 2 has coupon layout 3, whose picture is document 15.
			Exec("INSERT INTO tdWPShoppingCartPos VALUES (1, 1, 0, 0), (2, 2, 0, 3)");
			Exec("INSERT INTO tdCouponPrintLayouts VALUES (3, 15)");
			Exec("INSERT INTO tdSalesOrderPos VALUES (100, 2)");
			// ImageSizeName picks stuhl_klein.jpg for product 1, WithPageLink links it to page 2,
			// and ForceAltText writes the product name when no alt text exists.
			int lID = Element(1, 0, "ProductImg", "ImageSizeName=klein", "WithPageLink=-1", "TargetPageID=2", "ForceAltText=-1");
			// SourceType 1 takes the product of a cart position.
			Element(2, 0, "ProductImg", "SourceType=1", "DocType=1");
			// SourceType 2 takes the product of an order position.
			Element(3, 0, "ProductImg", "SourceType=2");
			Assert.Contains("<a  id=\"ProductImg" + lID + "\" href=\"portal.aspx?PageID=2&ProductID=1\"><img  id=\"ProductImg" + lID + "_img\" src=\"docs/stuhl_klein.jpg\" alt=\"Stuhl Rot\">\r\n</a>", Get("PageID=1&ProductID=1"));
			Assert.Contains("src=\"docs/tisch.jpg\" alt=\"Tisch\">", Get("PageID=1&ProductID=2"));
			// With DocType=1, cart position 1 shows a detail picture of product 1 instead of its
			// master.
			Assert.Contains("src=\"docs/hinten.jpg\">", Get("PageID=2&ShoppingCartPosID=1"));
			// The coupon layout picture blau.jpg is used for cart position 2.
			Assert.Contains("src=\"docs/blau.jpg\">", Get("PageID=2&ShoppingCartPosID=2"));
			Assert.Contains("src=\"docs/tisch.jpg\">", Get("PageID=3&OrderPosID=100"));
		}

		[Fact]
		public void ProductImgWithoutPictureUsesImagePathOrDrawsNothing()
		{
			Docs();
			// Lampe has no picture, so ImagePath is drawn from the images folder.
			int lID = Element(1, 0, "ProductImg", "ImagePath=kein.png");
			Element(2, 0, "ProductImg", "SourceType=1");
			Assert.Contains("<img  id=\"ProductImg" + lID + "\" src=\"images/kein.png\">", Get("PageID=1&ProductID=3"));
			// Cart position 9 does not exist and no ImagePath is set, so no image is drawn.
			Assert.DoesNotContain("<img", Get("PageID=2&ShoppingCartPosID=9"));
			// UseAbsoluteLinks puts the host in front of the docs path.
			Exec("UPDATE tdWPPortals SET UseAbsoluteLinks=-1");
			Assert.Contains("src=\"http://127.0.0.1/docs/tisch.jpg\"", Get("PageID=1&ProductID=2"));
		}

		[Fact]
		public void DynamicProductImgPrefersVariantOfThisProductAndForgetsAnother()
		{
			Docs();
			// Variant 7 belongs to product 1.
			Exec("INSERT INTO tdProductVariants VALUES (7, 1)");
			Element(1, 0, "DynamicProductImg", "ImagePath=kein.png");
			// the variant last viewed, as a variant selector keeps it (gbSetWebPortalParam)
			moClient.oSessionCache.gbSetValue("WebPortal", "Params", "CurrentProductImgVariantID", 7);
			// Product 1 shows variant 7's picture, blau.jpg.
			Assert.Contains("src=\"docs/blau.jpg\">", Get("PageID=1&ProductID=1"));
			// Product 2 ignores a variant of another product.
			Assert.Contains("src=\"docs/tisch.jpg\">", Get("PageID=1&ProductID=2"));
			// After product 2 was shown, the variant is forgotten and product 1 falls back to its
			// master picture with alt text.
			Assert.Contains("src=\"docs/stuhl.jpg\" alt=\"Stuhl vorn\">", Get("PageID=1&ProductID=1"));
			// the request's own variant counts over the one forgotten before
			Assert.Contains("src=\"docs/blau.jpg\">", Get("PageID=1&ProductID=1&CurrentProductImgVariantID=7"));
			// Without any picture the ImagePath is shown.
			Assert.Contains("src=\"images/kein.png\">", Get("PageID=1&ProductID=3"));
		}

		[Fact]
		public void ProductImgGalleryShowsMainPictureAndThumbnails()
		{
			Docs();
			// WidthSub sets the width of the thumbnails only.
			int lID = Element(1, 0, "ProductImgGallery", "ForceAltText=-1", "WidthSub=50");
			// DocumentGroup limits the gallery to pictures of that group.
			Element(2, 0, "ProductImgGallery", "DocumentGroup=Zubehoer");
			string sHTML = Get("PageID=1&ProductID=1");
			// The main picture is hinten.jpg and each thumbnail's onclick copies its src into
			// img_ID; with no alt text, ForceAltText writes the product number.
			Assert.Contains("<img id=\"img_" + lID + "\" src=\"docs/hinten.jpg\"  alt=\"STUHL\"  ><br><img  onclick=\"document.getElementById('img_" + lID + "').src='docs/hinten.jpg' \" src=\"docs/hinten.jpg\"  width=\"50\"  alt=\"STUHL\"  >", sHTML);
			Assert.Contains("src='docs/seite.jpg' \" src=\"docs/seite.jpg\"  width=\"50\"  alt=\"Stuhl seitlich\"  ><img ", sHTML);
			// Without a group both Galerie and Zubehoer pictures are listed.
			Assert.True(sHTML.IndexOf("seite.jpg") < sHTML.IndexOf("kissen.jpg"));
			// The private picture 17 is left out.
			Assert.DoesNotContain("privat.jpg", sHTML);
			sHTML = Get("PageID=2&ProductID=1");
			Assert.Contains("kissen.jpg", sHTML);
			Assert.DoesNotContain("seite.jpg", sHTML);
		}

		[Fact]
		public void ProductAditionalImagesShowsDetailPicturesOfGroup()
		{
			Docs();
			// Only detail pictures of group Galerie, with HeightSub as their height.
			int lID = Element(1, 0, "ProductAditionalImages", "DocumentGroup=Galerie", "ClassImgGallery=galerie", "HeightSub=40");
			// hinten.jpg has no alt text and ForceAltText is not set, so no alt is written.
			Assert.Contains("<div id=\"ProductAditionalImages" + lID + "\" \r\n class=\"galerie\" ><img src=\"docs/hinten.jpg\"  height=\"40\"  ><img src=\"docs/seite.jpg\"  height=\"40\"  alt=\"Stuhl seitlich\"  ></div>", Get("PageID=1&ProductID=1"));
		}

		[Fact]
		public void GalleriesOfProductWithoutPictures()
		{
			Docs();
			// This gallery draws an empty div when the product has no pictures.
			int lEmpty = Element(1, 0, "ProductImgGallery");
			// DontDrawIfEmpty leaves the second gallery out completely.
			Element(1, 0, "ProductImgGallery", "DontDrawIfEmpty=-1");
			Element(1, 0, "ProductAditionalImages", "ImagePath=kein.png");
			string sHTML = Get("PageID=1&ProductID=3");
			// The empty gallery is followed by the additional images div.
			Assert.Contains("<div id=\"ProductImgGallery" + lEmpty + "\" \r\n></div><div", sHTML);
			// Two divs: the empty gallery and the additional images, none from the second gallery.
			Assert.Equal(2, sHTML.Split(new[] { "<div" }, System.StringSplitOptions.None).Length - 1);
			// Additional images without pictures show ImagePath.
			Assert.Contains("><img src=\"images/kein.png\"  ></div>", sHTML);
			// Without a ProductID none of the three elements draws a div.
			Assert.DoesNotContain("<div", Get("PageID=1"));
		}

		[Fact]
		public void ProductCatalogImgShowsCataloguePictureByLanguage()
		{
			Docs();
			// Catalogue 40 has small picture 10 and large picture 14; catalogue 41 has neither.
			Exec("INSERT INTO tdProductCatalogs VALUES (40, 10, 14), (41, 0, 0)");
			// An English description gives catalogue 40 the small picture 11.
			Exec("INSERT INTO tdProductCatalogDesc (CatalogID, Language, DocumentIDSmall) VALUES (40, 'EN', 11)");
			int lID = Element(1, 0, "ProductCatalogImg", "DocumentByLanguage=-1", "WithPageLink=-1", "TargetPageID=2");
			// DocType=1 uses the large picture.
			Element(2, 0, "ProductCatalogImg", "DocType=1", "ForceAltText=-1");
			Assert.Contains("<a  id=\"ProductCatalogImg" + lID + "\" href=\"portal.aspx?PageID=2&CurrentCatalogID=40\"><img  id=\"ProductCatalogImg" + lID + "_img\" src=\"docs/stuhl.jpg\" alt=\"Stuhl vorn\" >", Get("PageID=1&CurrentCatalogID=40"));
			// ForceAltText without an alt text writes the file name without extension.
			Assert.Contains("src=\"docs/tisch.jpg\" alt=\"tisch\" >", Get("PageID=2&CurrentCatalogID=40"));
			Assert.DoesNotContain("<img", Get("PageID=1&CurrentCatalogID=41"));
			Exec("UPDATE tdWPPortals SET Language='EN'");
			// With DocumentByLanguage and the portal in English, the picture of the EN description
			// replaces the default one.
			Assert.Contains("src=\"docs/seite.jpg\">", Get("PageID=1&CurrentCatalogID=40"));
		}

		[Fact]
		public void ManufacturerImgLinksToManufacturerPageOrHomepage()
		{
			Docs();
			// Manufacturer 5 has a homepage; manufacturer 6 has no picture and no homepage.
			Exec("INSERT INTO tdManufacturers VALUES (5, 'Holz AG', 'https://holz.example/'), (6, 'Ohne Bild', '')");
			// ManufacturerByProduct finds manufacturer 5 through product 2.
			int lID = Element(1, 0, "ManufacturerImg", "ManufacturerByProduct=-1", "WithPageLink=-1", "TargetPageID=2");
			Element(2, 0, "ManufacturerImg", "WithPageLink=-1", "LinkToManufacturer=-1", "ImagePath=kein.png");
			string sHTML = Get("PageID=1&ProductID=2");
			Assert.Contains("<a  id=\"ManufacturerImg" + lID + "\" href=\"portal.aspx?PageID=2&ManufacturerID=5\"><img  id=\"ManufacturerImg" + lID + "_img\" src=\"docs/logo.png\" alt=\"Logo\">", sHTML);
			// the linked page shows the same manufacturer, linked to its homepage
			Assert.Contains("href=\"https://holz.example/\" target=\"_blank\" ><img", Get("PageID=2&ManufacturerID=5"));
			// Manufacturer 6 has no picture, so ImagePath is drawn.
			Assert.Contains("src=\"images/kein.png\">", Get("PageID=2&ManufacturerID=6"));
			// Lampe has no manufacturer, so no image is drawn.
			Assert.DoesNotContain("<img", Get("PageID=1&ProductID=3"));
		}

		[Fact]
		public void ProductVideosEmbedsYoutubeLinksOfProduct()
		{
			Docs();
			// The numbers place Anleitungen below Videos, so it counts as a subgroup.
			Exec("INSERT INTO tdDocumentGroups VALUES ('Videos', '1'), ('Anleitungen', '1.2')");
			// Video 20 shows in any language, 21 only in English, and 22 is not a YouTube link.
			Exec("INSERT INTO tdDocuments (DocumentID, DocumentType, DocumentGroup, DocumentPath, ShowLanguage) VALUES (20, 2, 'Videos', 'https://www.youtube.com/watch?v=abc123', '*'), (21, 2, 'Anleitungen', 'https://youtu.be/xyz789?t=5', 'EN'), (22, 2, 'Videos', 'https://example.com/film', '')");
			Exec("INSERT INTO tdWebShopProductDocuments (ProductID, DocumentID, Master, Detail) VALUES (1, 20, 0, -1), (1, 21, 0, -1), (1, 22, 0, -1)");
			Exec("INSERT INTO tdDocumentReferences VALUES (20, 1, 2, 0), (21, 1, 2, 0), (22, 1, 2, 0)");
			// Size 560x315 sets width and height, ExtendedPrivacy switches to youtube-nocookie
			// with ?rel=0, and DocumentSubGroups includes Anleitungen.
			int lID = Element(1, 0, "ProductVideos", "Size=560x315", "ExtendedPrivacy=-1", "DocumentGroup=Videos", "DocumentSubGroups=-1");
			Element(2, 0, "ProductVideos", "CheckLanguage=-1", "PromotedVideos=-1", "Width=400");
			// A Size without "x" gives only the width.
			Element(3, 0, "ProductVideos", "DocumentGroup=Videos", "Size=480");
			string sHTML = Get("PageID=1&ProductID=1");
			// The watch URL's v parameter becomes the embed ID, and each iframe's ID holds the
			// element ID and the document ID.
			Assert.Contains("<div id=\"ProductVideos" + lID + "\"><iframe id=\"video" + lID + "_20\"  height=\"315\"  width=\"560\"  frameborder=\"0\"  allowfullscreen  src=\"//www.youtube-nocookie.com/embed/abc123?rel=0\"> </iframe><iframe id=\"video" + lID + "_21\" ", sHTML);
			// From the short youtu.be link only the video ID is kept, and its ?t=5 is dropped.
			Assert.Contains("src=\"//www.youtube-nocookie.com/embed/xyz789?rel=0\"> </iframe></div>", sHTML);
			Assert.DoesNotContain("_22", sHTML);
			sHTML = Get("PageID=2&ProductID=1");
			// CheckLanguage leaves out the English-only video, so abc123 is the last one.
			Assert.Contains("width=\"400\"  frameborder=\"0\"  allowfullscreen  src=\"//www.youtube.com/embed/abc123\"> </iframe></div>", sHTML);
			sHTML = Get("PageID=3&ProductID=1");
			Assert.Contains("width=\"480\"", sHTML);
			// Without DocumentSubGroups the Anleitungen video is left out.
			Assert.DoesNotContain("xyz789", sHTML);
			// Product 2 has no videos, so nothing is drawn.
			Assert.DoesNotContain("<div", Get("PageID=1&ProductID=2"));
		}

		[Fact]
		public void FormImgShowsDocumentOfRecordField()
		{
			Docs();
			// Catalogue 40 has DocumentIDSmall 14; catalogue 41 has 0.
			Exec("INSERT INTO tdProductCatalogs VALUES (40, 14, 0), (41, 0, 0)");
			int lID = FormChild("FormImg", "DataField=DocumentIDSmall", "ImagePath=leer.png", "ForceAltText=-1");
			// The field's document ID 14 gives tisch.jpg, with the file name as forced alt text.
			Assert.Contains("<img  id=\"FormImg" + lID + "\" src=\"docs/tisch.jpg\" alt=\"tisch\" >", Get("PageID=1&CurrentCatalogID=40"));
			// A field value of 0 falls back to ImagePath.
			Assert.Contains("<img  id=\"FormImg" + lID + "\" src=\"images/leer.png\">", Get("PageID=1&CurrentCatalogID=41"));
		}

		[Fact]
		public void FormGraphicPicksPictureByRulesOnFieldValue()
		{
			// DocumentIDLarge is 18 for catalogue 40, 0 for 41 and 5 for 42.
			Exec("INSERT INTO tdProductCatalogs VALUES (40, 0, 18), (41, 0, 0), (42, 0, 5)");
			int lID = FormChild("FormGraphic", "DataField=DocumentIDLarge", "ClassGraphic=ampel");
			// The AllOtherValues entry is used only when no compared entry matches, even though it
			// is listed first.
			Text(lID, "GraphicEntry_1", "{\"sOpertator\":\"AllOtherValues\",\"sImgName\":\"gelb.png\"}", "*");
			// An entry that is not JSON is skipped.
			Text(lID, "GraphicEntry_2", "kein JSON", "*");
			Text(lID, "GraphicEntry_3", "{\"sValue\":\"0\",\"sOpertator\":\"=\",\"sImgName\":\"rot.png\"}", "*");
			Text(lID, "GraphicEntry_4", "{\"sValue\":\"18\",\"sOpertator\":\">=\",\"sImgName\":\"gruen.png\"}", "*");
			// 18 >= 18 gives gruen.png; these pictures are linked with the host.
			Assert.Contains("<img  id=\"FormGraphic" + lID + "\"  class=\"ampel\"  src=\"http://127.0.0.1/images/gruen.png\" >", Get("PageID=1&CurrentCatalogID=40"));
			// 0 = 0 gives rot.png.
			Assert.Contains("/images/rot.png\" >", Get("PageID=1&CurrentCatalogID=41"));
			// 5 matches neither comparison, so AllOtherValues gives gelb.png.
			Assert.Contains("/images/gelb.png\" >", Get("PageID=1&CurrentCatalogID=42"));
		}
	}
}
