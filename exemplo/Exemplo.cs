// Exemplo do papel do integrador: cria o plug-in, lê o envio da operação de um arquivo XML, chama o plug-in e mostra a resposta
// uso: exemplo <operacao> [arquivo.xml url [certificado.pfx senha]]
// operações: versao, urls, enviar, sincrono, consultarlote, consultarrps, consultarnfse, cancelar
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;

namespace exemplo
{
    public class Exemplo
    {
        public static void Main(string[] args)
        {
            Console.WriteLine(Executa(args));
        }

        /// <summary>
        /// args[0] picks the operation. args[1] is the XML file read into that operation's
        /// envelope, args[2] is the URL, and args[3] and args[4] are the PFX path and its password.
        /// With no arguments at all, args[0] throws IndexOutOfRangeException. Only versao and urls
        /// can run with args[0] alone.
        /// </summary>
        public static string Executa(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_deiss_ws();
            string resposta = "";
            // A URL that isn't given becomes an empty string rather than null, so with two
            // arguments the plugin still receives a non-null url.
            string url = args.Length > 2 ? args[2] : "";
            // The certificate is loaded only when both path and password are present, so with four
            // arguments it stays null. A wrong password or an unreadable file throws here, before
            // any operation runs.
            X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
            switch (args[0])
            {
                case "versao":
                    plugin.Versao(ref resposta);
                    break;
                case "urls":
                    string homologacao = "";
                    // homologacao must be assigned before it is passed by ref. Both outputs are
                    // then joined on two lines.
                    plugin.RetornaURLs(ref resposta, ref homologacao);
                    resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                    break;
                case "enviar":
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "sincrono":
                    // 3 and 5 fill the interface's tentativas and intervalo parameters.
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 3, 5, ref resposta);
                    break;
                case "consultarlote":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultarrps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "consultarnfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "cancelar":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                default:
                    // An unknown operation yields a message instead of an exception, so Main still
                    // prints one line.
                    resposta = "Operação desconhecida: " + args[0];
                    break;
            }
            return resposta;
        }

        // lê o envio gravado pelo sistema da empresa
        private static T Le<T>(string arquivo)
        {
            // Reads the file's root element as T. If its name or namespace differs from T's
            // XmlRoot, XmlSerializer throws InvalidOperationException, and the using block still
            // closes the file.
            using (Stream entrada = File.OpenRead(arquivo))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(entrada);
            }
        }
    }
}
