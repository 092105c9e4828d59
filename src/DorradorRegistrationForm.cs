/*
 * Renders a registration form as an HTML fragment and, when it is posted back, validates the input
 * and registers the person through a remote .asmx registration web service. bDraw writes the form
 * and its submit script. When NoBots is set, it also stores a render timestamp and adds a hidden
 * trap field. bExecuteCmd reads the posted fields, checks those traps and the required fields,
 * then branches on the RegistrationType property: type 1 registers a demo account and records an
 * internal task, while type 2 looks up a server, checks the user name and finishes registration on
 * a background thread. Posted values are kept in the session cache under a key built from the
 * element ID, and bDraw reads them back on the next render. Errors are reported by setting
 * ErrorText on that form-values object, and the method still returns true.
 */
#region Using Directives

    using dorrador.FrontendApp.WebPortal.Base;
    using dorrador.FrontendApp.WebPortal.Elements.Forms.RegistrationService;
    using dorrador.FrontendApp.WebPortal.BaseUpdates;
    using dorrador.Sys.Data;
    using dorrador.Sys.Main;
    using dorrador.Sys.Tools;
    using dorrador.Sys.Xml;
    using System;
    using System.Configuration;
    using System.Threading;

#endregion

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
  public class DorradorRegistrationForm : Base.WPElement
  {
    #region Konstanten

      /// <summary>
      /// Passed as the first argument to every registration service call made in this class.
      /// </summary>
      private const string msTOP_SECRET_KEY = "<registration-service-key>";

      /// <summary>
      /// Re-read from the app settings on each access. The built-in URL is used only when the
      /// RegistrationServiceUrl setting is missing.
      /// </summary>
      private static string msHOSTING_4_SERVER_URL => ConfigurationManager.AppSettings["RegistrationServiceUrl"] ?? "http://hosting4.portal.example/dorrador/services/dorradorWin/RegistrationService.asmx";

    #endregion

    #region Ueberschriebene von Base.WPElement

      /// <summary>
      /// Appends the whole form to osHTML and returns true, or returns false without appending
      /// anything when the element properties cannot be read.
      /// </summary>
      public override bool bDraw(FastString osHTML)
      {
        if (!bReadProps()) return false;

        // --------------------------------------------------------------------
        // der ExtProperty oder besser die übliche Class verwenden
        string sClass = oProps.get_sProp("WPFormatExt", "");
        // The Ext variant wins, and the plain property is read only when the Ext value is null or
        // empty. The two button class pairs below follow the same rule.
        if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");

        string sClassButton = oProps.get_sProp("WPFormatButtonExt", "");
        if (sClassButton.bIsNullOrEmpty()) sClassButton = oProps.get_sProp("ClassButton", "");

        string sClassButtonLock = oProps.get_sProp("WPFormatButtonLockExt", "");
        if (sClassButtonLock.bIsNullOrEmpty()) sClassButtonLock = oProps.get_sProp("ClassButtonLock", "");

        // Parameter zum Schutz eines BotVersuches
        bool bNoBots = oProps.get_bProp("NoBots", false);

        // Holds the values that bExecuteCmd stored after the last post of this element. It is null
        // before the first post.
        DynamicObject oDynForm = (DynamicObject)moPortalInfo.oClientInfo.oSessionCache.gvntGetValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID, null);

        // Republishes the same object under the generic key without the element ID, replacing
        // whatever another form element put there.
        moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues", oDynForm);

        // --------------------------------------------------------------------
        // jetzt das Formular
        osHTML.bAppend("<div");
        osHTML.bAppend(" id=\"" + sElementName + "\"");
        if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");
        osHTML.bAppend(">" + StringFunctions.vbCrLf());

        // The empty action posts the form back to the current URL, where the hidden
        // txtWebPortalCmd field routes it to bExecuteCmd.
        osHTML.bAppend("<form id='frm" + sElementName + "'  method='post' action=''>");

        if (bNoBots)
        {
          // After a post the cached values exist, so the timestamp from the first render is kept,
          // and the time check in bExecuteCmd measures from that render.
          if (oDynForm == null || oDynForm.lPropertyCount == 0) //Direkt noch kein "Session" Formular da, dann setzen, über verschachtelte Controls kommen wir zweimal hier in diese Methode, dann macht die folgende Zeile Submit von außen unmöglich, da sonst über ca. 3 Sekunden im Form liegt
          {
            // DateTime.Ticks counts 100-nanosecond units, which bExecuteCmd subtracts from the
            // current ticks.
            ClientValues.gbSetClientValue(moPortalInfo.oClientInfo, "wfTS_" + this.lElementID, DateTime.Now.Ticks);
          }
          // Aktiv zuschlagen wenn hier etwas eingegeben wird
          osHTML.bAppend("<label style=\"display: none;\">Bitte tragen Sie hier NICHTS ein!</label>" +
                         "<input ID=\"_T_EMail_T_" + this.mlElementID + "\" type=\"EMail\" for=\"EMail\" name=\"EMailwf\" style=\"display: none;\"  /> ");
        }

        // untergeordnete Elemente laden
        bDrawChildElements(osHTML);

        //Buttontext Senden
        string sSend = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "CmdSend", false);
        // The element's own CmdSend text wins. The translated default is used only when it is null
        // or empty.
        if (sSend.bIsNullOrEmpty()){
          sSend = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Jetzt anmelden!", moPortalInfo.sLanguage);
        }

        string sBtnLockText = Toolfunctions.gsGetElementText(moPortalInfo, this.mlElementID, "BtnLocked", false);
        if (sBtnLockText.bIsNullOrEmpty())
        {
          sBtnLockText = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Bitte warten ... ", moPortalInfo.sLanguage);
        }

        // --------------------------------------------------------------------
        // Jscript-Funktion zum Senden des Formulars
        osHTML.bAppend("  <script language=\"javascript\"> function mOnSubmitButtonClick() {" +
                                               " var oBtn = document.getElementById('btn" + sElementName + "'); " +
                                               " if(!oBtn) { return false; } ");
        // Without a configured lock class, the button keeps its normal class while locked.
        if (!string.IsNullOrEmpty(sClassButtonLock))
        {
          osHTML.bAppend(" oBtn.setAttribute('class', '" + sClassButtonLock + "'); ");
        }

        // Disabling the button before submit() stops a second click from posting the form twice.
        // sBtnLockText is inserted into a single-quoted script string as it is.
        osHTML.bAppend(" oBtn.setAttribute('value', '" + sBtnLockText + "'); " +
                       " oBtn.setAttribute('disabled', 'disabled'); " +
                       " document.getElementById('frm" + sElementName + "').submit(); } </script>");

        // --------------------------------------------------------------------
        // Buttonausgabe
        osHTML.bAppend("<input type=\"button\" id=\"btn" + sElementName + "\" value=\"" + sSend + "\"");
        // The button is of type button, not submit, so the form is posted only through
        // mOnSubmitButtonClick.
        if (sClassButton.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClassButton + "\"");
        // --------------------------------------------------------------------
        // Script im HTML-Element hinten anhängen um Daten zu übertragen
        osHTML.bAppend(" onclick=\" mOnSubmitButtonClick(); \"");
        osHTML.bAppend(">");
        //-----------------------------------------------------------------------------------
        // den Aktions-Parameter mitliefern
        osHTML.bAppend("<input type=\"hidden\" name=\"txtWebPortalCmd\" value=\"" + mlElementID.ToString() + "\" >");
        // Child elements drawn above sit inside this form, so their inputs are posted together
        // with the trap field and the command field.
        osHTML.bAppend("</form>");
        osHTML.bAppend("</div>" + StringFunctions.vbCrLf());
        return true;
      }

      /// <summary>
      /// Processes the posted form. It returns false only when the properties cannot be read, and
      /// true in every other case, including validation errors, which are stored as ErrorText.
      /// </summary>
      public override bool bExecuteCmd()
      {
        if (!bReadProps()) return false;

        string sRegistrationModeName = string.Empty;

        DynamicObject oFormValues = new DynamicObject();
        //----------------------------------------------------------------------------------
        // die POST-Values
        //--------------------------------------------------
        // alle Eingaben zuerst holen und verarbeiten
        int iAnzForms = moPortalInfo.oRequest.Form.Count - 2;
        // Portal-level flag that decides whether posted values equal to a configured placeholder
        // text count as empty input.
        bool bFormFieldPlaceholderSupportOldIE = DataMethods.gbGetDBValue(moPortalInfo.oClientInfo, "UseJSPlacholderForOldIE", "tdWPPortals", "PortalID=" + moPortalInfo.lPortalID,false, Sys.Data.PublicEnums.wfEnumDataSources.NormalData);

        // Reads indices 0 through Count-2. With 10 posted fields, for example, iAnzForms is 8 and
        // fields 0 to 8 are read, while field 9 is not.
        for (int i = 0; i <= iAnzForms; i++)
        {
          string sValue = moPortalInfo.oRequest.Form[i];
          string sTemp = moPortalInfo.oRequest.Form.Keys[i];

          if (bFormFieldPlaceholderSupportOldIE)
          {
            // A value identical to the form_placeholder_ parameter for that key is the placeholder
            // text itself, so it is stored as an empty string and fails the required-field checks
            // below.
            if (sValue == Toolfunctions.gsGetWebPortalParam(moPortalInfo, "form_placeholder_" + sTemp))
            {
              sValue = "";
            }
          }

          // Cleaned before storage, so both the session copy and every value read below are the
          // cleaned text.
          StringFunctions.gbRemoveXSS(ref sValue);

          oFormValues.set_Prop(moPortalInfo.oRequest.Form.Keys[i], sValue);
        }

        // Stored before any validation, so the next bDraw sees the submitted values even when one
        // of the checks below returns early.
        moPortalInfo.oClientInfo.oSessionCache.gbSetValue("WebPortal", "Form", "CurrentDynValues_" + this.lElementID, oFormValues);

        // die übergebenen Werte holen
        string sFirstname = oFormValues.get_sProp("Firstname", "");
        string sLastName = oFormValues.get_sProp("Lastname", "");
        string sCompanyname = oFormValues.get_sProp("Companyname", "");
        string sEMail = oFormValues.get_sProp("EMail", "");
        string sPassword = oFormValues.get_sProp("Password", "");
        // Reads the posted checkbox value, and defaults to false when the field is absent, such as
        // an unticked checkbox.
        bool bAGB = oFormValues.get_bProp("ReadAGB", false);
        string sSalutation = oFormValues.get_sProp("Salutation", "");
        string sPhoneNumber = oFormValues.get_sProp("PhoneNumber", "");

        bool bCheckAGB = base.oProps.get_bProp("CheckAGB", false);

        // RegistrationType 1 selects demo registration and 2 the server-based path. Zero, the
        // default, rejects every post as unavailable.
        int lAction = base.oProps.get_lProp("RegistrationType", 0);
        
        int lTargetPage = base.oProps.get_lProp("TargetPageSuccess", 0);
        
        if (lAction == 0)
        {
          oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Zur Zeit ist dieser Registrierungsdienst nicht verfügbar.", moPortalInfo.sLanguage)); 
          return true;
        }

        if (base.oProps.get_bProp("NoBots", false))
        {
          // A missing client value reads as "0". The time check is then skipped, but the hidden
          // field check still runs.
          long lStartClick = Convert.ToInt64(ClientValues.gsGetClientValue(moPortalInfo.oClientInfo, "wfTS_" + this.lElementID, "0"));
          // Example: rendered at tick T and posted 2 seconds later, the difference is 20,000,000
          // ticks, or 2.0 seconds, which is under 3 and rejected. A post after more than 10 hours
          // is rejected as well.
          if (lStartClick > 0)
          {
            //Hier prüfen wir die Zeiten wann geklickt wurde
            TimeSpan oDiff = TimeSpan.FromTicks(DateTime.Now.Ticks - lStartClick);
            //Hier sagen wir aber sie haben schneller als 3 Sekunden zum Erfassen und Abschicken gebraucht dann Fehler aufgrund der Bots annehmen und ausgeben
            if (oDiff.TotalSeconds < 3.0 || oDiff.TotalHours > 10)
            {
              oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler innerhalb der Zeitvalidierung. Anfrage zu schnell oder zu langsam.", moPortalInfo.sLanguage));
              return true;
            }
          }
          //Hiermit prüfen wir ein verstecktes Feld auf überflüssiges EMail auch ein sicherer Bot Detektor
          if (!string.IsNullOrEmpty(oFormValues.get_sProp("EMailwf", "")))
          {
            // The trap field is hidden by CSS, so any value in EMailwf causes rejection, even when
            // the time check passed.
            oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler innerhalb der Feldvalidierung. Es wurde eine verstecktes EMail Feld befüllt.", moPortalInfo.sLanguage));
            return true;
          }
        }
        
        // Only the first missing field is reported, in this order: company, salutation, first
        // name, last name, e-mail, terms. The password and phone number are not required.
        if (string.IsNullOrEmpty(sCompanyname))
        {
          oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte geben Sie einen Firmennamen an", moPortalInfo.sLanguage));
          return true;
        }
        else if (string.IsNullOrEmpty(sSalutation))
        {
          oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte geben Sie eine Anrede an", moPortalInfo.sLanguage));
          return true;
        }
        else if (string.IsNullOrEmpty(sFirstname))
        {
          oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte geben Sie einen Vornamen an", moPortalInfo.sLanguage));
          return true;
        }
        else if (string.IsNullOrEmpty(sLastName))
        {
          oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte geben Sie einen Nachnamen an", moPortalInfo.sLanguage));
          return true;
        }
        else if (string.IsNullOrEmpty(sEMail))
        {
          oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte geben Sie eine E-Mail an", moPortalInfo.sLanguage));
          return true;
        }
        else if (!bAGB & bCheckAGB)
        {
          // Reached only when CheckAGB is set and ReadAGB is false. With CheckAGB off, the
          // checkbox value is ignored.
          oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Bitte akzeptieren Sie die AGBs und Datenschutzbestimmungen", moPortalInfo.sLanguage));
          return true;
        }
        else
        {
          // Any RegistrationType other than 1 or 2 skips both branches, yet it still sets the
          // target page and writes the log entry below with an empty mode name.
          if (lAction == 1)
          {
            sRegistrationModeName = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Demo Registrierung");

            // Returns "OK;1" for a new account, "OK;2" for an existing one, or any other text,
            // which is shown as the error message.
            string sResult = msRegistrateDemo(sFirstname, sLastName, sEMail, sPassword, sCompanyname, sSalutation, sPhoneNumber);

            // For an existing account, the task is marked as a re-registration and the success
            // page is replaced by TargetPageExists.
            if (sResult == "OK;2")
            {
              mbCreateDemoSuccessTask(moPortalInfo, oFormValues, base.oProps, true);
              lTargetPage = base.oProps.get_lProp("TargetPageExists", 0);
            }
            else if (sResult == "OK;1")
            {
              mbCreateDemoSuccessTask(moPortalInfo, oFormValues, base.oProps, false);
            }
            else
            {
              // The service's text, such as an error message, is passed through translation and
              // becomes ErrorText unchanged.
              oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sResult, moPortalInfo.sLanguage));
              return true;
            }
          }
          else if (lAction == 2)
          {
            sRegistrationModeName = Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Team-ON Registrierung");

            bool bIsNewUser = true;

            // Asks the hosting service which server handles this registration type. A null or
            // empty answer aborts with an error.
            string sServer = msGetTeamONServer();

            if (string.IsNullOrEmpty(sServer))
            {
              oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, "Fehler beim Ermitteln des Servers", moPortalInfo.sLanguage));
              return true;
            }

            // The service path is appended to the returned server string, so the server value is
            // expected without a trailing path.
            sServer = sServer + "/services/dorradorWin/RegistrationService.asmx";

            // This instance, with its Url now pointing at the looked-up server, is used for the
            // name check and is also handed to the background thread.
            RegistrationService.RegistrationService oService = new RegistrationService.RegistrationService();
            oService.Timeout = 900000;
            oService.Url = sServer;
            String sCheckUsernameResult = msCheckUserName(oService, sEMail, msCreateXML(sFirstname, sLastName, sEMail, sPassword, sCompanyname, sSalutation, sPhoneNumber));

            // "OK;" means the name is free, and "EXISTS;" means an account already exists, which
            // goes to TargetPageExists without registering again.
            switch(sCheckUsernameResult)
            {
              case "OK;":
              break;
              case "EXISTS;":
              lTargetPage = base.oProps.get_lProp("TargetPageExists", 0);
              bIsNewUser = false;
              break;
              default:
              // Example: "ERR;Name invalid" becomes "Name invalid" before translation. Any
              // unrecognised result is shown the same way.
              oFormValues.set_Prop("ErrorText", Dictionary.gsTranslateUserLanguage(moPortalInfo.oClientInfo, sCheckUsernameResult.Replace("ERR;",""), moPortalInfo.sLanguage));
              return true;
            }

            if (bIsNewUser)
            {
              // Copies the inputs into an object that the thread lambda captures, so the thread
              // does not need the request's form values.
              BGWRegistrationParameter oParameter = new BGWRegistrationParameter();
              oParameter.moService = oService;
              oParameter.msCompanyName = sCompanyname;
              oParameter.msEMail = sEMail;
              oParameter.msLastName = sLastName;
              oParameter.msFirstName = sFirstname;
              oParameter.msUserPassword = sPassword;
              oParameter.msSalutation = sSalutation;
              oParameter.msPhoneNumber = sPhoneNumber;

              // The request finishes without waiting for this call. Its outcome is only logged, by
              // mRegisterTeamOnBackgroundThread.
              Thread oRegisterThread = new Thread(() => mRegisterTeamOnBackgroundThread(oParameter));
              // As a background thread, it does not keep the process alive when the application
              // shuts down.
              oRegisterThread.IsBackground = true;
              oRegisterThread.Start();
            }
          }

          // A target page set earlier in this request is kept, and the configured page is used
          // only when none was set.
          if (moPortalInfo.lTargetPage == 0)
          {
            moPortalInfo.lTargetPage = lTargetPage;
          }

          // Writes the success log entry with the mode name and e-mail. It is not reached on any
          // of the early returns above.
          Toolfunctions.gbSaveLogResult(moPortalInfo, sRegistrationModeName, 0, 0, sEMail);
          return true;
        }
    }

    /// <summary>
    /// Carries the inputs and the already configured service instance from the request thread to
    /// the background registration thread.
    /// </summary>
    private class BGWRegistrationParameter 
    {
      public RegistrationService.RegistrationService moService;
      public string msCompanyName;
      public string msUserPassword;
      public string msEMail;
      public string msFirstName;
      public string msLastName;
      public string msSalutation;
      public string msPhoneNumber;
    }

    /// <summary>
    /// Rebuilds the XML from the carried values and runs the final registration call on the
    /// background thread.
    /// </summary>
    private void mRegisterTeamOnBackgroundThread(BGWRegistrationParameter oParameter)
    {
      string sXML = msCreateXML(oParameter.msFirstName, oParameter.msLastName, oParameter.msEMail,
          oParameter.msUserPassword, oParameter.msCompanyName, oParameter.msSalutation, oParameter.msPhoneNumber);

      bool bRegistered = false;
      try
      {
        // Any exception is swallowed, which leaves bRegistered false, so a thrown error is logged
        // the same way as a false result.
        bRegistered = oParameter.moService.gbNewTeamONRegistrationFinal(msTOP_SECRET_KEY, sXML, "DorradorHomepage");
      }
      catch{}
      // Die Anmeldung hat der Benutzer schon bestätigt bekommen: ein Fehlschlag wird protokolliert
      if (!bRegistered)
        Toolfunctions.gbSaveLogResult(moPortalInfo, Dictionary.gsTranslate(moPortalInfo.oClientInfo, "Team-ON Registrierung fehlgeschlagen"), 0, 0, oParameter.msEMail);
    }

    /// <summary>
    /// Called when the element is newly added, and sets its DataSource property to a fixed value.
    /// </summary>
    public override bool bOnInsertNewElement(ClientInfo oClientInfo)
    {
      EditTools.gbSetElementPropertyValue(oClientInfo, this.lElementID, "DataSource", "DorradorRegistration");

      return true;
    }

    #endregion

    #region Loginmechanismus

    /// <summary>
    /// Creates a fresh service instance pointed at the hosting URL. The caller treats a null or
    /// empty result as a failure.
    /// </summary>
    private static string msGetTeamONServer()
    {
      RegistrationService.RegistrationService oService = new RegistrationService.RegistrationService();
      oService.Timeout = 900000;

      oService.Url = msHOSTING_4_SERVER_URL;

      return oService.gsGetTeamOnRegistrationServer(msTOP_SECRET_KEY);
    }

    private static string msCheckUserName(RegistrationService.RegistrationService oService, string sUserName, string sXML)
    {
      string sResult = oService.gsCheckUsernameWithEMail(msTOP_SECRET_KEY, sUserName, sXML,true);
      
      return sResult;
    }

    /// <summary>
    /// Builds the registration XML and sends it to the hosting URL. It normalises the result so
    /// that callers compare against "OK;1" or "OK;2".
    /// </summary>
    public static string msRegistrateDemo(string sFirstname, string sLastName, string sEMail, string sPassword, string sCompanyname, string sSalutation, string sPhoneNumber)
    {
      string sXML = msCreateXML(sFirstname, sLastName, sEMail, sPassword, sCompanyname, sSalutation, sPhoneNumber);

      RegistrationService.RegistrationService oService = new RegistrationService.RegistrationService();
      oService.Timeout = 900000;

      oService.Url = msHOSTING_4_SERVER_URL;

      string sResult = oService.gbRegisterDemoAccountFinal(msTOP_SECRET_KEY, sXML, "DorradorHomepage");

      // Example: a result of "" or "OK" becomes "OK;1", while "OK;2" or an error text passes
      // through unchanged.
      if (sResult.bIsNullOrEmpty() || sResult == "OK")
      {
        sResult = "OK;1";
      }

      return sResult;
    }

    /// <summary>
    /// Creates an internal task describing the demo registration. It returns false without creating
    /// anything when a partner reference is required but missing.
    /// </summary>
    private bool mbCreateDemoSuccessTask(PortalInfo oPortalInfo, DynamicObject oDemoUser, DynamicObject oProps, bool bAlreadyExists)
    {
      bool bTaskPartnerRef = oProps.get_bProp("DemoTaskPartnerRef", false);

      string sPartnerRef = Toolfunctions.gsGetWebPortalParam(oPortalInfo, "wfPartnerRef");

      // With DemoTaskPartnerRef set, only registrations that arrive with a wfPartnerRef parameter
      // produce a task.
      if (bTaskPartnerRef && string.IsNullOrEmpty(sPartnerRef))
      {
        return false;
      }

      string sTaskUser = oProps.get_sProp("DemoTaskUser", "");
      int lTaskTeam = oProps.get_lProp("DemoTaskTeam", 0);
      string sTaskDesc = oProps.get_sProp("DemoTaskDesc", "");
      
      if (string.IsNullOrEmpty(sTaskDesc))
      {
        sTaskDesc = Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Demo-Account Anmeldung");
      }

      if (bAlreadyExists)
      {
        // Example: a description of "Demo-Account Anmeldung" becomes that text plus the translated
        // "(Erneute Anmeldung!)" suffix.
        sTaskDesc = sTaskDesc + " " + Dictionary.gsTranslate(oPortalInfo.oClientInfo, "(Erneute Anmeldung!)");
      }

      BusinessTasks.Base.General.Task oTask = new BusinessTasks.Base.General.Task();
      // gbNew is called before oMember is read, so the properties below are set on the new task's
      // member object.
      oTask.gbNew(oPortalInfo.oClientInfo);

      DynamicObject oProp = oTask.oMember;
      
      // The team and user are assigned only when configured. Zero and empty values leave the
      // task's defaults in place.
      if (lTaskTeam > 0)
      {
        oProp.set_Prop("TaskTeam", lTaskTeam);
      }

      if (!string.IsNullOrEmpty(sTaskUser))
      {
        oProp.set_Prop("UserName", sTaskUser);
      }
      
      oProp.set_Prop("CreatorName", oPortalInfo.oClientInfo.oClientProperties.sCurrentUser);
      oProp.set_Prop("TaskDate", DateTime.Today);
      oProp.set_Prop("TaskDueDate", DateTime.Today);
      // The task and due dates are set as DateTime values, while the creation date is stored as a
      // string formatted by gsDateTime2Sql.
      oProp.set_Prop("CreationDate", DataTools.gsDateTime2Sql(DateTime.Now));
      oProp.set_Prop("TaskType", (int)Sys.Data.PublicEnums.wfEnumTaskType.Task);

      oProp.set_Prop("TaskDesc", sTaskDesc);

      FastString oAdditional = new FastString();

      oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Neue Demo-Account Regstrierung"));

      // The partner note and the re-registration note come before the user data block, each
      // separated by line breaks.
      if (!string.IsNullOrEmpty(sPartnerRef))
      {
        oAdditional.bAppend(StringFunctions.vbCrLf());
        oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Achtung! Benutzer kam von einer Partner-Homepage! Partner-Bezeichnung"));
        oAdditional.bAppend(": " + sPartnerRef);
        oAdditional.bAppend(StringFunctions.vbCrLf());
        oAdditional.bAppend(StringFunctions.vbCrLf());
      }

      if (bAlreadyExists)
      {
        oAdditional.bAppend(StringFunctions.vbCrLf());
        oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Benutzer war bereits zur Demo angemeldet. Zugangsdaten wurden nur erneut verschickt!"));
        oAdditional.bAppend(StringFunctions.vbCrLf());
      }

      oAdditional.bAppend(StringFunctions.vbCrLf());
      oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Benutzer Daten") + ": ");
      oAdditional.bAppend(StringFunctions.vbCrLf());


      oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Firma") + ": ");
      oAdditional.bAppend(oDemoUser.get_sProp("Companyname", ""));
      oAdditional.bAppend(StringFunctions.vbCrLf());

      oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Anrede") + ": ");
      oAdditional.bAppend(oDemoUser.get_sProp("Salutation", ""));
      oAdditional.bAppend(StringFunctions.vbCrLf());

      oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Vorname") + ": ");
      oAdditional.bAppend(oDemoUser.get_sProp("Firstname", ""));
      oAdditional.bAppend(StringFunctions.vbCrLf());

      oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Nachname") + ": ");
      oAdditional.bAppend(oDemoUser.get_sProp("Lastname", ""));
      oAdditional.bAppend(StringFunctions.vbCrLf());

      oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "EMail") + ": ");
      oAdditional.bAppend(oDemoUser.get_sProp("EMail", ""));
      oAdditional.bAppend(StringFunctions.vbCrLf());

      oAdditional.bAppend(Dictionary.gsTranslate(oPortalInfo.oClientInfo, "Telefon") + ": ");
      oAdditional.bAppend(oDemoUser.get_sProp("PhoneNumber", ""));
      oAdditional.bAppend(StringFunctions.vbCrLf());
      
      // The assembled text ends with one labelled line each for company, salutation, first name,
      // last name, e-mail and phone.
      oProp.set_Prop("TaskText", oAdditional.sString);

      // Without this save, the property values set above would not be persisted.
      oTask.glSave(oPortalInfo.oClientInfo,false,false);

      return true;
    }

    /// <summary>
    /// Produces the DlgParams XML sent to every registration call. Each value is XML-encoded, so
    /// characters such as &lt; or &amp; in names cannot break the structure.
    /// </summary>
    private static string msCreateXML(string sFirstname, string sLastName, string sEMail, string sPassword, string sCompanyname, string sSalutation, string sPhoneNumber)
    {
      FastString sbParameter = new FastString();
      sbParameter.bAppend("<DlgParams>" + StringFunctions.vbCrLf());
      sbParameter.bAppend("<txtContactEMail>" + XmlFunctions.gsXMLEncode(sEMail) + "</txtContactEMail>" + StringFunctions.vbCrLf());
      sbParameter.bAppend("<txtContactFirstName>" + XmlFunctions.gsXMLEncode(sFirstname) + "</txtContactFirstName>" + StringFunctions.vbCrLf());
      sbParameter.bAppend("<txtContactLastName>" + XmlFunctions.gsXMLEncode(sLastName) + "</txtContactLastName>" + StringFunctions.vbCrLf());
      // The e-mail is used both as the contact e-mail and as the user name, so the service
      // identifies accounts by e-mail.
      sbParameter.bAppend("<txtContactUserName>" + XmlFunctions.gsXMLEncode(sEMail) + "</txtContactUserName>" + StringFunctions.vbCrLf());
      sbParameter.bAppend("<txtContactPhoneNr>" + XmlFunctions.gsXMLEncode(sPhoneNumber) + "</txtContactPhoneNr>" + StringFunctions.vbCrLf());
      sbParameter.bAppend("<txtName1>" + XmlFunctions.gsXMLEncode(sCompanyname) + "</txtName1>" + StringFunctions.vbCrLf());
      sbParameter.bAppend("<txtPWD>" + XmlFunctions.gsXMLEncode(sPassword) + "</txtPWD>" + StringFunctions.vbCrLf());
      sbParameter.bAppend("<cboContactAddrTitle>" + XmlFunctions.gsXMLEncode(sSalutation) + "</cboContactAddrTitle>" + StringFunctions.vbCrLf());
      sbParameter.bAppend("</DlgParams>" + StringFunctions.vbCrLf());

      return sbParameter.sString;
    }

    #endregion
  }
}
