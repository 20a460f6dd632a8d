// SUBSTITUTO (stand-in) do webservice de NFS-e da prefeitura de Indaiatuba - SP, só para rodar o plug-in nesta máquina.
// Não é o serviço da prefeitura: atende em http://localhost:<porta>/ as cinco operações SOAP que o proxy_deiss_ws chama
// (GerarNfse, SubstituirNfse, ConsultarNfsePorRps, ConsultarNfsePorFaixa, CancelarNfse), com as regras básicas do
// ABRASF 2.03, e guarda em memória as NFS-e que emitiu enquanto roda.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace servico_deiss_ws
{
    /// <summary>
    /// Answers the five SOAP operations with an HttpListener on a background thread: Atende takes
    /// nfseDadosMsg out of the request envelope, Executa checks each XML signature in it, and then,
    /// under a lock on notas, Processa runs the operation. Issued notes live only in the in-memory
    /// notas list, so they are gone when the process ends. Each note's number is the list count
    /// plus one, shared by all providers.
    /// </summary>
    public class ServicoDeiss
    {
        private static readonly XNamespace N = "http://www.abrasf.org.br/nfse.xsd";

        private class Nota
        {
            public long Numero;
            public string Cnpj;
            public string Rps;
            public bool Cancelada;
            public XElement CompNfse;
        }

        // elemento raiz da resposta de cada operação
        private static readonly Dictionary<string, string> respostas = new Dictionary<string, string>
        {
            { "GerarNfse", "GerarNfseResposta" },
            { "SubstituirNfse", "SubstituirNfseResposta" },
            { "ConsultarNfsePorRps", "ConsultarNfseRpsResposta" },
            { "ConsultarNfsePorFaixa", "ConsultarNfseFaixaResposta" },
            { "CancelarNfse", "CancelarNfseResposta" }
        };

        private readonly List<Nota> notas = new List<Nota>();

        public static void Main(string[] args)
        {
            int porta = int.Parse(args[0]);
            new ServicoDeiss().Inicia(porta);
            Console.WriteLine("Substituto do webservice DEISS em http://localhost:" + porta + "/ (Ctrl+C encerra)");
            Thread.Sleep(Timeout.Infinite);
        }

        // começa a atender na porta, numa thread de fundo
        public void Inicia(int porta)
        {
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://localhost:" + porta + "/");
            ouvinte.Start();
            Thread thread = new Thread(() => { while (true) Atende(ouvinte.GetContext()); });
            thread.IsBackground = true;
            thread.Start();
        }

        // lê o envelope <Op>Request (nfseCabecMsg, nfseDadosMsg) e responde <Op>Response (outputXML)
        private void Atende(HttpListenerContext contexto)
        {
            string texto;
            try
            {
                XElement pedido = XElement.Load(contexto.Request.InputStream).Descendants()
                    .First(e => e.Name.LocalName.EndsWith("Request"));
                string operacao = pedido.Name.LocalName.Substring(0, pedido.Name.LocalName.Length - "Request".Length);
                XElement dados = pedido.Elements().First(e => e.Name.LocalName == "nfseDadosMsg");
                string saida;
                lock (notas)
                {
                    saida = Executa(operacao, dados.Value);
                }
                XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
                texto = new XElement(soap + "Envelope", new XElement(soap + "Body",
                    new XElement(pedido.Name.Namespace + (operacao + "Response"),
                        new XElement(dados.Name.Namespace + "outputXML", saida)))).ToString(SaveOptions.DisableFormatting);
            }
            catch (Exception erro)
            {
                contexto.Response.StatusCode = 500;
                texto = erro.Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(texto);
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        private string Executa(string operacao, string dados)
        {
            object conteudo = AssinaturaInvalida(dados)
                ? Erro("E15", "Assinatura digital inválida", "Assine o XML com o certificado digital da empresa")
                : Processa(operacao, XElement.Parse(dados));
            return new XElement(N + respostas[operacao], conteudo).ToString(SaveOptions.DisableFormatting);
        }

        private object Processa(string operacao, XElement envio)
        {
            switch (operacao)
            {
                case "GerarNfse":
                    return ErroEmissao(envio.Element(N + "Rps")) ??
                        new XElement(N + "ListaNfse", Emite(envio.Element(N + "Rps")).CompNfse);
                case "ConsultarNfsePorRps":
                    string chave = ChaveRps(Cnpj(envio.Element(N + "Prestador")), envio.Element(N + "IdentificacaoRps"));
                    Nota nota = notas.Find(n => n.Rps == chave);
                    return nota == null
                        ? Erro("E92", "RPS não encontrado ou ainda não convertido em NFS-e", "Envie o RPS antes de consultá-lo")
                        : nota.CompNfse;
                case "ConsultarNfsePorFaixa":
                    XElement faixa = envio.Element(N + "Faixa");
                    long inicial = long.Parse(faixa.Element(N + "NumeroNfseInicial").Value);
                    long final = long.Parse(faixa.Element(N + "NumeroNfseFinal").Value);
                    List<XElement> lista = notas.Where(n => n.Cnpj == Cnpj(envio.Element(N + "Prestador")) &&
                        n.Numero >= inicial && n.Numero <= final).Select(n => n.CompNfse).ToList();
                    return lista.Count == 0
                        ? Erro("E93", "Nenhuma NFS-e do prestador na faixa informada", null)
                        : new XElement(N + "ListaNfse", lista);
                case "CancelarNfse":
                    return ErroCancelamento(envio.Element(N + "Pedido")) ??
                        new XElement(N + "RetCancelamento", Cancela(envio.Element(N + "Pedido")));
                case "SubstituirNfse":
                    XElement substituicao = envio.Element(N + "SubstituicaoNfse");
                    XElement pedido = substituicao.Element(N + "Pedido");
                    XElement erro = ErroCancelamento(pedido) ?? ErroEmissao(substituicao.Element(N + "Rps"));
                    if (erro != null)
                    {
                        return erro;
                    }
                    Nota substituida = NotaDoPedido(pedido);
                    Cancela(pedido);
                    return new XElement(N + "RetSubstituicao",
                        new XElement(N + "NfseSubstituida", substituida.CompNfse),
                        new XElement(N + "NfseSubstituidora", Emite(substituicao.Element(N + "Rps")).CompNfse));
            }
            throw new ArgumentException("Operação desconhecida: " + operacao);
        }

        // confere cada assinatura XML do envio
        private static bool AssinaturaInvalida(string dados)
        {
            XmlDocument documento = new XmlDocument();
            documento.PreserveWhitespace = true;
            documento.LoadXml(dados);
            foreach (XmlElement assinatura in documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml verificador = new SignedXml(documento);
                verificador.LoadXml(assinatura);
                if (!verificador.CheckSignature())
                {
                    return true;
                }
            }
            return false;
        }

        // a Correcao é opcional no ABRASF: vai só quando há o que corrigir
        private static XElement Erro(string codigo, string mensagem, string correcao)
        {
            return new XElement(N + "ListaMensagemRetorno", new XElement(N + "MensagemRetorno",
                new XElement(N + "Codigo", codigo), new XElement(N + "Mensagem", mensagem),
                correcao == null ? null : new XElement(N + "Correcao", correcao)));
        }

        private static string Cnpj(XElement identificacao)
        {
            return identificacao.Element(N + "CpfCnpj").Value;
        }

        private static string ChaveRps(string cnpj, XElement identificacaoRps)
        {
            return cnpj + "|" + long.Parse(identificacaoRps.Element(N + "Numero").Value) + "|" +
                identificacaoRps.Element(N + "Serie").Value + "|" + identificacaoRps.Element(N + "Tipo").Value;
        }

        private static string ChaveRps(XElement declaracao)
        {
            XElement inf = declaracao.Element(N + "InfDeclaracaoPrestacaoServico");
            return ChaveRps(Cnpj(inf.Element(N + "Prestador")), inf.Element(N + "Rps").Element(N + "IdentificacaoRps"));
        }

        private XElement ErroEmissao(XElement declaracao)
        {
            string chave = ChaveRps(declaracao);
            return notas.Exists(n => n.Rps == chave)
                ? Erro("E10", "RPS já informado para este prestador", "Envie um RPS com outro número, série ou tipo")
                : null;
        }

        // emite a NFS-e do RPS: próximo número, código de verificação, data e hora, e a declaração recebida
        private Nota Emite(XElement declaracao)
        {
            XElement inf = declaracao.Element(N + "InfDeclaracaoPrestacaoServico");
            Nota nota = new Nota();
            nota.Numero = notas.Count + 1;
            nota.Cnpj = Cnpj(inf.Element(N + "Prestador"));
            nota.Rps = ChaveRps(declaracao);
            nota.CompNfse = new XElement(N + "CompNfse", new XElement(N + "Nfse", new XAttribute("versao", "2.03"),
                new XElement(N + "InfNfse", new XAttribute("Id", "Nfse" + nota.Numero),
                    new XElement(N + "Numero", nota.Numero),
                    new XElement(N + "CodigoVerificacao", Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper()),
                    new XElement(N + "DataEmissao", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss")),
                    new XElement(N + "PrestadorServico", new XElement(N + "IdentificacaoPrestador", inf.Element(N + "Prestador").Elements())),
                    new XElement(N + "OrgaoGerador", new XElement(N + "CodigoMunicipio", 3520509), new XElement(N + "Uf", "SP")),
                    new XElement(N + "DeclaracaoPrestacaoServico", declaracao.Elements()))));
            notas.Add(nota);
            return nota;
        }

        private Nota NotaDoPedido(XElement pedido)
        {
            XElement identificacao = pedido.Element(N + "InfPedidoCancelamento").Element(N + "IdentificacaoNfse");
            long numero = long.Parse(identificacao.Element(N + "Numero").Value);
            return notas.Find(n => n.Numero == numero && n.Cnpj == Cnpj(identificacao));
        }

        private XElement ErroCancelamento(XElement pedido)
        {
            Nota nota = NotaDoPedido(pedido);
            if (nota == null)
            {
                return Erro("E78", "NFS-e não encontrada para o prestador", "Confira o número da NFS-e e o CNPJ");
            }
            return nota.Cancelada ? Erro("E79", "NFS-e já cancelada", null) : null;
        }

        // cancela a NFS-e do pedido; a confirmação traz o pedido e a data e hora
        private XElement Cancela(XElement pedido)
        {
            Nota nota = NotaDoPedido(pedido);
            nota.Cancelada = true;
            XElement cancelamento = new XElement(N + "NfseCancelamento", new XAttribute("versao", "2.03"),
                new XElement(N + "Confirmacao", new XAttribute("Id", "Cancelamento" + nota.Numero), pedido,
                    new XElement(N + "DataHora", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"))));
            nota.CompNfse.Add(cancelamento);
            return cancelamento;
        }
    }
}
