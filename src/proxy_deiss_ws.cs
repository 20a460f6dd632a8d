// Cliente SOAP do webservice DEISS de Indaiatuba - SP (ABRASF 2.03, document/literal)
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_deiss_ws
{
    /// <summary>
    /// The class sets no Url itself, so the caller must set the inherited Url property before the
    /// first call. Each method below posts a document/literal, wrapped SOAP request through
    /// SoapHttpClientProtocol.Invoke.
    /// </summary>
    [WebServiceBinding(Name = "NfseWebServiceServiceSoapBinding", Namespace = "http://nfse.abrasf.org.br")]
    public class NfseWebServiceService : SoapHttpClientProtocol
    {
        /// <summary>
        /// The two strings travel as the child elements nfseCabecMsg and nfseDadosMsg of
        /// GerarNfseRequest in the ABRASF namespace, and the answer is read from the outputXML
        /// child of GerarNfseResponse. The four methods below repeat this shape and change only the
        /// operation name.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/GerarNfse",
            RequestElementName = "GerarNfseRequest", RequestNamespace = "http://nfse.abrasf.org.br",
            ResponseElementName = "GerarNfseResponse", ResponseNamespace = "http://nfse.abrasf.org.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string GerarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Invoke returns the response parts as an object array, and element 0 is the outputXML
            // text. The XML document the service answers arrives as a plain string inside it, so
            // the caller parses it separately.
            return (string)Invoke("GerarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/SubstituirNfse",
            RequestElementName = "SubstituirNfseRequest", RequestNamespace = "http://nfse.abrasf.org.br",
            ResponseElementName = "SubstituirNfseResponse", ResponseNamespace = "http://nfse.abrasf.org.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string SubstituirNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            // As in every operation here, the proxy passes both messages through untouched. What
            // the header and the data must contain is settled between the caller and the service.
            return (string)Invoke("SubstituirNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorRps",
            RequestElementName = "ConsultarNfsePorRpsRequest", RequestNamespace = "http://nfse.abrasf.org.br",
            ResponseElementName = "ConsultarNfsePorRpsResponse", ResponseNamespace = "http://nfse.abrasf.org.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/ConsultarNfsePorFaixa",
            RequestElementName = "ConsultarNfsePorFaixaRequest", RequestNamespace = "http://nfse.abrasf.org.br",
            ResponseElementName = "ConsultarNfsePorFaixaResponse", ResponseNamespace = "http://nfse.abrasf.org.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorFaixa(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorFaixa", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        /// <summary>
        /// A SOAP fault or an HTTP error from the service comes out of Invoke as an exception, not
        /// as a return value. Callers of these five methods have to be ready to catch it.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/CancelarNfse",
            RequestElementName = "CancelarNfseRequest", RequestNamespace = "http://nfse.abrasf.org.br",
            ResponseElementName = "CancelarNfseResponse", ResponseNamespace = "http://nfse.abrasf.org.br",
            Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}
