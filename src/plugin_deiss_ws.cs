// Plugin para integração com o ISS Deiss Indaiatuba - SP
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Net;
using System.Net.Security;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Text;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using nfsetipos;
using nfse_deiss_ws;
using proxy_deiss_ws;
using Funcoes;

[assembly: System.CLSCompliant(true)]

namespace plugins
{    
    public class plugin_deiss_ws : IPluginSolucao
    {
        /// <summary>
        /// Version reported to the host through Versao; VERSAO below is only appended to log lines,
        /// so changing one has no effect on the other.
        /// </summary>
        private const string VERSAONOVA = "6";
        private const string VERSAO = "v6 21/02/2024";
        /// <summary>
        /// Target namespace handed to ValidadorXml.ValidaXML together with the schema file name
        /// nfse_deiss_ws.xsd; it is also the default namespace declared by every response string
        /// this class builds by hand.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Header sent as the first argument of GerarNfse, SubstituirNfse and
        /// ConsultarNfsePorFaixa; ConsultarNfsePorRps and CancelarNfse receive an empty string
        /// instead. It declares data version 2.03, the same version ConverteEnviarLoteRpsEnvio
        /// writes into batches.
        /// </summary>
        private const string CABECALHO = "<cabecalho versao=\"2.03\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><versaoDados>2.03</versaoDados></cabecalho>";
        /// <summary>
        /// Instance state written only by ConverteEnviarLoteRpsResposta when the service answer's
        /// choice item is a Protocolo; no method in this class reads it back, so operations do not
        /// depend on call order through it.
        /// </summary>
        private string protocolo;

        /// <summary>
        /// Hands VERSAONOVA back through the ref parameter; the incoming value is ignored.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Supplies the production and homologation WSDL addresses; the host passes one of them
        /// back as url to the operations, and the https prefix check in each operation decides
        /// whether the client certificate is attached.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://deiss.indaiatuba.sp.gov.br/producao/nfse?wsdl";
            homologacao = "https://deiss.indaiatuba.SP.gov.br/homologacao/nfse?wsdl";
        }

        /// <summary>
        /// Normalizes a note or RPS number to plain integer text before it is sent to the service.
        /// A trimmed length above 11 drops the first four characters of the untrimmed string and
        /// parses the rest as long, so a 12-character "202400000123" becomes "00000123" and then
        /// "123"; the int parse then removes leading zeros, so "0042" gives "42". An empty string
        /// gives "0". Non-numeric text, or a value beyond the int range, throws FormatException or
        /// OverflowException, and a null argument throws at Trim.
        /// </summary>
        public string retornaNumeroNfse(string numeroNfse)
        {
            int vNumeroInt = 0;
            if (numeroNfse.Trim().Length > 11)
            {
                // Substring(4) is taken from the untrimmed text, so surrounding spaces count
                // toward the four characters removed.
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
            }
            if ((numeroNfse != null) && (numeroNfse != ""))
            {
                vNumeroInt = int.Parse(numeroNfse);
            }
            // Always returns the decimal form of an int, never the original spelling, so callers
            // that build file names from the original number must not mix the two.
            return vNumeroInt.ToString();
        }

