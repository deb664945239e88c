using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;

// Sends SOAP 1.1 requests to the started service as a client does, every parameter encrypted with clsSecurity.Encrypt.
static class Soap
{
    public static readonly XNamespace Ns = "CloudOffice";
    static readonly XNamespace Env = "http://schemas.xmlsoap.org/soap/envelope/";

    public static XElement Enc(string name, string value)
    {
        return new XElement(Ns + name, clsSecurity.Encrypt(value));
    }

    // Calls method on the copy of the site at app ("" is the first); returns its Result element, or throws the fault's text.
    public static XElement Call(string app, string method, params XElement[] parameters)
    {
        var request = new XElement(Env + "Envelope", new XElement(Env + "Body", new XElement(Ns + method, parameters)));
        using (var client = new WebClient())
        {
            client.Headers["Content-Type"] = "text/xml; charset=utf-8";
            client.Headers["SOAPAction"] = "\"CloudOffice/" + method + "\"";
            string response;
            try
            {
                response = client.UploadString("http://127.0.0.1:8080/" + app + "Service.asmx", request.ToString());
            }
            catch (WebException ex) when (ex.Response != null)
            {
                var fault = XDocument.Load(ex.Response.GetResponseStream());
                throw new Exception(fault.Descendants("faultstring").First().Value);
            }
            return XDocument.Parse(response).Descendants(Ns + method + "Result").FirstOrDefault();
        }
    }
}
