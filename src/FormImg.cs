/*
 * Renders an img tag. Its source is a portal document when the bound form field holds a nonzero
 * document ID, or otherwise a fixed image path under the portal image folder. Properties are read
 * first. If no source can be resolved, nothing is written and the element still reports success.
 * Width, height, class and alt text are added only when set, and XHTML portals get a self-closing
 * tag.
 */
using dorrador.FrontendApp.WebPortal.Base;
using dorrador.Sys.Tools;
using dorrador.Sys.Main;
using dorrador.Sys.Data;

#region Classdefinition
namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	public class FormImg : WPElement
	{
		#region Methods
		#region Public Methods
        /// <summary>
        /// Bereitet HTML für ein einfaches Bild vor. Normale Quellen können vorgebebn werden oder aber FormularDatenquellen angebunden werden.
        /// </summary>
        /// <param name="osHTML"></param>
        /// <returns></returns>
        public override bool bDraw(FastString osHTML)
        {
            string sPic = "";
            string sFieldValue, sClass;
            int lID;
            string sHeight, sWidth;
            string sAltText = string.Empty;
            int iDocType;
            string sFilename;
            string sDataField;
            bool bNoID, bForceAltText;
            // Prüfen
            if (!bReadProps())
                return false;


            sClass = oProps.get_sProp("WPFormatExt");
            if (sClass.bIsNullOrEmpty())
                sClass = oProps.get_sProp("Class");
            // 1107784 Datenquelle über den WPDLExtrator vorbereitet bzw wird bereits im Parameter vollständig bereitgestellt.
            sDataField = oProps.get_sProp("DataFieldExp");
            if (string.IsNullOrEmpty(sDataField))
                sDataField = oProps.get_sProp("DataField");
            bNoID = oProps.get_bProp("NoID");

            sWidth = this.oProps.get_sProp("Width");

            sHeight = this.oProps.get_sProp("Height");

            iDocType = this.oProps.get_lProp("DocType");

            sFilename = this.oProps.get_sProp("ImagePath");

            bForceAltText = oProps.get_bProp("ForceAltText");

            bool bEmpty = false;
            sFieldValue = FormTools.gsGetFormDataValue(this.moPortalInfo, sDataField, ref bEmpty);
            // The field value is converted to an integer document ID; an ID of 0 selects the fixed
            // ImagePath branch.
            lID = DataTypeFunctions.glCInt(sFieldValue);


            if (lID == 0)
            {
                // Example: ImagePath "logo.png" gives the portal image path plus "/logo.png". With
                // ImagePath empty the source stays empty.
                if (sFilename.bIsNotNullOrEmpty())
									sPic = Toolfunctions.gsGetImagePath(this.moPortalInfo, true, false) + "/" + sFilename;
            }
            else
            {
                bool bSSL = false;
                bool bRelativePath = true;

                // With absolute links enabled, the document path is built absolute and uses the
                // portal's SSL setting; otherwise it stays relative and SSL is off.
                if (this.moPortalInfo.bUseAbsoluteLinks)
                {
									bSSL = this.moPortalInfo.bSSL;
									bRelativePath = false;
                }

                string sTargetLanguageCode = "";

								// Alt text is looked up only for documents, in the portal
								// language, and ForceAltText is passed through to the lookup.
								sAltText = Toolfunctions.gsGetDocumentAltText(this.moPortalInfo, lID, this.moPortalInfo.sLanguage, bForceAltText);

                sPic = Toolfunctions.gsGetDocumentPortalPath(this.moPortalInfo, bSSL, lID, false, "", ref sTargetLanguageCode, "", bRelativePath);
            }

            // No source means no tag at all, but true is still returned so rendering carries on.
            if (sPic.bIsNullOrEmpty())
                return true;

            osHTML.bAppend("<img ");
            if (!bNoID)
                osHTML.bAppend(" id=\"" + sElementName + "\"");
            if (sClass.bIsNotNullOrEmpty())
                osHTML.bAppend(" class=\"" + sClass + "\"");
            if (sPic.bIsNotNullOrEmpty())
                osHTML.bAppend(" src=\"" + sPic + "\"");

            if (sWidth.bIsNotNullOrEmpty())
                osHTML.bAppend(" width=\"" + sWidth + "\"");
            if (sHeight.bIsNotNullOrEmpty())
                osHTML.bAppend(" height=\"" + sHeight + "\"");
            if (!string.IsNullOrEmpty(sAltText))
                osHTML.bAppend(" alt=\"" + sAltText + "\" ");
            if (this.moPortalInfo.bXHTML)
                osHTML.bAppend(" /");

            osHTML.bAppend(">" + StringFunctions.vbCrLf());

            return true;
        }

		#endregion Public Methods
		#endregion Methods
	} //	class FormImg : WPElement
  
#endregion Classdefinition
} // namespace dorrador.FrontendApp.WebPortal.Elements.Forms
