// Funções de apoio do plugin: log, assinatura, validação e leitura do retorno da prefeitura
using System;
using System.IO;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Schema;

namespace Funcoes
{
    public static class Log
    {
        // grava no arquivo de log da pasta de trabalho
        public static void WriteLine(string texto)
        {
            File.AppendAllText("plugin_deiss_ws.log",
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        // resposta ABRASF para uma operação que a prefeitura não oferece
        public static string OperacaoNaoImplementada(string operacao)
        {
            Log.WriteLine("Operacao " + operacao + " nao implementada para o municipio");
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo>" +
                "<Mensagem>Operação " + operacao + " não disponível para o município de Indaiatuba - SP</Mensagem>" +
                "<Correcao>Utilize a operação EnviarLoteRps.</Correcao></MensagemRetorno></ListaMensagemRetorno>" +
                "</" + operacao + "Resposta>";
        }
    }

    public static class AssinadorXml
    {
        // assina o elemento (tag) pelo seu atributo Id; a assinatura vai para o pai do elemento, logo após ele
        // (tagPai: o plugin sempre passa nulo)
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagPai, ref XmlDocument xml)
        {
            XmlElement elemento = (XmlElement)xml.GetElementsByTagName(tag, "*")[0];
            SignedXml assinatura = new SignedXml(xml);
            assinatura.SigningKey = certificado.PrivateKey;
            Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);
            assinatura.KeyInfo = new KeyInfo();
            assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.ComputeSignature();
            elemento.ParentNode.InsertAfter(xml.ImportNode(assinatura.GetXml(), true), elemento);
        }
    }

    public static class ValidadorXml
    {
        // valida o XML pelo schema que acompanha o plugin
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument xml)
        {
            XmlReaderSettings config = new XmlReaderSettings();
            config.ValidationType = ValidationType.Schema;
            config.Schemas.Add(ns, Path.Combine(FunGenericas.PastaPlugin(), arquivoXsd));
            string erros = "";
            config.ValidationEventHandler += (origem, e) => erros += e.Message + "\r\n";
            using (XmlReader leitor = XmlReader.Create(new StringReader(xml.OuterXml), config))
            {
                while (leitor.Read()) { }
            }
            if (erros != "")
            {
                Log.WriteLine("ERRO na validacao do XML\r\n" + erros);
                throw new XmlSchemaValidationException(erros);
            }
        }
    }

    public static class FunGenericas
    {
        public static string PastaPlugin()
        {
            return Path.GetDirectoryName(new Uri(typeof(FunGenericas).Assembly.CodeBase).LocalPath);
        }

        // os elementos CompNfse do retorno, para a ListaNfse; numero recebe o número da NFS-e
        public static string MontaCompNfse(string xml, string cnpj, ref string numero)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xml);
            string compNfse = "";
            foreach (XmlNode no in xmlDoc.GetElementsByTagName("CompNfse", "*"))
            {
                compNfse += no.OuterXml;
                numero = no.SelectSingleNode("*[local-name()='Nfse']/*[local-name()='InfNfse']/*[local-name()='Numero']").InnerText;
            }
            return compNfse;
        }

        // empresas que usam o número da NFS-e como a prefeitura o envia: linhas CNPJ=S em ParamNumeroNotaPrefeitura.txt
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            string arquivo = Path.Combine(PastaPlugin(), "ParamNumeroNotaPrefeitura.txt");
            if (!File.Exists(arquivo))
            {
                return false;
            }
            foreach (string linha in File.ReadAllLines(arquivo))
            {
                if (linha.Trim() == cnpj + "=S")
                {
                    return true;
                }
            }
            return false;
        }
    }
}