        /// <summary>
        /// Matches the RemoteCertificateValidationCallback signature: logs the server certificate
        /// name and accepts it only when SslPolicyErrors reports no error at all, so a name
        /// mismatch or broken chain rejects the connection.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            // aceita apenas certificados sem erros de validação
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        // Envia RPS para a operação EnviarLoteRPS (só pode enviar 1 rps por vez).
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            ref string resposta)
        {

            // Only the first RPS of the batch is examined; its RpsSubstituido chooses between the
            // substitution branch and the generation branch. Both branches run the same order:
            // convert, serialize, sign, validate, call the service, then rewrite the answer into
            // an EnviarLoteRpsResposta string whose Protocolo is the RPS key that
            // BeltaroConsultarLoteRps expects.
            Log.WriteLine("plugin_deiss_ws BeltaroEnviarLoteRps " + VERSAO);

            // The 500 * 1024 argument is only the initial capacity; MemoryStream grows past it and
            // Length reports the bytes actually written, so the byte arrays built from it carry no
            // padding.
            Stream stream = new MemoryStream(500 * 1024);

            XmlSerializer serializer = null;
            byte[] data = null;

            string xmlTransmit = "";
            string xmlReceive = "";           
            XmlDocument xmlTemp = null;
            // ListaRps[0] must exist and carry an Rps; an empty list throws
            // IndexOutOfRangeException before any conversion or service call.
            nfsetipos.tcInfRps rps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;

            // Certificate details are logged only when one is supplied; a null certificate skips
            // every signing step below but the request is still sent.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
            }
            
            // A non-null RpsSubstituido turns the send into a substitution: the previously issued
            // note is cancelled and replaced in one SubstituirNfse call, which needs that note's
            // number from the lotes cache read by BuscaNFporRPS.
            if (rps.RpsSubstituido != null)
            {
                Log.WriteLine("OPERACAO SubstituirNfse()");
                nfse_deiss_ws.SubstituirNfseEnvio substituirNfseEnviar = ConverteSubstituirNfse(envio);

                stream = new MemoryStream(500 * 1024);
                // Serializes the service type to a stream; the bytes are then decoded as UTF-8 to
                // obtain the text that is logged, signed and sent.
                serializer = new XmlSerializer(typeof(nfse_deiss_ws.SubstituirNfseEnvio));
                serializer.Serialize(stream, substituirNfseEnviar);

                // Rewinding is required because Serialize leaves the position at the end; reading
                // from there would return no bytes and the transmit text would be empty.
                stream.Seek(0, SeekOrigin.Begin);
                data = new byte[stream.Length];
                // A single Read of the full Length is enough for a MemoryStream, which returns all
                // requested bytes at once.
                stream.Read(data, 0, (int)stream.Length);

                xmlTransmit =
                    System.Text.Encoding.UTF8.GetString(data);

                Log.WriteLine("ENVIO convertido\r\n" + xmlTransmit);

                xmlTemp = new XmlDocument();
                // The signer and the validator both work on an XmlDocument, so the serialized text
                // is parsed into one; the signer receives it by ref and may replace it.
                xmlTemp.LoadXml(xmlTransmit);
                if (certificado != null)
                {
                    // Three signatures in a fixed order: the cancellation request and the new
                    // declaration first, then the enclosing SubstituicaoNfse, so the outer element
                    // is signed after both inner elements already carry their signatures. Each
                    // call locates its element by name and uses the Id attribute as the reference.
                    AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmlTemp);
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmlTemp);
                    AssinadorXml.AssinaXML(certificado, "SubstituicaoNfse", "Id", null, ref xmlTemp);
                }
                // The signed DOM text replaces the serialized text; skipping this would send the
                // XML without the Signature elements just added.
                xmlTransmit = xmlTemp.OuterXml;

                Log.WriteLine("ENVIO assinado\r\n" + xmlTransmit);
                // Validation runs after signing, so the Signature elements are part of the
                // document checked against nfse_deiss_ws.xsd.
                ValidadorXml.ValidaXML(NAMESPACE, "nfse_deiss_ws.xsd", xmlTemp);

                proxy_deiss_ws.NfseWebServiceService nfse =
                   new proxy_deiss_ws.NfseWebServiceService();

                // The proxy's default address is overwritten, so production versus homologation is
                // chosen solely by the url argument.
                nfse.Url = url;

                // ServicePointManager settings are process-wide and apply to every HTTP connection
                // the host opens, not just this proxy; they are reapplied before each service
                // call. Disabling Expect100Continue sends the request body at once instead of
                // waiting for a 100-Continue reply.
                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol = 
                    SecurityProtocolType.Ssl3 | 
                    SecurityProtocolType.Tls | 
                    SecurityProtocolType.Tls11 | 
                    SecurityProtocolType.Tls12;
                // The client certificate is attached only for https endpoints; an http url sends
                // the signed XML without it.
                if (url.StartsWith("https"))
                {
                    nfse.ClientCertificates.Add(certificado);
                }
                // Returns the raw response text; network and SOAP faults propagate out of this
                // branch, which has no try block.
                xmlReceive = nfse.SubstituirNfse(CABECALHO, xmlTransmit);
                Log.WriteLine("RESPOSTA\r\n" + xmlReceive);

                // Protocol returned to the host: the new RPS's number, series and type joined by
                // dots, so number 15, series A and type 1 give "15.A.1"; BeltaroConsultarLoteRps
                // later splits it on '.' to query this RPS.
                string vChaveNFe = rps.IdentificacaoRps.Numero + "." +
                                    rps.IdentificacaoRps.Serie + "." +
                                    rps.IdentificacaoRps.Tipo;

                // The request document is reused for the answer; LoadXml discards its previous
                // content, and a non-XML answer throws XmlException to the caller.
                xmlTemp.LoadXml(xmlReceive);

                // Errors are recognised by a plain substring test on the raw text, so any
                // occurrence of ListaMensagemRetorno, even an empty element, sends control into
                // the error branch.
                if (xmlReceive.Contains("ListaMensagemRetorno"))
                {
                    // The "*" namespace wildcard matches MensagemRetorno whatever namespace the
                    // service declares for it.
                    XmlNodeList erros = xmlTemp.GetElementsByTagName("MensagemRetorno", "*");

                    xmlReceive = "";
                    foreach (XmlNode erro in erros)
                    {
                        // Children are read by position, not by name: the first becomes Codigo,
                        // the second Mensagem and an optional third Correcao, so the service must
                        // keep that order. A message with fewer than two children makes Item(1)
                        // null and InnerText throws NullReferenceException.
                        xmlReceive += "<MensagemRetorno><Codigo>" + erro.ChildNodes.Item(0).InnerText +
                            "</Codigo><Mensagem>" + erro.ChildNodes.Item(1).InnerText + "</Mensagem>";
                        // Correcao is emitted only when a third child exists and its text is not
                        // blank, so the host never receives an empty Correcao element.
                        if (erro.ChildNodes.Item(2) != null && erro.ChildNodes.Item(2).InnerText.Trim() != "")
                        {
                            xmlReceive += "<Correcao>" + erro.ChildNodes.Item(2).InnerText + "</Correcao>";
                        }
                        xmlReceive += "</MensagemRetorno>";
                    }

                    // The error list is wrapped in the same EnviarLoteRpsResposta shape a rejected
                    // batch would produce, so the host handles both operations alike.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta " +
                         "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                         + xmlReceive +
                           "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
                else
                {
                    // Uses the first DataEmissao element found anywhere in the answer, matched by
                    // unprefixed name; if none exists the indexer returns null and InnerText
                    // throws NullReferenceException.
                    string vDataRecebimentoComECD = xmlTemp.GetElementsByTagName("DataEmissao")[0].InnerText;
                    XmlNodeList nfses = xmlTemp.GetElementsByTagName("NfseSubstituidora", "*");
                    for(int i = 0; i > nfses.Count;i++)
                    {
                        if (nfses[i].InnerXml.Contains("<CompNfse"))
                        {
                            XmlDocument xmlTempNfse = new XmlDocument();
                            xmlTempNfse.LoadXml(nfses[0].OuterXml);
                            vDataRecebimentoComECD = xmlTempNfse.GetElementsByTagName("DataRecebimento")[0].InnerText;
                        }
                    }
                    // Success answer: NumeroLote echoes the request, DataRecebimento carries the
                    // date chosen above and Protocolo is the RPS key, which is everything the host
                    // needs to poll through BeltaroConsultarLoteRps.
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>"+
                        "<DataRecebimento>" + vDataRecebimentoComECD + "</DataRecebimento>" +
                        "<Protocolo>" + vChaveNFe + "</Protocolo></EnviarLoteRpsResposta>";
                }
            }
            else
            {
                // converte objetos do plugin para objetos do webservice
                nfse_deiss_ws.GerarNfseEnvio gerarNfseEnviar =
                    ConverteGerarNfseEnvio(envio.EnviarLoteRpsEnvio, envio);

                // prepara o XML para envio

                stream = new MemoryStream(500 * 1024);
                // Same serialize, decode and log sequence as the substitution branch, now for the
                // GerarNfseEnvio built from the first RPS only.
                serializer = new XmlSerializer(typeof(nfse_deiss_ws.GerarNfseEnvio));
                serializer.Serialize(stream, gerarNfseEnviar);

                stream.Seek(0, SeekOrigin.Begin);
                data = new byte[stream.Length];
                // Reads the whole serialized request back after the rewind on the previous step;
                // without the rewind this Read would return nothing.
                stream.Read(data, 0, (int)stream.Length);

                xmlTransmit =
                    System.Text.Encoding.UTF8.GetString(data);

                Log.WriteLine("ENVIO convertido\r\n" + xmlTransmit);

                // assina o XML e o valida

                xmlTemp = new XmlDocument();
                // Parsed into a DOM because AssinaXML and ValidaXML both need a document rather
                // than text.
                xmlTemp.LoadXml(xmlTransmit);
                if (certificado != null)
                {
                    // Only the declaration is signed in this branch; its Id is the batch Id that
                    // ConverteGerarNfseEnvio copied onto it.
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmlTemp);
                }

                // Taken even when no certificate was given, in which case the text equals the
                // serialized request apart from formatting by OuterXml.
                xmlTransmit = xmlTemp.OuterXml;

                Log.WriteLine("ENVIO assinado\r\n" + xmlTransmit);

                // Validation failures surface from ValidadorXml before the service is contacted,
                // so an invalid RPS never reaches the network.
                ValidadorXml.ValidaXML(NAMESPACE, "nfse_deiss_ws.xsd", xmlTemp);

                // envia XML para NFe

                proxy_deiss_ws.NfseWebServiceService nfse =
                    new proxy_deiss_ws.NfseWebServiceService();

                // As in the substitution branch, the caller's url fully decides the target
                // environment.
                nfse.Url = url;

                ServicePointManager.Expect100Continue = false;
                ServicePointManager.SecurityProtocol =
                    SecurityProtocolType.Ssl3 |
                    SecurityProtocolType.Tls |
                    SecurityProtocolType.Tls11 |
                    SecurityProtocolType.Tls12;
                // Certificate attached only for https addresses, matching the rule used by every
                // other operation except BeltaroConsultarNfse.
                if (url.StartsWith("https"))
                {
                    nfse.ClientCertificates.Add(certificado);
                }

                // GerarNfse answers synchronously: the issued note (ListaNfse) or the error list
                // arrives in this single response, so no later batch processing is needed on the
                // service side.
                xmlReceive = nfse.GerarNfse(CABECALHO, xmlTransmit);
                Log.WriteLine("RESPOSTA\r\n" + xmlReceive);

                // This parse sits outside the try below, so a reply that is not XML throws
                // XmlException to the caller instead of becoming the E99 answer.
                xmlTemp.LoadXml(xmlReceive);

                XmlDocument xmlResponse = new XmlDocument();
                XmlNodeList nodeListNfse = null;
                XmlNodeList xnl = null;
                try
                {
                    // The answer is parsed a second time into its own document; from here on any
                    // failure, including a missing ComplementoRps entry, is caught and reported as
                    // E99.
                    xmlResponse.LoadXml(xmlReceive);

                    // Unlike the substitution branch, the key comes from envio.ComplementoRps[0]
                    // rather than from the RPS inside the batch, so both must carry the same
                    // number, series and type for later queries to find the note.
                    string vChaveNFe = envio.ComplementoRps[0].IdentificacaoRps.Numero + "." +
                                       envio.ComplementoRps[0].IdentificacaoRps.Serie + "." +
                                       envio.ComplementoRps[0].IdentificacaoRps.Tipo;

                    // ListaNfse is tested first: when present the note was issued and any
                    // MensagemRetorno alongside it is ignored.
                    nodeListNfse = xmlResponse.GetElementsByTagName("ListaNfse", "*");
                    xnl = xmlResponse.GetElementsByTagName("MensagemRetorno", "*");

                    // When the answer has neither ListaNfse nor MensagemRetorno, resposta is left
                    // as the caller passed it in.
                    if (nodeListNfse != null && nodeListNfse.Count > 0)
                    {
                        // DataRecebimento is the RPS emission date in yyyy-MM-ddTHH:mm:ss form;
                        // the T is not a format specifier and is copied literally, giving
                        // ISO-style text without time zone.
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta " +
                                 "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" +
                                   envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" +
                                     rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") +
                                   "</DataRecebimento><Protocolo>" + vChaveNFe + "</Protocolo></EnviarLoteRpsResposta>";
                    }
                    else if (xnl != null && xnl.Count > 0)
                    {
                        // Same positional Codigo, Mensagem and optional Correcao extraction as the
                        // substitution branch, rebuilding the messages as plain XML text.
                        xmlReceive = "";
                        foreach (XmlNode erro in xnl)
                        {
                            xmlReceive += "<MensagemRetorno><Codigo>" + erro.ChildNodes.Item(0).InnerText +
                                "</Codigo><Mensagem>" + erro.ChildNodes.Item(1).InnerText + "</Mensagem>";
                            if (erro.ChildNodes.Item(2) != null && erro.ChildNodes.Item(2).InnerText.Trim() != "")
                            {
                                xmlReceive += "<Correcao>" + erro.ChildNodes.Item(2).InnerText + "</Correcao>";
                            }
                            xmlReceive += "</MensagemRetorno>";
                        }

                        // Wraps the rebuilt messages in the EnviarLoteRpsResposta error shape with
                        // an XML declaration, as in the substitution branch.
                        resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta " +
                                     "xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>"
                                     + xmlReceive +
                                       "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }
                }
                catch (Exception errorRESP)
                {
                    // Any parsing or key-building failure becomes a single E99 message; the
                    // exception text is placed in Correcao so the host sees the cause without
                    // reading the log.
                    Log.WriteLine("Nota com erro 2: catch: " + errorRESP.Message);
                    resposta =
                         "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
                     + "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>" + errorRESP.Message + "</Correcao></MensagemRetorno></ListaMensagemRetorno>" +
                    "</EnviarLoteRpsResposta>";

                }
            }
        }

        // EnviarLoteRpsSincrono - Envia RPS para a operação EnviarLoteRPS (só pode enviar 1 rps por vez).
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            int tentativas, int intervalo,  
            ref string resposta)
        {
         
            // Synchronous sending is not provided: tentativas and intervalo are never read, and
            // resposta receives the standard not-implemented answer produced by
            // Rotinas.OperacaoNaoImplementada.
            Log.WriteLine("plugin_deiss_ws BeltaroEnviarLoteRpsSincrono " + VERSAO);
            
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        // ConsultarLoteRps - Disponibiliza a situação de um lote já enviado anteriormente
        public void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            ref string resposta)
        {
            // The service has no batch query, so a batch query is emulated with a single-note
            // query by RPS; the protocol must be the numero.serie.tipo key returned by
            // BeltaroEnviarLoteRps.
            Log.WriteLine("plugin_deiss_ws BeltaroConsultarLoteRps " + VERSAO);
            // Any dot selects the RPS path; "15.A.1" yields Numero "15", Serie "A" and Tipo 1,
            // while a key with fewer than three parts throws IndexOutOfRangeException and a
            // non-numeric third part makes sbyte.Parse throw.
            if (envio.ConsultarLoteRpsEnvio.Protocolo.Contains(".")) // consulta NFSe pelo RPS
            {
                BeltaroConsultarNfseRpsEnvio BeltaroConsultarNfseRpsEnv = new BeltaroConsultarNfseRpsEnvio();
                BeltaroConsultarNfseRpsEnv.Ambiente = envio.Ambiente;
                string[] chaves = envio.ConsultarLoteRpsEnvio.Protocolo.Split('.');
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio();
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = chaves[0];
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = chaves[1];
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo = sbyte.Parse(chaves[2]);
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Provider document and its choice name are copied unchanged, so
                // ConverteConsultarNfseRpsEnvio later maps the generic CPF value to Cpf and every
                // other value to Cnpj.
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName;
                BeltaroConsultarNfseRpsEnv.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
                // ConsultarNfseRps overwrites resposta with the raw service answer and, when a
                // note is found, already writes the cache file; the code below only reshapes that
                // raw answer.
                ConsultarNfseRps(BeltaroConsultarNfseRpsEnv, url, certificado, ref resposta);

                XmlDocument xmlDoc = new XmlDocument();
                // Parsed before the empty-list removal below, so the document still contains an
                // empty ListaMensagemRetorno if one was sent; only the text test sees the stripped
                // version.
                xmlDoc.LoadXml(resposta);
                // An empty <ListaMensagemRetorno/> is removed so a successful answer carrying an
                // empty error list is not classified as an error by the substring test that
                // follows.
                resposta = resposta.Replace("<ListaMensagemRetorno/>", "");
                if (resposta.Contains("ListaMensagemRetorno"))
                {
                    // Messages are gathered from every namespace and rebuilt positionally, one
                    // MensagemRetorno per node found.
                    XmlNodeList listaMensagenRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    resposta = "";
                    foreach (XmlNode node in listaMensagenRetorno)
                    {
                        // More than two children is taken to mean a Correcao is present; positions
                        // are assumed to be Codigo, Mensagem, Correcao in that order.
                        if (node.ChildNodes.Count > 2)
                        {
                            resposta =
                                resposta +
                                        "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText +
                                        "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                        }
                        else
                        {
                            resposta =
                            resposta +
                                  "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText +
                                  "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem></MensagemRetorno>";
                        }
                    }
                    // Errors are reported with Situacao 3, the same value
                    // ConverteConsultarLoteRpsResposta assigns to a message list; success below
                    // uses 4, its value for a note list.
                    resposta =
                        "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                       "<Situacao>3</Situacao>" +
                        "<ListaMensagemRetorno>" + resposta + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
                else
                {
                    // FunGenericas.MontaCompNfse both returns the text placed inside ListaNfse and
                    // fills compNfseChaveLote by ref; a non-empty ref value is what triggers the
                    // cache write.
                    string compNfseChaveLote = "";
                    resposta =   "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                                 "<Situacao>4</Situacao>" +
                                 "<ListaNfse>" + FunGenericas.MontaCompNfse(resposta, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, ref compNfseChaveLote) + "</ListaNfse>" +
                                 "</ConsultarLoteRpsResposta>";

                    if (compNfseChaveLote != "")
                    {
                        // Relative path resolved against the process's current directory; the
                        // per-document folder is created on first use.
                        string vPastaLote = "lotes\\" + envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "\\";
                        if (!Directory.Exists(vPastaLote))
                        {
                            Directory.CreateDirectory(vPastaLote);
                        }

                        // The file name uses the first IdentificacaoRps in the answer, its first
                        // two children taken positionally as number and series, giving
                        // lotes\<doc>\<doc>.<numero>.<serie>. When the answer echoes the requested
                        // number and series this is the file ConsultarNfseRps just wrote, and it
                        // is overwritten.
                        XmlNodeList prestChavesNF = xmlDoc.GetElementsByTagName("IdentificacaoRps", "*");
                        if (prestChavesNF.Count > 0)
                        {
                            string vArquivoLote = vPastaLote +
                                envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." +
                                prestChavesNF[0].ChildNodes[0].InnerText + "." +
                                prestChavesNF[0].ChildNodes[1].InnerText;
                            //grava arquivo
                            StreamWriter fileString = new StreamWriter(vArquivoLote);
                            // The writer opened just above truncates any existing file;
                            // BuscaNFporRPS reads only the first line, so the stored value must
                            // not contain line breaks.
                            fileString.WriteLine(compNfseChaveLote);
                            fileString.Close();
                        }
                    }
                }
            }
            else
            {
                // A protocol without a dot is rejected locally with code E00; the service is never
                // contacted.
                resposta =
                        "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>3</Situacao>" +
                        "<ListaMensagemRetorno>" +
                                "<MensagemRetorno><Codigo>E00</Codigo>" +
                                "<Mensagem>Protocolo deve ser no formato numeroRps.Serie.Tipo</Mensagem>" +
                                "<Correcao>O protocolo é a chave do RPS, pois não tem consulta por Lote.</Correcao>" +
                                "</MensagemRetorno>" +
                                "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }
        }

        // ConsultarNfseRps - Consulta uma única nota pelo RPS
        private void ConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            ref string resposta)
        {
           
            // Shared by BeltaroConsultarLoteRps and BeltaroConsultarNfseRps: converts and
            // serializes the query, validates it without signing, calls ConsultarNfsePorRps and
            // returns the raw answer through resposta, caching the authorized note when one is
            // present.
            Log.WriteLine("plugin_deiss_ws ConsultarNfseRps " + VERSAO);
            // The conversion normalizes the RPS number with retornaNumeroNfse, so "00015" is sent
            // as "15"; series and type are copied unchanged.
            nfse_deiss_ws.ConsultarNfseRpsEnvio ConsultarNfseRpsEnviar =
                    ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            Stream stream = new MemoryStream(500 * 1024);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_deiss_ws.ConsultarNfseRpsEnvio));
            serializer.Serialize(stream, ConsultarNfseRpsEnviar);

            stream.Seek(0, SeekOrigin.Begin);
            byte[] data = new byte[stream.Length];
            // Reads the serialized query back from position 0 after the rewind; Length gives the
            // exact byte count.
            stream.Read(data, 0, (int)stream.Length);

            string xmlTransmit =
                System.Text.Encoding.UTF8.GetString(data);

            Log.WriteLine("ENVIO convertido\r\n" + xmlTransmit);

            XmlDocument xmlTemp = new XmlDocument();
            xmlTemp.LoadXml(xmlTransmit);
            // Validation only: this query is sent unsigned.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_deiss_ws.xsd", xmlTemp);

            proxy_deiss_ws.NfseWebServiceService nfse =
                new proxy_deiss_ws.NfseWebServiceService();

            nfse.Url = url;

            // Process-wide settings reapplied before this call, exactly as in the send and cancel
            // operations.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol =
                 SecurityProtocolType.Ssl3 |
                 SecurityProtocolType.Tls |
                 SecurityProtocolType.Tls11 |
                 SecurityProtocolType.Tls12;
            // Without an https url no client certificate is attached.
            if (url.StartsWith("https"))
            {
                nfse.ClientCertificates.Add(certificado);
            }

            // Sent with an empty header argument, unlike the generation, substitution and range
            // calls that pass CABECALHO.
            resposta = nfse.ConsultarNfsePorRps("", xmlTransmit);
            Log.WriteLine("RESPOSTA\r\n" + resposta);
            // Success is recognised by the literal unprefixed text <CompNfse>; an element written
            // with a prefix or attributes would not match and nothing would be cached.
            if (resposta.Contains("<CompNfse>"))
            {
                string vNfseAutorizada = "";
                FunGenericas.MontaCompNfse(resposta, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, ref vNfseAutorizada);
                // An empty result from MontaCompNfse means nothing is written, leaving any earlier
                // cache file untouched.
                if (vNfseAutorizada != "")
                {
                    // Cache folder per provider document, relative to the current directory and
                    // created on demand.
                    string vPastaLote = "lotes\\" + envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "\\";
                    if (!Directory.Exists(vPastaLote))
                    {
                        Directory.CreateDirectory(vPastaLote);
                    }

                    // File name lotes\<doc>\<doc>.<numero>.<serie> built from the caller's number
                    // and series as given, before normalization; BuscaNFporRPS must receive the
                    // same spellings to find it.
                    string vArquivoLote = vPastaLote +
                        envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." +
                        envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero + "." +
                        envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;

                    //grava arquivo
                    StreamWriter fileString = new StreamWriter(vArquivoLote);
                    // Only the text produced by MontaCompNfse is stored; BuscaNFporRPS later uses
                    // its first line as the number of the note to cancel in a substitution.
                    fileString.WriteLine(vNfseAutorizada);
                    fileString.Close();
                }
            }
 
           }

        // ConsultarNfseRps - Disponibiliza certas notas de serviço, conforme filtro 
        public void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            ref string resposta)
        {
            // Public single-note query: runs ConsultarNfseRps, then converts the raw answer into
            // the generic ConsultarNfseRpsResposta by deserializing into the service type, mapping
            // it, and serializing the generic type back to text.
            Log.WriteLine("plugin_deiss_ws BeltaroConsultarNfseRps " + VERSAO);

            ConsultarNfseRps(envio, url, certificado, ref resposta);

            Stream stream = new MemoryStream(500 * 1024);
            // The raw text is written into a stream so XmlSerializer can read it; an answer whose
            // root is not ConsultarNfseRpsResposta makes Deserialize throw
            // InvalidOperationException.
            byte[] dataS = System.Text.Encoding.UTF8.GetBytes(resposta);
            stream.Write(dataS, 0, dataS.Length);
            stream.Seek(0, SeekOrigin.Begin);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_deiss_ws.ConsultarNfseRpsResposta));
            nfse_deiss_ws.ConsultarNfseRpsResposta lote =
                (nfse_deiss_ws.ConsultarNfseRpsResposta)serializer.Deserialize(stream);
            // The raw XML is passed along because error messages are read from the text, not from
            // the deserialized object.
            nfsetipos.ConsultarNfseRpsResposta loteConv = ConverteConsultarNfseRpsResposta(lote, resposta);

            stream = new MemoryStream(500 * 1024);
            serializer = new XmlSerializer(typeof(nfsetipos.ConsultarNfseRpsResposta));
            serializer.Serialize(stream, loteConv);
            // Rewind before reading the generic serialization back into text.
            stream.Seek(0, SeekOrigin.Begin);
            dataS = new byte[stream.Length];
            stream.Read(dataS, 0, (int)stream.Length);
            // resposta is replaced by the generic serialization, so the host never sees the
            // service's own format from this operation.
            resposta = System.Text.Encoding.UTF8.GetString(dataS);

            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        // BeltaroConsultarNfse - Retorna as notas pelo número da NF
        public void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            ref string resposta)
        {
            // Queries a range of notes by number: both ends are normalized with retornaNumeroNfse,
            // the request is sent unsigned and without schema validation, and the answer is
            // converted through the generic ConsultarNfseFaixaResposta type.
            Log.WriteLine("plugin_deiss_ws BeltaroConsultarNfse " + VERSAO);

            nfse_deiss_ws.ConsultarNfseFaixaEnvio lote =
                ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);
            Stream stream = new MemoryStream(500 * 1024);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_deiss_ws.ConsultarNfseFaixaEnvio));
            serializer.Serialize(stream, lote);

            stream.Seek(0, SeekOrigin.Begin);
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, (int)stream.Length);

            string xmlTransmit =
                System.Text.Encoding.UTF8.GetString(data);
            // Drops one namespace declaration and rewrites another to the ABRASF namespace in the
            // serialized text; if the serializer emitted neither string, the text is unchanged.
            xmlTransmit = xmlTransmit.Replace("xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/tipos_complexos.xsd\"", "");
            xmlTransmit = xmlTransmit.Replace("xmlns=\"http://www.issnetonline.com.br/webserviceabrasf/vsd/servico_consultar_nfse_envio.xsd\"", "xmlns=\"http://www.abrasf.org.br/nfse\"");

            Log.WriteLine("ENVIO convertido\r\n" + xmlTransmit);

            XmlDocument xmlTemp = new XmlDocument();
            xmlTemp.LoadXml(xmlTransmit);

            proxy_deiss_ws.NfseWebServiceService nfse =
                new proxy_deiss_ws.NfseWebServiceService();

            // The caller's url selects the environment, as in every other operation.
            nfse.Url = url;

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol =
                 SecurityProtocolType.Ssl3 |
                 SecurityProtocolType.Tls |
                 SecurityProtocolType.Tls11 |
                 SecurityProtocolType.Tls12;

            // consulta enviando o certificado digital
            nfse.ClientCertificates.Add(certificado);

            // Sent with CABECALHO; here the certificate was attached without the https check that
            // the other operations apply.
            string xmlRetorno = nfse.ConsultarNfsePorFaixa(CABECALHO, xmlTransmit);
            Log.WriteLine("RESPOSTA\r\n" + xmlRetorno);

            stream = new MemoryStream(500 * 1024);
            // The raw answer is encoded back to UTF-8 bytes so it can be deserialized from a
            // stream.
            data = System.Text.Encoding.UTF8.GetBytes(xmlRetorno);
            stream.Write(data, 0, data.Length);
            stream.Seek(0, SeekOrigin.Begin);
            
            // The typed object supplies note data, while ConverteConsultarNfseResposta decides
            // between errors and notes by inspecting xmlRetorno text; the root must be
            // ConsultarNfseFaixaResposta or Deserialize throws.
            XmlSerializer serializerResposta = new XmlSerializer(typeof(nfse_deiss_ws.ConsultarNfseFaixaResposta));
            nfse_deiss_ws.ConsultarNfseFaixaResposta loteResposta =
                (nfse_deiss_ws.ConsultarNfseFaixaResposta)serializerResposta.Deserialize(stream);
            nfsetipos.ConsultarNfseFaixaResposta respostaConv = ConverteConsultarNfseResposta(loteResposta, xmlRetorno);
            stream = new MemoryStream(500 * 1024);

            XmlSerializer serializerEnvio = new XmlSerializer(typeof(nfsetipos.ConsultarNfseFaixaResposta));
            // The generic response is serialized and decoded as UTF-8 to become the text returned
            // to the host.
            serializerEnvio.Serialize(stream, respostaConv);
            stream.Seek(0, SeekOrigin.Begin);
            data = new byte[stream.Length];
            stream.Read(data, 0, (int)stream.Length);
            resposta = System.Text.Encoding.UTF8.GetString(data);

            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        // BeltaroCancelarNfse - Cancela uma NFSe previamente emitida
        public void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado,
            ref string resposta)
        {

            // Cancels a note: converts the generic request, signs InfPedidoCancelamento,
            // validates, calls CancelarNfse, then either serializes the generic error response or
            // builds a confirmation string from values found in the raw answer.
            Log.WriteLine("plugin_deiss_ws BeltaroCancelarNfse " + VERSAO);
            nfse_deiss_ws.CancelarNfseEnvio CancelarNfseEnviar =
                ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            // prepara o XML para envio

            Stream stream = new MemoryStream(500 * 1024);
            XmlSerializer serializer = new XmlSerializer(typeof(nfse_deiss_ws.CancelarNfseEnvio));
            // The converted request is serialized; its note number was already normalized by
            // retornaNumeroNfse.
            serializer.Serialize(stream, CancelarNfseEnviar);

            stream.Seek(0, SeekOrigin.Begin);
            byte[] data = new byte[stream.Length];
            stream.Read(data, 0, (int)stream.Length);

            string xmlTransmit =
                System.Text.Encoding.UTF8.GetString(data);
            Log.WriteLine("ENVIO convertido\r\n" + xmlTransmit);

            XmlDocument xmlTemp = new XmlDocument();
            // Parsed into a DOM because the signer and validator need a document.
            xmlTemp.LoadXml(xmlTransmit);

            // assina o XML e o valida

            if (certificado != null)
            {
                // The signature references the Id attribute that ConverteCancelarNfseEnvio copied
                // from the caller's request.
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmlTemp);
                // Updated only when signing ran; without a certificate the serialized text is sent
                // unsigned.
                xmlTransmit = xmlTemp.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + xmlTransmit);

            // Validation happens after signing, so a rejected schema stops the operation before
            // the service is contacted.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_deiss_ws.xsd", xmlTemp);

            // envia XML para NFe


            proxy_deiss_ws.NfseWebServiceService nfse =
                new proxy_deiss_ws.NfseWebServiceService();

            nfse.Url = url;

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol =
                 SecurityProtocolType.Ssl3 |
                 SecurityProtocolType.Tls |
                 SecurityProtocolType.Tls11 |
                 SecurityProtocolType.Tls12;

            // The certificate is attached only for https addresses.
            if (url.StartsWith("https"))
            {
                nfse.ClientCertificates.Add(certificado);
            }

            // Sent with an empty header argument, like ConsultarNfsePorRps.
            string xmlRetorno = nfse.CancelarNfse("", xmlTransmit);
            Log.WriteLine("RESPOSTA\r\n" + xmlRetorno);

            //convertendo xmlRetorno para cancelarNfseResposta. Os erros estão no XML, então isso é feito antes. Tempo buscar esses erros
            bool erros = false;
            // The erros flag starts false and is set by ConverteCancelarNfseResposta; it alone
            // decides which of the two answers below is returned.
            stream = new MemoryStream(500 * 1024);

            data = System.Text.Encoding.UTF8.GetBytes(xmlRetorno);
            stream.Write(data, 0, data.Length);
            stream.Seek(0, SeekOrigin.Begin);
            // The raw answer must have CancelarNfseResposta as root, otherwise Deserialize throws
            // before any error handling runs.
            XmlSerializer serializerRetorno = new XmlSerializer(typeof(nfse_deiss_ws.CancelarNfseResposta));
            nfse_deiss_ws.CancelarNfseResposta respostaXML = (nfse_deiss_ws.CancelarNfseResposta)serializerRetorno.Deserialize(stream);
            // Conversion reads errors from the raw text and sets erros by ref; the typed object
            // matters only for the success case.
            nfsetipos.CancelarNfseResposta resp = ConverteCancelarNfseResposta(respostaXML, xmlRetorno, ref erros);

            // pega o XML de retorno da NFE                                
            // converte para objetos do plugin
            if (erros)
            {
                Log.WriteLine("erros:");
                stream = new MemoryStream(500 * 1024);
                serializer = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
                // The generic response holding the message list is serialized and returned as
                // text.
                serializer.Serialize(stream, resp);

                stream.Seek(0, SeekOrigin.Begin);
                data = new byte[stream.Length];
                stream.Read(data, 0, (int)stream.Length);
                resposta = System.Text.Encoding.UTF8.GetString(data);

                Log.WriteLine("RESPOSTA convertida\r\n" + xmlRetorno);
            }
            else
            {
                // Success path: the confirmation is assembled from elements of the raw answer
                // instead of the converted object, which carries only a version.
                Log.WriteLine("Nota Cancelada:");
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xmlRetorno);
                // Tags are matched by unprefixed name and the first occurrence is used, so Numero
                // is the first Numero anywhere in the answer; a missing element makes [0] null and
                // InnerText throws NullReferenceException.
                XmlNodeList numeroNota = xmlDoc.GetElementsByTagName("Numero");
                // Only a Cnpj element is looked up; the confirmation always writes its value
                // inside <Cnpj>.
                XmlNodeList cnpj = xmlDoc.GetElementsByTagName("Cnpj");
                XmlNodeList inscricao = xmlDoc.GetElementsByTagName("InscricaoMunicipal");
                XmlNodeList municipio = xmlDoc.GetElementsByTagName("CodigoMunicipio");
                // DataHoraCancelamento is preferred and DataHora is the fallback; with neither
                // present the confirmation carries an empty DataHora.
                XmlNodeList dataHrCancell = xmlDoc.GetElementsByTagName("DataHoraCancelamento");
                XmlNodeList dataHrCancell2 = xmlDoc.GetElementsByTagName("DataHora");
                string dataHora = "";

                if (dataHrCancell != null && dataHrCancell.Count > 0)
                {
                    dataHora = dataHrCancell[0].InnerText;
                }
                else if (dataHrCancell2 != null && dataHrCancell2.Count > 0)
                {
                    dataHora = dataHrCancell2[0].InnerText;
                }

                // Hand-built confirmation: both Id attributes are empty and CodigoCancelamento is
                // written as 2 regardless of the code the caller requested.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                 "<RetCancelamento>" +
                 "<NfseCancelamento versao=\"2.00\">" +
                 "<Confirmacao Id=\"\">" +
                  "<Pedido>" +
                   "<InfPedidoCancelamento Id=\"\">" +
                    "<IdentificacaoNfse>" +
                    "<Numero>" + numeroNota[0].InnerText + "</Numero>" +
                    "<CpfCnpj>" +
                    "<Cnpj>" + cnpj[0].InnerText + "</Cnpj>" +
                    "</CpfCnpj>" +
                    "<InscricaoMunicipal>" + inscricao[0].InnerText + "</InscricaoMunicipal>" +
                    "<CodigoMunicipio>" + municipio[0].InnerText + "</CodigoMunicipio>" +
                    "</IdentificacaoNfse>" +
                    "<CodigoCancelamento>2</CodigoCancelamento>" +
                   "</InfPedidoCancelamento>" +
                  "</Pedido>" +
                  "<DataHora>" + dataHora + "</DataHora>" +
                 "</Confirmacao>" +
                "</NfseCancelamento>" +
               "</RetCancelamento>" +
              "</CancelarNfseResposta>";

                Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
            }
        }

        // ConsultarSituacaoLoteRps - Disponibiliza a situação de um lote já enviado anteriormente
        private string ConsultarSituacaoLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url,
            System.Security.Cryptography.X509Certificates.X509Certificate2 certificado)
        {
            // Always returns the not-implemented answer from Rotinas; envio, url and certificado
            // are never read.
            Log.WriteLine("plugin_deiss_ws BeltaroConsultarNfseRps " + VERSAO);
            return Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        // funcões auxiliares, geralmente para converter entre objetos do plugin e objetos do wbs
        // _______________________________________________________________________________________

        private nfse_deiss_ws.GerarNfseEnvio ConverteGerarNfseEnvio(nfsetipos.EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
        {
            // Builds a GerarNfseEnvio from ListaRps[0] only; any further RPS in the batch is
            // ignored, consistent with the one-RPS-per-call rule of the send operation.
            nfse_deiss_ws.GerarNfseEnvio dest = new nfse_deiss_ws.GerarNfseEnvio();
            dest.Rps = new nfse_deiss_ws.tcDeclaracaoPrestacaoServico();
            dest.Rps.InfDeclaracaoPrestacaoServico = new nfse_deiss_ws.tcInfDeclaracaoPrestacaoServico();
            // The declaration takes the batch Id, which is the Id BeltaroEnviarLoteRps signs in
            // this path.
            dest.Rps.InfDeclaracaoPrestacaoServico.Id = orig.LoteRps.Id;
            dest.Rps.InfDeclaracaoPrestacaoServico.Rps = new nfse_deiss_ws.tcInfRps();
            var rps = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            var servico = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

            nfse_deiss_ws.tcInfRps destRps = dest.Rps.InfDeclaracaoPrestacaoServico.Rps;
            destRps.IdentificacaoRps = new nfse_deiss_ws.tcIdentificacaoRps();
            destRps.IdentificacaoRps.Numero = rps.IdentificacaoRps.Numero;
            destRps.IdentificacaoRps.Serie = rps.IdentificacaoRps.Serie;
            destRps.IdentificacaoRps.Tipo = rps.IdentificacaoRps.Tipo;
            destRps.DataEmissao = rps.DataEmissao;            
            destRps.Status = rps.Status;
            destRps.Id = rps.Id;

            // Competencia is derived from the RPS emission date with the time of day removed, not
            // copied from the input's Competencia.
            dest.Rps.InfDeclaracaoPrestacaoServico.Competencia = rps.DataEmissao.Date;
            dest.Rps.InfDeclaracaoPrestacaoServico.Servico = new nfse_deiss_ws.tcDadosServico();
            nfse_deiss_ws.tcDadosServico infDestServ = dest.Rps.InfDeclaracaoPrestacaoServico.Servico;
            var infOrigServico = servico.Servico;

            infDestServ.Valores = new nfse_deiss_ws.tcValoresDeclaracaoServico();
            var valoresDest = infDestServ.Valores;
            var valoresOrig = infOrigServico.Valores;

            // Each amount passes through ToString("n2") and Convert.ToDecimal, which rounds it to
            // two decimals, so 10.456 becomes 10.46; both steps use the current culture, so the
            // group separators added by n2 parse back correctly.
            valoresDest.ValorServicos = Convert.ToDecimal(valoresOrig.ValorServicos.ToString("n2"));
            valoresDest.ValorDeducoes = Convert.ToDecimal(valoresOrig.ValorDeducoes.ToString("n2"));
            valoresDest.ValorDeducoesSpecified = true;
            valoresDest.ValorPis = Convert.ToDecimal(valoresOrig.ValorPis.ToString("n2"));
            valoresDest.ValorPisSpecified = true;
            valoresDest.ValorCofins = Convert.ToDecimal(valoresOrig.ValorCofins.ToString("n2"));
            valoresDest.ValorCofinsSpecified = true;
            valoresDest.ValorInss = Convert.ToDecimal(valoresOrig.ValorInss.ToString("n2"));
            valoresDest.ValorInssSpecified = true;
            valoresDest.ValorIr = Convert.ToDecimal(valoresOrig.ValorIr.ToString("n2"));
            valoresDest.ValorIrSpecified = true;
            valoresDest.ValorCsll = Convert.ToDecimal(valoresOrig.ValorCsll.ToString("n2"));
            valoresDest.ValorCsllSpecified = true;
            // ValTotTributos is the sum of the five rounded retentions, for example PIS 6.50 +
            // COFINS 30.00 + IR 15.00 + CSLL 10.00 + INSS 0 = 61.50; ISS and OutrasRetencoes are
            // not included.
            valoresDest.ValTotTributos = valoresDest.ValorPis + valoresDest.ValorCofins + valoresDest.ValorIr + valoresDest.ValorCsll + valoresDest.ValorInss;
            valoresDest.ValTotTributosSpecified = true;
            infDestServ.IssRetido = infOrigServico.IssRetido;
            dest.Rps.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = servico.OptanteSimplesNacional;
            dest.Rps.InfDeclaracaoPrestacaoServico.IncentivoFiscal = servico.IncentivoFiscal;
            // RegimeEspecialTributacao is sent only when OptanteSimplesNacional is 1; otherwise it
            // stays unspecified and is omitted from the XML.
            if (servico.OptanteSimplesNacional == 1)
            {
                dest.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = servico.RegimeEspecialTributacao;
                dest.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = true;
            }
            valoresDest.OutrasRetencoes = Convert.ToDecimal(valoresOrig.OutrasRetencoes.ToString("n2"));
            valoresDest.OutrasRetencoesSpecified = true;
            valoresDest.Aliquota = valoresOrig.Aliquota;
            // The Aliquota flag is first copied from the input; the municipality tests below may
            // force it on or off.
            valoresDest.AliquotaSpecified = valoresOrig.AliquotaSpecified;
            // ValorIss is copied only when the provider is an optant with retained ISS, or when
            // the service municipality differs from the provider's address municipality; otherwise
            // it is not assigned here.
            if ((servico.OptanteSimplesNacional == 1 && infOrigServico.IssRetido == 1) ||
                infOrigServico.CodigoMunicipio != envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
            {
                valoresDest.ValorIss = Convert.ToDecimal(valoresOrig.ValorIss.ToString("n2"));
                valoresDest.ValorIssSpecified = true;
            }
            valoresDest.DescontoCondicionado = Convert.ToDecimal(valoresOrig.DescontoCondicionado.ToString("n2"));
            valoresDest.DescontoCondicionadoSpecified = true;
            valoresDest.DescontoIncondicionado = Convert.ToDecimal(valoresOrig.DescontoIncondicionado.ToString("n2"));
            valoresDest.DescontoIncondicionadoSpecified = true;

            // vCodMunTomador holds the service's CodigoMunicipio, not the taker's address, so the
            // else branch below compares the service municipality with the provider's.
            int vCodMunPrest = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
            int vCodMunTomador = servico.Servico.CodigoMunicipio;

            // When the ISS condition holds, Aliquota and ValorIss are both forced into the XML.
            // When the service is in the provider's municipality and the provider is not an
            // optant, both are removed. An optant without retention in the provider's municipality
            // keeps the Aliquota flag copied above and ValorIss as left by the earlier test.
            if ((servico.OptanteSimplesNacional == 1 && infOrigServico.IssRetido == 1) ||
                infOrigServico.CodigoMunicipio != envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
            {
                valoresDest.AliquotaSpecified = true;
                valoresDest.ValorIssSpecified = true;
            }
            else if (vCodMunTomador == vCodMunPrest && servico.OptanteSimplesNacional != 1)
            {
                valoresDest.AliquotaSpecified = false;
                valoresDest.ValorIssSpecified = false;
            }

            // Unknown or misspelled list codes fall back to Item0101 inside
            // selecionaItemListaServico instead of failing.
            infDestServ.ItemListaServico = selecionaItemListaServico(infOrigServico.ItemListaServico);
            infDestServ.CodigoCnaeSpecified = infOrigServico.CodigoCnaeSpecified;
            infDestServ.CodigoCnae = infOrigServico.CodigoCnae;
            infDestServ.CodigoTributacaoMunicipio = infOrigServico.CodigoTributacaoMunicipio;
            infDestServ.Discriminacao = infOrigServico.Discriminacao;
            infDestServ.CodigoMunicipio = infOrigServico.CodigoMunicipio;
            infDestServ.CodigoPais = infOrigServico.CodigoPais;
            infDestServ.ExigibilidadeISS = infOrigServico.ExigibilidadeISS;
            // MunicipioIncidencia is always the service municipality and always sent in this path,
            // independent of ExigibilidadeISS.
            infDestServ.MunicipioIncidencia = infOrigServico.CodigoMunicipio;
            infDestServ.MunicipioIncidenciaSpecified = true;
            // Retained ISS always marks the taker as responsible; the caller's ResponsavelRetencao
            // is not consulted in this conversion.
            if(infOrigServico.IssRetido == 1)
            {
                infDestServ.ResponsavelRetencaoSpecified = true;
                infDestServ.ResponsavelRetencao = 1;//tomador
            }
            
            dest.Rps.InfDeclaracaoPrestacaoServico.Prestador = new nfse_deiss_ws.tcIdentificacaoPrestador();
            dest.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
            // Provider document type follows the batch's choice: generic CPF maps to Cpf and every
            // other value to Cnpj.
            dest.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = ((orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF) ? nfse_deiss_ws.ItemChoiceType.Cpf : nfse_deiss_ws.ItemChoiceType.Cnpj);
            dest.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            dest.Rps.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = servico.Prestador.InscricaoMunicipal;

            // vEstran becomes "S" only for a taker whose UF is "EX" in any letter case; such
            // takers get no IdentificacaoTomador at all, only name, address and contact.
            string vEstran = "N";
            if (servico.Tomador != null)
            {
                dest.Rps.InfDeclaracaoPrestacaoServico.Tomador = new nfse_deiss_ws.tcDadosTomador();

                if (servico.Tomador.Endereco != null)
                {
                    if (servico.Tomador.Endereco.Uf != null && servico.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                    {
                        vEstran = "S";//operação com exterior
                    }
                }
                Log.WriteLine("Estrangeiro=> " + vEstran);
                if (vEstran.Equals("N"))//nacionais
                {
                    if (servico.Tomador.IdentificacaoTomador != null)
                    {
                        dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new nfse_deiss_ws.tcIdentificacaoTomador();
                        if (servico.Tomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
                            dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ((servico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF) ? nfse_deiss_ws.ItemChoiceType.Cpf : nfse_deiss_ws.ItemChoiceType.Cnpj);
                            dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = servico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                        }

                        // The taker's municipal registration is sent only when the taker's address
                        // lies in the provider's municipality; otherwise it is dropped.
                        if (servico.Tomador.Endereco != null && envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio == servico.Tomador.Endereco.CodigoMunicipio)
                            dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = servico.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                }
                dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = servico.Tomador.RazaoSocial;
                if (servico.Tomador.Endereco != null)
                {
                    dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new nfse_deiss_ws.tcEndereco();
                    if (servico.Tomador.Endereco.Endereco != null)
                        dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = servico.Tomador.Endereco.Endereco;
                    if (servico.Tomador.Endereco.Numero != null)
                        dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = servico.Tomador.Endereco.Numero;
                    if (servico.Tomador.Endereco.Complemento != null)
                        dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = servico.Tomador.Endereco.Complemento;
                    if (servico.Tomador.Endereco.Bairro != null)
                        dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = servico.Tomador.Endereco.Bairro;
                    if (servico.Tomador.Endereco.Cep != null)
                        dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = servico.Tomador.Endereco.Cep;
                    dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = servico.Tomador.Endereco.CodigoMunicipio;
                    dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = servico.Tomador.Endereco.CodigoMunicipioSpecified;
                    // UfSpecified follows the presence of a UF string; selecionaUF turns unknown
                    // codes, including "EX", into DF.
                    dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.UfSpecified = (servico.Tomador.Endereco.Uf != null);
                    if (servico.Tomador.Endereco.Uf != null)
                        dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = selecionaUF(servico.Tomador.Endereco.Uf);
                    // CodigoPais defaults to the fixed code 1058 and is replaced by the taker's
                    // own code only when that code is positive.
                    dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = "1058";

                    if (servico.Tomador.Endereco.CodigoPais > 0)
                    {
                        dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais = servico.Tomador.Endereco.CodigoPais.ToString();
                    }
                }
                if (servico.Tomador.Contato != null)
                {
                    // Contato is created only when the input has one; telephone and e-mail are
                    // copied even if null.
                    dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato = new nfse_deiss_ws.tcContato();
                    dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = servico.Tomador.Contato.Telefone;
                    dest.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email = servico.Tomador.Contato.Email;
                }
            }

            // The returned object still needs serialization and signing by BeltaroEnviarLoteRps.
            return dest;
        }

        private nfse_deiss_ws.SubstituirNfseEnvio ConverteSubstituirNfse(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_deiss_ws.SubstituirNfseEnvio res = new nfse_deiss_ws.SubstituirNfseEnvio();
            res.SubstituicaoNfse = new nfse_deiss_ws.SubstituirNfseEnvioSubstituicaoNfse();
            res.SubstituicaoNfse.Id = "Substituicao_" + orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            res.SubstituicaoNfse.Pedido = new nfse_deiss_ws.tcPedidoCancelamento();
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento = new nfse_deiss_ws.tcInfPedidoCancelamento();
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_deiss_ws.tcIdentificacaoNfse();
            // The note number comes from the file cached by an earlier successful query of the
            // replaced RPS; when the file is missing or empty an empty string (or null for a
            // zero-length file) becomes the note number.
            string vNota = BuscaNFporRPS(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item,
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero,
                orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie);
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = vNota;
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
            // Document type is inferred from length: exactly 14 characters means Cnpj, any other
            // length Cpf.
            if (orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item.Length == 14)
            {
                res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfse_deiss_ws.ItemChoiceType.Cnpj;
                res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item =
                    orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
            else
            {
                res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfse_deiss_ws.ItemChoiceType.Cpf;
                res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item =
                    orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            }
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
                orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            // Cancellation code is fixed at 1 for every substitution; the caller cannot choose it.
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = 1;
            res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.Id = "Cancelamento_" + orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            res.SubstituicaoNfse.Rps = new nfse_deiss_ws.tcDeclaracaoPrestacaoServico();
            res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico = new nfse_deiss_ws.tcInfDeclaracaoPrestacaoServico();
            // Each iteration writes into the same single Rps element, so the result reflects the
            // last RPS processed; a QuantidadeRps larger than ListaRps throws
            // IndexOutOfRangeException.
            for (int i = 0; i < orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps; i++)
            {
                nfsetipos.tcInfRps rps = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico servico = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                string numeroRps = rps.IdentificacaoRps.Numero + rps.IdentificacaoRps.Serie;
                
                // Declaration Id is "rps" followed by number and series, so number 15 and series A
                // give "rps15A"; this is the Id signed on InfDeclaracaoPrestacaoServico.
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Id = "rps" + numeroRps;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps = new nfse_deiss_ws.tcInfRps();
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new nfse_deiss_ws.tcIdentificacaoRps();
                res.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = vNota;

                // Converte Dados RPS
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = rps.IdentificacaoRps.Numero;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = rps.IdentificacaoRps.Serie;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = rps.IdentificacaoRps.Tipo;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = rps.DataEmissao;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.Status = rps.Status;

                // Converte InfDeclaracaoPrestacaoServico
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Competencia = servico.Competencia;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = servico.RegimeEspecialTributacaoSpecified;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = servico.RegimeEspecialTributacao;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = servico.OptanteSimplesNacional;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.IncentivoFiscal = servico.IncentivoFiscal;

                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico = new nfse_deiss_ws.tcDadosServico();
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores = new nfse_deiss_ws.tcValoresDeclaracaoServico();

                nfse_deiss_ws.tcValoresDeclaracaoServico destValores = res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores;
                nfse_deiss_ws.tcDadosServico dest = res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico;
                nfsetipos.tcDadosServico origServico = servico.Servico;
                nfsetipos.tcValoresDeclaracaoServico origValores = servico.Servico.Valores;

                // converte valores do InfDeclaracaoPrestacaoServico.Servico
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoesSpecified = true;
                destValores.ValorDeducoes = origValores.ValorDeducoes;
                destValores.ValorPisSpecified = true;
                destValores.ValorPis = origValores.ValorPis;
                destValores.ValorCofinsSpecified = true;
                destValores.ValorCofins = origValores.ValorCofins;
                destValores.ValorInssSpecified = true;
                destValores.ValorInss = origValores.ValorInss;
                destValores.ValorIrSpecified = true;
                destValores.ValorIr = origValores.ValorIr;
                destValores.ValorCsllSpecified = true;
                destValores.ValorCsll = origValores.ValorCsll;
                destValores.OutrasRetencoesSpecified = true;
                destValores.OutrasRetencoes = origValores.OutrasRetencoes;
                // ValorIss is assigned but always flagged as not specified, so it never appears in
                // a substitution.
                destValores.ValorIssSpecified = false;
                destValores.ValorIss = origValores.ValorIss;
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                destValores.Aliquota = origValores.Aliquota;
                destValores.DescontoIncondicionadoSpecified = true;
                destValores.DescontoIncondicionado = origValores.DescontoIncondicionado;
                destValores.DescontoCondicionadoSpecified = true;
                destValores.DescontoCondicionado = origValores.DescontoCondicionado;
                // Same five-retention total as in ConverteGerarNfseEnvio, computed from the
                // unrounded values.
                destValores.ValTotTributos = destValores.ValorPis + destValores.ValorCofins + destValores.ValorIr + destValores.ValorCsll + destValores.ValorInss;
                destValores.ValTotTributosSpecified = true;

                // Converte Servico
                dest.IssRetido = origServico.IssRetido;
                // With retained ISS the caller's ResponsavelRetencao is sent, except that 0 is
                // replaced by 1.
                if (res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.IssRetido == 1)
                {
                    dest.ResponsavelRetencaoSpecified = true;
                    dest.ResponsavelRetencao = origServico.ResponsavelRetencao;
                    if (dest.ResponsavelRetencao == 0) //nao pode ser 0
                    {
                        dest.ResponsavelRetencao = 1;
                    }
                        
                }
                else
                    dest.ResponsavelRetencaoSpecified = false;
                dest.ItemListaServico = selecionaItemListaServico(origServico.ItemListaServico);
                dest.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                dest.CodigoCnae = origServico.CodigoCnae;
                dest.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                dest.Discriminacao = origServico.Discriminacao;
                dest.CodigoMunicipio = origServico.CodigoMunicipio;
                dest.CodigoPais = origServico.CodigoPais;
                dest.ExigibilidadeISS = origServico.ExigibilidadeISS;
                dest.MunicipioIncidencia = origServico.CodigoMunicipio;
                // MunicipioIncidencia is flagged as sent whenever the service municipality is
                // positive; otherwise the caller's own flag is kept.
                if (origServico.CodigoMunicipio > 0)
                {
                    dest.MunicipioIncidenciaSpecified = true;
                }
                else
                    dest.MunicipioIncidenciaSpecified = origServico.MunicipioIncidenciaSpecified;
                // In the homologation environment ("h") MunicipioIncidencia is forced to the fixed
                // code 3504800, overriding the service municipality.
                if (orig.Ambiente == "h")
                {
                    dest.MunicipioIncidenciaSpecified = true;
                    dest.MunicipioIncidencia = 3504800;
                }
                    
                dest.NumeroProcesso = origServico.NumeroProcesso;

                // Converte Prestador;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador = new nfse_deiss_ws.tcIdentificacaoPrestador();
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = servico.Prestador.InscricaoMunicipal;
                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();

                // Same 14-character rule as the cancellation identification: 14 means Cnpj,
                // anything else Cpf.
                if (servico.Prestador.CpfCnpj.Item.Length == 14)
                {
                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = nfse_deiss_ws.ItemChoiceType.Cnpj;
                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item =
                    servico.Prestador.CpfCnpj.Item;
                }
                else
                {
                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName = nfse_deiss_ws.ItemChoiceType.Cpf;
                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item =
                    servico.Prestador.CpfCnpj.Item;
                }

                // Foreign takers (UF "EX") are detected exactly as in ConverteGerarNfseEnvio and
                // get no IdentificacaoTomador.
                string vEstran = "N";
                if (servico.Tomador != null)
                {
                    if (servico.Tomador.Endereco != null)
                    {
                        if (servico.Tomador.Endereco.Uf != null && servico.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                        {
                            vEstran = "S";//operação com exterior
                        }
                    }
                    Log.WriteLine("Estrangeiro=> " + vEstran);
                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador = new nfse_deiss_ws.tcDadosTomador();
                    if (vEstran.Equals("N"))//nacionais
                    {
                        if (servico.Tomador.IdentificacaoTomador != null)
                        {
                            res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new nfse_deiss_ws.tcIdentificacaoTomador();
                            if (servico.Tomador.IdentificacaoTomador.CpfCnpj != null)
                            {
                                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
                                // Taker document type is again chosen by length, not by the
                                // input's choice name as in ConverteGerarNfseEnvio.
                                if (servico.Tomador.IdentificacaoTomador.CpfCnpj.Item.Length == 14)
                                {
                                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfse_deiss_ws.ItemChoiceType.Cnpj;
                                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item =
                                        servico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                                }
                                else
                                {
                                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfse_deiss_ws.ItemChoiceType.Cpf;
                                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item =
                                        servico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                                }
                            }
                            // The taker's municipal registration is copied regardless of
                            // municipality, unlike ConverteGerarNfseEnvio.
                            res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal =
                                servico.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }
                    res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial =
                        servico.Tomador.RazaoSocial;
                    if (servico.Tomador.Endereco != null)
                    {
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new nfse_deiss_ws.tcEndereco() ;
                        // Address text fields are copied even when null, in which case the
                        // serializer omits them.
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco =
                            servico.Tomador.Endereco.Endereco;
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero =
                            servico.Tomador.Endereco.Numero;
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento =
                            servico.Tomador.Endereco.Complemento;
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro =
                            servico.Tomador.Endereco.Bairro;
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified =
                            servico.Tomador.Endereco.CodigoMunicipioSpecified;
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio =
                            servico.Tomador.Endereco.CodigoMunicipio;
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.UfSpecified = (servico.Tomador.Endereco.Uf != null);

                        if (servico.Tomador.Endereco.Uf != null)
                            res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf =
                                selecionaUF(servico.Tomador.Endereco.Uf);
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep =
                            servico.Tomador.Endereco.Cep;
                        // CodigoPais is the fixed 1058 unless the caller flagged a nonzero country
                        // code.
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais =
                            "1058";

                        if (servico.Tomador.Endereco.CodigoPaisSpecified)
                        {
                            if (servico.Tomador.Endereco.CodigoPais != 0)
                            {
                                res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais =
                                    servico.Tomador.Endereco.CodigoPais.ToString();
                            }
                        }
                    }
                    if (servico.Tomador.Contato != null)
                    {
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato = new nfse_deiss_ws.tcContato();
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email =
                            servico.Tomador.Contato.Email;
                        res.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone =
                            servico.Tomador.Contato.Telefone;
                    }
                }
            }
            // The result still needs serialization, three signatures and validation by
            // BeltaroEnviarLoteRps.
            return res;
        }

        private nfse_deiss_ws.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, BeltaroEnviarLoteRpsEnvio envio)
        {
            // Maps a whole batch into EnviarLoteRpsEnvio with versao 2.03, one declaration per
            // RPS.
            nfse_deiss_ws.EnviarLoteRpsEnvio res = new nfse_deiss_ws.EnviarLoteRpsEnvio();
            res.LoteRps = new nfse_deiss_ws.tcLoteRps();
            res.LoteRps.Id = orig.LoteRps.Id;
            res.LoteRps.versao = "2.03";
            res.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            res.LoteRps.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
            // Only the document value is copied; the choice name is left at its default.
            res.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            res.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            res.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // ListaRps is sized from QuantidadeRps, so that count must not exceed the input list
            // or the loop throws IndexOutOfRangeException.
            res.LoteRps.ListaRps = new nfse_deiss_ws.tcDeclaracaoPrestacaoServico[res.LoteRps.QuantidadeRps];

            for (int i = 0; i < res.LoteRps.QuantidadeRps; i++)
            {
                res.LoteRps.ListaRps[i] = new nfse_deiss_ws.tcDeclaracaoPrestacaoServico();
                res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new nfse_deiss_ws.tcInfDeclaracaoPrestacaoServico();
                res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps = new nfse_deiss_ws.tcInfRps();
                res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico = new nfse_deiss_ws.tcDadosServico();
                res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador = new nfse_deiss_ws.tcIdentificacaoPrestador();

                nfse_deiss_ws.tcInfRps destRps = res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfse_deiss_ws.tcInfDeclaracaoPrestacaoServico dest = res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfse_deiss_ws.tcInfDeclaracaoPrestacaoServico destServico = res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfse_deiss_ws.tcDadosServico destServ = res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico;
                nfse_deiss_ws.tcIdentificacaoPrestador destPrestador = res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador;
                nfsetipos.tcInfRps origRps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico origDeclaracao = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                dest.Competencia = origDeclaracao.Competencia;
                // The declaration Id is the bare RPS number, while the Rps element gets "Rps" +
                // the input Rps Id.
                dest.Id = origRps.IdentificacaoRps.Numero;

                nfsetipos.tcDadosServico origServ = origDeclaracao.Servico;
                destRps.Id = "Rps" + origRps.Id;
                destRps.IdentificacaoRps = new nfse_deiss_ws.tcIdentificacaoRps();
                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;

                // Converte Dados do Servico

                destServ.ExigibilidadeISS = origServ.ExigibilidadeISS;
                // ExigibilidadeISS values 1, 6 and 7 are the only ones that send
                // MunicipioIncidencia, taken from the service municipality.
                if (origServ.ExigibilidadeISS == 1 || origServ.ExigibilidadeISS == 6 || origServ.ExigibilidadeISS == 7)
                {
                    destServ.MunicipioIncidenciaSpecified = true;
                    destServ.MunicipioIncidencia = origServ.CodigoMunicipio;
                }
                // Regime is copied only when the input flags it as specified.
                if (origDeclaracao.RegimeEspecialTributacaoSpecified)
                {
                    destServico.RegimeEspecialTributacaoSpecified = origDeclaracao.RegimeEspecialTributacaoSpecified;
                    destServico.RegimeEspecialTributacao = origDeclaracao.RegimeEspecialTributacao;
                }
                dest.OptanteSimplesNacional = origDeclaracao.OptanteSimplesNacional;
                dest.IncentivoFiscal = origDeclaracao.IncentivoFiscal;

                destRps.Status = origRps.Status;

                // The replaced RPS identification is carried over when present, letting the
                // service link the two RPS inside a batch.
                if (origRps.RpsSubstituido != null)
                {
                    destRps.RpsSubstituido = new nfse_deiss_ws.tcIdentificacaoRps();
                    destRps.RpsSubstituido.Numero = origRps.RpsSubstituido.Numero;
                    destRps.RpsSubstituido.Serie = origRps.RpsSubstituido.Serie;
                    destRps.RpsSubstituido.Tipo = origRps.RpsSubstituido.Tipo;
                }

                destServ.Valores = new nfse_deiss_ws.tcValoresDeclaracaoServico();
                nfse_deiss_ws.tcValoresDeclaracaoServico destValores = destServ.Valores;
                nfsetipos.tcValoresDeclaracaoServico origValores = origServ.Valores;

                // Amounts are rounded to two decimals through the same n2 round-trip as in
                // ConverteGerarNfseEnvio.
                destValores.ValorServicos = Convert.ToDecimal(origValores.ValorServicos.ToString("n2"));
                destValores.ValorDeducoes = Convert.ToDecimal(origValores.ValorDeducoes.ToString("n2"));
                destValores.ValorDeducoesSpecified = true;
                destValores.ValorPis = Convert.ToDecimal(origValores.ValorPis.ToString("n2"));
                destValores.ValorPisSpecified = true;
                destValores.ValorCofins = Convert.ToDecimal(origValores.ValorCofins.ToString("n2"));
                destValores.ValorCofinsSpecified = true;
                destValores.ValorInss = Convert.ToDecimal(origValores.ValorInss.ToString("n2"));
                destValores.ValorInssSpecified = true;
                destValores.ValorIr = Convert.ToDecimal(origValores.ValorIr.ToString("n2"));
                destValores.ValorIrSpecified = true;
                destValores.ValorCsll = Convert.ToDecimal(origValores.ValorCsll.ToString("n2"));
                destValores.ValorCsllSpecified = true;
                destServ.IssRetido = origServ.IssRetido;
                if (origServ.IssRetido == 1)
                {
                    destServ.ResponsavelRetencaoSpecified = true;
                    destServ.ResponsavelRetencao = 1;//responsabilidade do tomador
                }
                // ValorIss is first copied, with the input's own flag, when the provider is an
                // optant with retention or the service lies outside the provider's municipality.
                if ((origDeclaracao.OptanteSimplesNacional == 1 && origServ.IssRetido == 1) ||
                    origServ.CodigoMunicipio != envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                {
                    destValores.ValorIss = Convert.ToDecimal(origValores.ValorIss.ToString("n2"));
                    destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                }
                destValores.OutrasRetencoes = Convert.ToDecimal(origValores.OutrasRetencoes.ToString("n2"));
                destValores.OutrasRetencoesSpecified = true;
                destValores.Aliquota = origValores.Aliquota;
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;
                
                    // Retained ISS then resets ValorIss to 0 and unflags it, so it is never sent
                    // for retained ISS; otherwise, when the service municipality differs from the
                    // provider's, the value is rounded again and flagged as sent.
                    if (origServ.IssRetido == 1) //deve mudar para 0
                    {
                        destValores.ValorIss = new decimal(0);
                        destValores.ValorIssSpecified = false;
                    }
                else if ((origDeclaracao.OptanteSimplesNacional == 1 && origServ.IssRetido == 1) ||
                origServ.CodigoMunicipio != envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                {
                    destValores.ValorIss = Convert.ToDecimal(destValores.ValorIss.ToString("n2"));
                    destValores.ValorIssSpecified = true;
                }
                
                destValores.DescontoCondicionado = Convert.ToDecimal(origValores.DescontoCondicionado.ToString("n2"));
                destValores.DescontoCondicionadoSpecified = true;
                destValores.DescontoIncondicionado = Convert.ToDecimal(origValores.DescontoIncondicionado.ToString("n2"));
                destValores.DescontoIncondicionadoSpecified = true;


                // Same list-code mapping with Item0101 fallback as the other conversions.
                destServ.ItemListaServico = selecionaItemListaServico(origServ.ItemListaServico);
                destServ.CodigoCnaeSpecified = origServ.CodigoCnaeSpecified;
                destServ.CodigoCnae = origServ.CodigoCnae;
                destServ.CodigoTributacaoMunicipio = origServ.CodigoTributacaoMunicipio;
                destServ.Discriminacao = origServ.Discriminacao;
                destServ.CodigoMunicipio = origServ.CodigoMunicipio;
                
                destPrestador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
                // Provider choice follows the batch's CpfCnpj choice: CPF maps to Cpf, anything
                // else to Cnpj.
                destPrestador.CpfCnpj.ItemElementName = ((orig.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF) ? nfse_deiss_ws.ItemChoiceType.Cpf : nfse_deiss_ws.ItemChoiceType.Cnpj);
                destPrestador.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
                destPrestador.InscricaoMunicipal = origDeclaracao.Prestador.InscricaoMunicipal;

                if (origDeclaracao.Tomador != null)
                {
                    res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador = new nfse_deiss_ws.tcDadosTomador();
                    nfse_deiss_ws.tcDadosTomador destTom = res.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador;
                    nfsetipos.tcDadosTomador origTom = origDeclaracao.Tomador;

                    if (origTom.IdentificacaoTomador != null)
                    {
                        destTom.IdentificacaoTomador = new nfse_deiss_ws.tcIdentificacaoTomador();
                        if (origTom.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTom.IdentificacaoTomador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
                            destTom.IdentificacaoTomador.CpfCnpj.ItemElementName = ((origTom.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF) ? nfse_deiss_ws.ItemChoiceType.Cpf : nfse_deiss_ws.ItemChoiceType.Cnpj);
                            destTom.IdentificacaoTomador.CpfCnpj.Item = origTom.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        // The taker's municipal registration is always copied here, whatever the
                        // municipality.
                        destTom.IdentificacaoTomador.InscricaoMunicipal = origTom.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    destTom.RazaoSocial = origTom.RazaoSocial;
                    if (origTom.Endereco != null)
                    {
                        destTom.Endereco = new nfse_deiss_ws.tcEndereco();
                        if (origTom.Endereco.Endereco != null)
                        {
                            destTom.Endereco.Endereco = origTom.Endereco.Endereco;
                        }
                        if (origTom.Endereco.Numero != null)
                        {
                            destTom.Endereco.Numero = origTom.Endereco.Numero;
                        }
                        if (origTom.Endereco.Complemento != null)
                        {
                            destTom.Endereco.Complemento = origTom.Endereco.Complemento;
                        }
                        if (origTom.Endereco.Bairro != null)
                        {
                            destTom.Endereco.Bairro = origTom.Endereco.Bairro;
                        }
                        destTom.Endereco.CodigoMunicipioSpecified = origTom.Endereco.CodigoMunicipioSpecified;
                        destTom.Endereco.CodigoMunicipio = origTom.Endereco.CodigoMunicipio;

                        if (origTom.Endereco.Uf != null)
                        {
                            // The UF flag is set only when a UF string exists; unknown codes
                            // become DF.
                            destTom.Endereco.Uf = selecionaUF(origTom.Endereco.Uf);
                            destTom.Endereco.UfSpecified = true;
                        }
                        if (origTom.Endereco.Cep != null)
                        {
                            destTom.Endereco.Cep = origTom.Endereco.Cep;
                        }
                    }
                    if (origTom.Contato != null)
                    {
                        destTom.Contato = new nfse_deiss_ws.tcContato();
                        destTom.Contato.Telefone = origTom.Contato.Telefone;
                        destTom.Contato.Email = origTom.Contato.Email;
                    }
                }
            }
            // Each RPS produces one fully built declaration, in input order.
            return res;
        }

        /// <summary>
        /// Copies the single choice item of a batch answer into the parallel one-element Items and
        /// ItemsElementName arrays, where index 0 names what Items[0] holds; a choice not listed
        /// leaves Items[0] null and the name at the enum's zero value.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_deiss_ws.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new Object[1];
            dest.ItemsElementName = new nfsetipos.ItemsChoiceType3[1];
            if (orig.ItemElementName == nfse_deiss_ws.ItemChoiceType2.NumeroLote)
            {
                dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.NumeroLote;
                dest.Items[0] = orig.Item;
            }
            else if (orig.ItemElementName == nfse_deiss_ws.ItemChoiceType2.DataRecebimento)
            {
                dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.DataRecebimento;
                dest.Items[0] = orig.Item;
            }
            else if (orig.ItemElementName == nfse_deiss_ws.ItemChoiceType2.Protocolo)
            {
                dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.Protocolo;
                dest.Items[0] = orig.Item;
                // The protocol is also kept in the protocolo field.
                protocolo = (string)orig.Item;
            }
            else if (orig.ItemElementName == nfse_deiss_ws.ItemChoiceType2.ListaMensagemRetorno)
            {
                dest.ItemsElementName[0] = nfsetipos.ItemsChoiceType3.ListaMensagemRetorno;
                dest.Items[0] = new nfsetipos.ListaMensagemRetorno();
                // The message list is copied element by element through
                // ConverteListaMensagemRetorno.
                ConverteListaMensagemRetorno((nfse_deiss_ws.ListaMensagemRetorno)orig.Item,
                    (nfsetipos.ListaMensagemRetorno)dest.Items[0]);
            }
            return dest;
        }

        public nfse_deiss_ws.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            // Copies provider and protocol unchanged into the service query type.
            nfse_deiss_ws.ConsultarLoteRpsEnvio dest = new nfse_deiss_ws.ConsultarLoteRpsEnvio();
            dest.Prestador = new nfse_deiss_ws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }

        /// <summary>
        /// Situacao is 3 for a message list and 4 for a note list; an item of any other type leaves
        /// Situacao at its default and Item null, and a null item throws at GetType. Only the first
        /// CompNfse of the list is converted.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_deiss_ws.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            if (orig.Item.GetType() == typeof(nfse_deiss_ws.ListaMensagemRetorno))
            {
                dest.Situacao = 3;
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_deiss_ws.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_deiss_ws.ConsultarLoteRpsRespostaListaNfse))
            { 
                dest.Situacao = 4;
                dest.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                nfsetipos.tcCompNfse[] c = new nfsetipos.tcCompNfse[1];
                c[0] = new nfsetipos.tcCompNfse();
                nfse_deiss_ws.ConsultarLoteRpsRespostaListaNfse listaOrigem = (nfse_deiss_ws.ConsultarLoteRpsRespostaListaNfse)orig.Item;
                c[0].Nfse = new nfsetipos.tcNfse();
                // The generic note is stamped with versao 2.00.
                c[0].Nfse.versao="2.00";
                c[0].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_deiss_ws.tcInfNfse nfseOrig = listaOrigem.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = c[0].Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)dest.Item).CompNfse = c;
            }
            return dest;
        }

        public nfse_deiss_ws.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            // Provider choice CPF maps to Cpf, anything else to Cnpj.
            nfse_deiss_ws.ConsultarNfseRpsEnvio dest = new nfse_deiss_ws.ConsultarNfseRpsEnvio();
            dest.Prestador = new nfse_deiss_ws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
            dest.Prestador.CpfCnpj.ItemElementName = ((orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF) ? nfse_deiss_ws.ItemChoiceType.Cpf : nfse_deiss_ws.ItemChoiceType.Cnpj);
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new nfse_deiss_ws.tcIdentificacaoRps();
            // RPS number normalized, e.g. "00015" becomes "15"; series and type are copied
            // unchanged.
            dest.IdentificacaoRps.Numero = retornaNumeroNfse(orig.IdentificacaoRps.Numero);
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return dest;
        }

        /// <summary>
        /// A note is taken from the typed object only when its item is a tcCompNfse and the raw
        /// text contains &lt;CompNfse&gt;; otherwise messages are collected from the text. A null
        /// item throws at GetType.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_deiss_ws.ConsultarNfseRpsResposta orig, string xmlResposta)
        {
            nfsetipos.ConsultarNfseRpsResposta dest = new nfsetipos.ConsultarNfseRpsResposta();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResposta);
            if (orig.Item.GetType() == typeof(nfse_deiss_ws.tcCompNfse) && xmlResposta.Contains("<CompNfse>"))
            {
                nfsetipos.tcCompNfse c = new nfsetipos.tcCompNfse();
                c.Nfse = new nfsetipos.tcNfse();
                c.Nfse.InfNfse = new nfsetipos.tcInfNfse();
                nfse_deiss_ws.tcInfNfse nfseOrig = ((nfse_deiss_ws.tcCompNfse)orig.Item).Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = c.Nfse.InfNfse;
                ConverteNfse(nfseOrig, nfseDest);
                dest.Item = c;
            }
            else
            {
                // With no ListaMensagemRetorno anywhere in the answer, dest.Item stays null; with
                // a list but no messages it is an empty ListaMensagemRetorno.
                XmlNodeList listaRetornoGovSmart = xmlDoc.GetElementsByTagName("ListaMensagemRetorno", "*");
                if (listaRetornoGovSmart.Count > 0)
                {
                    dest.Item = new nfsetipos.ListaMensagemRetorno();
                    XmlNodeList mensagenRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    if (mensagenRetorno != null && mensagenRetorno.Count > 0)
                    {
                        nfsetipos.ListaMensagemRetorno listaMensagens = new nfsetipos.ListaMensagemRetorno();
                        listaMensagens.MensagemRetorno = new nfsetipos.tcMensagemRetorno[mensagenRetorno.Count];
                        for (int j = 0; j < mensagenRetorno.Count; j++)
                        {
                            XmlNode node = mensagenRetorno[j];
                            string codigo = "";
                            string mensagem = "";
                            // Children are matched by local name, so their order does not matter
                            // here; a missing Correcao becomes "Verificar Retorno" and a missing
                            // Codigo or Mensagem stays empty.
                            string correcao = "Verificar Retorno";
                            foreach (XmlNode node1 in node.ChildNodes)
                            {
                                if (node1.LocalName.Equals("Codigo"))
                                    codigo = node1.InnerText;
                                else if (node1.LocalName.Equals("Mensagem"))
                                    mensagem = node1.InnerText;
                                else if (node1.LocalName.Equals("Correcao"))
                                    correcao = node1.InnerText;
                            }
                            listaMensagens.MensagemRetorno[j] = new nfsetipos.tcMensagemRetorno();
                            listaMensagens.MensagemRetorno[j].Codigo = codigo;
                            listaMensagens.MensagemRetorno[j].Mensagem = mensagem;
                            listaMensagens.MensagemRetorno[j].Correcao = correcao;
                        }
                        dest.Item = listaMensagens;
                    }

                }
            }
            return dest;
        }

        public nfse_deiss_ws.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            // Builds the range query; both ends are normalized, so "000010" and "000020" are sent
            // as "10" and "20", and Pagina is copied.
            nfse_deiss_ws.ConsultarNfseFaixaEnvio dest = new nfse_deiss_ws.ConsultarNfseFaixaEnvio();
            dest.Prestador = new nfse_deiss_ws.tcIdentificacaoPrestador();
            dest.Prestador.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
            // Provider choice CPF maps to Cpf, anything else to Cnpj.
            dest.Prestador.CpfCnpj.ItemElementName = ((orig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.CPF) ? nfse_deiss_ws.ItemChoiceType.Cpf : nfse_deiss_ws.ItemChoiceType.Cnpj);
            dest.Prestador.CpfCnpj.Item = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Faixa = new nfse_deiss_ws.ConsultarNfseFaixaEnvioFaixa();
            dest.Faixa.NumeroNfseInicial = retornaNumeroNfse(orig.Faixa.NumeroNfseInicial);
            dest.Faixa.NumeroNfseFinal = retornaNumeroNfse(orig.Faixa.NumeroNfseFinal);
            dest.Pagina = orig.Pagina;
            return dest;
        }

        /// <summary>
        /// Errors are detected in the text: an empty &lt;ListaMensagemRetorno/&gt; is removed first
        /// so it does not count, then any unprefixed ListaMensagemRetorno takes precedence over a
        /// note list.
        /// </summary>
        public nfsetipos.ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(nfse_deiss_ws.ConsultarNfseFaixaResposta orig, string xmlResp)
        {
            nfsetipos.ConsultarNfseFaixaResposta dest = new nfsetipos.ConsultarNfseFaixaResposta();
            xmlResp = xmlResp.Replace("<ListaMensagemRetorno/>", "");
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.LoadXml(xmlResp);
            XmlNodeList listaRetornoGovSmart = xmlDoc.GetElementsByTagName("ListaMensagemRetorno");
            XmlNodeList mensagenRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno");
            if (listaRetornoGovSmart.Count > 0)
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                nfsetipos.ListaMensagemRetorno listaMensagens = new nfsetipos.ListaMensagemRetorno();
                // Messages are read by position, first as Codigo and second as Mensagem, with the
                // third as Correcao only when present.
                listaMensagens.MensagemRetorno = new nfsetipos.tcMensagemRetorno[mensagenRetorno.Count];
                int indice = 0;
                foreach (XmlNode node in mensagenRetorno)
                {
                    listaMensagens.MensagemRetorno[indice] = new nfsetipos.tcMensagemRetorno();
                    listaMensagens.MensagemRetorno[indice].Codigo = node.ChildNodes.Item(0).InnerText;
                    listaMensagens.MensagemRetorno[indice].Mensagem = node.ChildNodes.Item(1).InnerText;
                    if (node.ChildNodes.Item(2) != null)
                        listaMensagens.MensagemRetorno[indice].Correcao = node.ChildNodes.Item(2).InnerText;
                    indice++;
                }
                dest.Item = listaMensagens;
            }
            else if (orig.Item.GetType() == typeof(nfse_deiss_ws.ConsultarNfseFaixaRespostaListaNfse))
            {
                XmlNodeList compNfse = xmlDoc.GetElementsByTagName("CompNfse");
                if (compNfse.Count > 0)
                {
                    dest.Item = new nfsetipos.ConsultarNfseFaixaRespostaListaNfse();
                    nfse_deiss_ws.ConsultarNfseFaixaRespostaListaNfse listaOrigem = (nfse_deiss_ws.ConsultarNfseFaixaRespostaListaNfse)orig.Item;
                    // One generic CompNfse per service CompNfse, each stamped with versao 2.00 and
                    // filled by ConverteNfse.
                    nfsetipos.tcCompNfse[] c = new nfsetipos.tcCompNfse[listaOrigem.CompNfse.Length];
                    for (int i = 0; i < c.Length; i++)
                    {
                        c[i] = new nfsetipos.tcCompNfse();
                        c[i].Nfse = new nfsetipos.tcNfse();
                        c[i].Nfse.versao = "2.00";
                        c[i].Nfse.InfNfse = new nfsetipos.tcInfNfse();
                        nfse_deiss_ws.tcInfNfse nfseOrig = listaOrigem.CompNfse[i].Nfse.InfNfse;
                        nfsetipos.tcInfNfse nfseDest = c[i].Nfse.InfNfse;
                        ConverteNfse(nfseOrig, nfseDest);
                    }
                    ((nfsetipos.ConsultarNfseFaixaRespostaListaNfse)dest.Item).CompNfse = c;
                }
                else
                {
                    dest.Item = new nfsetipos.ListaMensagemRetorno();
                    nfsetipos.ListaMensagemRetorno listaMensagens = new nfsetipos.ListaMensagemRetorno();
                    listaMensagens.MensagemRetorno = new nfsetipos.tcMensagemRetorno[1];
                    listaMensagens.MensagemRetorno[0] = new nfsetipos.tcMensagemRetorno();
                    listaMensagens.MensagemRetorno[0].Codigo = "E01";
                    listaMensagens.MensagemRetorno[0].Mensagem = "Retorno da prefeitura vazio";
                    listaMensagens.MensagemRetorno[0].Correcao = "Avaliar no site da prefeitura se a nota existe.";
                    dest.Item = listaMensagens;

                }
            }
            return dest;
        }

        public nfse_deiss_ws.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            // Copies the cancellation request field by field; the Id is kept because the signature
            // references it.
            nfse_deiss_ws.CancelarNfseEnvio dest = new nfse_deiss_ws.CancelarNfseEnvio();
            dest.Pedido = new nfse_deiss_ws.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new nfse_deiss_ws.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_deiss_ws.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_deiss_ws.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ((orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName
                                                                                                    == nfsetipos.ItemChoiceType.CPF)
                ? nfse_deiss_ws.ItemChoiceType.Cpf
                : nfse_deiss_ws.ItemChoiceType.Cnpj);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The note number is normalized, so a caller's padded number is sent without leading
            // zeros.
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            // The code is always flagged as specified, so it is always serialized, even when the
            // caller left it at its default.
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            return dest;
        }

        //Em caso negativo retorna erros diferentes.
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_deiss_ws.CancelarNfseResposta orig, string xmlResp, ref bool erros)
        {
            // erros becomes true whenever the text holds a ListaMensagemRetorno, even an empty
            // one, and false when the typed item is a tcCancelamentoNfse; in any other case it
            // keeps the caller's value. The success object carries only versao 2.00, which is why
            // BeltaroCancelarNfse builds its own confirmation text.
            nfsetipos.CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlResp);
            XmlNodeList listaError = xmlDoc.GetElementsByTagName("ListaMensagemRetorno");
            if (listaError.Count > 0)
            {
                erros = true;
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                XmlNodeList mensagenRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno");
                if (listaError.Count > 0)
                {
                    dest.Item = new nfsetipos.ListaMensagemRetorno();
                    nfsetipos.ListaMensagemRetorno listaMensagens = new nfsetipos.ListaMensagemRetorno();
                    // Messages are matched by unprefixed name and read positionally, with Correcao
                    // only when a third child exists.
                    listaMensagens.MensagemRetorno = new nfsetipos.tcMensagemRetorno[mensagenRetorno.Count];
                    int indice = 0;
                    foreach (XmlNode node in mensagenRetorno)
                    {
                        listaMensagens.MensagemRetorno[indice] = new nfsetipos.tcMensagemRetorno();
                        listaMensagens.MensagemRetorno[indice].Codigo = node.ChildNodes.Item(0).InnerText;
                        listaMensagens.MensagemRetorno[indice].Mensagem = node.ChildNodes.Item(1).InnerText;
                        if (node.ChildNodes.Item(2) != null)
                            listaMensagens.MensagemRetorno[indice].Correcao = node.ChildNodes.Item(2).InnerText;
                        indice++;
                    }
                    dest.Item = listaMensagens;
                }
            }
            else if (orig.Item.GetType() == typeof(nfse_deiss_ws.tcCancelamentoNfse))
            {
                erros = false;
                nfsetipos.tcCancelamentoNfse[] c = new nfsetipos.tcCancelamentoNfse[1];
                c[0] = new nfsetipos.tcCancelamentoNfse();
                c[0].versao = "2.00";
                dest.Item = c;
            }
            return dest;
        }

        /// <summary>
        /// Leaves dest.MensagemRetorno null when the source list is null or empty; otherwise copies
        /// Codigo, Mensagem and Correcao one to one.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_deiss_ws.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        private void ConverteNfse(nfse_deiss_ws.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            // Maps one service note into the generic tcInfNfse; most optional values are marked
            // unspecified so they are not serialized.
            nfseDest.Id = nfseOrig.Id;
            // The note number is kept exactly as returned or normalized, depending on a
            // per-provider parameter checked by verificaNumeroNfseParam.
            nfseDest.Numero = verificaNumeroNfseParam(nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item,
                nfseOrig.Numero);
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            nfse_deiss_ws.tcInfDeclaracaoPrestacaoServico nfseOrigemDeclaracaoPrestacaoServico = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            if (nfseOrigemDeclaracaoPrestacaoServico.Servico != null && nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // ValorLiquidoNfse is recomputed as services minus each retention flagged as
                // specified: 1000.00 − PIS 6.50 − COFINS 30.00 − IR 15.00 gives 948.50 when CSLL
                // and INSS are unspecified. Deductions, discounts, ISS and OutrasRetencoes are not
                // subtracted.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos -
                                                        ((nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified ? nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorPis : 0)) -
                                                        ((nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified ? nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins : 0)) -
                                                        ((nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified ? nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorInss : 0)) -
                                                        ((nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified ? nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorIr : 0)) -
                                                        ((nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified ? nfseOrigemDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll : 0));

            }
            nfseDest.ValorCreditoSpecified = false;
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                // The service UF is an enum; ToString yields its member name, such as SP.
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf.ToString();
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                if (nfseOrig.PrestadorServico.Endereco.Cep != null)
                {
                    nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
                }
            }

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                // OrgaoGerador UF is likewise written as the enum member name.
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf.ToString();
            }

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            nfsetipos.tcInfDeclaracaoPrestacaoServico dest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            dest.Rps = new nfsetipos.tcInfRps();
            if (nfseOrigemDeclaracaoPrestacaoServico.Rps != null)
            {
                if (nfseOrigemDeclaracaoPrestacaoServico.Rps.IdentificacaoRps != null)
                {
                    dest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                    dest.Rps.IdentificacaoRps.Numero = nfseOrigemDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                    dest.Rps.IdentificacaoRps.Serie = nfseOrigemDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                    dest.Rps.IdentificacaoRps.Tipo = nfseOrigemDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;

                }
                System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
                // The emission date keeps only its date part; the time of day is lost in the
                // string round-trip.
                dest.Rps.DataEmissao = DateTime.ParseExact(nfseOrigemDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("dd/MM/yyyy"), "dd/MM/yyyy", culture);
                // Status is always written as 1 and no replaced RPS is reported, whatever the
                // service returned.
                dest.Rps.Status = 1;
                dest.Rps.RpsSubstituido = null;
            }
            else
            {
                // A note without RPS still gets an identification, with number "0", series "0" and
                // type 1.
                dest.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.Rps.IdentificacaoRps.Numero = "0";
                dest.Rps.IdentificacaoRps.Serie = "0";
                dest.Rps.IdentificacaoRps.Tipo = 1;
            }
            dest.Competencia = nfseOrigemDeclaracaoPrestacaoServico.Competencia;

            dest.Servico = new nfsetipos.tcDadosServico();
            nfse_deiss_ws.tcDadosServico orig = nfseOrigemDeclaracaoPrestacaoServico.Servico;
            nfsetipos.tcDadosServico destServico = dest.Servico;
            if (orig.Valores != null)
            {
                dest.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_deiss_ws.tcValoresDeclaracaoServico origValores = orig.Valores;
                nfsetipos.tcValoresDeclaracaoServico destValores = destServico.Valores;
                destValores.ValorServicos = origValores.ValorServicos;
                destValores.ValorDeducoesSpecified = false;
                destValores.ValorPisSpecified = false;
                destValores.ValorCofinsSpecified = false;
                destValores.ValorInssSpecified = false;
                destValores.ValorIrSpecified = false;
                destValores.ValorCsllSpecified = false;
                destValores.OutrasRetencoesSpecified = false;
                destValores.ValorIssSpecified = false;
                destValores.AliquotaSpecified = false;
                destValores.DescontoIncondicionadoSpecified = false;
                destValores.DescontoCondicionadoSpecified = false;
                // IssRetido is copied only when Valores exists; otherwise it stays at its default.
                destServico.IssRetido = orig.IssRetido;
            }
            if (orig.IssRetido == 1)
            {
                destServico.ResponsavelRetencaoSpecified = true;
                destServico.ResponsavelRetencao = 1;
            }
            // Concatenating the enum with an empty string yields the member name, such as
            // Item0101, not the dotted list code.
            destServico.ItemListaServico = orig.ItemListaServico + "";
            destServico.CodigoCnaeSpecified = orig.CodigoCnaeSpecified;
            destServico.CodigoCnae = orig.CodigoCnae;
            destServico.CodigoTributacaoMunicipio = orig.CodigoTributacaoMunicipio;
            destServico.Discriminacao = orig.Discriminacao;
            destServico.CodigoMunicipio = orig.CodigoMunicipio;
            // Country code is always the fixed 1058.
            destServico.CodigoPais = "1058";
            destServico.ExigibilidadeISS = nfseOrigemDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS;
            destServico.MunicipioIncidenciaSpecified = false;
            // MunicipioIncidencia is reported only for ExigibilidadeISS 1, 6 and 7, matching the
            // rule used when sending batches.
            if (orig.ExigibilidadeISS == 1 || orig.ExigibilidadeISS == 6 || orig.ExigibilidadeISS == 7)
            {
                destServico.MunicipioIncidenciaSpecified = true;
                destServico.MunicipioIncidencia = orig.CodigoMunicipio;
            }
            destServico.NumeroProcesso = null;

            if (nfseOrig.PrestadorServico != null)
            {
                dest.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                dest.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Service Cpf maps to generic CPF, anything else to CNPJ.
                dest.Prestador.CpfCnpj.ItemElementName = ((nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.ItemElementName == nfse_deiss_ws.ItemChoiceType.Cpf)
                        ? nfsetipos.ItemChoiceType.CPF
                        : nfsetipos.ItemChoiceType.CNPJ);
                dest.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.CpfCnpj.Item;
                dest.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            if (nfseOrigemDeclaracaoPrestacaoServico.Tomador != null)
            {
                dest.Tomador = new nfsetipos.tcDadosTomador();
                if (nfseOrigemDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador != null)
                {
                    dest.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                    dest.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                    // The taker identification assumes a CpfCnpj is present; a taker
                    // identification without one throws NullReferenceException here.
                    dest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ((nfseOrigemDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_deiss_ws.ItemChoiceType.Cpf)
                            ? nfsetipos.ItemChoiceType.CPF
                            : nfsetipos.ItemChoiceType.CNPJ);
                    dest.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrigemDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                    dest.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrigemDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                }
                dest.Tomador.RazaoSocial = nfseOrigemDeclaracaoPrestacaoServico.Tomador.RazaoSocial;
                if (nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco != null)
                {
                    dest.Tomador.Endereco = new nfsetipos.tcEndereco();
                    dest.Tomador.Endereco.Endereco = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco;
                    dest.Tomador.Endereco.Numero = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco.Numero;
                    dest.Tomador.Endereco.Complemento = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento;
                    dest.Tomador.Endereco.Bairro = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro;
                    dest.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified;
                    dest.Tomador.Endereco.CodigoMunicipio = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio;
                    // UF enum written as its member name; a null Endereco is skipped above.
                    dest.Tomador.Endereco.Uf = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco.Uf.ToString();
                    dest.Tomador.Endereco.CodigoPaisSpecified = false;
                    dest.Tomador.Endereco.Cep = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Endereco.Cep;
                }
                if (nfseOrigemDeclaracaoPrestacaoServico.Tomador.Contato != null)
                {
                    dest.Tomador.Contato = new nfsetipos.tcContato();
                    dest.Tomador.Contato.Email = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Contato.Email;
                    dest.Tomador.Contato.Telefone = nfseOrigemDeclaracaoPrestacaoServico.Tomador.Contato.Telefone;
                }
            }
            if (nfseOrigemDeclaracaoPrestacaoServico.Intermediario != null)
            {
                dest.Intermediario = new nfsetipos.tcDadosIntermediario();
                dest.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                dest.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                dest.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = ((nfseOrigemDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName == nfse_deiss_ws.ItemChoiceType.Cpf)
                        ? nfsetipos.ItemChoiceType.CPF
                        : nfsetipos.ItemChoiceType.CNPJ);
                dest.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrigemDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item;
                dest.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrigemDeclaracaoPrestacaoServico.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal;
                dest.Intermediario.RazaoSocial = nfseOrigemDeclaracaoPrestacaoServico.Intermediario.RazaoSocial;
            }

            // Construction data and special regime are never carried back to the host.
            dest.ConstrucaoCivil = null;
            dest.RegimeEspecialTributacaoSpecified = false;
            dest.OptanteSimplesNacional = nfseOrigemDeclaracaoPrestacaoServico.OptanteSimplesNacional;
            dest.IncentivoFiscal = nfseOrigemDeclaracaoPrestacaoServico.IncentivoFiscal;
        }

        private void GravaRetornoConsultarLote(string resposta, string chave)
        {
            // Writes resposta to lotes\<chave>, truncating any existing file;
            // LeArquivoConsultarloteRpsResposta reads the same pattern when chave is
            // "<cnpj>.<protocolo>".
            StreamWriter file = new StreamWriter("lotes\\" + chave);
            file.WriteLine(resposta);
            file.Close();
        }

        private string LeArquivoConsultarloteRpsResposta(string cnpj, string protocolo)
        {
            // Key format cnpj.protocolo, directly under lotes without a per-document folder.
            string chave = cnpj + "." + protocolo;
            string resposta = "";
            try
            {
                // Only the first line of the file is read.
                StreamReader file = new StreamReader("lotes\\" + chave);
                resposta = file.ReadLine();
                file.Close();
                return resposta;
            }
            catch
            {
                // Any failure while opening or reading, not only a missing file, yields a Situacao
                // 3 answer with code 99 naming the file.
                resposta = "<ConsultarLoteRpsResposta>" +
                              "<Situacao>3</Situacao>" +
                              "<ListaMensagemRetorno>" +
                                "<MensagemRetorno>" +
                                  "<Codigo>99</Codigo>" +
                                  "<Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem>" +
                                  "<Correcao>Verificar erro retornado da Prefeitura</Correcao>" +
                                "</MensagemRetorno>" +
                              "</ListaMensagemRetorno>" +
                            "</ConsultarLoteRpsResposta>";
                return resposta;
            }
        }
        /// <summary>
        /// Exact, case-sensitive match on the dotted code, so "14.01" gives Item1401, while "
        /// 14.01", "1401" or a code not listed (such as 03.01 or 17.07) falls through to Item0101.
        /// A null argument throws at the first Equals.
        /// </summary>
        public nfse_deiss_ws.tsItemListaServico selecionaItemListaServico(string itemlista)
        {
            if (itemlista.Equals("01.01"))
                return tsItemListaServico.Item0101;
            if (itemlista.Equals("01.02"))
                return tsItemListaServico.Item0102;
            if (itemlista.Equals("01.03"))
                return tsItemListaServico.Item0103;
            if (itemlista.Equals("01.04"))
                return tsItemListaServico.Item0104;
            if (itemlista.Equals("01.05"))
                return tsItemListaServico.Item0105;
            if (itemlista.Equals("01.06"))
                return tsItemListaServico.Item0106;
            if (itemlista.Equals("01.07"))
                return tsItemListaServico.Item0107;
            if (itemlista.Equals("01.08"))
                return tsItemListaServico.Item0108;
            if (itemlista.Equals("02.01"))
                return tsItemListaServico.Item0201;
            if (itemlista.Equals("03.02"))
                return tsItemListaServico.Item0302;
            if (itemlista.Equals("03.03"))
                return tsItemListaServico.Item0303;
            if (itemlista.Equals("03.04"))
                return tsItemListaServico.Item0304;
            if (itemlista.Equals("03.05"))
                return tsItemListaServico.Item0305;
            if (itemlista.Equals("04.01"))
                return tsItemListaServico.Item0401;
            if (itemlista.Equals("04.02"))
                return tsItemListaServico.Item0402;
            if (itemlista.Equals("04.03"))
                return tsItemListaServico.Item0403;
            if (itemlista.Equals("04.04"))
                return tsItemListaServico.Item0404;
            if (itemlista.Equals("04.05"))
                return tsItemListaServico.Item0405;
            if (itemlista.Equals("04.06"))
                return tsItemListaServico.Item0406;
            if (itemlista.Equals("04.07"))
                return tsItemListaServico.Item0407;
            if (itemlista.Equals("04.08"))
                return tsItemListaServico.Item0408;
            if (itemlista.Equals("04.09"))
                return tsItemListaServico.Item0409;
            if (itemlista.Equals("04.10"))
                return tsItemListaServico.Item0410;
            if (itemlista.Equals("04.11"))
                return tsItemListaServico.Item0411;
            if (itemlista.Equals("04.12"))
                return tsItemListaServico.Item0412;
            if (itemlista.Equals("04.13"))
                return tsItemListaServico.Item0413;
            if (itemlista.Equals("04.14"))
                return tsItemListaServico.Item0414;
            if (itemlista.Equals("04.15"))
                return tsItemListaServico.Item0415;
            if (itemlista.Equals("04.16"))
                return tsItemListaServico.Item0416;
            if (itemlista.Equals("04.17"))
                return tsItemListaServico.Item0417;
            if (itemlista.Equals("04.18"))
                return tsItemListaServico.Item0418;
            if (itemlista.Equals("04.19"))
                return tsItemListaServico.Item0419;
            if (itemlista.Equals("04.20"))
                return tsItemListaServico.Item0420;
            if (itemlista.Equals("04.21"))
                return tsItemListaServico.Item0421;
            if (itemlista.Equals("04.22"))
                return tsItemListaServico.Item0422;
            if (itemlista.Equals("04.23"))
                return tsItemListaServico.Item0423;
            if (itemlista.Equals("05.01"))
                return tsItemListaServico.Item0501;
            if (itemlista.Equals("05.02"))
                return tsItemListaServico.Item0502;
            if (itemlista.Equals("05.03"))
                return tsItemListaServico.Item0503;
            if (itemlista.Equals("05.04"))
                return tsItemListaServico.Item0504;
            if (itemlista.Equals("05.05"))
                return tsItemListaServico.Item0505;
            if (itemlista.Equals("05.06"))
                return tsItemListaServico.Item0506;
            if (itemlista.Equals("05.07"))
                return tsItemListaServico.Item0507;
            if (itemlista.Equals("05.08"))
                return tsItemListaServico.Item0508;
            if (itemlista.Equals("05.09"))
                return tsItemListaServico.Item0509;
            if (itemlista.Equals("06.01"))
                return tsItemListaServico.Item0601;
            if (itemlista.Equals("06.02"))
                return tsItemListaServico.Item0602;
            if (itemlista.Equals("06.03"))
                return tsItemListaServico.Item0603;
            if (itemlista.Equals("06.04"))
                return tsItemListaServico.Item0604;
            if (itemlista.Equals("06.05"))
                return tsItemListaServico.Item0605;
            if (itemlista.Equals("07.01"))
                return tsItemListaServico.Item0701;
            if (itemlista.Equals("07.02"))
                return tsItemListaServico.Item0702;
            if (itemlista.Equals("07.03"))
                return tsItemListaServico.Item0703;
            if (itemlista.Equals("07.04"))
                return tsItemListaServico.Item0704;
            if (itemlista.Equals("07.05"))
                return tsItemListaServico.Item0705;
            if (itemlista.Equals("07.06"))
                return tsItemListaServico.Item0706;
            if (itemlista.Equals("07.07"))
                return tsItemListaServico.Item0707;
            if (itemlista.Equals("07.08"))
                return tsItemListaServico.Item0708;
            if (itemlista.Equals("07.09"))
                return tsItemListaServico.Item0709;
            if (itemlista.Equals("07.10"))
                return tsItemListaServico.Item0710;
            if (itemlista.Equals("07.11"))
                return tsItemListaServico.Item0711;
            if (itemlista.Equals("07.12"))
                return tsItemListaServico.Item0712;
            if (itemlista.Equals("07.13"))
                return tsItemListaServico.Item0713;
            if (itemlista.Equals("07.16"))
                return tsItemListaServico.Item0716;
            if (itemlista.Equals("07.17"))
                return tsItemListaServico.Item0717;
            if (itemlista.Equals("07.18"))
                return tsItemListaServico.Item0718;
            if (itemlista.Equals("07.19"))
                return tsItemListaServico.Item0719;
            if (itemlista.Equals("07.20"))
                return tsItemListaServico.Item0720;
            if (itemlista.Equals("07.21"))
                return tsItemListaServico.Item0721;
            if (itemlista.Equals("07.22"))
                return tsItemListaServico.Item0722;
            if (itemlista.Equals("08.01"))
                return tsItemListaServico.Item0801;
            if (itemlista.Equals("08.02"))
                return tsItemListaServico.Item0802;
            if (itemlista.Equals("09.01"))
                return tsItemListaServico.Item0901;
            if (itemlista.Equals("09.02"))
                return tsItemListaServico.Item0902;
            if (itemlista.Equals("09.03"))
                return tsItemListaServico.Item0903;
            if (itemlista.Equals("10.01"))
                return tsItemListaServico.Item1001;
            if (itemlista.Equals("10.02"))
                return tsItemListaServico.Item1002;
            if (itemlista.Equals("10.03"))
                return tsItemListaServico.Item1003;
            if (itemlista.Equals("10.04"))
                return tsItemListaServico.Item1004;
            if (itemlista.Equals("10.05"))
                return tsItemListaServico.Item1005;
            if (itemlista.Equals("10.06"))
                return tsItemListaServico.Item1006;
            if (itemlista.Equals("10.07"))
                return tsItemListaServico.Item1007;
            if (itemlista.Equals("10.08"))
                return tsItemListaServico.Item1008;
            if (itemlista.Equals("10.09"))
                return tsItemListaServico.Item1009;
            if (itemlista.Equals("10.10"))
                return tsItemListaServico.Item1010;
            if (itemlista.Equals("11.01"))
                return tsItemListaServico.Item1101;
            if (itemlista.Equals("11.02"))
                return tsItemListaServico.Item1102;
            if (itemlista.Equals("11.03"))
                return tsItemListaServico.Item1103;
            if (itemlista.Equals("11.04"))
                return tsItemListaServico.Item1104;
            if (itemlista.Equals("12.01"))
                return tsItemListaServico.Item1201;
            if (itemlista.Equals("12.02"))
                return tsItemListaServico.Item1202;
            if (itemlista.Equals("12.03"))
                return tsItemListaServico.Item1203;
            if (itemlista.Equals("12.04"))
                return tsItemListaServico.Item1204;
            if (itemlista.Equals("12.05"))
                return tsItemListaServico.Item1205;
            if (itemlista.Equals("12.06"))
                return tsItemListaServico.Item1206;
            if (itemlista.Equals("12.07"))
                return tsItemListaServico.Item1207;
            if (itemlista.Equals("12.08"))
                return tsItemListaServico.Item1208;
            if (itemlista.Equals("12.09"))
                return tsItemListaServico.Item1209;
            if (itemlista.Equals("12.10"))
                return tsItemListaServico.Item1210;
            if (itemlista.Equals("12.11"))
                return tsItemListaServico.Item1211;
            if (itemlista.Equals("12.12"))
                return tsItemListaServico.Item1212;
            if (itemlista.Equals("12.13"))
                return tsItemListaServico.Item1213;
            if (itemlista.Equals("12.14"))
                return tsItemListaServico.Item1214;
            if (itemlista.Equals("12.15"))
                return tsItemListaServico.Item1215;
            if (itemlista.Equals("12.16"))
                return tsItemListaServico.Item1216;
            if (itemlista.Equals("12.17"))
                return tsItemListaServico.Item1217;
            if (itemlista.Equals("13.02"))
                return tsItemListaServico.Item1302;
            if (itemlista.Equals("13.03"))
                return tsItemListaServico.Item1303;
            if (itemlista.Equals("13.04"))
                return tsItemListaServico.Item1304;
            if (itemlista.Equals("13.05"))
                return tsItemListaServico.Item1305;
            if (itemlista.Equals("14.01"))
                return tsItemListaServico.Item1401;
            if (itemlista.Equals("14.02"))
                return tsItemListaServico.Item1402;
            if (itemlista.Equals("14.03"))
                return tsItemListaServico.Item1403;
            if (itemlista.Equals("14.04"))
                return tsItemListaServico.Item1404;
            if (itemlista.Equals("14.05"))
                return tsItemListaServico.Item1405;
            if (itemlista.Equals("14.06"))
                return tsItemListaServico.Item1406;
            if (itemlista.Equals("14.07"))
                return tsItemListaServico.Item1407;
            if (itemlista.Equals("14.08"))
                return tsItemListaServico.Item1408;
            if (itemlista.Equals("14.09"))
                return tsItemListaServico.Item1409;
            if (itemlista.Equals("14.10"))
                return tsItemListaServico.Item1410;
            if (itemlista.Equals("14.11"))
                return tsItemListaServico.Item1411;
            if (itemlista.Equals("14.12"))
                return tsItemListaServico.Item1412;
            if (itemlista.Equals("14.13"))
                return tsItemListaServico.Item1413;
            if (itemlista.Equals("15.01"))
                return tsItemListaServico.Item1501;
            if (itemlista.Equals("15.02"))
                return tsItemListaServico.Item1502;
            if (itemlista.Equals("15.03"))
                return tsItemListaServico.Item1503;
            if (itemlista.Equals("15.04"))
                return tsItemListaServico.Item1504;
            if (itemlista.Equals("15.05"))
                return tsItemListaServico.Item1505;
            if (itemlista.Equals("15.06"))
                return tsItemListaServico.Item1506;
            if (itemlista.Equals("15.07"))
                return tsItemListaServico.Item1507;
            if (itemlista.Equals("15.08"))
                return tsItemListaServico.Item1508;
            if (itemlista.Equals("15.09"))
                return tsItemListaServico.Item1509;
            if (itemlista.Equals("15.10"))
                return tsItemListaServico.Item1510;
            if (itemlista.Equals("15.11"))
                return tsItemListaServico.Item1511;
            if (itemlista.Equals("15.12"))
                return tsItemListaServico.Item1512;
            if (itemlista.Equals("15.13"))
                return tsItemListaServico.Item1513;
            if (itemlista.Equals("15.14"))
                return tsItemListaServico.Item1514;
            if (itemlista.Equals("15.15"))
                return tsItemListaServico.Item1515;
            if (itemlista.Equals("15.16"))
                return tsItemListaServico.Item1516;
            if (itemlista.Equals("15.17"))
                return tsItemListaServico.Item1517;
            if (itemlista.Equals("15.18"))
                return tsItemListaServico.Item1518;
            if (itemlista.Equals("16.01"))
                return tsItemListaServico.Item1601;
            if (itemlista.Equals("17.01"))
                return tsItemListaServico.Item1701;
            if (itemlista.Equals("17.02"))
                return tsItemListaServico.Item1702;
            if (itemlista.Equals("17.03"))
                return tsItemListaServico.Item1703;
            if (itemlista.Equals("17.04"))
                return tsItemListaServico.Item1704;
            if (itemlista.Equals("17.05"))
                return tsItemListaServico.Item1705;
            if (itemlista.Equals("17.06"))
                return tsItemListaServico.Item1706;
            if (itemlista.Equals("17.08"))
                return tsItemListaServico.Item1708;
            if (itemlista.Equals("17.09"))
                return tsItemListaServico.Item1709;
            if (itemlista.Equals("17.10"))
                return tsItemListaServico.Item1710;
            if (itemlista.Equals("17.11"))
                return tsItemListaServico.Item1711;
            if (itemlista.Equals("17.12"))
                return tsItemListaServico.Item1712;
            if (itemlista.Equals("17.13"))
                return tsItemListaServico.Item1713;
            if (itemlista.Equals("17.14"))
                return tsItemListaServico.Item1714;
            if (itemlista.Equals("17.15"))
                return tsItemListaServico.Item1715;
            if (itemlista.Equals("17.16"))
                return tsItemListaServico.Item1716;
            if (itemlista.Equals("17.17"))
                return tsItemListaServico.Item1717;
            if (itemlista.Equals("17.18"))
                return tsItemListaServico.Item1718;
            if (itemlista.Equals("17.19"))
                return tsItemListaServico.Item1719;
            if (itemlista.Equals("17.20"))
                return tsItemListaServico.Item1720;
            if (itemlista.Equals("17.21"))
                return tsItemListaServico.Item1721;
            if (itemlista.Equals("17.22"))
                return tsItemListaServico.Item1722;
            if (itemlista.Equals("17.23"))
                return tsItemListaServico.Item1723;
            if (itemlista.Equals("17.24"))
                return tsItemListaServico.Item1724;
            if (itemlista.Equals("18.01"))
                return tsItemListaServico.Item1801;
            if (itemlista.Equals("19.01"))
                return tsItemListaServico.Item1901;
            if (itemlista.Equals("20.01"))
                return tsItemListaServico.Item2001;
            if (itemlista.Equals("20.02"))
                return tsItemListaServico.Item2002;
            if (itemlista.Equals("20.03"))
                return tsItemListaServico.Item2003;
            if (itemlista.Equals("21.01"))
                return tsItemListaServico.Item2101;
            if (itemlista.Equals("22.01"))
                return tsItemListaServico.Item2201;
            if (itemlista.Equals("23.01"))
                return tsItemListaServico.Item2301;
            if (itemlista.Equals("24.01"))
                return tsItemListaServico.Item2401;
            if (itemlista.Equals("25.01"))
                return tsItemListaServico.Item2501;
            if (itemlista.Equals("25.02"))
                return tsItemListaServico.Item2502;
            if (itemlista.Equals("25.03"))
                return tsItemListaServico.Item2503;
            if (itemlista.Equals("25.04"))
                return tsItemListaServico.Item2504;
            if (itemlista.Equals("26.01"))
                return tsItemListaServico.Item2601;
            if (itemlista.Equals("27.01"))
                return tsItemListaServico.Item2701;
            if (itemlista.Equals("28.01"))
                return tsItemListaServico.Item2801;
            if (itemlista.Equals("29.01"))
                return tsItemListaServico.Item2901;
            if (itemlista.Equals("30.01"))
                return tsItemListaServico.Item3001;
            if (itemlista.Equals("31.01"))
                return tsItemListaServico.Item3101;
            if (itemlista.Equals("32.01"))
                return tsItemListaServico.Item3201;
            if (itemlista.Equals("33.01"))
                return tsItemListaServico.Item3301;
            if (itemlista.Equals("34.01"))
                return tsItemListaServico.Item3401;
            if (itemlista.Equals("35.01"))
                return tsItemListaServico.Item3501;
            if (itemlista.Equals("36.01"))
                return tsItemListaServico.Item3601;
            if (itemlista.Equals("37.01"))
                return tsItemListaServico.Item3701;
            if (itemlista.Equals("38.01"))
                return tsItemListaServico.Item3801;
            if (itemlista.Equals("39.01"))
                return tsItemListaServico.Item3901;
            if (itemlista.Equals("40.01"))
                return tsItemListaServico.Item4001;
            return tsItemListaServico.Item0101;//Serviços não especificados
        }

        /// <summary>
        /// Case-insensitive match on the two-letter state code after ToUpper; any other value,
        /// including "EX", returns DF, and a null argument throws at ToUpper.
        /// </summary>
        public nfse_deiss_ws.tsUf selecionaUF(string estado)
        {
            if (estado.ToUpper().Equals("AC"))
            { return tsUf.AC; }
            if (estado.ToUpper().Equals("AL"))
            { return tsUf.AL; }
            if (estado.ToUpper().Equals("AM"))
            { return tsUf.AM; }
            if (estado.ToUpper().Equals("AP"))
            { return tsUf.AP; }
            if (estado.ToUpper().Equals("BA"))
            { return tsUf.BA; }
            if (estado.ToUpper().Equals("CE"))
            { return tsUf.CE; }
            if (estado.ToUpper().Equals("DF"))
            { return tsUf.DF; }
            if (estado.ToUpper().Equals("ES"))
            { return tsUf.ES; }
            if (estado.ToUpper().Equals("GO"))
            { return tsUf.GO; }
            if (estado.ToUpper().Equals("MA"))
            { return tsUf.MA; }
            if (estado.ToUpper().Equals("MG"))
            { return tsUf.MG; }
            if (estado.ToUpper().Equals("MS"))
            { return tsUf.MS; }
            if (estado.ToUpper().Equals("MT"))
            { return tsUf.MT; }
            if (estado.ToUpper().Equals("PA"))
            { return tsUf.PA; }
            if (estado.ToUpper().Equals("PB"))
            { return tsUf.PB; }
            if (estado.ToUpper().Equals("PE"))
            { return tsUf.PE; }
            if (estado.ToUpper().Equals("PI"))
            { return tsUf.PI; }
            if (estado.ToUpper().Equals("PR"))
            { return tsUf.PR; }
            if (estado.ToUpper().Equals("RJ"))
            { return tsUf.RJ; }
            if (estado.ToUpper().Equals("RN"))
            { return tsUf.RN; }
            if (estado.ToUpper().Equals("RO"))
            { return tsUf.RO; }
            if (estado.ToUpper().Equals("RR"))
            { return tsUf.RR; }
            if (estado.ToUpper().Equals("RS"))
            { return tsUf.RS; }
            if (estado.ToUpper().Equals("SC"))
            { return tsUf.SC; }
            if (estado.ToUpper().Equals("SE"))
            { return tsUf.SE; }
            if (estado.ToUpper().Equals("SP"))
            { return tsUf.SP; }
            if (estado.ToUpper().Equals("TO"))
            { return tsUf.TO; }
            return tsUf.DF;
        }

        /// <summary>
        /// When FunGenericas.CarregaParamNumeroNotaPrefeitura returns true for the provider
        /// document, the number is kept exactly as the service sent it; otherwise retornaNumeroNfse
        /// normalizes it, so a 15-character number loses its first four characters and its leading
        /// zeros.
        /// </summary>
        private string verificaNumeroNfseParam(string psCnpj, string psNumeroNfse)
        {
            if (FunGenericas.CarregaParamNumeroNotaPrefeitura(psCnpj))
            {
                return psNumeroNfse;
            }
            else
            {
                return retornaNumeroNfse(psNumeroNfse);
            }
            
        }
        private string BuscaNFporRPS(string cnpj, string numRps, string serRps)
        {
            // Same path pattern that ConsultarNfseRps writes:
            // lotes\<cnpj>\<cnpj>.<numRps>.<serRps>, so the number and series must be spelled
            // exactly as in the original query.
            string vArq = "lotes\\" + cnpj + "\\" + cnpj + "." + numRps + "." + serRps;
            string vNfseAutorizada = "";

            if (File.Exists(vArq))
            {
                //le o arquivo
                StreamReader fileString = new StreamReader(vArq);
                // The first line of the cache file is taken as the note number; a zero-length file
                // makes ReadLine return null, which is returned as is.
                vNfseAutorizada = fileString.ReadLine();
                fileString.Close();
                if (vNfseAutorizada == "")
                {
                    Log.WriteLine("ERRO: Numero da nota em branco no arquivo " + vArq + "!");
                }
            }
            else { 
                Log.WriteLine("ERRO: arquivo " + vArq + " não encontrado!"); 
            }
            // Returns an empty string when the file is missing; both the missing-file and
            // blank-line cases are logged.
            return vNfseAutorizada;

        }
    }
}
