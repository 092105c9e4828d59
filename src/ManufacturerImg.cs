/*
 * Renders a manufacturer's picture as an img tag, optionally wrapped in a link. The manufacturer
 * comes from the ManufacturerID parameter or, when configured, from the ProductID parameter via
 * tdProducts. The image is the manufacturer's main-picture document, or the ImagePath property
 * under the portal image folder when no such document exists. The link leads either to a portal
 * page carrying the manufacturer ID or to the manufacturer's homepage.
 */
using dorrador.Sys.Data;
using dorrador.Sys.Tools;
using dorrador.FrontendApp.WebPortal.Base;
using static dorrador.FrontendApp.WebPortal.Base.Toolfunctions;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms
{
	public class ManufacturerImg : WPElement
	{
		//Zeichne die Control-Html-Elemente
		public override bool bDraw(FastString osHTML)
		{
			string sClass;
			string sLinkClass;

			int lManufacturerID = 0;
			int lDocumentID;
			string sURL = "";
			string sWidth;
			string sHeight;
			string sImagePath;
			bool bLinkToManufacturer;
			bool bForceAltText;
			bool bWithPageLink;
			int lPageID;
			bool bManufByProduct;
			string sPageLink = "";
			string sAltText = "";
			// Returns false only when the properties can't be read. For both image and link, the
			// format-extension property takes precedence over the plain class property.
			if (!bReadProps()) return false;
			{
				sClass = oProps.get_sProp("WPFormatExt", "");
				if (sClass.bIsNullOrEmpty()) sClass = oProps.get_sProp("Class", "");

				sWidth = oProps.get_sProp("Width", "");
				sHeight = oProps.get_sProp("Height", "");
				sImagePath = oProps.get_sProp("ImagePath", "");
				bLinkToManufacturer = oProps.get_bProp("LinkToManufacturer", false);
				bForceAltText = oProps.get_bProp("ForceAltText", false);
				bWithPageLink = oProps.get_bProp("WithPageLink", false);
				lPageID = oProps.get_lProp("TargetPageID", 0);
				bManufByProduct = oProps.get_bProp("ManufacturerByProduct", false);
				sLinkClass = oProps.get_sProp("WPFormatLinkExt", "");
				if (sLinkClass.bIsNullOrEmpty()) sLinkClass = oProps.get_sProp("ClassLink", "");

			}
			if (bManufByProduct)
			{
				int lProductID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ProductID");
				if (lProductID > 0) lManufacturerID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "ManufacturerID", "tdProducts", "ProductID=" + lProductID, 0);
			}
			else
			{
				lManufacturerID = Toolfunctions.glGetWebPortalParam(moPortalInfo, "ManufacturerID");
			}
			// Without a manufacturer nothing is written, yet true is returned.
			if (lManufacturerID == 0) return true;

			// Only a reference with IsMainPicture=-1 and TypeID 27 is used as the picture.
			lDocumentID = DataMethods.glGetDBValue(moPortalInfo.oClientInfo, "DocumentID", "tdDocumentReferences", "ReferenceID=" + lManufacturerID + " AND IsMainPicture=-1 AND TypeID = 27", 0);
			if (lDocumentID == 0)
			{
				//Image aus der Property
				if (sImagePath.bIsNotNullOrEmpty()) sURL = Toolfunctions.gsGetImagePath(moPortalInfo, true) + "/" + sImagePath;
			}
			else
			{
				bool bForceSSL = false;
				bool bForceRelativeLinks = true;
				// With absolute links configured, the document URL follows the page's SSL state
				// and is not forced relative; otherwise it is forced relative.
				if (moPortalInfo.bUseAbsoluteLinks)
				{
					bForceSSL = moPortalInfo.bSSL;
					bForceRelativeLinks = false;
				}
				string sFilePath = "";
				//Dokument-URL-Laden
				sURL = Toolfunctions.gsGetDocumentPortalPath(moPortalInfo, bForceSSL, lDocumentID, false, "", ref sFilePath, "", bForceRelativeLinks);
				//AltText aus dem Dokument ermitteln
				sAltText = Toolfunctions.gsGetDocumentAltText(moPortalInfo, lDocumentID, moPortalInfo.sLanguage, false);
				//Überprüfung, ob der Alt-Text forciert werden soll und leer ist
				if (bForceAltText)
				{
					// The manufacturer name replaces an empty alt text only in the document
					// branch, so an ImagePath image gets no alt text.
					if (string.IsNullOrEmpty(sAltText)) sAltText = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "ManufacturerName", "tdManufacturers", "ManufacturerID=" + lManufacturerID, "");
				}
			}

			//Wenn keine URL gefunden wird, dann auch kein Link
			if (string.IsNullOrEmpty(sURL)) return true;
			//Überprüfung ob auf eine Seite verlinkt werden soll
			if (bWithPageLink) if ((lPageID != 0 && !bLinkToManufacturer)) sPageLink = Links.gsGetPageLink(moPortalInfo, lPageID, 0, false, "ManufacturerID=" + lManufacturerID);

			//Überprüfung, ob auf den Link des Herstellers verlinkt werden soll
			if (bWithPageLink & bLinkToManufacturer) sPageLink = DataMethods.gsGetDBValue(moPortalInfo.oClientInfo, "Homepage", "tdManufacturers", "ManufacturerID=" + lManufacturerID, "");

			//Link-Tag schreiben
			if (!string.IsNullOrEmpty(sPageLink))
			{
				// Links are built only when WithPageLink is set. LinkToManufacturer then chooses
				// the homepage, opened with target _blank, over TargetPageID. An empty link omits
				// the anchor entirely.
				osHTML.bAppend("<a ");
				osHTML.bAppend(" id=\"" + base.sElementName + "\"");
				if (sLinkClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sLinkClass + "\"");

				if (sPageLink.bIsNotNullOrEmpty()) osHTML.bAppend(" href=\"" + sPageLink + "\"");

				if (bLinkToManufacturer) osHTML.bAppend(" target=\"_blank\" ");

				osHTML.bAppend(">");
			}

			//Bild schreiben
			osHTML.bAppend("<img ");
			// When wrapped in a link, the image id gets an "_img" suffix so it differs from the
			// anchor's id.
			if (!string.IsNullOrEmpty(sPageLink))
				osHTML.bAppend(" id=\"" + base.sElementName + "_img\"");
			else
				osHTML.bAppend(" id=\"" + base.sElementName + "\"");

			if (sClass.bIsNotNullOrEmpty()) osHTML.bAppend(" class=\"" + sClass + "\"");

			if (sURL.bIsNotNullOrEmpty()) osHTML.bAppend(" src=\"" + sURL + "\"");

			if (sWidth.bIsNotNullOrEmpty()) osHTML.bAppend(" width=\"" + sWidth + "\"");

			if (sHeight.bIsNotNullOrEmpty()) osHTML.bAppend(" height=\"" + sHeight + "\"");

			if (!string.IsNullOrEmpty(sAltText)) osHTML.bAppend(" alt=\"" + sAltText + "\"");

			// XHTML output self-closes the img tag.
			if (moPortalInfo.bXHTML) osHTML.bAppend(" /");

			osHTML.bAppend(">" + StringFunctions.vbCrLf());
			if (!string.IsNullOrEmpty(sPageLink)) osHTML.bAppend("</a>" + StringFunctions.vbCrLf());

			return true;
		}
	}
}
