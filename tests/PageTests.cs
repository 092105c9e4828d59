/*
 * Checks how single portal elements render: texts tied to the session or to a data list, and the
 * field elements inside a DataForm bound to a data source. OrderForm seeds two orders, a data
 * source Orders whose item clause takes $OrderID$ from the request, and a DataForm over it. Each
 * test therefore varies only the children and the OrderID it requests. Requesting an OrderID with
 * no row shows how elements fall back to their default or empty texts.
 */
using System;
using dorrador.FrontendApp.WebPortal.Base;
using Xunit;

namespace Tests
{
	public class PageTests : PortalTest
	{
		/// <summary>
		/// Two orders (1: a portal offer in CHF, 2: none, in EUR) and the data source Orders over them, one record by the
		/// param OrderID; a DataForm of it on page 1 with the given properties; returns the DataForm's ID.
		/// </summary>
		private static int OrderForm(params string[] asProps)
		{
			// Order 1's name holds double quotes to test escaping, and order 2's holds a CR LF
			// pair built with char(13, 10) to test line breaks. Order 2's ValidTo is NULL.
			Exec("INSERT INTO tdSalesOrders (OrderID, Name1, OrderSumGross, ValidTo, PortalOffer, CurrUnit) VALUES (1, 'Müller \"GmbH\"', 1234.567, '2024-03-05 14:30:00', -1, 'CHF'), (2, 'Zeile1' || char(13, 10) || 'Zeile2', 9.99, NULL, 0, 'EUR')");
			// $OrderID$ is replaced with the request's OrderID parameter, so the source yields at
			// most one order.
			Exec("INSERT INTO tdWPDataSources (DataSourceName, DBTables, ItemClause) VALUES ('Orders', 'tdSalesOrders', 'OrderID=$OrderID$')");
			foreach (string sField in new[] { "OrderID", "Name1", "OrderSumGross", "ValidTo", "PortalOffer", "CurrUnit" })
				Exec("INSERT INTO tdWPDataSourceFields (DataSourceName, FieldName, SQLField) VALUES ('Orders', @p0, @p1)", sField, "tdSalesOrders." + sField);
			int lForm = Element(1, 0, "DataForm", asProps);
			// DataSource is added after Element, in addition to the properties passed in asProps.
			Exec("INSERT INTO tdWPElementProps (ElementID, PropName, PropValue) VALUES (@p0, 'DataSource', 'Orders')", lForm);
			return lForm;
		}

		[Fact]
		public void ActiveTextShowsTextOrActiveText()
		{
			// Class applies to the inactive text and ClassActive to the active one.
			int lID = Element(1, 0, "ActiveText", "Class=info", "ClassActive=open");
			Text(lID, "Text", "Geschlossen");
			Text(lID, "TextActive", "Geöffnet");
			Assert.Contains("<span id=\"ActiveText" + lID + "\" class=\"info\">\r\nGeschlossen</span>", Get("PageID=1"));
			// in a list (DataList) the text of the request's record is active
			Exec("INSERT INTO tdSalesOrders (OrderID, PortalOffer) VALUES (42, -1), (43, -1)");
			// Under a DataList of SalesOrderOffers, the ActiveText renders once per offer. Only
			// the item whose OrderID matches the request's, here 43, gets TextActive.
			Exec("UPDATE tdWPElements SET ParentID=@p0 WHERE ElementID=@p1", Element(1, 0, "DataList", "DataSource=SalesOrderOffers"), lID);
			Assert.Contains("class=\"info\">\r\nGeschlossen</span>\r\n<span id=\"ActiveText" + lID + "\" class=\"open\">\r\nGeöffnet</span>", Get("PageID=1&OrderID=43"));
		}

		[Fact]
		public void ErrTextShowsTheErrorsOfACommand()
		{
			int lID = Element(1, 0, "ErrText", "Class=err");
			// The FormNewsletterRemove sits on page 2, yet posting to it while requesting page 1
			// shows its error in page 1's ErrText.
			int lRemove = Element(2, 0, "FormNewsletterRemove");
			Assert.DoesNotContain("ErrText", Get("PageID=1"));
			Assert.Contains("<span id=\"ErrText" + lID + "\" class=\"err\">\r\nBitte tragen Sie eine gültige E-Mail Adresse ein</span>", Post("PageID=1", "txtWebPortalCmd=" + lRemove, "EMail=kaputt"));
		}

