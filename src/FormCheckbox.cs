/*
 * Draws one checkbox or radio input bound to a form data field, with an optional caption before
 * it, an optional text after it and an optional line break. The input's name combines the data
 * field with the session's current form record ID. The checked state is read through
 * FormTools.gsGetFormDataValue using the bare data field. Each caption is rendered either as a
 * label tied to the input or inside the portal's sLabelTag element.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	public class FormCheckbox : FrontendApp.WebPortal.Base.WPElement
	{

		public override bool bDraw(FastString osHTML)
		{
			string sWPFormatExt;
			string sWPFormatLabelExt;
            string sWPFormatAfterExt;

			// Returns false only when bReadProps fails; after that the method always returns true.
			if (this.bReadProps() == false)
			{
				return false;
            }

            bool isDisabled;
            string dataField;
            bool addBR;
            bool labelAsLabel;
            bool isRadio;
            string radioValue;
            bool bAfterTextAsLabel;


            sWPFormatExt = oProps.get_sProp("WPFormatExt", "");
			if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatExt))
			{
				sWPFormatExt = oProps.get_sProp("Class", "");
            }

            sWPFormatLabelExt = oProps.get_sProp("WPFormatLabelExt", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatLabelExt))
            {
                sWPFormatLabelExt = oProps.get_sProp("ClassLabel", "");
            }

            sWPFormatAfterExt = oProps.get_sProp("WPFormatAfterExt", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(sWPFormatAfterExt))
            {
                sWPFormatAfterExt = oProps.get_sProp("ClassAfter", "");
            }

            isDisabled = oProps.get_bProp("Disabled");
            // DataFieldExp overrides DataField when set; the chosen field is used both for the
            // input name and for the stored value lookup.
            dataField = oProps.get_sProp("DataFieldExp", "");
            if (dorrador.Sys.Data.Extensions.bIsNullOrEmpty(dataField))
            {
                dataField = oProps.get_sProp("DataField", "");
                
            }

            addBR = oProps.get_bProp("AddBR", false);
            labelAsLabel = oProps.get_bProp("LabelAsLabel", false);
            bAfterTextAsLabel = oProps.get_bProp("AfterTextAsLabel", false);
            
            isRadio = oProps.get_bProp("IsRadio", false);
            radioValue = oProps.get_sProp("RadioValue", "");

            string sValue = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "LabelText", false);
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sValue))
			{

                // With LabelAsLabel the caption is a label whose for points at the input's id, so
                // clicking it toggles the input; otherwise it is wrapped in sLabelTag. Its id is
                // lbl plus the element name, and lbl2 plus the name for the text after the input.
                if (labelAsLabel)
                {
                    osHTML.bAppend($"<label for=\"{base.sElementName}\" ");
                }
                else
                {
                    osHTML.bAppend(string.Concat("<", this.moPortalInfo.sLabelTag));
                }
				
				osHTML.bAppend(string.Concat(" id=\"lbl", base.sElementName, "\""));
                if (Sys.Data.Extensions.bIsNotNullOrEmpty(sWPFormatLabelExt))
                {
					
					osHTML.bAppend(string.Concat(" class=\"", sWPFormatLabelExt, "\""));
				}

				osHTML.bAppend(">");
				osHTML.bAppend(sValue);

                if (labelAsLabel)
                    osHTML.bAppend("</label>");
                else
                    osHTML.bAppend(string.Concat("</", this.moPortalInfo.sLabelTag, ">"));
			}

            // The name gets the record ID as a suffix when the session holds one, e.g. DataField
            // "Active" and record "17" give name "Active_17"; without a record the name is just
            // the data field.
            string currentFormRecordId = this.moPortalInfo.oClientInfo.oSessionCache.gsGetValue("WebPortal", "CurrentFormRecordID", "ID");

            string checkboxName;

            if (Sys.Data.Extensions.bIsNotNullOrEmpty(currentFormRecordId))
                checkboxName = dataField + "_" + currentFormRecordId;
            else
                checkboxName = dataField;

            if (!isRadio)
                osHTML.bAppend("<input type=\"checkbox\" ");
            else
            {
                // A radio writes its RadioValue as the value attribute; a checkbox writes no value
                // attribute.
                osHTML.bAppend("<input type=\"radio\" ");
                osHTML.bAppend(string.Concat(" value=\"", radioValue, "\" "));
            }

            if (isDisabled)
                osHTML.bAppend(" disabled ");

            osHTML.bAppend(string.Concat(" id=\"", base.sElementName, "\""));
            osHTML.bAppend(string.Concat(" name=\"", checkboxName, "\""));

            if (Sys.Data.Extensions.bIsNotNullOrEmpty(sWPFormatExt))
            {
                osHTML.bAppend(string.Concat(" class=\"", sWPFormatExt, "\""));
            }

            // A radio is checked only when RadioValue equals the stored value exactly as strings;
            // a checkbox is checked when the stored value converts to true with gbCBool.
            if (isRadio)
            {
                var sWert = dorrador.FrontendApp.WebPortal.Elements.Forms.FormTools.gsGetFormDataValue(moPortalInfo, dataField);
                if (radioValue == sWert)
                    osHTML.bAppend(" checked ");
            }
            else
            {
                if (DataTypeFunctions.gbCBool(FormTools.gsGetFormDataValue(moPortalInfo, dataField)))
                    osHTML.bAppend(" checked ");
            }

            osHTML.bAppend(string.Concat(" />", dorrador.Sys.Tools.StringFunctions.vbCrLf()));

            // The after-text follows the input, with its own WPFormatAfterExt class and the same
            // label-or-tag choice, driven here by AfterTextAsLabel.
            sValue = Toolfunctions.gsGetElementText(moPortalInfo, mlElementID, "AfterText", false);
            if (dorrador.Sys.Data.Extensions.bIsNotNullOrEmpty(sValue))
            {

                if (bAfterTextAsLabel)
                {
                    osHTML.bAppend($"<label for=\"{base.sElementName}\" ");
                }
                else
                {
                    osHTML.bAppend(string.Concat("<", this.moPortalInfo.sLabelTag));
                }

                osHTML.bAppend(string.Concat(" id=\"lbl2", base.sElementName, "\""));
                if (Sys.Data.Extensions.bIsNotNullOrEmpty(sWPFormatAfterExt))
                {

                    osHTML.bAppend(string.Concat(" class=\"", sWPFormatAfterExt, "\""));
                }

                osHTML.bAppend(">");
                osHTML.bAppend(sValue);

                if (bAfterTextAsLabel)
                    osHTML.bAppend("</label>");
                else
                    osHTML.bAppend(string.Concat("</", this.moPortalInfo.sLabelTag, ">"));
            }

            // AddBR ends the control with a line break placed after the after-text.
            if (addBR)
                osHTML.bAppend(string.Concat("<br />", dorrador.Sys.Tools.StringFunctions.vbCrLf()));

            return true;


		}
	}
}
