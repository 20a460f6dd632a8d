// Interface que o integrador usa para chamar o plugin, e os envios que ele passa ao plugin
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace nfsecomum
{
    /// <summary>
    /// Every result comes back through a ref string rather than a return value, so callers must
    /// assign that variable before the call; an empty string is enough.
    /// </summary>
    public interface IPluginSolucao
    {
        void Versao(ref string versao);

        /// <summary>
        /// Fills two outputs in a single call, one per environment.
        /// </summary>
        void RetornaURLs(ref string producao, ref string homologacao);

        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url,
            X509Certificate2 certificado, ref string resposta);

        /// <summary>
        /// Same inputs as BeltaroEnviarLoteRps, plus the two ints tentativas and intervalo.
        /// </summary>
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url,
            X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);

        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url,
            X509Certificate2 certificado, ref string resposta);

        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url,
            X509Certificate2 certificado, ref string resposta);

        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url,
            X509Certificate2 certificado, ref string resposta);

        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url,
            X509Certificate2 certificado, ref string resposta);
    }

    /// <summary>
    /// Wraps the ABRASF lot request together with extra data and an Ambiente string. Every type
    /// nested here comes from nfsetipos, so reading an envelope never touches the nfse_deiss_ws
    /// classes that share the same XML names.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        public nfsetipos.EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
        /// <summary>
        /// Each ComplementoRps repeats directly under the root with no wrapper element. With none
        /// present, the array stays null.
        /// </summary>
        [XmlElement("ComplementoRps")]
        public ComplementoRps[] ComplementoRps;
        public string Ambiente;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ComplementoLote
    {
        public DadosPrestador DadosPrestador;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class DadosPrestador
    {
        /// <summary>
        /// Carries a full nfsetipos.tcEndereco, so its Specified flags govern which address fields
        /// are written.
        /// </summary>
        public nfsetipos.tcEndereco Endereco;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class ComplementoRps
    {
        public nfsetipos.tcIdentificacaoRps IdentificacaoRps;
    }

    /// <summary>
    /// Envelope pairing Ambiente with the ABRASF lot query. Ambiente comes first in element order.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        public string Ambiente;
        public nfsetipos.ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public string Ambiente;
        public nfsetipos.ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    /// <summary>
    /// Carries only the range query and has no Ambiente, unlike the other query envelopes.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseEnvio
    {
        public nfsetipos.ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroCancelarNfseEnvio
    {
        /// <summary>
        /// Carries only the cancellation request, also with no Ambiente.
        /// </summary>
        public nfsetipos.CancelarNfseEnvio CancelarNfseEnvio;
    }
}
