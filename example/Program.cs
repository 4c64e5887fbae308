// The host's part, for running the plug-in by hand: reads a Beltaro...Envio request from an XML
// file, calls that operation of plugins.plugin_sh3 through IPluginSolucao and prints the answer.
using System;
using System.IO;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;

namespace exemplo
{
	static class Program
	{
		static int Main(string[] args)
		{
			// With no arguments only the usage line is printed. Exit code 2 marks bad usage, here
			// and for an unknown operation; 1 marks a thrown exception and 0 a printed answer.
			if (args.Length == 0)
			{
				Console.WriteLine("uso: OPERACAO [arquivo.xml] [url] [certificado.pfx senha]");
				return 2;
			}
			IPluginSolucao plugin = new plugins.plugin_sh3();
			// The default is the same prefix that provedor_sh3 listens on when started without
			// arguments, so the two run together with no URL given.
			string url = (args.Length > 2) ? args[2] : "http://127.0.0.1:8090/";
			string resposta = null;
			try
			{
				// The certificate is loaded only when both the .pfx path and its password are
				// present, so the URL has to be given too; otherwise null goes to the plug-in.
				X509Certificate2 certificado = (args.Length > 4) ? X509CertificateLoader.LoadPkcs12FromFile(args[3], args[4]) : null;
				// Every case except Versao reads args[1]. Without it, the IndexOutOfRangeException
				// is caught below and the program returns 1.
				switch (args[0])
				{
					case "Versao":
						string versao = null, producao = null, homologacao = null;
						plugin.Versao(ref versao);
						plugin.RetornaURLs(ref producao, ref homologacao);
						resposta = "versão " + versao + Environment.NewLine + "produção " + producao + Environment.NewLine + "homologação " + homologacao;
						break;
					case "retornaCompNfse":
						// Here args[1] is passed on as the key itself, not read as an XML file;
						// the out values are appended to the returned text.
						resposta = plugin.retornaCompNfse(args[1], out string cpfCnpjTomador, out string codVer, out bool erro);
						resposta += Environment.NewLine + "CPF/CNPJ " + cpfCnpjTomador + Environment.NewLine + "código de verificação " + codVer + Environment.NewLine + "erro " + erro;
						break;
					case "EnviarLoteRps":
						plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
						break;
					case "EnviarLoteRpsSincrono":
						// The synchronous send gets fixed values: 3 for tentativas and 1000 for
						// intervalo.
						plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 3, 1000, ref resposta);
						break;
					case "ConsultarLoteRps":
						plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
						break;
					case "ConsultarNfseRps":
						plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
						break;
					case "ConsultarNfse":
						plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
						break;
					case "CancelarNfse":
						plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
						break;
					default:
						Console.WriteLine("operação desconhecida: " + args[0]);
						return 2;
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				return 1;
			}
			// If the plug-in leaves resposta null, an empty line is printed.
			Console.WriteLine(resposta);
			return 0;
		}

		/// <summary>
		/// The file's root element must be the one XmlSerializer expects for T; for a type without
		/// XmlRoot that is its class name in no namespace. The using block closes the reader even
		/// when deserialization throws.
		/// </summary>
		static T Le<T>(string arquivo)
		{
			using (StreamReader leitor = new StreamReader(arquivo))
			{
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
			}
		}
	}
}
