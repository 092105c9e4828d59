/*
 * Renders a form for answering a portal offer and records the answer when it is posted. Both bDraw
 * and bExecuteCmd take the order from the OrderID portal parameter and refuse it unless its
 * AddressID matches the logged-in address. bDraw then draws the children and up to three submit
 * buttons sharing the name action, with the values request, accept and decline. bExecuteCmd
 * switches on that value and checks it. It then writes an action row to tdWPOfferActions, and that
 * table is read back by both methods to find out whether the offer was last accepted. After a
 * valid action it builds a translated description and text, creates tasks, sends an info mail and
 * optionally logs a sales contact, all from those two strings. bOnInsertNewElement seeds the
 * button texts that bDraw reads with gsGetShortText.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using System;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	/// <summary>
	/// Formular zum Liefern einer Auftragsbestätigung
	/// </summary>
	public class FormOrderResponse : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			if (!bReadProps())
				return false;

			// Fields by index: 0 PortalOffer, 1 ValidTo, 2 AddressID.
			int lOrderID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "OrderID");

			FastRecordset frs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "PortalOffer,ValidTo,AddressID", "tdSalesOrders", $@"OrderID={lOrderID.ToString()}");
			// The order must exist, belong to the logged-in address and be flagged as a portal
			// offer. Otherwise only an error is added and nothing is drawn, but the method still
			// returns true.
			if (lOrderID <= 0 || frs.EOF || frs[2].lValue != moPortalInfo.oLogInInfo.lAddressID || frs[0].bValue == false)
			{
				moPortalInfo.oClientInfo.oErrors.bAdd(
					Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Das Angebot konnte leider nicht ermittelt werden.", moPortalInfo.sLanguage));

				return true;
			}

			// Only the date part of ValidTo counts: an offer valid to a given day stays open until
			// 23:59:59 that day and counts as expired from the next second.
			bool bOfferExpired = new DateTime(frs[1].dtValue.Year, frs[1].dtValue.Month, frs[1].dtValue.Day, 23, 59, 59) < DateTime.Now;

			bool bNoRequests = oProps.get_bProp("NoRequests", false);
			bool bDontDeclineAccepted = oProps.get_bProp("DontDeclineAccpeted", false);

			bool bAlreadyAccepted = false;
			string sText = string.Empty;
			// The form posts back to the current page, keeping OrderID in the link and addressing
			// this element so the post reaches its command.
			string sFormAction = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, false, $@"OrderID={lOrderID}", lElementID);

			if (bDontDeclineAccepted)
			{
				// Already accepted means the newest entry in tdWPOfferActions by ActionDate is an
				// Accept. An earlier accept followed by a request or decline does not count.
				bAlreadyAccepted = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "TOP 1 ActionType", "tdWPOfferActions", $@"OrderID={lOrderID.ToString()} ORDER BY ActionDate DESC") == (int)WPEnumOfferActions.Accept;
			}

            // Formate
            string sFormatFormExt = oProps.get_sProp("WPFormatFormExt", "");
            if (string.IsNullOrEmpty(sFormatFormExt))
                sFormatFormExt = oProps.get_sProp("ClassForm", "");

            string sFormatButtonAcceptExt = oProps.get_sProp("WPFormatButtonAcceptExt", "");
            if (string.IsNullOrEmpty(sFormatButtonAcceptExt))
                sFormatButtonAcceptExt = oProps.get_sProp("ClassButtonAccept", "");

            string sFormatButtonDeclineExt = oProps.get_sProp("WPFormatButtonDeclineExt", "");
            if (string.IsNullOrEmpty(sFormatButtonDeclineExt))
                sFormatButtonDeclineExt = oProps.get_sProp("ClassButtonDecline", "");

            string sFormatButtonRequestExt = oProps.get_sProp("WPFormatButtonRequestExt", "");
            if (string.IsNullOrEmpty(sFormatButtonRequestExt))
                sFormatButtonRequestExt = oProps.get_sProp("ClassButtonRequest", "");

            string sFormatButtonContainerExt = oProps.get_sProp("WPFormatButtonContainerExt", "");
            if (string.IsNullOrEmpty(sFormatButtonContainerExt))
                sFormatButtonContainerExt = oProps.get_sProp("ClassButtonContainer", "");


            // Formular
            osHTML.bAppend($@"<form id=""{sElementName}"" ");
			osHTML.bAppend(" METHOD=\"POST\" ");
			osHTML.bAppend($@" ACTION=""{sFormAction}"" ");
			if (!sFormatFormExt.bIsNullOrEmpty())
				osHTML.bAppend($@" class=""{sFormatFormExt}"" ");
			osHTML.bAppend(">");

            // Kindelemente
            this.bDrawChildElements(osHTML);

			// Button Container
			osHTML.bAppend($@"<div id=""{lElementID.ToString()}_ButtonContainer"" ");
			if (!sFormatButtonContainerExt.bIsNullOrEmpty())
				osHTML.bAppend($@" class=""{sFormatButtonContainerExt}"" ");
			osHTML.bAppend(">");

			// Button - Erneut fragen
			if (!bNoRequests)
			{
				sText = gsGetShortText("BtnRequest");
				osHTML.bAppend($@"<button type=""submit"" name=""action"" value=""request"" id=""{sElementName}_Request"" ");
				if (!sFormatButtonRequestExt.bIsNullOrEmpty())
					osHTML.bAppend($@" class=""{sFormatButtonRequestExt}"" ");
				osHTML.bAppend(">");
				osHTML.bAppend(sText);
				osHTML.bAppend("</button>");
			}

			// Button - Annehmen
			sText = gsGetShortText("BtnAccept");
			osHTML.bAppend($@"<button type=""submit"" name=""action"" value=""accept"" id=""{sElementName}_Accept"" ");
			// An expired offer disables both accept and decline; the request button stays usable.
			if (bOfferExpired)
			{
				osHTML.bAppend(" title=\"Das Angebot ist abgelaufen\" ");
				osHTML.bAppend(" disabled=\"disabled\" ");
			}
			if (!sFormatButtonAcceptExt.bIsNullOrEmpty())
				osHTML.bAppend($@" class=""{sFormatButtonAcceptExt}"" ");
			osHTML.bAppend(">");
			osHTML.bAppend(sText);
			osHTML.bAppend("</button>");

			// Button - Ablehnen
			sText = gsGetShortText("BtnDecline");
			osHTML.bAppend($@"<button type=""submit"" name=""action"" value=""decline"" id=""{sElementName}_Decline"" ");
			// Expiry is checked first, so an expired offer that was also accepted shows only the
			// expiry title.
			if (bOfferExpired)
			{
				osHTML.bAppend(" title=\"Das Angebot ist abgelaufen\" ");
				osHTML.bAppend(" disabled=\"disabled\" ");
			}
			else if (bAlreadyAccepted)
			{
				osHTML.bAppend(" title=\"Das Angebot wurde bereits angenommen und kann nicht mehr abgelehnt werden\" ");
				osHTML.bAppend(" disabled=\"disabled\" ");
			}
			if (!sFormatButtonDeclineExt.bIsNullOrEmpty())
				osHTML.bAppend($@" class=""{sFormatButtonDeclineExt}"" ");
			osHTML.bAppend(">");
			osHTML.bAppend(sText);
			osHTML.bAppend("</button>");

			// Button Container und Formular schließen
			osHTML.bAppend("</div></form>");

			return true;
		}

		public override bool bExecuteCmd()
		{
			if (!bReadProps())
				return false;

			int lOrderID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "OrderID");
			// The chosen button's value arrives as action, which decides the branch of the switch
			// below.
			string sUserIntent = moPortalInfo.oRequest.Params.GetValues("action")[0];
			string sResponseText = moPortalInfo.oRequest.Params.GetValues("ResponseText")[0];
			// The response text is cleaned in place before it is checked, stored and put into the
			// task and mail texts.
			StringFunctions.gbRemoveXSS(ref sResponseText);

			// Fields by index: 0 PortalOffer, 1 ValidTo, 2 OrderNumber, 3 Matchcode, 4 Name1, 5
			// OrderSumGross, 6 CurrUnit, 7 CustomerNumber, 8 UserName, 9 AddressID.
			FastRecordset frs = DataMethods.gfrsGetFastRecordset(moPortalInfo.oClientInfo, "PortalOffer,ValidTo,OrderNumber,Matchcode,Name1,OrderSumGross,CurrUnit,CustomerNumber,UserName,AddressID", "tdSalesOrders", $@"OrderID={lOrderID.ToString()}");
			// Unlike bDraw, this check leaves out PortalOffer; that flag is checked only in the
			// accept branch.
			if (lOrderID <= 0 || frs.EOF || frs[9].lValue != moPortalInfo.oLogInInfo.lAddressID)
			{
				moPortalInfo.oClientInfo.oErrors.bAdd(
					Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Das Angebot konnte leider nicht ermittelt werden.", moPortalInfo.sLanguage));

				return true;
			}

			string sWhat = string.Empty;
			int lWhat = 0;
			string sError = string.Empty;
			bool bForceDeclineReason = oProps.get_bProp("ForceDeclineReason", false);

			bool bDontDeclineAccepted = oProps.get_bProp("DontDeclineAccpeted", false);
			bool bAlreadyAccepted = false;

			if (bDontDeclineAccepted)
			{
				bAlreadyAccepted = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "TOP 1 ActionType", "tdWPOfferActions", $@"OrderID={lOrderID.ToString()} ORDER BY ActionDate DESC") == (int)WPEnumOfferActions.Accept;
			}
			switch (sUserIntent)
			{
				case "accept":
					sWhat = "angenommen";
					lWhat = (int)WPEnumOfferActions.Accept;
					// If the offer is both expired and no longer a portal offer, the second
					// message overwrites the first, because it is assigned later.
					if (new DateTime(frs[1].dtValue.Year, frs[1].dtValue.Month, frs[1].dtValue.Day, 23, 59, 59) < DateTime.Now)
						sError = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Das Angebot ist bereits abgelaufen.", moPortalInfo.sLanguage);
					if (!frs[0].bValue)
						sError = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Das Angebot steht nicht mehr zur Verfügung.", moPortalInfo.sLanguage);
					break;

				case "decline":
					sWhat = "abgelehnt";
					lWhat = (int)WPEnumOfferActions.Decline;
					if (bAlreadyAccepted)
						sError = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Das Angebot wurde bereits angenommen und kann nicht mehr abgelehnt werden.", moPortalInfo.sLanguage);
					else if (bForceDeclineReason && string.IsNullOrEmpty(sResponseText))
						sError = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte geben Sie einen Grund an, warum Sie das Angebot ablehnen.", moPortalInfo.sLanguage);
					break;

				case "request":
					sWhat = "auf Rückfrage gestellt";
					lWhat = (int)WPEnumOfferActions.Request;
					if (string.IsNullOrEmpty(sResponseText))
						sError = Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte geben Sie einen Text für Ihre Rückfrage an.", moPortalInfo.sLanguage);
					break;
			}

			// On any validation error, nothing is logged, no task or mail is created and the user
			// sees the message.
			if (!string.IsNullOrWhiteSpace(sError))
			{
				moPortalInfo.oClientInfo.oErrors.bAdd(sError);
				return true;
			}

			// Aktions-Log
			string sSql = "INSERT INTO tdWPOfferActions (EntryID, CustomerID, AddressID, ContactID, OrderID, ActionType, ActionDate, RequestText) VALUES (";
			// The new EntryID is fetched from RecordID for each insert, and the ActionDate written
			// here is what the already-accepted check sorts by.
			sSql += RecordID.glGetNextRecordID(moPortalInfo.oClientInfo, "tdWPOfferActions").ToString() + ",";
			sSql += moPortalInfo.oLogInInfo.lCustomerID.ToString() + ",";
			sSql += moPortalInfo.oLogInInfo.lAddressID.ToString() + ",";
			sSql += moPortalInfo.oLogInInfo.lContactID.ToString() + ",";
			sSql += lOrderID.ToString() + ",";
			sSql += lWhat.ToString() + ",";
			sSql += DateTime.Now.gs2Sql(true) + ",";
			sSql += sResponseText.gs2Sql() + ")";
			DataMethods2.glDBExecute(moPortalInfo.oClientInfo, sSql);

			// Info
			string sTaskDesc = "Das Angebot $1 wurde $2";
			// Translation happens before the placeholders are replaced, so a translated template
			// keeps $1 and $2 in place.
			sTaskDesc = Dictionary.gsTranslate(moPortalInfo.oClientInfo, sTaskDesc);
			sTaskDesc = sTaskDesc.Replace("$1", frs[2].sValue).Replace("$2", sWhat);

			string sTaskText = "Das Angebot $1 über $2 $3 des Kunden $4 wurde im Webportal am $5 um $6 $7.";
			if (!string.IsNullOrEmpty(sResponseText))
				sTaskText += " Kommentar des Kunden: $8";

			sTaskText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, sTaskText);
			// $2 is the gross sum with two decimals and $3 the currency. $4 becomes Matchcode,
			// then CustomerNumber and Name1 in brackets. $8 is replaced only if the comment
			// sentence was appended to the template.
			sTaskText = sTaskText.Replace("$1", frs[2].sValue).Replace("$2", frs[5].cValue.gsFormatNumber(2)).Replace("$3", frs[6].sValue).Replace("$4", frs[3].sValue + " (" + frs[7].sValue + " - " + frs[4].sValue + ") ").Replace("$5", DateTime.Now.ToShortDateString()).Replace("$6", DateTime.Now.ToLongTimeString()).Replace("$7", sWhat).Replace("$8", sResponseText);
			// The description and text serve as both task title and body and as the mail subject
			// and body; the order's UserName lets the task and mail reach the order owner.
			mCreateTask(oProps, lOrderID, sTaskDesc, sTaskText, frs[8].sValue);
			mSendInfoMail(oProps, sTaskDesc, sTaskText, frs[8].sValue);

			// Kontakt
			mCreateSalesContact(oProps, lWhat, moPortalInfo.oLogInInfo.lAddressID, moPortalInfo.oLogInInfo.lContactID, lOrderID, sTaskText, sTaskDesc);

			// Weiterverarbeitung
			int lTargetPage = oProps.get_lProp("TargetPageSuccess", 0);
			// Without TargetPageSuccess no redirect is set and the user stays on the current page.
			if (lTargetPage > 0)
				moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, lTargetPage);

			return true;
		}

		/// <summary>
		/// Creates no contact when CreateContact is off or ContactType is 0. The contact result
		/// comes from the property that matches the action, and stays 0 for any other action type.
		/// </summary>
		private void mCreateSalesContact(DynamicObject oProps, int lActionType, int lAddressID, int lContactID, int lOrderID, string sContactText, string sContactDesc)
		{
			if (!oProps.get_bProp("CreateContact", false))
				return;

			int lContactType = oProps.get_lProp("ContactType", 0);
			int lContactTopic = oProps.get_lProp("ContactTopic", 0);

			int lContactResult = 0;
			switch (lActionType)
			{
				case (int)WPEnumOfferActions.Accept:
					lContactResult = oProps.get_lProp("ContactResultAccept", 0);
					break;

				case (int)WPEnumOfferActions.Decline:
					lContactResult = oProps.get_lProp("ContactResultDecline", 0);
					break;

				case (int)WPEnumOfferActions.Request:
					lContactResult = oProps.get_lProp("ContactResultRequest", 0);
					break;
			}

			ClientInfo oClientInfo = moPortalInfo.oClientInfo;

			if (lContactType == 0)
				return;

			// The new ID is fetched first, because the memo update and the log entry below refer
			// to it.
			int lSalesContactID = RecordID.glGetNextRecordID(oClientInfo, "tdSalesContacts");

			string sSql = "INSERT INTO tdSalesContacts(ContactID, AddressID, ContactDate, ContactType, ContactTopic, ContactDesc, UserName, ContactPartner, ContactResult, CreationDate, ReferenceSalesOrderID, CreationUser) " +
				" VALUES (" +
				lSalesContactID.ToString() +
				", " + lAddressID.ToString() +
				", " + DataTools.gsDateTime2Sql(DateTime.Now) +
				", " + lContactType.ToString() +
				", " + lContactTopic.ToString() +
				", " + DataTools.gsStr2Sql(sContactDesc) +
				", " + DataTools.gsStr2Sql(oClientInfo.oClientProperties.sCurrentUser) +
				", " + lContactID.ToString() +
				", " + lContactResult.ToString() +
				", " + DateTime.Now.gs2Sql(true) +
				", " + lOrderID.ToString() + ", " +
				oClientInfo.oClientProperties.sCurrentUser.gs2Sql() +
				")";
			DataMethods2.glDBExecute(oClientInfo, sSql);
			// The full text goes into the ContactDescText memo by a separate update keyed by the
			// new ID; the insert only stores the short description.
			DataMethods2.gbUpdateMemo(oClientInfo, "tdSalesContacts", "ContactDescText", sContactText, $@"ContactID={lSalesContactID.ToString()}");

			Toolfunctions.gbSaveLogResult(moPortalInfo, Dictionary.gsTranslate(oClientInfo, "Kontakt erstellt"), (int)WPEnumLogResultType.SalesContact, lSalesContactID, "");
		}

		/// <summary>
		/// Recipients are InfoMailTo plus, if InfoMailToOrderUser is set, the order user's mail
		/// address. The user's address is skipped when InfoMailTo already contains it, compared
		/// ignoring case, and otherwise added after a semicolon. With no recipient at all, nothing
		/// is sent.
		/// </summary>
		private void mSendInfoMail(DynamicObject oProps, string sMailSubject, string sMailBody, string sOrderUserName)
		{
			string sTo = oProps.get_sProp("InfoMailTo", "");
			if (oProps.get_bProp("InfoMailToOrderUser", false) && sOrderUserName.bIsNotNullOrEmpty())
			{
				string sUserMail = Sys.Main.User.gsGetUserEMail(moPortalInfo.oClientInfo, moPortalInfo.oClientInfo.sAppName, sOrderUserName);
				if (sUserMail.bIsNotNullOrEmpty() && !sTo.bContainsIgnoreCase(sUserMail))
				{
					if (sTo.bIsNotNullOrEmpty()) sTo += ";";
					sTo += sUserMail;
				}
			}

			if (string.IsNullOrEmpty(sTo))
				return;

			int lOutboxId = 0, lOutMessageId = 0;
			// The sender comes from InfoMailFrom, then from the default sender address, and only
			// then from a fixed value.
			string sFrom = oProps.get_sProp("InfoMailFrom", "");
			if (string.IsNullOrEmpty(sFrom))
				sFrom = Sys.Email.EMailAddress.GetDefaultFromEMail(moPortalInfo.oClientInfo);

			if (string.IsNullOrEmpty(sFrom))
				sFrom = "info@portal.example";

			BusinessTasks.Base.MailTools.MailTools.gbSaveMail(moPortalInfo.oClientInfo, ref lOutboxId, ref lOutMessageId, sFrom,
				sTo, string.Empty, string.Empty, sMailSubject, sMailBody, 0, true);
		}

		/// <summary>
		/// A TaskUser or TaskTeam gives one task, and TaskForOrderUser gives another for the order
		/// owner, so both settings together create two tasks for the same order.
		/// </summary>
		private void mCreateTask(DynamicObject oProps, int lOrderID, string sTaskDesc, string sTaskText, string sOrderUserName)
		{
			string sUserName = this.oProps.get_sProp("TaskUser", "");
			int lTeamID = this.oProps.get_lProp("TaskTeam", 0);
			if (sUserName.bIsNotNullOrEmpty() || lTeamID > 0)
				Tasks.glCreateEntityTask(moPortalInfo.oClientInfo, sTaskDesc, sUserName, "SalesOrders", lOrderID, sTaskText, DateTime.Now, string.Empty, lTeamID);

			if (this.oProps.get_bProp("TaskForOrderUser", false) && sOrderUserName.bIsNotNullOrEmpty())
				Tasks.glCreateEntityTask(moPortalInfo.oClientInfo, sTaskDesc, sOrderUserName, "SalesOrders", lOrderID, sTaskText, DateTime.Now, string.Empty);
		}


		/// <summary>
		/// Seeds the three button texts that bDraw reads by key and sets the element's DataSource
		/// property when it is first inserted.
		/// </summary>
		public override bool bOnInsertNewElement(Sys.Data.ClientInfo oClientInfo)
		{
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "BtnAccept", "Angebot annehmen", false);
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "BtnDecline", "Angebot ablehnen", false);
			BaseUpdates.EditTools.gbSetElementTextTrans(oClientInfo, lElementID, "BtnRequest", "Rückfrage stellen", false);
			BaseUpdates.EditTools.gbSetElementPropertyValue(oClientInfo, lElementID, "DataSource", "SalesOrderOffers");

			return true;
		}

	}
}