		[Fact]
		public void InfoTextShowsTheSessionsInfoTextAndClearsItWithClear()
		{
			// gbSetInfoText stores the text in the session. The InfoText without Clear shows it
			// and keeps it, while the one with Clear=-1 shows it and empties it, so page 2 then
			// shows nothing.
			int lKeep = Element(2, 0, "InfoText", "Class=info");
			int lClear = Element(1, 0, "InfoText", "Clear=-1");
			Toolfunctions.gbSetInfoText(new PortalInfo { oClientInfo = moClient }, "Gespeichert");
			Assert.Contains("<span id=\"InfoText" + lKeep + "\" class=\"info\">\r\nGespeichert</span>", Get("PageID=2"));
			Assert.Contains("Gespeichert", Get("PageID=2"));
			Assert.Contains("<span id=\"InfoText" + lClear + "\">\r\nGespeichert</span>", Get("PageID=1"));
			Assert.DoesNotContain("InfoText", Get("PageID=2"));
		}

		[Fact]
		public void DataFormDrawsItsChildrenWithTheRecordOfItsSource()
		{
			int lForm = OrderForm("Class=frm");
			// PwdMode makes the input a password field. Its value escapes quotes as &quot; but
			// keeps umlauts, unlike the textarea, which encodes ü as &#252;.
			int lInput = Element(1, lForm, "FormInput", "DataField=Name1", "MaxLength=40", "PwdMode=-1");
			Text(lInput, "LabelText", "Firma");
			Text(lInput, "PlaceholderText", "Name");
			Text(lInput, "DefaultText", "Neu $OrderID$");
			int lLong = Element(1, lForm, "FormInputLong", "DataField=Name1");
			string sHTML = Get("PageID=1&OrderID=1");
			Assert.Contains("<div id=\"DataForm" + lForm + "\" class=\"frm\">\r\n<span id=\"lblFormInput" + lInput + "\">Firma</span><input type=\"password\"  id=\"FormInput" + lInput + "\" name=\"Name1\" maxlength=\"40\"  placeholder=\"Name\"  value=\"Müller &quot;GmbH&quot;\" />", sHTML);
			Assert.Contains("name=\"Name1\" >\r\nM&#252;ller &quot;GmbH&quot;</textarea>", sHTML);
			Assert.Contains("Zeile1\r\nZeile2</textarea>", Get("PageID=1&OrderID=2"));
			// Order 7 has no row, so DefaultText applies with $OrderID$ taken from the request.
			Assert.Contains("value=\"Neu 7\" />", Get("PageID=1&OrderID=7"));
		}

		[Fact]
		public void DataFormTakesItsNamedClauseAndSelectedFields()
		{
			// The named clause Offers adds PortalOffer=-1, so only order 1 is found.
			// SelectedFields limits the selection to Name1, so order 1's CurrUnit label is empty,
			// while order 2, excluded by the clause, shows the DefaultText keine.
			int lForm = OrderForm("DataSourceClause=Offers");
			Exec("INSERT INTO tdWPDataSourceClauses (ClauseName, SQLClause) VALUES ('Offers', 'PortalOffer=-1')");
			Exec("INSERT INTO tdWPElementTexts (ElementID, TextName, LanguageID, TextContentLong) VALUES (@p0, 'SelectedFields', '*', 'Name1')", lForm);
			Element(1, lForm, "FormLabelSimple", "DataField=Name1");
			int lCurr = Element(1, lForm, "FormLabelSimple", "DataField=CurrUnit", "HTMLTag=i");
			Text(lCurr, "DefaultText", "keine");
			string sHTML = Get("PageID=1&OrderID=1");
			Assert.Contains("Müller \"GmbH\"<i>", sHTML);
			Assert.DoesNotContain("CHF", sHTML);
			Assert.Contains("<i>keine</i>", Get("PageID=1&OrderID=2"));
		}

