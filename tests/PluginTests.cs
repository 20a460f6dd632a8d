/*
 * Checks, through the IPluginSolucao interface, the plugin calls that answer without a running
 * service: the version string, the production and homologation WSDL addresses, and the synchronous
 * batch send. xUnit builds a new instance of this class for each test, so every test gets its own
 * plugin_deiss_ws.
 */
using nfsecomum;
using plugins;
using Xunit;

namespace testes
{
    // os trabalhos que não chamam o webservice, pelo IPluginSolucao como o integrador os chama
    public class PluginTests
    {
        private readonly IPluginSolucao plugin = new plugin_deiss_ws();

        [Fact]
        public void Versao_informa_a_versao_do_plugin()
        {
            string versao = "";
            plugin.Versao(ref versao);
            Assert.Equal("6", versao);
        }

        [Fact]
        public void RetornaURLs_informa_producao_e_homologacao()
        {
            string producao = "", homologacao = "";
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.Equal("https://deiss.indaiatuba.sp.gov.br/producao/nfse?wsdl", producao);
            Assert.Equal("https://deiss.indaiatuba.SP.gov.br/homologacao/nfse?wsdl", homologacao);
        }

        [Fact]
        public void EnviarLoteRpsSincrono_responde_que_a_operacao_nao_existe()
        {
            string resposta = "";
            // No service is started in these tests. The test expects an answer the plugin builds
            // itself: an EnviarLoteRpsSincronoResposta root in the ABRASF namespace that carries
            // code E98.
            plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "http://localhost:1/", null, 3, 1, ref resposta);
            Assert.Contains("<EnviarLoteRpsSincronoResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">", resposta);
            Assert.Contains("<Codigo>E98</Codigo>", resposta);
        }
    }
}
