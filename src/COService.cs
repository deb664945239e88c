/*
 * Forwards two calls over SOAP 1.1. Each method packs its string arguments, in order, into an
 * object array. Invoke sends them as a document/literal wrapped request in the CloudOffice
 * namespace, and the first value of the reply is cast to int.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace COService
{
    // Web-reference proxy: asks another copy of Service, at Url, to do AD or AP.
    [WebServiceBinding(Name = "ServiceSoap", Namespace = "CloudOffice")]
    public class Service : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("CloudOffice/AD", RequestNamespace = "CloudOffice", ResponseNamespace = "CloudOffice", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int AD(string COINTEL, string CONAME, string COOFFICE)
        {
            // Invoke throws SoapException when the other copy answers with a fault and
            // WebException when no answer comes, so failure reaches the caller as an exception
            // rather than as a return code.
            return (int)Invoke("AD", new object[] { COINTEL, CONAME, COOFFICE })[0];
        }

        [SoapDocumentMethod("CloudOffice/AP", RequestNamespace = "CloudOffice", ResponseNamespace = "CloudOffice", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int AP(string COINTEL, string CONAME, string CONEAR, string COOFFICE)
        {
            return (int)Invoke("AP", new object[] { COINTEL, CONAME, CONEAR, COOFFICE })[0];
        }
    }
}
