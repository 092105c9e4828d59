// SOAP client proxy of the registration web service (as a generated web reference would be)
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace dorrador.FrontendApp.WebPortal.Elements.Forms.RegistrationService
{
	/// <summary>
	/// The class sets no Url, so a caller must assign the endpoint before any call. The binding
	/// attribute names the SOAP binding and namespace that the methods below belong to.
	/// </summary>
	[DesignerCategory("code")]
	[WebServiceBinding(Name = "RegistrationServiceSoap", Namespace = "http://tempuri.org/")]
	public class RegistrationService : SoapHttpClientProtocol
	{
		/// <summary>
		/// Each method is a wrapped, literal document call. The request element is named after the
		/// method and holds one child per parameter, in the namespace given here. The attribute's
		/// first argument is the SOAPAction header.
		/// </summary>
		[SoapDocumentMethod("http://tempuri.org/gsGetTeamOnRegistrationServer", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string gsGetTeamOnRegistrationServer(string sKey)
		{
			// Invoke finds this method's attributes by its name and sends the arguments in the
			// order of the array. A SOAP fault comes back as a SoapException. Element 0 of the
			// result is the deserialized return value, typed as the method declares.
			object[] aoResults = this.Invoke("gsGetTeamOnRegistrationServer", new object[] { sKey });
			return (string)aoResults[0];
		}

		[SoapDocumentMethod("http://tempuri.org/gsCheckUsernameWithEMail", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string gsCheckUsernameWithEMail(string sKey, string sUserName, string sXML, bool bCheckEMail)
		{
			object[] aoResults = this.Invoke("gsCheckUsernameWithEMail", new object[] { sKey, sUserName, sXML, bCheckEMail });
			return (string)aoResults[0];
		}

		[SoapDocumentMethod("http://tempuri.org/gbRegisterDemoAccountFinal", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string gbRegisterDemoAccountFinal(string sKey, string sXML, string sSource)
		{
			object[] aoResults = this.Invoke("gbRegisterDemoAccountFinal", new object[] { sKey, sXML, sSource });
			return (string)aoResults[0];
		}

		[SoapDocumentMethod("http://tempuri.org/gbNewTeamONRegistrationFinal", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool gbNewTeamONRegistrationFinal(string sKey, string sXML, string sSource)
		{
			// The result is unboxed to bool, matching the declared return type, unlike the string
			// results of the other three methods.
			object[] aoResults = this.Invoke("gbNewTeamONRegistrationFinal", new object[] { sKey, sXML, sSource });
			return (bool)aoResults[0];
		}
	}
}