		[Fact]
		public void FormLabelFormatsTheValue()
		{
			Exec("UPDATE tdWPPortals SET CurrUnit='EUR'");
			// EUR has 2 decimals and a cash rounding of 0.05, so 1234.567 rounds to 1234.55 and
			// 9.99 to 10.00.
			Exec("INSERT INTO tdCurrencies (CurrUnit, CurrDecimals, CashRounding) VALUES ('EUR', 2, 0.05)");
			int lForm = OrderForm();
			int lSum = Element(1, lForm, "FormLabel", "DataField=OrderSumGross", "NumberFormat=#,##0.00", "RoundCurrency=-1", "HTMLTag=p", "Class=sum");
			Element(1, lForm, "FormLabel", "DataField=OrderSumGross", "RoundCurrency=-1", "NoID=-1");
			int lDate = Element(1, lForm, "FormLabel", "DataField=ValidTo", "NumberFormat=DateTime");
			Text(lDate, "EmptyText", "offen");
			Element(1, lForm, "FormLabel", "DataField=Name1", "ConvertCRLFToBR=-1", "MaxTextLength=12", "MaxTextLengthAddDots=-1", "NoID=-1");
			string sHTML = Get("PageID=1&OrderID=1");
			// The expected text is formatted with the same culture the element uses for
			// NumberFormat.
			Assert.Contains("<p class=\"sum\"  id=\"FormLabel" + lSum + "\" >" + 1234.55m.ToString("#,##0.00") + "</p>", sHTML);
			// Without NumberFormat the rounded value shows as 1234.55, and NoID drops the id,
			// leaving <span >.
			Assert.Contains("<span >1234.55</span>", sHTML);
			DateTime dtValid = new DateTime(2024, 3, 5, 14, 30, 0);
			// NumberFormat=DateTime shows the short date and short time of the current culture;
			// order 2's NULL ValidTo shows EmptyText instead.
			Assert.Contains(">" + dtValid.ToShortDateString() + " " + dtValid.ToShortTimeString() + "</span>", sHTML);
			// MaxTextLength=12 with dots keeps 9 characters and adds "...". After CRLF conversion
			// the cut counts the <BR> tag too, as Zeile1<BR... shows.
			Assert.Contains("<span >Müller \"G...</span>", sHTML);
			sHTML = Get("PageID=1&OrderID=2");
			Assert.Contains("<span >10.00</span>", sHTML);
			Assert.Contains(">offen</span>", sHTML);
			Assert.Contains("<span >Zeile1<BR...</span>", sHTML);
		}

		[Fact]
		public void FormCheckboxAndFormListComboShowTheFieldsValue()
		{
			int lForm = OrderForm();
			// A checkbox is checked when the field is -1, and a radio when the field equals
			// RadioValue.
			int lBox = Element(1, lForm, "FormCheckbox", "DataField=PortalOffer");
			int lRadio = Element(1, lForm, "FormCheckbox", "DataField=CurrUnit", "IsRadio=-1", "RadioValue=EUR");
			// The combo pairs ComboData values with ComboSrc captions by position, escapes the
			// captions, and selects the field's value.
			int lCombo = Element(1, lForm, "FormListCombo", "DataField=CurrUnit", "ComboData=EUR;CHF");
			Text(lCombo, "ComboSrc", "Euro;<Franken>");
			Text(lCombo, "DefaultText", "Euro");
			string sHTML = Get("PageID=1&OrderID=1");
			Assert.Contains("<input type=\"checkbox\"  id=\"FormCheckbox" + lBox + "\" name=\"PortalOffer\" checked  />", sHTML);
			Assert.Contains("<input type=\"radio\"  value=\"EUR\"  id=\"FormCheckbox" + lRadio + "\" name=\"CurrUnit\" />", sHTML);
			Assert.Contains("<option value=\"EUR\" >Euro</option>\r\n   <option value=\"CHF\" selected  >&lt;Franken&gt;</option>", sHTML);
			sHTML = Get("PageID=1&OrderID=2");
			Assert.Contains("name=\"PortalOffer\" />", sHTML);
			Assert.Contains("name=\"CurrUnit\" checked  />", sHTML);
			Assert.Contains("<option value=\"EUR\" selected  >Euro</option>\r\n   <option value=\"CHF\" >", sHTML);
			// Order 3 has no row, so the DefaultText caption Euro selects EUR.
			Assert.Contains("<option value=\"EUR\" selected  >Euro</option>", Get("PageID=1&OrderID=3"));
		}

		[Fact]
		public void HarmlessMistakesShowNoValue()
		{
			int lForm = OrderForm();
			int lLabel = Element(1, lForm, "FormLabel", "DataField=Name1");
			Text(lLabel, "DefaultText", "kein Auftrag");
			// An input without a DataField renders with an empty name and value instead of
			// failing.
			int lEmpty = Element(1, lForm, "FormInput");
			Assert.Contains("Müller", Get("PageID=1&OrderID=1"));
			// Pointing the form at a missing data source leaves the label on its DefaultText. Only
			// EditMode=1 puts a hint to choose a field into the empty input.
			Exec("UPDATE tdWPElementProps SET PropValue='Missing' WHERE ElementID=@p0 AND PropName='DataSource'", lForm);
			string sHTML = Get("PageID=1&OrderID=1");
			Assert.Contains("<span id=\"FormLabel" + lLabel + "\" >kein Auftrag</span>", sHTML);
			Assert.Contains("id=\"FormInput" + lEmpty + "\" name=\"\" value=\"\" />", sHTML);
			Assert.Contains("value=\"Bitte wählen Sie ein Datenfeld aus.\" />", Get("PageID=1&OrderID=1&EditMode=1"));
		}
	}
}
