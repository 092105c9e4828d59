/*
 * Renders a newsletter sign-up form for a portal element and runs its two-step double-opt-in.
 * bDraw writes a form that posts Page=Registration together with this element's ID. bExecuteCmd
 * then handles that post by checking the address and mailing a confirmation link that carries a
 * MachineKey-protected token of the e-mail. Any request without Page=Registration is treated as a
 * confirmation: the token is verified, newsletter flags and receiver rows are set for every active
 * contact and address with that e-mail, and an address is created when none exists. Confirmation
 * can also send a coupon mail, raises events, and stamps registration fields through
 * mbSaveNewsletterFields, which may create a sales contact via mlCreateSalesContact. The NoBots
 * timestamp stored while drawing is read back on registration, so the form must be drawn before it
 * is submitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Web;

using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Tools;
using dorrador.Sys.Email;
using dorrador.Sys.Data;
using PublicEnums = dorrador.Sys.Data.PublicEnums;
using dorrador.Sys.Main;
using dorrador.BusinessTasks.Base.MailTools;
using dorrador.BusinessTasks.Sales.Coupons;
using dorrador.BusinessTasks.CRM.Sales;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	/// <summary>
	/// Portal element whose bDraw produces the form and whose bExecuteCmd processes both
	/// registration and confirmation requests.
	/// </summary>
	public class FormNewsletterAdd : WPElement
	{
		/// <summary>
		/// Appends the complete form to osHTML and returns true, or returns false without writing
		/// anything when bReadProps fails.
		/// </summary>
		public override bool bDraw(FastString osHTML)
		{
			if (!bReadProps())
			{
				return false;
			}

			string sSendButtonText;
			string sPlaceholderText;
			string sDescText;
			string sButtonClass;
			string sformClass;
			string sinputClass;
			string smainClass;
			string sDescClass;

			// ShowInputAlways keeps the visible e-mail field for logged-in users and prefills it
			// with their stored address.
			bool bShowInputAlways = oProps.get_bProp("ShowInputAlways");
			bool bNoBots = oProps.get_bProp("NoBots");

			// A non-blank reCaptcha key publishes the submit button ID to child elements and
			// renders the button disabled.
			string sreCaptchaAPIKey = oProps.get_sProp("reCaptchaAPIKey",string.Empty);
			//Extensions
			sButtonClass = oProps.get_sProp("WPFormatButtonExt", "");
			if (string.IsNullOrEmpty(sButtonClass))
				sButtonClass = oProps.get_sProp("ClassButton", "");

			sformClass = oProps.get_sProp("WPFormatFormExt", "");
			if (string.IsNullOrEmpty(sformClass))
				sformClass = oProps.get_sProp("ClassForm", "");

			sinputClass = oProps.get_sProp("WPFormatInputExt", "");
			if (string.IsNullOrEmpty(sinputClass))
				sinputClass = oProps.get_sProp("ClassInput", "");

			smainClass = oProps.get_sProp("WPFormatMainExt", "");
			if (string.IsNullOrEmpty(smainClass))
				smainClass = oProps.get_sProp("ClassMain", "");

			sDescClass = oProps.get_sProp("WPFormatDescExt", "");
			if (string.IsNullOrEmpty(sDescClass))
				sDescClass = oProps.get_sProp("ClassDesc", "");

			// Button text comes from the element's own text entries, with a translated default
			// when none is set.
			sSendButtonText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "CmdSend");
			if (sSendButtonText.bIsNullOrEmpty())
				sSendButtonText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Abonnieren", moPortalInfo.sLanguage);

			sPlaceholderText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Placeholder");
			sDescText = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "Desc");


			osHTML.bAppend("<div id=\"" + sElementName + "\" ");

			if (!string.IsNullOrEmpty(smainClass))
				osHTML.bAppend(" class=\"" + smainClass + "\" ");

			osHTML.bAppend(">");

			// The form posts to the current page; the branch taken later is decided by the hidden
			// Page field, not by this query string.
			string ssubmitURI = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, "Confirm=0");

			osHTML.bAppend("<form method=\"post\"  " + (string.IsNullOrEmpty(sformClass) ? "" : " class=\"" + sformClass + "\" ") +" action=\"" + ssubmitURI + "\">");
			
			// Stores the current ticks under wfTS_<elementID>; bExecuteCmd rejects posts made less
			// than 3 seconds or more than 10 hours later. The invisible EMailwf field must arrive
			// empty, and a filled value rejects the post.
			if (bNoBots)
			{
				//Validierfunktion hinzufügen
				ClientValues.gbSetClientValue(moPortalInfo.oClientInfo, "wfTS_" + base.lElementID.ToString(), System.DateTime.Now.Ticks);
				osHTML.bAppend("<label style=\"display: none;\">Bitte tragen Sie hier NICHTS ein!</label><input ID=\"_T_EMail_T_" + mlElementID.ToString() + "\" type=\"EMail\" for=\"EMail\" name=\"EMailwf\" style=\"display: none;\"  /> ");
			}

			// Page=Registration sends the post into the registration branch of bExecuteCmd;
			// without it the confirmation branch runs.
			osHTML.bAppend("<input type=\"hidden\" name=\"Page\" value=\"Registration\">");

			// The non-short-circuit | evaluates both sides; the visible input appears for
			// anonymous visitors or whenever ShowInputAlways is set. Example: logged in with
			// ShowInputAlways false takes the else branch.
			if (!moPortalInfo.oLogInInfo.bLoggedIn | bShowInputAlways)
			{
				if (!string.IsNullOrEmpty(sDescText))
				{
				    // The description is wrapped in the portal's configured label tag, with its
				    // class only when one is set.
				    osHTML.bAppend("<" + moPortalInfo.sLabelTag);
					if (!string.IsNullOrEmpty(sDescClass))
						osHTML.bAppend(" class=\"" + sDescClass + "\" ");
					osHTML.bAppend(">");
					osHTML.bAppend(sDescText);
					osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">");
				}

				osHTML.bAppend("<input type=\"text\" name=\"EMail\" ");
				if (!string.IsNullOrEmpty(sinputClass))
				    osHTML.bAppend(" class=\"" + sinputClass + "\" ");
				if (!string.IsNullOrEmpty(sPlaceholderText))
					osHTML.bAppend(" placeholder=\"" + sPlaceholderText + "\" ");
				// Only a logged-in user with ShowInputAlways gets a prefilled value; anonymous
				// visitors see an empty field.
				if (moPortalInfo.oLogInInfo.bLoggedIn & bShowInputAlways)
					osHTML.bAppend(" value=\"" + msGetCurrentUserEMail(moPortalInfo) + "\" ");
				osHTML.bAppend(">");
			}
			else
			{
				// A logged-in user without ShowInputAlways submits the stored e-mail through a
				// hidden field. If none is stored, no EMail field is sent at all, and registration
				// then fails the address check.
				string sEMail = msGetCurrentUserEMail(moPortalInfo);
				if (string.IsNullOrEmpty(sEMail))
				{
				}
				else
				   osHTML.bAppend("<input type=\"hidden\" name=\"EMail\" value=\"" + sEMail + "\">");
			}

			// The ID is unique per element, so several forms on one page get distinct submit
			// buttons.
			string suniqueFormID = "frm_submit_" + this.lElementID.ToString();

			// The parameter is set only while child elements draw, so they can read which submit
			// button belongs to this form. It is cleared afterwards so elements drawn later do not
			// see it.
			if (!string.IsNullOrWhiteSpace(sreCaptchaAPIKey))
				Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentFormSumbmitElementID", suniqueFormID);
			 
			bDrawChildElements(osHTML);
			
			if (!string.IsNullOrWhiteSpace(sreCaptchaAPIKey))
				Toolfunctions.gbSetWebPortalParam(moPortalInfo, "CurrentFormSumbmitElementID", string.Empty);
			 

			osHTML.bAppend("<input type=\"submit\" ");

			if (!string.IsNullOrEmpty(sButtonClass))
				osHTML.bAppend(" class=\"" + sButtonClass + "\" ");

			osHTML.bAppend(" value=\"" + sSendButtonText + "\" ");
			osHTML.bAppend(" id=\"" + suniqueFormID + "\" ");

			// With a reCaptcha key configured, the button starts disabled.
			if (!string.IsNullOrWhiteSpace(sreCaptchaAPIKey))
				osHTML.bAppend(" disabled=\"true\" ");

			osHTML.bAppend(">");

			// Carries this element's ID along with the post.
			osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");

			osHTML.bAppend("</form>");

			osHTML.bAppend("</div>");

			return true;
		}

		/// <summary>
		/// Protect and Unprotect must use the same purpose string; changing it makes all
		/// confirmation links already sent fail verification.
		/// </summary>
		private const string msTOKEN_PURPOSE = "FormNewsletterAdd";

		// Der Bestätigungslink gilt nur mit dem Token, das die Anmeldung für diese E-Mail Adresse verschickt hat
		private static bool mbCheckConfirmToken(string sEMail, string sToken)
		{
			try
			{
				// Reverses the encoding used for confirmURL: URL-token decode, MachineKey
				// unprotect with the purpose, UTF-8 decode, then compare with the e-mail. A
				// malformed or altered token throws and is caught, giving false.
				return System.Text.Encoding.UTF8.GetString(System.Web.Security.MachineKey.Unprotect(HttpServerUtility.UrlTokenDecode(sToken), msTOKEN_PURPOSE)) == sEMail;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reads the e-mail from tdContacts when the login has a positive contact ID, otherwise
		/// from tdAddresses by the login's address ID.
		/// </summary>
		private static string msGetCurrentUserEMail(PortalInfo oPortalInfo)
		{
			string sEMail = string.Empty;
			if (oPortalInfo.oLogInInfo.lContactID > 0)
				sEMail = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "EMail", "tdContacts", "ContactID=" + oPortalInfo.oLogInInfo.lContactID.ToString(), "", PublicEnums.wfEnumDataSources.wfdsERPDB);
			else
				sEMail = DataMethods.gsGetDBValue(oPortalInfo.oClientInfo, "EMail", "tdAddresses", "AddressID=" + oPortalInfo.oLogInInfo.lAddressID.ToString(), "", PublicEnums.wfEnumDataSources.wfdsERPDB);
			return sEMail;
		}

		/// <summary>
		/// Handles the posted command. Once the properties are read it always returns true;
		/// problems are reported through oErrors, and early returns skip the redirect.
		/// </summary>
		public override bool bExecuteCmd()
		{
			ClientInfo oClientInfo = moPortalInfo.oClientInfo;
			if (!bReadProps())
			{
				return false;
			}

			// TargetPageID is the default redirect; a successful confirmation may replace it with
			// ConfirmPageID.
			int lTargetPageID = oProps.get_lProp("TargetPageID");

			bool bNoBots = oProps.get_bProp("NoBots");
			
			// A missing Page value, as in a request from the confirmation link, yields null and
			// selects the confirmation branch.
			string sPageCmd = moPortalInfo.oRequest.Form["Page"];
			string sEMail = string.Empty;

			string sreCaptchaAPIKey = oProps.get_sProp("reCaptchaAPIKey", string.Empty);


			int lMailTemplateID = oProps.get_lProp("MailTemplateID");
			int lNewsletterTypeID = oProps.get_lProp("NewsletterTypeID");
			bool bForceNoSSL = oProps.get_bProp("ForceNoSSL");

			if (sPageCmd == "Registration")
			{
				//spam vermeidung

				if (bNoBots)
				{
					//Spam vermeidung
					Int64 iTimeStamp = System.Convert.ToInt64(ClientValues.gsGetClientValue(moPortalInfo.oClientInfo, "wfTS_" + base.lElementID.ToString(), "0"));
					// A missing timestamp defaults to "0", so the duration spans from year 1 and
					// exceeds 10 hours, and the post is rejected. Example: drawn at T and posted
					// at T+2s gives 2 seconds, which is under 3, so the post is rejected.
					TimeSpan Duration = TimeSpan.FromTicks(System.DateTime.Now.Ticks - iTimeStamp);
					if (Duration.TotalSeconds < 3 || Duration.TotalHours > 10)
					{
						moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler innerhalb der Zeitvalidierung. Anfrage zu schnell oder zu langsam.", moPortalInfo.sLanguage));
						return true;
					}
					// The hidden EMailwf field is invisible to people, so any value in it rejects
					// the post.
					if (!string.IsNullOrEmpty(moPortalInfo.oRequest.Form["EMailwf"]))
					{
						moPortalInfo.oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler innerhalb der Feldvalidierung. Es wurde eine verstecktes E-Mail Feld befüllt.", moPortalInfo.sLanguage));
						return true;
					}
					 
				}


				sEMail = moPortalInfo.oRequest.Form["EMail"];

				// An empty or malformed address adds a translated error and stops before any mail
				// is sent.
				if (string.IsNullOrEmpty(sEMail) || !BasicFunctions.gbCheckEmailAdress(sEMail))
				{
					oClientInfo.oErrors.bAdd(Dictionary.gsTranslateUserLanguage(oClientInfo, "Bitte tragen Sie eine gültige E-Mail Adresse ein", moPortalInfo.sLanguage));
					return true;
				}

				//Google reCaptcha Google V2
				string sGoogleReCaptcha_CaptchaResponse = moPortalInfo.oRequest.Form["g-recaptcha-response"];
				// A failed reCaptcha check returns without adding an error message here.
				bool bg_recaptchaSuccess = Toolfunctions.gbValidateReCaptchaV2(moPortalInfo, sreCaptchaAPIKey, sGoogleReCaptcha_CaptchaResponse);

				if (!bg_recaptchaSuccess)
					return true;

				// ForceNoSSL builds the confirmation link with SSL off even when the current
				// request uses SSL.
				bool SSL = moPortalInfo.bSSL;
				if (bForceNoSSL)
					SSL = false;
				// The link carries the escaped e-mail and a token made by URL-token encoding
				// MachineKey.Protect of the e-mail's UTF-8 bytes. The confirmation branch reads
				// both back through gsGetWebPortalParam and checks them with mbCheckConfirmToken.
				string confirmURL = Links.gsGetPageLink(moPortalInfo, moPage.lCurrentPageID, 0, SSL, "EMail=" + System.Uri.EscapeDataString(sEMail) + "&Token=" + HttpServerUtility.UrlTokenEncode(System.Web.Security.MachineKey.Protect(System.Text.Encoding.UTF8.GetBytes(sEMail), msTOKEN_PURPOSE)) + "&OriginInfo=-1", lElementID);

				// The mail template's two placeholders are replaced by the link and the address,
				// matched by array position.
				string[] keywords ={ "$ShopNewsletterConfirmLink$", "$ShopNewsletterConfirmEMail$" };
				string[] keywordreplacements ={confirmURL,sEMail};

				int lAddressID = 0;
				int lContactID = 0;

				// With CheckExists, the first active contact with this e-mail supplies both IDs.
				// Otherwise the first active address supplies AddressID with ContactID 0, and if
				// neither matches both stay 0.
				if (oProps.get_bProp("CheckExists"))
				{
					string sWhereDB = "EMail=" + sEMail.gs2Sql() + " AND InActive=0";
					FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ContactID, AddressID", "tdContacts", sWhereDB, "", "",PublicEnums.wfEnumDataSources.wfdsERPDB);
					if (frs.EOF)
					{
						FastRecordset frsAdrExits = DataMethods.gfrsGetFastRecordset(oClientInfo, "AddressID", "tdAddresses", sWhereDB, "", "",PublicEnums.wfEnumDataSources.wfdsERPDB);
						if (!frsAdrExits.EOF)
						{
							lContactID = 0;
							lAddressID = frsAdrExits[0].lValue;
						}
						frsAdrExits.Close();
					}
					else
					{
						lContactID = frs[0].lValue;
						lAddressID = frs[1].lValue;
					}
					frs.Close();
				}


				// The confirmation mail always goes to the entered address, whether or not a
				// record matched.
				MailTools.gbSendMailTemplate(oClientInfo, lMailTemplateID, lAddressID, lContactID, string.Empty, sEMail, keywords, keywordreplacements);


				//Übergabe der Formulareingaben an andere Module bzw. Skriptsprachen
				DynamicObject oFormData = new DynamicObject();
				// Count - 1 combined with <= visits every posted field, so all form values are
				// copied.
				int lFormDataCount = moPortalInfo.oRequest.Form.Count - 1;
				for (int i = 0; i <= lFormDataCount; i++)
					oFormData.set_Prop(moPortalInfo.oRequest.Form.Keys[i], moPortalInfo.oRequest.Form[i]);

				DynamicObject oParams = new DynamicObject();
				oParams.set_Prop("PortalInfo", moPortalInfo);
				oParams.set_Prop("FormData", oFormData);
				oParams.set_Prop("AddressID", lAddressID);
				oParams.set_Prop("ContactID", lContactID);
				// Raised after the mail, passing the matched IDs, which are 0 when CheckExists is
				// off or nothing matched.
				SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal", "FormNewsletterAddRegistration", string.Empty, oParams);


			}
			else //Confirm Action
			{
				// Missing e-mail or an invalid token ends the request silently: no database
				// changes, no mail, no redirect.
				sEMail = Toolfunctions.gsGetWebPortalParam(moPortalInfo, "EMail");


				if (string.IsNullOrEmpty(sEMail) || !mbCheckConfirmToken(sEMail, Toolfunctions.gsGetWebPortalParam(moPortalInfo, "Token")))
					return true;

				// Only active records (InActive=0) whose e-mail matches exactly are confirmed.
				string sWhereDB = "EMail=" + sEMail.gs2Sql() + " AND InActive=0";
				string sSetDB = "NoNewsletters=0";

				int lAddressID = 0;

				int lContactID = 0;

				// {0} and {1} are replaced by string substitution later; the newsletter ID is
				// already fixed in the string.
				string insertnewsletter = " INSERT INTO tdNewsletterReceivers (NewsletterID,AddressID,ContactID) VALUES (" + lNewsletterTypeID.ToString() + ",{0},{1}) ";


				// A new address is created only when neither an active contact nor an active
				// address has this e-mail.
				bool bCreateAddress = false;

				//Liste um die Adressen zu sammeln die in Newsletter-Exports mit aufgenommen werden
				List<int> lstConfirmedAddresses = new List<int>();

				// Maps each contact ID to its address ID; keys and values later drive
				// mbSaveNewsletterFields, and the address loop uses it for a reverse lookup.
				Dictionary<int, int> lstConfirmedContacts = new Dictionary<int, int>();


				// Both queries run before any update, so addresses confirmed in the contact loop
				// also appear in the address loop.
				FastRecordset frs = DataMethods.gfrsGetFastRecordset(oClientInfo, "ContactID, AddressID", "tdContacts", sWhereDB, "", "",PublicEnums.wfEnumDataSources.wfdsERPDB);
				FastRecordset frsAddrExsists = DataMethods.gfrsGetFastRecordset(oClientInfo, "AddressID", "tdAddresses", sWhereDB, "", "",PublicEnums.wfEnumDataSources.wfdsERPDB);
				if (frs.EOF && frsAddrExsists.EOF)
					bCreateAddress = true;

				// For each active contact, clears NoNewsletters on both the contact and its
				// address, then adds a receiver row.
				while (!frs.EOF)
				{
					lContactID = frs[0].lValue;
					lAddressID = frs[1].lValue;

					if (!lstConfirmedAddresses.Contains(lAddressID))
						lstConfirmedAddresses.Add(lAddressID);

					if (!lstConfirmedContacts.ContainsKey(lContactID))
						lstConfirmedContacts.Add(lContactID, lAddressID);

					//Der IN Shop angemeldeten Newsletter-Adresse NoNewsletters Flag entfernen
					DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sSetDB, ("AddressID=" + lAddressID.ToString()));
					DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sSetDB, ("ContactID=" + lContactID.ToString()));


					if (lNewsletterTypeID > 0)
					{
						// The existence check prevents duplicate receiver rows and repeated
						// AddReceiver events when the link is opened again.
						if (!DataMethods.gbDBExists(oClientInfo, "*", "tdNewsletterReceivers", "NewsletterID=" + lNewsletterTypeID.ToString() + " AND AddressID=" + (lAddressID.ToString()) + " AND ContactID=" + (lContactID.ToString()), PublicEnums.wfEnumDataSources.wfdsERPDB))
						{
							DataMethods2.glDBExecute(moPortalInfo.oClientInfo, insertnewsletter.Replace("{0}", Convert.ToString(lAddressID)).Replace("{1}", Convert.ToString(lContactID)));

							DynamicObject oEventParams = new DynamicObject();
							oEventParams.set_Prop("NewsletterID", lNewsletterTypeID);
							oEventParams.set_Prop("AddressID", lAddressID);
							oEventParams.set_Prop("ContactID", lContactID);
							SysEvents.gbRaiseAfterEventObject(oClientInfo, "Newsletter", "AddReceiver", "", oEventParams);

						}
					}



					frs.MoveNext();
				}
				frs.Close();



				while (!frsAddrExsists.EOF)
				{
					lAddressID = frsAddrExsists[0].lValue;
					// Reverse lookup: takes the first contact mapped to this address, or 0 from
					// the default pair when none is. Example: contacts {5→100}; address 100 gives
					// 5, address 200 gives 0.
					lContactID = lstConfirmedContacts.FirstOrDefault(o => o.Value == lAddressID).Key;

					if (!lstConfirmedAddresses.Contains(lAddressID))
						lstConfirmedAddresses.Add(lAddressID);


					DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sSetDB, ("AddressID=" + lAddressID.ToString()));


					if (lNewsletterTypeID > 0)
					{
						// Address-level receiver rows always use ContactID 0, separate from the
						// contact rows inserted above.
						if (!DataMethods.gbDBExists(oClientInfo, "*", "tdNewsletterReceivers", "NewsletterID=" + lNewsletterTypeID.ToString() + " AND AddressID=" + (lAddressID.ToString()) + " AND ContactID=0", PublicEnums.wfEnumDataSources.wfdsERPDB))
						{
							DataMethods2.glDBExecute(oClientInfo, insertnewsletter.Replace("{0}", Convert.ToString(lAddressID)).Replace("{1}", "0"));

							DynamicObject oEventParams = new DynamicObject();
							oEventParams.set_Prop("NewsletterID", lNewsletterTypeID);
							oEventParams.set_Prop("AddressID", lAddressID);
							oEventParams.set_Prop("ContactID", 0);
							SysEvents.gbRaiseAfterEventObject(oClientInfo, "Newsletter", "AddReceiver", "", oEventParams);

						}
					}
					frsAddrExsists.MoveNext();

				}
				frsAddrExsists.Close();




				// Creates a fresh address with NoNewsletters 0, the e-mail as Matchcode and the
				// portal language. Its number comes from the general-property template, or "*"
				// when that is empty, then goes through the number formatter.
				if (bCreateAddress)
				{
					//Die Adresse ist noch nicht vorhanden
					string AddressGroup = oProps.get_sProp("AddressGroup");
					string AdressSource = oProps.get_sProp("AdressSource");
					string MarketingAttribute = oProps.get_sProp("MarketingAttribute");
					string newAddressnumber = GeneralProperties.gsGetGeneralProperty(oClientInfo, "Template_WebshopAddressNumber");
					if (newAddressnumber.bIsNullOrEmpty())
						newAddressnumber = "*";

					//Autocreate Number

					lAddressID = RecordID.glGetNextRecordID(moPortalInfo.oClientInfo, "tdAddresses");

					if (!lstConfirmedAddresses.Contains(lAddressID))
						lstConfirmedAddresses.Add(lAddressID);

					newAddressnumber = BaseNumberFormat.gsFormatBaseNumberNew(oClientInfo, newAddressnumber, "Addresses");
					string sInsFields = "AddressID,AddressNumber,CreationDate,CreationUser,EMail,NoNewsletters,Matchcode,Language";
					string sInsValues = lAddressID + "," + newAddressnumber.gs2Sql() + "," + DateTime.Now.gs2Sql(true) + "," + moPortalInfo.oClientInfo.oClientProperties.sCurrentUser.gs2Sql() + "," + sEMail.gs2Sql() + "," + "0" + ", " + sEMail.gs2Sql() + "," + moPortalInfo.sLanguage.gs2Sql();
					// The optional group, source and marketing attribute columns are added only
					// when the matching property is set.
					if (!string.IsNullOrEmpty(AddressGroup))
					{
						sInsFields += ",AddressGroup";
						sInsValues += "," + AddressGroup.gs2Sql();
					}
					if (!string.IsNullOrEmpty(AdressSource))
					{
						sInsFields += ",AdressSource";
						sInsValues += "," + AdressSource.gs2Sql();
					}
					if (!string.IsNullOrEmpty(MarketingAttribute))
					{
						sInsFields += ",MarketingAttribute";
						sInsValues += "," + MarketingAttribute.gs2Sql();
					}
					// The receiver row and event depend on the address insert reporting at least
					// one affected row.
					if (DataMethods2.glDBExecute(oClientInfo, "INSERT INTO tdAddresses (" + sInsFields + ") VALUES (" + sInsValues + ")") > 0)
					{
						if (lNewsletterTypeID > 0)
						{
							DataMethods2.glDBExecute(oClientInfo, insertnewsletter.Replace("{0}", Convert.ToString(lAddressID)).Replace("{1}", "0"));

							DynamicObject oEventParams = new DynamicObject();
							oEventParams.set_Prop("NewsletterID", lNewsletterTypeID);
							oEventParams.set_Prop("AddressID", lAddressID);
							oEventParams.set_Prop("ContactID", 0);
							SysEvents.gbRaiseAfterEventObject(oClientInfo, "Newsletter", "AddReceiver", "", oEventParams);

						}
					}
				}

				//Gutschein versenden

				int lMailTemplateID2 = oProps.get_lProp("MailTemplateID2");

				// From here lAddressID and lContactID hold the last pair processed above, or the
				// new address with ContactID 0; the coupon, the second mail and the event use only
				// that pair.
				if (lMailTemplateID2 != 0)
				{
					string sPlaceholder = "$Gutscheinnummer$";
					string[] keyNewsletters = new string[] { sPlaceholder };
					string[] valuesNewsletter = new string[] { "" };

					int lCouponID = oProps.get_lProp("CouponID");

					// A coupon number is produced only when a CouponID is set and the template
					// text contains the placeholder; InStr is one-based, so > 0 means found.
					if (lCouponID != 0)
					{
						var originalText = MailTools.gsGetTemplateText(oClientInfo, lMailTemplateID2, null);

						//wenn der text im Body ist
						if (StringFunctions.InStr(-1, originalText, sPlaceholder, false) > 0)
						{
							string sCouponNumber;
							int lNumberID = 0;
							// Reuses a coupon number already sent to this address/contact pair;
							// otherwise creates one. A failed creation adds an error and returns
							// before the mail, events and field updates.
							sCouponNumber = DataMethods.gsGetDBValue(oClientInfo, "CouponNumber", "tdCouponNumbers", "SendAddressID=" + lAddressID.ToString() + " AND ContactID= " + lContactID.ToString() + " AND CouponID=" + lCouponID.ToString());
							if (string.IsNullOrEmpty(sCouponNumber))
							{
								lNumberID = CouponMethods.glCreateNewNumber(oClientInfo, lCouponID);

								if (lNumberID == 0)
								{
									oClientInfo.oErrors.bAdd(Dictionary.gsTranslate(oClientInfo, "Es konnte keine neue Gutscheinnummer ermittelt werden"));
									return true;
								}

								sCouponNumber = DataMethods.gsGetDBValue(oClientInfo, "CouponNumber", "tdCouponNumbers", "NumberID=" + lNumberID.ToString());
							}

							// The number replaces the placeholder; without a coupon the
							// placeholder is replaced by an empty string.
							valuesNewsletter[0] = sCouponNumber;
							//Adresse in Gutschein speichern, damit ein AdressReload beim MailTemplate-Neuversand denselben Gutschein zeigt
							DataMethods2.glDBUpdate(oClientInfo, "tdCouponNumbers", "AddressID=" + lAddressID.ToString() + ",ContactID=" + lContactID.ToString() + ",SendAddressID=" + lAddressID.ToString() + ", SendContactID=" + lContactID.ToString(), "NumberID=" + lNumberID.ToString());
						}
					}

					// The second mail is sent whenever MailTemplateID2 is set, even when no coupon
					// was produced.
					MailTools.gbSendMailTemplate(oClientInfo, lMailTemplateID2, lAddressID, lContactID, string.Empty, sEMail, keyNewsletters, valuesNewsletter);

				}


				//Übergabe der Formulareingaben an andere Module bzw. Skriptsprachen
				DynamicObject oFormData = new DynamicObject();
				int lFormDataCount = moPortalInfo.oRequest.Form.Count - 1;
				for (int i = 0; i <= lFormDataCount; i++)
					oFormData.set_Prop(moPortalInfo.oRequest.Form.Keys[i], moPortalInfo.oRequest.Form[i]);

				DynamicObject oParams = new DynamicObject();
				oParams.set_Prop("PortalInfo", moPortalInfo);
				oParams.set_Prop("FormData", oFormData);
				oParams.set_Prop("AddressID", lAddressID);
				oParams.set_Prop("ContactID", lContactID);
				// Raised on every valid confirmation, with the same pair used for the coupon.
				SysEvents.gbRaiseAfterEventObject(moPortalInfo.oClientInfo, "WebPortal", "FormNewsletterAdd", string.Empty, oParams);


				//Table Felder tdAddresses / tdContacts für Newsletter Registration setzen
				foreach (int item in lstConfirmedAddresses)
				{
					// Each confirmed address is stamped at address level (contact 0), and then
					// each contact at contact level with its own address.
					mbSaveNewsletterFields(oClientInfo, item, 0, lMailTemplateID);
				}

				foreach (int item in lstConfirmedContacts.Keys)
				{
					mbSaveNewsletterFields(oClientInfo, lstConfirmedContacts[item], item, lMailTemplateID);
				}

				// A positive ConfirmPageID replaces TargetPageID, but only in the confirmation
				// branch.
				int lConfirmPageID = oProps.get_lProp("ConfirmPageID");
				if (lConfirmPageID > 0)
					lTargetPageID = oProps.get_lProp("ConfirmPageID");
			}


			// With no positive target page, no redirect is set and the current page is rendered.
			if (lTargetPageID > 0)
				moPortalInfo.sRedirectLink = Links.gsGetPageLink(moPortalInfo, lTargetPageID);

			return true;
		}

		/// <summary>
		/// Creates the optional sales contact first. When one is created, its ID is stored as the
		/// newsletter reference with type 7400; otherwise a comment is stored instead. The row
		/// updated is the contact when lContactID &gt; 0, else the address. Always returns true.
		/// </summary>
		private bool mbSaveNewsletterFields(ClientInfo oClientInfo, int lAddressID, int lContactID, int lMailTemplateID)
		{
			int lSalesContactID = mlCreateSalesContact(oClientInfo, lAddressID, lContactID, lMailTemplateID);
			string sData = "NewsletterRegistrationState = 1 ,NewsletterRegistrationDate = " + DateTime.Now.gs2Sql();
			if (lSalesContactID > 0)
				sData = sData + ",NewsletterReferenceType = 7400 ,NewsletterReferenceID = " + lSalesContactID;

			if (lSalesContactID == 0)
			{
				// The comment is a translated prefix plus the template text, cut to 500 characters
				// before SQL quoting.
				sData = sData + ",NewsletterRegistrationComment = " + (Dictionary.gsTranslate(oClientInfo, "Folgender Inhalt wurde bestätigt") + ": " + DataMethods.gsGetDBValue(oClientInfo, "TemplateText", "tdMailTemplateTexts", "MailTemplateID=" + lMailTemplateID.ToString())).Left(500).gs2Sql();
			}


			if (lContactID > 0)
				DataMethods2.glDBUpdate(oClientInfo, "tdContacts", sData, "ContactID=" + lContactID.ToString());
			else
				DataMethods2.glDBUpdate(oClientInfo, "tdAddresses", sData, "AddressID=" + lAddressID.ToString());

			return true;
		}

		private int mlCreateSalesContact(ClientInfo oClientInfo, int lAddressID, int lContactID, int lMailTemplateID)
		{
			// Returns 0 without creating anything unless the general property
			// NewsletterContactCreate is on; mbSaveNewsletterFields then falls back to the
			// comment.
			if (!GeneralProperties.gbGetGeneralProperty(oClientInfo, "NewsletterContactCreate", false))
				return 0;

			SalesContact oSalesContact = new SalesContact();
			oSalesContact.gbNew(oClientInfo);
			oSalesContact.oMember.set_Prop("AddressID", lAddressID);
			// A positive contact ID makes the contact both the reference and the contact partner;
			// otherwise the address is the reference.
			if (lContactID > 0)
			{
				oSalesContact.oMember.set_Prop("ReferenceID", lContactID);
				oSalesContact.oMember.set_Prop("ReferenceType", "Contacts");

				oSalesContact.oMember.set_Prop("ContactPartner", lContactID);
			}
			else
			{
				oSalesContact.oMember.set_Prop("ReferenceID", lAddressID);
				oSalesContact.oMember.set_Prop("ReferenceType", "Addresses");
			}
			oSalesContact.oMember.set_Prop("ContactDate", DateTime.Now);
			oSalesContact.oMember.set_Prop("UserName", oClientInfo.oClientProperties.sCurrentUser);

			// Type, topic and result come from general properties, so the sales contact follows
			// system-wide settings.
			oSalesContact.oMember.set_Prop("ContactType", GeneralProperties.glGetGeneralProperty(oClientInfo, "NewsletterContactType"));
			oSalesContact.oMember.set_Prop("ContactTopic", GeneralProperties.glGetGeneralProperty(oClientInfo, "NewsletterContactTopic"));
			oSalesContact.oMember.set_Prop("ContactResult", GeneralProperties.glGetGeneralProperty(oClientInfo, "NewsletterContactResult"));
			string sCText = GeneralProperties.gsGetGeneralProperty(oClientInfo, "NewsletterContactText");
			if (string.IsNullOrEmpty(sCText))
				sCText = Dictionary.gsTranslate(oClientInfo, "Newsletteranmeldung durch Double-Opt-In Verfahren bestätigt");
			// ContactDesc receives at most 100 characters; with a positive template ID,
			// ContactDescText is replaced by the template text.
			oSalesContact.oMember.set_Prop("ContactDesc", sCText.Left(100));
			if (lMailTemplateID > 0)
				sCText = DataMethods.gsGetDBValue(oClientInfo, "TemplateText", "tdMailTemplateTexts", "MailTemplateID=" + lMailTemplateID.ToString());
			oSalesContact.oMember.set_Prop("ContactDescText", sCText);
			// Returns what glSave returns; mbSaveNewsletterFields treats any value above 0 as a
			// created record.
			return oSalesContact.glSave(oClientInfo);
		}

	}
}
