/*
 * Exercises the portal's form fields by seeding configuration rows through SQL, rendering page 1
 * through the page handler and matching fragments of the returned HTML. Most tests build a
 * DataForm over a products data source, whose item clause picks the record by the ProductID
 * request parameter, and then hang field elements under it. InList moves an element into a
 * DataList, so the same element is drawn once per record with the record key appended to its name
 * and id. Each element ID returned by the helpers is built into the expected markup, so assertions
 * stay valid whatever IDs the database hands out.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Links, data combos, date picker, captcha and upload button, rendered through the page handler.
	/// </summary>
	public class FieldTests : PortalTest
	{
		// A DataForm on page 1 over the products, its record chosen by the ProductID param
		private int ProductForm()
		{
			// Product 3 has an empty Matchcode and Name1, which the combo and link tests use as
			// their no-value record.
			Exec("INSERT INTO tdProducts (ProductID, Matchcode, Name1) VALUES (1, 'P1', 'Schraube M4'), (2, 'P2', 'Mutter M4 verzinkt'), (3, '', '')");
			// The item parameter name is what links append to their href and what picks the record
			// from the query string, e.g. ProductID=1 selects the first product.
			Exec("INSERT INTO tdWPDataSources (DataSourceName, DBTables, ItemClause, ItemParamName) VALUES ('Products', 'tdProducts', 'tdProducts.ProductID=$ProductID$', 'ProductID')");
			Exec("INSERT INTO tdWPDataSourceFields (DataSourceName, FieldName, SQLField) VALUES ('Products', 'ProductID', 'tdProducts.ProductID'), ('Products', 'Name1', 'tdProducts.Name1'), ('Products', 'Matchcode', 'tdProducts.Matchcode')");
			// NoDiv=-1 keeps the form from adding its own wrapper, so the expected fragments can
			// start right at the field markup.
			return Element(1, 0, "DataForm", "DataSource=Products", "NoDiv=-1");
		}

		/// <summary>
		/// Seeds the 'Codes' combo for one language: each entry is written as value=description and
		/// stored with its array index as sort order, so the first entry gets 0.
		/// </summary>
		private static void Combo(string sLanguage, params string[] asEntries)
		{
			// Parameters are passed as @p0..@p3, so descriptions such as '<Andere>' reach the
			// table unchanged and their HTML encoding comes from the renderer.
			for (int i = 0; i < asEntries.Length; i++)
				Exec("INSERT INTO tdDataComboValues (DataCombo, LanguageID, SortOrder, Value, Description) VALUES ('Codes', @p0, @p1, @p2, @p3)", sLanguage, i, asEntries[i].Split('=')[0], asEntries[i].Split('=')[1]);
		}

		// Puts the element into a list (DataList) over the data source: it is drawn once a record
		private static void InList(int lElementID, string sDataSource)
		{
			// The new DataList sits at the top level of page 1, and the element's ParentID is
			// switched from its form to that list.
			Exec("UPDATE tdWPElements SET ParentID=@p0 WHERE ElementID=@p1", Element(1, 0, "DataList", "DataSource=" + sDataSource), lElementID);
		}

		[Fact]
		public void DataComboSelectsTheRecordsValueInOrder()
		{
			// The form must exist first because the combo is created as its child.
			int lForm = ProductForm();
			int lID = Element(1, lForm, "FormDataCombo", "DataField=Matchcode", "DataCombo=Codes", "Order=-1", "Class=sel");
			Text(lID, "LabelText", "Code");
			// Entries are stored in the order P2, P1, X, but the expected output below with
			// Order=-1 lists them by description: '<Andere>' before 'Erster' before 'Zweiter',
			// after the leading empty option.
			Combo("*", "P2=Zweiter", "P1=Erster", "X=<Andere>");
			string sHTML = Get("PageID=1&ProductID=1");
			// Product 1 has Matchcode P1, so only that option carries selected; the label span's
			// id is the select id with an lbl prefix.
			Assert.Contains("<span id=\"lblFormDataCombo" + lID + "\">Code</span><select id=\"FormDataCombo" + lID + "\" name=\"Matchcode\" class=\"sel\">"
				+ "   <option value=\"\" ></option>\r\n   <option value=\"X\" >&lt;Andere&gt;</option>\r\n   <option value=\"P1\" selected  >Erster</option>\r\n"
				+ "   <option value=\"P2\" >Zweiter</option>\r\n</select>", sHTML);
			// Switching the record to product 2 moves the selection to P2.
			Assert.Contains("<option value=\"P2\" selected  >Zweiter", Get("PageID=1&ProductID=2"));
			InList(lID, "Products");
			// Inside the list the select name gets the record key, here Matchcode_2 for product 2,
			// so each record's value can be posted separately.
			Assert.Contains("name=\"Matchcode_2\" class=\"sel\">   <option value=\"\" ></option>\r\n   <option value=\"X\" >&lt;Andere&gt;</option>\r\n   <option value=\"P1\" >Erster</option>\r\n"
				+ "   <option value=\"P2\" selected  >Zweiter", Get("PageID=1"));
		}

		[Fact]
		public void DataComboWithoutEntryLanguageAndDefault()
		{
			int lForm = ProductForm();
			// NoEmptyEntry drops the leading blank option and TranslateDesc looks descriptions up
			// in the dictionary.
			int lID = Element(1, lForm, "FormDataCombo", "DataField=Matchcode", "DataCombo=Codes", "NoEmptyEntry=-1", "TranslateDesc=-1");
			Combo("*", "P2=Zweiter", "P1=Erster");
			// Only 'Zweiter' has a translation, so 'Erster' is shown untranslated in the same
			// list.
			Exec("INSERT INTO tdDictionary (SourceText, LanguageID, Translation) VALUES ('Zweiter', 'DE', 'Nummer zwei')");
			// empty value, no default text: the first entry is taken
			Assert.Contains("name=\"Matchcode\" value=\"P2\" >   <option value=\"P2\" selected  >Nummer zwei</option>\r\n   <option value=\"P1\" >Erster</option>\r\n</select>", Get("PageID=1&ProductID=3"));
			// a default text is compared with values and descriptions
			Text(lID, "DefaultText", "erster");
			// The default 'erster' differs in case from the description 'Erster' and still selects
			// P1, and the select loses the value attribute it had when the first entry was taken.
			Assert.Contains("name=\"Matchcode\">   <option value=\"P2\" >Nummer zwei</option>\r\n   <option value=\"P1\" selected  >Erster", Get("PageID=1&ProductID=3"));
			// an unknown combo gives one empty option
			Exec("UPDATE tdWPElementProps SET PropValue='None' WHERE PropName='DataCombo'");
			// This update changes every DataCombo property, and the combo name 'None' has no rows,
			// so even with NoEmptyEntry one blank option is drawn.
			Assert.Contains("\">   <option value=\"\" ></option>\r\n</select>", Get("PageID=1&ProductID=1"));
		}

		[Fact]
		public void LinkToProductPageWithTitleAndShortenedText()
		{
			int lForm = ProductForm();
			// MaxTextLength=10 with dots cuts Name1 to seven characters plus '...', e.g. 'Schraube
			// M4' becomes 'Schraub...' and 'Mutter M4 verzinkt' becomes 'Mutter ...'; ShowTitle=1
			// takes the title from the target page's description.
			int lID = Element(1, lForm, "FormLink", "DataField=ProductID", "TextField=Name1", "DataSource=Products", "PageID=2", "ShowTitle=1", "MaxTextLength=10", "MaxTextLengthAddDots=-1", "NewWindow=-1");
			Text(lID, "LabelText", "Produkt:");
			// The PageDesc page text for the target page 2 is the first source of the title.
			Exec("INSERT INTO tdWPPageTexts (PageID, TextName, LanguageID, TextContent) VALUES (2, 'PageDesc', 'DE', 'Produktdetails')");
			Assert.Contains("<span id=\"FormLink" + lID + "_Label\">Produkt:</span>\r\n<a id=\"FormLink" + lID + "\"  href=\"portal.aspx?PageID=2&ProductID=1\" target=\"_blank\"  title=\"Produktdetails\" >Schraub...</a>", Get("PageID=1&ProductID=1"));
			Exec("DELETE FROM tdWPPageTexts");
			// With the page text deleted, the title falls back to the PageDesc column of page 2
			// itself.
			Exec("UPDATE tdWPPages SET PageDesc='Seite zwei' WHERE PageID=2");
			Assert.Contains("href=\"portal.aspx?PageID=2&ProductID=2\" target=\"_blank\"  title=\"Seite zwei\" >Mutter ...</a>", Get("PageID=1&ProductID=2"));
		}

		[Fact]
		public void LinkFormsFollowTheSourcesItemParam()
		{
			// The two sources use different item parameters (CurrentCatalogID and CRMEventID), and
			// each link's href must carry its own source's parameter.
			Exec("INSERT INTO tdWPDataSources (DataSourceName, DBTables, ItemClause, ItemParamName) VALUES ('Catalogs', 'tdProductCatalogDesc', 'CatalogID=$CurrentCatalogID$', 'CurrentCatalogID'), ('Events', 'tdCRMEvents', 'CRMEventID=$CRMEventID$', 'CRMEventID')");
			Exec("INSERT INTO tdWPDataSourceFields (DataSourceName, FieldName, SQLField) VALUES ('Catalogs', 'CatalogID', 'CatalogID'), ('Events', 'CRMEventID', 'CRMEventID'), ('Events', 'CRMEventName', 'CRMEventName')");
			Exec("INSERT INTO tdProductCatalogDesc (CatalogID, Language, MetaDescription) VALUES (7, 'DE', 'Werkzeug'), (8, 'DE', 'Garten')");
			// Catalog 7 gets its own page 3, which takes precedence over the element's PageID=2;
			// catalog 8 has none.
			Exec("INSERT INTO tdProductCatalogWPPages (PortalID, CatalogID, PageID) VALUES (1, 7, 3)");
			Exec("INSERT INTO tdCRMEvents (CRMEventID, CRMEventName, MetaDescription) VALUES (11, 'Messe', 'Messe 2024')");
			Exec("INSERT INTO tdWPTextContents (TextID, LanguageID, MetaDescription) VALUES (21, 'DE', 'Impressum')");
			// The Body text of page 2 contains markup and quotes to show how ShowTitle=2 encodes
			// it in the title attribute.
			Exec("INSERT INTO tdWPPageTexts (PageID, TextName, LanguageID, TextContentLong) VALUES (2, 'Body', 'DE', 'Seiten<b>\"inhalt\"</b>')");
			Exec("UPDATE tdWPPages SET LogValueID=6 WHERE PageID=3");
			int lCatalog = Element(1, Element(1, 0, "DataForm", "DataSource=Catalogs", "NoDiv=-1"), "FormLink", "DataField=CatalogID", "DataSource=Catalogs", "PageID=2", "ShowTitle=2");
			int lEvent = Element(1, Element(1, 0, "DataForm", "DataSource=Events", "NoDiv=-1"), "FormLink", "DataField=CRMEventID", "TextField=CRMEventName", "DataSource=Events", "PageID=3", "ShowTitle=3");
			// WPTexts is not seeded in this test, and the link still resolves TextID and
			// MetaDescription through it.
			int lText = Element(1, Element(1, 0, "DataForm", "DataSource=WPTexts", "NoDiv=-1"), "FormLink", "DataField=TextID", "TextField=MetaDescription", "DataSource=WPTexts", "PageID=2");
			Text(lCatalog, "Text", "Katalog");
			string sHTML = Get("PageID=1&CurrentCatalogID=7&CRMEventID=11&TextID=21");
			// The title is encoded with &lt; and &quot; while '>' stays as it is, and the fixed
			// Text property replaces the record value as link text.
			Assert.Contains("href=\"portal.aspx?PageID=3&CurrentCatalogID=7\" title=\"Seiten&lt;b>&quot;inhalt&quot;&lt;/b>\" >Katalog</a>", sHTML);
			// ShowTitle=3 takes the record's MetaDescription as title.
			Assert.Contains("href=\"portal.aspx?PageID=3&CRMEventID=11\" title=\"Messe 2024\" >Messe</a>", sHTML);
			// Without ShowTitle the anchor has no title attribute.
			Assert.Contains("href=\"portal.aspx?PageID=2&TextID=21\">Impressum</a>", sHTML);
			// a catalog without its own page links to the element's page; no record, no link
			sHTML = Get("PageID=1&CurrentCatalogID=8&CRMEventID=12&TextID=22");
			// Catalog 8 has no page of its own, so its link falls back to the element's PageID=2.
			Assert.Contains("href=\"portal.aspx?PageID=2&CurrentCatalogID=8\"", sHTML);
			// Event 12 and text 22 do not exist, so the element id followed by a quote must not
			// appear at all.
			Assert.DoesNotContain("FormLink" + lEvent + "\" ", sHTML);
			Assert.DoesNotContain("FormLink" + lText + "\" ", sHTML);
		}

		[Fact]
		public void LinkWithoutPageOrValueShowsNoAnchor()
		{
			int lForm = ProductForm();
			// Three links without an anchor: page 0, an empty Matchcode on product 3, and no
			// DataField.
			int lNoPage = Element(1, lForm, "FormLink", "DataField=ProductID", "DataSource=Products", "PageID=0");
			int lEmpty = Element(1, lForm, "FormLink", "DataField=Matchcode", "DataSource=Products", "PageID=2");
			int lNoField = Element(1, lForm, "FormLink", "DataSource=Products", "PageID=2");
			Text(lNoPage, "AfterText", "danach");
			// EditMode=1 makes the missing-field hint visible; product 3 gives the empty
			// Matchcode.
			string sHTML = Get("PageID=1&ProductID=3&EditMode=1");
			// Each of the three links still writes its empty label span.
			Assert.Equal(3, Regex.Matches(sHTML, "_Label\"></span>").Count);
			Assert.DoesNotContain("<a", sHTML);
			// The AfterText goes into a second label span with the lbl2 prefix even when no anchor
			// is drawn.
			Assert.Contains("<span id=\"lbl2FormLink" + lNoPage + "\">danach</span>", sHTML);
			Assert.Contains("</span>\r\nBitte wählen Sie ein Datenfeld aus.", sHTML);
		}

		[Fact]
		public void DetailLinkGoesToTheCurrentRecord()
		{
			// Inserting through the request creates the element with its defaults; the newest
			// ElementID is read back because the insert returns no ID.
			Get("PageID=1&InsertElement=DetailLink");
			// The scalar arrives as a long from the database and is narrowed to int.
			int lID = (int)(long)Scalar("SELECT MAX(ElementID) FROM tdWPElements");
			// Without a PageID the inserted link has no href, only its default text.
			Assert.Contains("<a  id=\"DetailLink" + lID + "\">Details</a>", Get("PageID=1"));
			// Outside a list there is no current order, so the href has the page only.
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'PageID', '2'), (@p0, 'DetailLinkRefType', 'Order'), (@p0, 'Class', 'more')", lID);
			Assert.Contains("<a  id=\"DetailLink" + lID + "\" class=\"more\" href=\"portal.aspx?PageID=2\">Details</a>", Get("PageID=1"));
			// in a list: the link of each record
			Exec("INSERT INTO tdSalesOrders (OrderID, PortalOffer) VALUES (42, -1)");
			// The list over SalesOrderOffers finds order 42, which is flagged as a portal offer,
			// and the link picks up OrderID=42.
			InList(lID, "SalesOrderOffers");
			Assert.Contains("class=\"more\" href=\"portal.aspx?PageID=2&OrderID=42\">Details</a>", Get("PageID=1"));
			// ProductForm is called only to seed the products source; the extra form it adds does
			// not affect the list assertions.
			ProductForm();
			Exec("UPDATE tdWPElementProps SET PropValue='Products' WHERE PropName='DataSource' AND PropValue='SalesOrderOffers'");
			// Line breaks are removed so that '.*' can span both records; the regex checks that
			// product 1 comes before product 2.
			Assert.Matches("href=\"portal.aspx\\?PageID=2&ProductID=1\">.*href=\"portal.aspx\\?PageID=2&ProductID=2\">", Get("PageID=1").Replace("\r\n", ""));
		}

		[Fact]
		public void DetailImgLinkWrapsImageAndHoverImage()
		{
			// DirectPath is used as the src unchanged, while the hover image path gets an images/
			// prefix.
			int lID = Element(1, 0, "DetailImgLink", "PageID=2", "DirectPath=/img/a.png", "ImagePathMO=b.png", "NewWindow=-1", "ClassImg=pic", "Width=80");
			Text(lID, "AltText", "Ein \"Bild\"");
			Text(lID, "TitleText", "Zum Detail");
			Exec("INSERT INTO tdSalesOrders (OrderID, PortalOffer) VALUES (42, -1)");
			InList(lID, "SalesOrderOffers");
			// Quotes in the alt text are encoded as &quot;, and NewWindow adds target="_blank".
			Assert.Contains("<a  id=\"DetailImgLink" + lID + "\" href=\"portal.aspx?PageID=2&OrderID=42\" target=\"_blank\" ><img  id=\"DetailImgLink" + lID + "Img\" class=\"pic\" src=\"/img/a.png\" width=\"80\" alt=\"Ein &quot;Bild&quot;\" title=\"Zum Detail\""
				+ " onmouseover=\"this.src='images/b.png'\" onmouseout = \"this.src='/img/a.png'\" >\r\n</a>", Get("PageID=1"));
			// XHTML mode makes the img tag end with a self-closing '/>'.
			Exec("UPDATE tdWPPortals SET XHTML=-1");
			// no page, no images: a bare anchor round an img without src
			Exec("DELETE FROM tdWPElementProps WHERE ElementID=@p0 AND PropName<>'NoID'", lID);
			// The alt value is matched loosely, and with no page and no images both href and src
			// are omitted.
			Assert.Matches("<a  id=\"DetailImgLink" + lID + "\"><img  id=\"DetailImgLink" + lID + "Img\" alt=[^>]* title=\"Zum Detail\" />", Get("PageID=1"));
		}

		[Fact]
		public void DatePickerShowsRecordsDateAndIncludesAddOn()
		{
			int lForm = ProductForm();
			// The delivery column is added to the products table for this test only, and
			// registered as a source field below.
			Exec("ALTER TABLE tdProducts ADD COLUMN Delivery TEXT");
			Exec("UPDATE tdProducts SET Delivery='2024-05-06 14:30:00' WHERE ProductID=1");
			Exec("INSERT INTO tdWPDataSourceFields (DataSourceName, FieldName, SQLField) VALUES ('Products', 'Delivery', 'tdProducts.Delivery')");
			// ParentID places the inserted picker inside the product form.
			Get("PageID=1&InsertElement=FormDatePicker&ParentID=" + lForm);
			int lID = (int)(long)Scalar("SELECT MAX(ElementID) FROM tdWPElements");
			// minDateFix becomes a JavaScript Date whose month is zero-based, so the third month
			// is written as 2; maxDate is copied verbatim and NoWeekends adds the weekend filter.
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'DataField', 'Delivery'), (@p0, 'minDateFix', '2024-03-15'), (@p0, 'maxDate', '\"+1y\"'), (@p0, 'NoWeekends', '-1')", lID);
			Text(lID, "LabelText", "Lieferung");
			// InputType=1 is time only, and onlyHours turns off the minute selection.
			int lTime = Element(1, lForm, "FormDatePicker", "DataField=Delivery", "InputType=1", "hourGrid=4", "onlyHours=-1");
			// ManualSetting replaces the whole options object, so only its text appears in the
			// script.
			int lBoth = Element(1, lForm, "FormDatePicker", "DataField=Delivery", "InputType=2", "ManualSetting=timeFormat: 'HH:mm'");
			string sHTML = Get("PageID=1&ProductID=1");
			// Any picker with a time part pulls the timepicker add-on into the head.
			Assert.Contains("<head>\r\n<meta charset=\"utf-8\" />\r\n<script src=\"/web/jqueryAddons/jquery-ui-timepicker-addon.js\"></script>\r\n</head>", sHTML);
			// The stored timestamp is shown as day.month.year, and the first day of the week is
			// set to 1.
			Assert.Contains("<span id=\"lblFormDatePicker" + lID + "\">Lieferung</span><input type=\"text\"  id=\"FormDatePicker" + lID + "\" name=\"Delivery\" value=\"06.05.2024\" /><script>$( function() { $( '#FormDatePicker" + lID
				+ "' ).datepicker( { dateFormat: 'dd.mm.yy',minDate: new Date(2024,2,15),maxDate: \"+1y\",beforeShowDay: $.datepicker.noWeekends,firstDay: 1 } ); } );</script>", sHTML);
			Assert.Contains("value=\"14:30\" /><script>$( function() { $( '#FormDatePicker" + lTime + "' ).datetimepicker( { dateFormat: 'dd.mm.yy',timeOnly: true,showMinute: false,hourGrid: 4,firstDay: 1 } ); } );</script>", sHTML);
			Assert.Contains("value=\"06.05.2024 14:30\" /><script>$( function() { $( '#FormDatePicker" + lBoth + "' ).datetimepicker( { timeFormat: 'HH:mm' } ); } );", sHTML);
			// no date: the raw value, encoded; a list record gets its own name and id
			Exec("UPDATE tdProducts SET Delivery='<bald>' WHERE ProductID=2");
			InList(lID, "Products");
			// In the list, record 2 gets id and name with the _2 suffix, and the script selects
			// that suffixed id.
			Assert.Contains("id=\"FormDatePicker" + lID + "_2\" name=\"Delivery_2\" value=\"&lt;bald>\" /><script>$( function() { $( '#FormDatePicker" + lID + "_2' )", Get("PageID=1"));
		}

		[Fact]
		public void CaptchaEnablesTheFormsSubmitButton()
		{
			// The captcha's callbacks address the submit button of the enclosing form by its
			// element ID.
			int lForm = Element(1, 0, "EMailForm", "reCaptchaAPIKey=secret");
			// The custom snippet is called first, and a return value of 'cancel' stops the button
			// from being enabled.
			int lID = Element(1, lForm, "FormReCaptchaV2", "HTMLKey=site-key", "ColorTheme=dark", "CustomDataCallbackSniped=myCheck()", "AddBR=-1");
			string sHTML = Get("PageID=1");
			Assert.Contains("<script src=\"https://www.google.com/recaptcha/api.js\" async defer></script><script>function onDataCallback_" + lID + "() { var sCustomEventValue = myCheck(); if(sCustomEventValue === 'cancel') { return; } "
				+ "if(document.getElementById('frm_submit_" + lForm + "')) document.getElementById('frm_submit_" + lForm + "').disabled = false;}function onDataExpiredCallback_" + lID + "() {if(document.getElementById('frm_submit_" + lForm
				+ "')) document.getElementById('frm_submit_" + lForm + "').disabled = true;}</script><div class=\"g-recaptcha\" data-sitekey=\"site-key\" data-callback=\"onDataCallback_" + lID + "\" data-expired-callback=\"onDataExpiredCallback_" + lID + "\" data-theme=\"dark\"></div><br/>", sHTML);
			// The submit button starts disabled until the captcha callback enables it; the expired
			// callback disables it again.
			Assert.Contains("id=\"frm_submit_" + lForm + "\"  disabled=\"true\" >", sHTML);
		}

		[Fact]
		public void CaptchaWithoutKeyOrButton()
		{
			// Without an enclosing form no callback script is written, and the theme defaults to
			// light.
			int lID = Element(1, 0, "FormReCaptchaV2", "HTMLKey=site-key");
			// A key of one blank counts as missing, so nothing is drawn outside edit mode.
			int lNoKey = Element(1, 0, "FormReCaptchaV2", "HTMLKey= ");
			string sHTML = Get("PageID=1");
			Assert.Contains("<body>\r\n<script src=\"https://www.google.com/recaptcha/api.js\" async defer></script><div class=\"g-recaptcha\" data-sitekey=\"site-key\" data-callback=\"onDataCallback_" + lID + "\" data-expired-callback=\"onDataExpiredCallback_" + lID + "\" data-theme=\"light\"></div></body>", sHTML);
			// The missing-key message appears only in edit mode and names the element by class and
			// ID.
			Assert.Contains("</div>{ Bitte geben Sie einen HTML-Key an für das Captcha-Element: FormReCaptchaV2" + lNoKey + " }</body>", Get("PageID=1&EditMode=1"));
		}

		[Fact]
		public void UploadButtonWithInsertedDefaults()
		{
			// The inserted defaults supply the button text, the reset title and the size limit
			// checked below.
			Get("PageID=1&InsertElement=FormDocUpload");
			int lID = (int)(long)Scalar("SELECT MAX(ElementID) FROM tdWPElements");
			string sHTML = Get("PageID=1");
			// The button id ends in a number that changes between renders; it is captured so the
			// later ids can be built with it.
			Match oTicks = Regex.Match(sHTML, "FormDocUpload" + lID + "_Button(\\d+)");
			string sT = oTicks.Groups[1].Value;
			Assert.True(oTicks.Success);
			Assert.Contains(">Datei auswählen</DIV><DIV id=\"FormDocUpload" + lID + "_Delete" + sT + "\"  title=\"Zurücksetzen\"", sHTML);
			Assert.Contains("id=\"FormDocUpload" + lID + "_Input" + sT + "\"  name=\"wfDocumentUpload_" + lID + "_\"  onchange=\"FormDocUpload" + lID + "_" + sT + "_Change();\"  />", sHTML);
			Assert.Contains(" oButtonElement.innerHTML = oInputElement.files[0].name; ", sHTML);
			// The limit is in bytes: 5 MB is 5 × 1024 × 1024 = 5242880.
			Assert.Contains("oInputElement.files[0].size > 5242880) \r\n{ \r\n alert('Die Datei darf eine Größe von 5 MB nicht überschreiten.'); ", sHTML);
			// With no Accept property there is no extension check in the script.
			Assert.DoesNotContain("sExtension", sHTML);
		}

		[Fact]
		public void UploadForCartPositionChecksExtension()
		{
			// Accept ' *.PDF' is turned into the lowercase extension list '.pdf', and
			// MaxFileSize=0 leaves out the size check.
			int lID = Element(1, 0, "FormDocUpload", "DocumentGroup=Bild_Upload", "ReferenceTo=CartPos", "Accept= *.PDF", "MaxFileSize=0", "ClassButton=btn", "ClassButtonActive=btn on");
			Text(lID, "ExtensionErrorText", "Nur PDF");
			string sHTML = Get("PageID=1&ShoppingCartPosID=9");
			// The field name carries the document group with its underscore written as
			// $wfUnderscore$, then the reference type and the cart position 9 from the request.
			Assert.Contains("accept=\" *.PDF\"  name=\"wfDocumentUpload_" + lID + "_Bild$wfUnderscore$Upload_CartPos_9\"", sHTML);
			Assert.Contains(" if('.pdf'.indexOf(sExtension) === -1)  \r\n { \r\n alert('Nur PDF'); ", sHTML);
			// After a file is chosen the button gets the active class.
			Assert.Contains(" oButtonElement.className = 'btn on';", sHTML);
			Assert.DoesNotContain("size >", sHTML);
			Assert.DoesNotContain("files[0].name", sHTML);
		}
	}
}
