/*
 * Builds a newsletter unsubscribe form and carries out the unsubscribe when it is posted. bDraw
 * writes a div holding a POST form whose target link carries Confirm=0. The form has a visible
 * e-mail field, or a hidden one filled from the logged-in user's record, plus a hidden field
 * holding this element's ID. bExecuteCmd reads the posted e-mail and flags every active address
 * and contact with that e-mail as wanting no newsletters. It then deletes their newsletter
 * receiver rows, optionally for just one newsletter, and can also log a sales contact.
 * msGetCurrentUserEMail is shared by both paths of the form for looking up the user's address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	/// <summary>
	/// Formular für das Abmelden vom Newsletter
	/// </summary>
	public class FormNewsletterRemove : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			if (!bReadProps())
				return false;

			// Eigenschaften
			string sFormatButtonExt = oProps.get_sProp("WPFormatButtonExt", "");
			if (string.IsNullOrEmpty(sFormatButtonExt))
				sFormatButtonExt = oProps.get_sProp("ClassButton", "");

			string sFormatInputExt = oProps.get_sProp("WPFormatInputExt", "");
			if (string.IsNullOrEmpty(sFormatInputExt))
				sFormatInputExt = oProps.get_sProp("ClassInput", "");

			string sFormatMainExt = oProps.get_sProp("WPFormatMainExt", "");
			if (string.IsNullOrEmpty(sFormatMainExt))
				sFormatMainExt = oProps.get_sProp("ClassMain", "");

			string sFormatDescExt = oProps.get_sProp("WPFormatDescExt", "");
			if (string.IsNullOrEmpty(sFormatDescExt))
				sFormatDescExt = oProps.get_sProp("ClassDesc", "");

            // Button Text
			string sCmdText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend");
            // If no element text is stored under CmdSend, the translated default button caption is
            // used.
            if (sCmdText.bIsNullOrEmpty())
                sCmdText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Abbestellen", moPortalInfo.sLanguage);

			string sPlaceholderText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Placeholder");
			string sDescText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Desc");

			osHTML.bAppend($@"<div id=""{sElementName}"" ");
            if (!string.IsNullOrEmpty(sFormatMainExt))
                osHTML.bAppend($@" class=""{sFormatMainExt}"" ");
			osHTML.bAppend(">");

			// A TargetPageID of 0 means the form posts back to the page it is on.
			int lTargetPageID = oProps.get_lProp("TargetPageID", 0);
			if (lTargetPageID == 0)
				lTargetPageID = moPage.lCurrentPageID;
			string sUrl = Links.gsGetPageLink(moPortalInfo, lTargetPageID, "Confirm=0");

            // Nicht jeder entsprechend eingestellte Befehl führt automatisch zu einem zweiten Schritt in dem der Nutzer den Link aktiv bestätigt,
            // hierzu zählen z.B. der BING-Link-Scanner
            // Deswegen gibt es hier als weitere Absicherung die Abfrage auf Confirm=0

			osHTML.bAppend($@"<form method=""post"" action=""{sUrl}"">");
			
			// The visible field is shown to anonymous visitors, and also to logged-in users when
			// ShowInputAlways is set; otherwise the address comes from the database and is sent in
			// a hidden field.
			if (!moPortalInfo.oLogInInfo.bLoggedIn || oProps.get_bProp("ShowInputAlways", false))
			{
				// Label
                if (!sDescText.bIsNullOrEmpty())
				{
					osHTML.bAppend($@"<{moPortalInfo.sLabelTag}");
                    if (!string.IsNullOrEmpty(sFormatDescExt))
                        osHTML.bAppend($@" class=""{sFormatDescExt}"" ");
					osHTML.bAppend(">");
					osHTML.bAppend(sDescText);
					osHTML.bAppend($@"</{moPortalInfo.sLabelTag}>");
				}

				// Input
				osHTML.bAppend(@"<input type=""text"" name=""EMail"" ");
                if (!string.IsNullOrEmpty(sFormatInputExt))
                    osHTML.bAppend($@" class=""{sFormatInputExt}"" ");
                if (sPlaceholderText.bIsNotNullOrEmpty())
					osHTML.bAppend($@" placeholder=""{sPlaceholderText}"" ");
				// Only the logged-in case with ShowInputAlways reaches this, so the visible field
				// is prefilled with the user's stored e-mail.
				if (moPortalInfo.oLogInInfo.bLoggedIn && oProps.get_bProp("ShowInputAlways", false))
					osHTML.bAppend($@" value=""{msGetCurrentUserEMail(moPortalInfo)}"" ");
				osHTML.bAppend(">");
			}
			else
			{
				// E-Mail-Adresse aus Datenbank holen
                string sEMailAddress = msGetCurrentUserEMail(moPortalInfo);

                // If no stored address is found, no EMail field is posted, and bExecuteCmd then
                // reports the invalid-address error.
                if (sEMailAddress.bIsNotNullOrEmpty())
					osHTML.bAppend($@"<input type=""hidden"" name=""EMail"" value=""{sEMailAddress}"">");
			}

			// Button
			osHTML.bAppend(@"<input type=""submit"" ");
            if (!string.IsNullOrEmpty(sFormatButtonExt))
                osHTML.bAppend($@" class=""{sFormatButtonExt}"" ");
			osHTML.bAppend($@" value=""{sCmdText}"" ");
			osHTML.bAppend(">");
			// The element ID is posted as txtWebPortalCmd together with the form.
			osHTML.bAppend($@"<input type=""hidden"" name=""txtWebPortalCmd"" value=""{mlElementID.ToString()}"" >");

			osHTML.bAppend("</form>");

			// Children are drawn after the form closes but inside the outer div.
			bDrawChildElements(osHTML);
			osHTML.bAppend("</div>");

			return true;
		}

		/// <summary>
		/// A positive contact ID makes the lookup use tdContacts by ContactID; otherwise
		/// tdAddresses is read by AddressID. The result is whatever the lookup returns, possibly
		/// empty.
		/// </summary>
		private static string msGetCurrentUserEMail(PortalInfo oPortalInfo)
		{
			string sEMailAddress = string.Empty;

			if (oPortalInfo.oLogInInfo.lContactID > 0)
				sEMailAddress = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "EMail", "tdContacts", $@"ContactID={oPortalInfo.oLogInInfo.lContactID.ToString()}");
			else
				sEMailAddress = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "EMail", "tdAddresses", $@"AddressID={oPortalInfo.oLogInInfo.lAddressID.ToString()}");
			return sEMailAddress;
		}

		/// <summary>
		/// Abmelden vom Newsletter
		/// </summary>
		/// <returns></returns>
		public override bool bExecuteCmd()
		{
			if (!bReadProps())
				return false;

			// die EMail Adresse
			string sEMail = moPortalInfo.oRequest.Form["EMail"];

			// A NewsletterTypeID of 0 means receiver rows for every newsletter are removed.
			int lNewsletterTypeID = oProps.get_lProp("NewsletterTypeID", 0);

			// An empty or malformed address adds a translated error and keeps the user on the
			// current page. It returns true, so the command counts as handled even though nothing
			// changed.
			if (sEMail.bIsNullOrEmpty() || !BasicFunctions.gbCheckEmailAdress(sEMail))
			{
				moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte tragen Sie eine gültige E-Mail Adresse ein", moPortalInfo.sLanguage));
				moPortalInfo.lTargetPage = moPage.lCurrentPageID;
				return true;
			}
			else
			{
				// Empfanspräferenzen löschen
				string sSetClause = "NoNewsletters=-1, NewsletterRegistrationDate=" + DateTime.Now.gs2Sql(false);
				string sWhereClause = "EMail=" + sEMail.gs2Sql() + " AND InActive=0";
				DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdAddresses", sSetClause, sWhereClause);
				DataMethods2.glDBUpdate(moPortalInfo.oClientInfo, "tdContacts", sSetClause, sWhereClause);

				// tdNewsletterReceivers
				string sTableName = "tdNewsletterReceivers";

				// The outer parentheses keep the two IN branches together, so the NewsletterID
				// condition added below applies to both of them.
				sWhereClause = $@"(tdNewsletterReceivers.AddressID IN (Select AddressID from tdAddresses WHERE InActive=0 AND Email=" + sEMail.gs2Sql() + ") ";
				sWhereClause += " OR ";
				sWhereClause += $@"tdNewsletterReceivers.ContactID IN (Select ContactID from tdContacts WHERE InActive=0 AND Email=" + sEMail.gs2Sql() + ")) ";

				// Wenn Newsletter-Typ angegeben
				if (lNewsletterTypeID > 0)
					sWhereClause = Sys.Data.Extensions.gsClauseAnd(sWhereClause, $@"NewsletterID={lNewsletterTypeID.ToString()}");

				// Receiver rows are deleted, not flagged, so a later resubscription has to create
				// them again.
				DataMethods2.glDBDelete(moPortalInfo.oClientInfo, sTableName, sWhereClause);

				if (oProps.get_bProp("CreateSalesContact", false))
				{
					string sCommentText = oProps.get_sProp("SalesContactDesc", "");
					int lContactType = oProps.get_lProp("SalesContactType", 0);
					int lContactTopic = oProps.get_lProp("SalesContactTopic", 0);
					int lContactResult = oProps.get_lProp("ContactResult", 0);

					// The address and contact IDs come from the login, not from the posted e-mail,
					// so they belong to the current session user.
					Toolfunctions.gbCreateSalesContact(moPortalInfo, moPortalInfo.oLogInInfo.lAddressID, moPortalInfo.oLogInInfo.lContactID, sEMail, sCommentText, lContactType, lContactTopic, lContactResult);
				}

				return true;
			}
		}

	}
}
