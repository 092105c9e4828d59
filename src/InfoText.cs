/*
 * Shows the pending info text, taken from the session through Toolfunctions, inside the portal's
 * label tag, and otherwise renders nothing. With Clear set, the text is emptied after it is drawn,
 * so it appears once.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Data;
using dorrador.Sys.Main;
using dorrador.Sys.Tools;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	/// <summary>
	/// wfAspWPElementsForms->InfoText
	/// </summary>
	public class InfoText : WPElement
	{
		public override bool bDraw(FastString osHTML)
		{
			// Infotext aus Sessioncache holen
			string sInfoText = Toolfunctions.gsGetInfoText(moPortalInfo);

			// Wenn Infotext nicht vorhanden -> nix anzeigen
			if (sInfoText.bIsNullOrEmpty())
				return true;

			// Eigenschaften
			if (!bReadProps())
				return false;

			bool bClear = false;
            string sFormat;

			bClear = oProps.get_bProp("Clear", false);
            sFormat = oProps.get_sProp("WPFormatExt", "");
            if (sFormat.bIsNullOrEmpty())
                sFormat = oProps.get_sProp("Class", "");

            osHTML.bAppend("<" + moPortalInfo.sLabelTag);
			osHTML.bAppend($@" id=""{sElementName}""");
            if (sFormat.bIsNotNullOrEmpty())
                osHTML.bAppend($@" class=""{sFormat}""");
			osHTML.bAppend(">" + StringFunctions.vbCrLf());

			osHTML.bAppend(sInfoText);

			osHTML.bAppend("</" + moPortalInfo.sLabelTag + ">" + StringFunctions.vbCrLf());

			// Clearing happens only after the text is appended, so this draw still shows it.
			if (bClear)
				Toolfunctions.gbSetInfoText(moPortalInfo, "");

			return true;
		}

	}
}
