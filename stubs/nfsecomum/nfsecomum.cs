// Stand-in for the host's library (namespace nfsecomum): only the members that plugin_sh3 calls.
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Text;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

namespace nfsecomum
{
	/// <summary>
	/// O que o integrador chama em um plug-in de solução.
	/// </summary>
	public interface IPluginSolucao
	{
		void Versao(ref string versao);
		void RetornaURLs(ref string producao, ref string homologacao);
		void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
		void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		string retornaCompNfse(string chave, out string cpfCnpjTomador, out string codVer, out bool erro);
	}

	public class BeltaroEnviarLoteRpsEnvio
	{
		public nfsetipos.EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
		public ComplementoServico[] ComplementoServicos;
	}

	public class ComplementoServico
	{
		public nfsetipos.tcDadosServico Servico;
	}

	public class BeltaroConsultarLoteRpsEnvio
	{
		public nfsetipos.ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
	}

	public class BeltaroConsultarNfseRpsEnvio
	{
		public nfsetipos.ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
	}

	public class BeltaroConsultarNfseEnvio
	{
		public nfsetipos.ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
	}

	public class BeltaroCancelarNfseEnvio
	{
		public nfsetipos.CancelarNfseEnvio CancelarNfseEnvio;
	}

	public static class Log
	{
		static readonly object trava = new object();

		/// <summary>
		/// Acrescenta a linha, com data e hora, ao nfse.log da pasta do programa.
		/// </summary>
		public static void WriteLine(string texto)
		{
			lock (trava)
			{
				File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "nfse.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + Environment.NewLine);
			}
		}
	}

	public static class Rotinas
	{
		/// <summary>
		/// Resposta padrão para uma operação que o plug-in não oferece.
		/// </summary>
		public static string OperacaoNaoImplementada(string operacao)
		{
			return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>"
				+ "<Codigo>999</Codigo><Mensagem>Operação " + operacao + " não implementada para este provedor.</Mensagem>"
				+ "<Correcao>Utilize uma operação oferecida pelo provedor.</Correcao></MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
		}
	}

	public static class AssinadorXml
	{
		/// <summary>
		/// Assina o primeiro elemento "tag" que tem o atributo "atributoId" e põe a assinatura logo
		/// depois do primeiro elemento "tagApos" (ou do próprio elemento assinado, quando tagApos é null).
		/// </summary>
		public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagApos, ref XmlDocument doc)
		{
			XmlElement assinado = null;
			foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
			{
				if (elemento.HasAttribute(atributoId))
				{
					assinado = elemento;
					break;
				}
			}
			XmlElement apos = (tagApos == null) ? assinado : (XmlElement)doc.GetElementsByTagName(tagApos, "*")[0];
			if (assinado == null || apos == null)
				throw new Exception("Elemento " + tag + " com atributo " + atributoId + " ou elemento " + tagApos + " não encontrado.");

			SignedXml signedXml = new SignedXml(doc);
			signedXml.SigningKey = certificado.GetRSAPrivateKey();
			Reference referencia = new Reference("#" + assinado.GetAttribute(atributoId));
			referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
			referencia.AddTransform(new XmlDsigC14NTransform());
			signedXml.AddReference(referencia);
			signedXml.KeyInfo = new KeyInfo();
			signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
			signedXml.ComputeSignature();

			apos.ParentNode.InsertAfter(doc.ImportNode(signedXml.GetXml(), true), apos);
		}
	}

	public static class ValidadorXml
	{
		/// <summary>
		/// Valida o documento contra o XSD da pasta do programa; lança exceção com a lista de erros.
		/// </summary>
		public static void ValidaXML(string ns, string xsd, XmlDocument doc)
		{
			XmlSchemaSet esquemas = new XmlSchemaSet();
			esquemas.Add(ns, Path.Combine(AppContext.BaseDirectory, xsd));
			doc.Schemas = esquemas;
			StringBuilder erros = new StringBuilder();
			doc.Validate((sender, e) => erros.AppendLine(e.Message));
			if (erros.Length > 0)
				throw new XmlSchemaValidationException("XML inválido segundo " + xsd + ":" + Environment.NewLine + erros);
		}
	}
}
