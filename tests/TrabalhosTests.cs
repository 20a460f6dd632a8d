/*
 * Runs each plugin job end to end through Exemplo.Executa against a ServicoDeiss started on a free
 * local port for each test. The constructor makes a fresh temporary folder the process's current
 * directory. The plugin log, the lotes folder and the files written by Variante therefore land
 * there, and nothing carries over from one test to the next. Test parallelization is switched off
 * for the whole assembly because the current directory is shared by the whole process. Inputs come
 * from the exemplo folder beside the test binaries, and answers are checked as text or after
 * deserializing into the nfsetipos classes with Le.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Schema;
using System.Xml.Serialization;
using exemplo;
using plugins;
using servico_deiss_ws;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace testes
{
    // os trabalhos pelo exemplo (o papel do integrador), contra o substituto do webservice,
    // cada teste com seu serviço e sua pasta de trabalho
    public class TrabalhosTests
    {
        /// <summary>
        /// This folder is read once. The exemplo files and certificado_teste.pfx are looked up
        /// under it, so the changes each test makes to the current directory do not affect it.
        /// </summary>
        private static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string url;

        public TrabalhosTests()
        {
            string trabalho = Path.Combine(Path.GetTempPath(), "deiss_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(trabalho);
            // Every relative path used later resolves against this folder: plugin_deiss_ws.log,
            // the lotes folder and the variante_ files.
            Directory.SetCurrentDirectory(trabalho);
            // Binding to port 0 lets the system pick an unused port. The listener is stopped right
            // away so that HttpListener in ServicoDeiss can take that same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            // A new service starts with an empty list of notes. The first NFS-e issued in each
            // test is therefore number 1, which the expected numbers in the tests rely on.
            new ServicoDeiss().Inicia(porta);
            url = "http://localhost:" + porta + "/";
        }

        private string Executa(string operacao, string arquivo, bool comCertificado = false)
        {
            // A rooted path, as Variante returns, is used as given, and a bare name is taken from
            // the exemplo folder. With comCertificado, the test certificate and its password go as
            // the fourth and fifth arguments.
            string caminho = Path.IsPathRooted(arquivo) ? arquivo : Path.Combine(Pasta, "exemplo", arquivo);
            return Exemplo.Executa(comCertificado
                ? new[] { operacao, caminho, url, Path.Combine(Pasta, "certificado_teste.pfx"), "1234" }
                : new[] { operacao, caminho, url });
        }

        // cópia de um arquivo de exemplo com trechos trocados (pares de, para)
        private static string Variante(string arquivo, params string[] trocas)
        {
            string texto = File.ReadAllText(Path.Combine(Pasta, "exemplo", arquivo));
            for (int i = 0; i < trocas.Length; i += 2)
            {
                // Each pair must occur in the file, so a changed example file fails the test here
                // rather than sending an unaltered copy. Replace swaps every occurrence, not just
                // the first. An odd number of trocas throws at trocas[i + 1].
                Assert.Contains(trocas[i], texto);
                texto = texto.Replace(trocas[i], trocas[i + 1]);
            }
            // The copy is written into the current work folder. A later Variante of the same file
            // in the same test overwrites it.
            string caminho = Path.GetFullPath("variante_" + arquivo);
            File.WriteAllText(caminho, texto);
            return caminho;
        }

        // quantas vezes o trecho aparece no último envio com essa raiz gravado no log
        private static int VezesNoEnvio(string raiz, string trecho)
        {
            string log = File.ReadAllText("plugin_deiss_ws.log");
            // LastIndexOf picks the most recent envio with that root in the log, and the next line
            // cuts it before its closing tag. If the root is absent, LastIndexOf gives -1 and
            // Substring throws.
            string envio = log.Substring(log.LastIndexOf("<" + raiz));
            envio = envio.Substring(0, envio.IndexOf("</" + raiz + ">"));
            // Splitting gives one more piece than there are occurrences. For example, 2
            // occurrences give 3 pieces, so 2 is returned.
            return envio.Split(new[] { trecho }, StringSplitOptions.None).Length - 1;
        }

        private static T Le<T>(string xml)
        {
            // Deserialize throws InvalidOperationException unless the answer's root element and
            // namespace match what the nfsetipos type T expects.
            return (T)new XmlSerializer(typeof(T)).Deserialize(new StringReader(xml));
        }

        [Fact]
        public void Enviar_gera_a_NFSe_e_responde_o_protocolo_do_RPS()
        {
            string resposta = Executa("enviar", "enviar.xml");
            Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
            Assert.Contains("<Protocolo>1.A.1</Protocolo>", resposta);
        }

        [Fact]
        public void Enviar_assinado_e_aceito_porque_a_assinatura_confere()
        {
            // The service checks every Signature in nfseDadosMsg and answers E15 at the first one
            // that does not verify. The protocol coming back therefore shows the signature was
            // accepted, and the log shows the Signature element that was sent.
            string resposta = Executa("enviar", "enviar.xml", true);
            Assert.Contains("<Protocolo>1.A.1</Protocolo>", resposta);
            Assert.Contains("<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\">", File.ReadAllText("plugin_deiss_ws.log"));
        }

        [Fact]
        public void Enviar_o_mesmo_RPS_duas_vezes_volta_a_mensagem_do_servico()
        {
            Executa("enviar", "enviar.xml");
            // The service keys each note by CpfCnpj value, RPS number, series and type. Sending
            // the same file again hits the same key and is answered with E10 and its Correcao.
            string resposta = Executa("enviar", "enviar.xml");
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo>", resposta);
        }

        [Fact]
        public void Enviar_com_Discriminacao_vazia_e_barrado_pela_validacao()
        {
            string arquivo = Variante("enviar.xml", "<Discriminacao>Suporte tecnico em informatica - dezembro/2026</Discriminacao>",
                "<Discriminacao></Discriminacao>");
            // The test expects an XmlSchemaException to come out of Exemplo.Executa, with a
            // message that names the emptied element.
            Exception erro = Assert.ThrowsAny<XmlSchemaException>(() => Executa("enviar", arquivo));
            Assert.Contains("Discriminacao", erro.Message);
        }

        [Theory]
        [InlineData("<Cnpj>12345678000195</Cnpj>")]
        [InlineData("<Cpf>12345678909</Cpf>")]
        public void Enviar_com_RpsSubstituido_substitui_a_NFSe_guardada_na_consulta(string prestador)
        {
            const string cnpj = "<Cnpj>12345678000195</Cnpj>";
            Executa("enviar", Variante("enviar.xml", cnpj, prestador), true);
            Executa("consultarrps", Variante("consultarrps.xml", cnpj, prestador));
            string substituir = Variante("substituir.xml", cnpj, prestador);
            string resposta = Executa("enviar", substituir, true);
            Assert.Contains("<Protocolo>2.A.1</Protocolo>", resposta);

            // o prestador vai com o tipo do seu documento na consulta, e no pedido de cancelamento e no RPS da substituição
            Assert.Equal(1, VezesNoEnvio("ConsultarNfseRpsEnvio", prestador));
            Assert.Equal(2, VezesNoEnvio("SubstituirNfseEnvio", prestador));

            // a NFS-e 1 já foi substituída: a prefeitura responde que está cancelada, sem Correcao
            resposta = Executa("enviar", substituir, true);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E79</Codigo><Mensagem>NFS-e já cancelada</Mensagem></MensagemRetorno>", resposta);
        }

        [Fact]
        public void ConsultarLote_traz_a_NFSe_e_guarda_o_numero()
        {
            Executa("enviar", "enviar.xml");
            string resposta = Executa("consultarlote", "consultarlote.xml");
            Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse", resposta);
            // The test expects this file under the work folder to hold 1, the number of the NFS-e
            // issued just before.
            Assert.Equal("1", File.ReadAllText("lotes\\12345678000195\\12345678000195.1.A").Trim());
        }

        [Fact]
        public void ConsultarLote_com_protocolo_sem_pontos_responde_E00()
        {
            // No enviar precedes this call. The expected answer, Situacao 3 with code E00, rests
            // on the protocol that has had its dots removed.
            string resposta = Executa("consultarlote", Variante("consultarlote.xml", "<Protocolo>1.A.1</Protocolo>", "<Protocolo>1</Protocolo>"));
            Assert.Contains("<Situacao>3</Situacao>", resposta);
            Assert.Contains("<Codigo>E00</Codigo>", resposta);
        }

        [Fact]
        public void ConsultarRps_converte_a_NFSe_do_RPS()
        {
            // PIS e IR retidos; tomador do exterior, que vai sem identificação
            Executa("enviar", Variante("enviar.xml", "<ValorServicos>1500.00</ValorServicos>",
                "<ValorServicos>1500.00</ValorServicos><ValorPis>9.75</ValorPis><ValorIr>22.50</ValorIr>", "<Uf>SP</Uf>", "<Uf>EX</Uf>"));
            nfsetipos.ConsultarNfseRpsResposta resposta = Le<nfsetipos.ConsultarNfseRpsResposta>(Executa("consultarrps", "consultarrps.xml"));
            nfsetipos.tcInfNfse nfse = Assert.IsType<nfsetipos.tcCompNfse>(resposta.Item).Nfse.InfNfse;
            Assert.Equal("1", nfse.Numero);
            // The expected 1467.75 is 1500.00 less the 9.75 of PIS and the 22.50 of IR that the
            // variant adds.
            Assert.Equal(1467.75m, nfse.ValoresNfse.ValorLiquidoNfse);
            nfsetipos.tcInfDeclaracaoPrestacaoServico declaracao = nfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            Assert.Equal("A", declaracao.Rps.IdentificacaoRps.Serie);
            Assert.Equal(nfsetipos.ItemChoiceType.CNPJ, declaracao.Prestador.CpfCnpj.ItemElementName);
            Assert.Null(declaracao.Tomador.IdentificacaoTomador);
            Assert.Equal("Cliente Exemplo Comercio Ltda", declaracao.Tomador.RazaoSocial);
        }

        [Fact]
        public void ConsultarNfse_converte_as_NFSe_da_faixa()
        {
            // faixa sem NFS-e: a mensagem da prefeitura, que vem sem Correcao
            nfsetipos.ConsultarNfseFaixaResposta resposta = Le<nfsetipos.ConsultarNfseFaixaResposta>(Executa("consultarnfse", "consultarnfse.xml", true));
            Assert.Equal("E93", Assert.IsType<nfsetipos.ListaMensagemRetorno>(resposta.Item).MensagemRetorno[0].Codigo);

            // The second envio changes only the RPS number from 1 to 2, so its key differs and it
            // is not refused with E10. The two NFS-e get numbers 1 and 2, and the range in
            // consultarnfse.xml must cover both.
            Executa("enviar", "enviar.xml");
            Executa("enviar", Variante("enviar.xml", "<Numero>1</Numero><Serie>A</Serie>", "<Numero>2</Numero><Serie>A</Serie>"));
            resposta = Le<nfsetipos.ConsultarNfseFaixaResposta>(Executa("consultarnfse", "consultarnfse.xml", true));
            nfsetipos.tcCompNfse[] nfses = Assert.IsType<nfsetipos.ConsultarNfseFaixaRespostaListaNfse>(resposta.Item).CompNfse;
            Assert.Equal(2, nfses.Length);
            Assert.Equal("1", nfses[0].Nfse.InfNfse.Numero);
            Assert.Equal("2", nfses[1].Nfse.InfNfse.Numero);
            // 3520509 is the CodigoMunicipio the service writes into the OrgaoGerador of every
            // NFS-e it issues.
            Assert.Equal(3520509, nfses[0].Nfse.InfNfse.OrgaoGerador.CodigoMunicipio);
        }

        [Fact]
        public void Cancelar_confirma_o_cancelamento()
        {
            Executa("enviar", "enviar.xml");
            // cancelar.xml asks for NFS-e 2, so the variant points at number 1, the only NFS-e
            // issued here. The unchanged file is what the unknown-NFS-e test below uses.
            string cancelar = Variante("cancelar.xml", "<Numero>2</Numero>", "<Numero>1</Numero>");
            string resposta = Executa("cancelar", cancelar, true);
            Assert.Contains("<Confirmacao Id=\"\"><Pedido><InfPedidoCancelamento Id=\"\"><IdentificacaoNfse><Numero>1</Numero>" +
                "<CpfCnpj><Cnpj>12345678000195</Cnpj></CpfCnpj><InscricaoMunicipal>123456</InscricaoMunicipal>" +
                "<CodigoMunicipio>3520509</CodigoMunicipio>", resposta);
            // Only the shape of the date is checked, because the service stamps DataHora with the
            // current time.
            Assert.Matches("<DataHora>\\d{4}-\\d\\d-\\d\\dT", resposta);

            // cancelar de novo: a prefeitura responde que já está cancelada, sem Correcao
            nfsetipos.CancelarNfseResposta respostaDeNovo = Le<nfsetipos.CancelarNfseResposta>(Executa("cancelar", cancelar, true));
            Assert.Equal("E79", Assert.IsType<nfsetipos.ListaMensagemRetorno>(respostaDeNovo.Item).MensagemRetorno[0].Codigo);
        }

        [Fact]
        public void Cancelar_NFSe_desconhecida_volta_as_mensagens()
        {
            // The unchanged file asks for NFS-e 2 from a service that has issued none, so the
            // answer is E78.
            nfsetipos.CancelarNfseResposta resposta = Le<nfsetipos.CancelarNfseResposta>(Executa("cancelar", "cancelar.xml", true));
            Assert.Equal("E78", Assert.IsType<nfsetipos.ListaMensagemRetorno>(resposta.Item).MensagemRetorno[0].Codigo);
        }

        [Fact]
        public void RetornaNumeroNfse_tira_o_ano_do_numero_de_15_digitos()
        {
            // The test expects 202600000000123 to give 123, with the first four digits, 2026, and
            // the zeros after them dropped.
            Assert.Equal("123", new plugin_deiss_ws().retornaNumeroNfse("202600000000123"));
        }
    }
}
