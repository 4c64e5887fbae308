/*
 * Integration tests that run each plugin operation against a Provedor bound to a free loopback
 * port. xUnit builds a new instance per test, so each test gets its own Provedor, which is why
 * several tests expect NFSe number 1. The helpers build requests from Envelopes data and return
 * the raw response string, which Raiz and Valor parse. Sending a lot and cancelling are signed
 * with a self-signed certificate; queries pass null.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Linq;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using nfsecomum;
using provedor_sh3;
using Xunit;

namespace plugin_sh3.Tests
{
	/// <summary>
	/// As operações que postam no web service, contra o provedor_sh3 iniciado pelo teste.
	/// </summary>
	public class ProvedorTests : IDisposable
	{
		static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
		/// <summary>
		/// Built once for the class: a self-signed RSA 2048 certificate valid from one day before
		/// to one day after the run.
		/// </summary>
		static readonly X509Certificate2 certificado = new CertificateRequest("CN=Prestador de teste", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
		readonly IPluginSolucao plugin = new plugins.plugin_sh3();
		readonly Provedor provedor;
		readonly string url;

		public ProvedorTests()
		{
			// Port 0 makes the OS choose a free port. The listener is stopped at once so Provedor
			// can bind the same port.
			TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
			livre.Start();
			url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
			livre.Stop();
			provedor = new Provedor(url);
		}

		public void Dispose()
		{
			// Shuts the provider down so its port and state do not carry into the next test.
			provedor.Dispose();
		}

		string Emite(string numeroRps)
		{
			string resposta = null;
			// Posts the lot built for this RPS number, signed with the class certificate.
			plugin.BeltaroEnviarLoteRps(Envelopes.Lote(numeroRps), url, certificado, ref resposta);
			return resposta;
		}

		string ConsultaLote(string protocolo)
		{
			string resposta = null;
			plugin.BeltaroConsultarLoteRps(new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio { Prestador = Envelopes.Prestador(), Protocolo = protocolo } }, url, null, ref resposta);
			return resposta;
		}

		string ConsultaRps(string numeroRps)
		{
			string resposta = null;
			plugin.BeltaroConsultarNfseRps(new BeltaroConsultarNfseRpsEnvio { ConsultarNfseRpsEnvio = new nfsetipos.ConsultarNfseRpsEnvio { IdentificacaoRps = Envelopes.Rps(numeroRps), Prestador = Envelopes.Prestador() } }, url, null, ref resposta);
			return resposta;
		}

		string ConsultaFaixa(string inicial, string final)
		{
			string resposta = null;
			// Asks for the first page of the NFSe numbers between inicial and final.
			nfsetipos.ConsultarNfseFaixaEnvio faixa = new nfsetipos.ConsultarNfseFaixaEnvio { Prestador = Envelopes.Prestador(), Faixa = new nfsetipos.ConsultarNfseFaixaEnvioFaixa { NumeroNfseInicial = inicial, NumeroNfseFinal = final }, Pagina = 1 };
			plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio { ConsultarNfseFaixaEnvio = faixa }, url, null, ref resposta);
			return resposta;
		}

		string Cancela(string numeroNfse)
		{
			string resposta = null;
			nfsetipos.tcIdentificacaoNfse nfse = new nfsetipos.tcIdentificacaoNfse { Numero = numeroNfse, CpfCnpj = Envelopes.CpfCnpj(Envelopes.CNPJ), InscricaoMunicipal = "12345", CodigoMunicipio = 3550308 };
			// The Id is derived from the number, so each cancellation request is distinct;
			// cancellation code 1.
			nfsetipos.tcInfPedidoCancelamento pedido = new nfsetipos.tcInfPedidoCancelamento { Id = "canc" + numeroNfse, IdentificacaoNfse = nfse, CodigoCancelamento = 1 };
			plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio { CancelarNfseEnvio = new nfsetipos.CancelarNfseEnvio { Pedido = new nfsetipos.tcPedidoCancelamento { InfPedidoCancelamento = pedido } } }, url, certificado, ref resposta);
			return resposta;
		}

		static XElement Raiz(string resposta)
		{
			return XDocument.Parse(resposta).Root;
		}

		/// <summary>
		/// Searches the whole tree for the first element of that name in ns; First throws if there
		/// is none.
		/// </summary>
		static string Valor(string resposta, string nome)
		{
			return Raiz(resposta).Descendants(ns + nome).First().Value;
		}

		[Fact]
		public void EnviarLoteRps_assinado_emite_grava_o_lote_para_retornaCompNfse_e_recusa_o_mesmo_rps_de_novo()
		{
			// The lot is sent as "0007". The protocol comes back as number without leading zeros,
			// series A, type 1, the shape the plugin splits.
			string resposta = Emite("0007");

			Assert.Equal(ns + "EnviarLoteRpsResposta", Raiz(resposta).Name);
			Assert.Equal("1", Valor(resposta, "NumeroLote"));
			Assert.Equal("7.A.1", Valor(resposta, "Protocolo"));

			// Reads the lot saved under the protocol. CompNfse elements are unqualified, so they
			// are looked up with no namespace.
			string compNfse = plugin.retornaCompNfse("7.A.1", out string cpfCnpj, out string codVer, out bool erro);

			Assert.False(erro);
			Assert.Equal("1", XDocument.Parse(compNfse).Root.Element("Nfse").Element("InfNfse").Element("Numero").Value);
			Assert.Equal(Valor(ConsultaRps("7"), "CodigoVerificacao"), codVer);
			Assert.Equal("12345678909", cpfCnpj);

			// "7" matches the RPS sent as "0007", so the provider refuses it with E10 and issues
			// no protocol.
			string repetido = Emite("7");

			Assert.Equal(ns + "EnviarLoteRpsResposta", Raiz(repetido).Name);
			Assert.Equal("E10", Valor(repetido, "Codigo"));
			Assert.Empty(Raiz(repetido).Descendants(ns + "Protocolo"));
		}

		[Fact]
		public void ConsultarLoteRps_pelo_protocolo_da_situacao_4_com_a_nfse_ou_3_com_o_erro()
		{
			string protocolo = Valor(Emite("5"), "Protocolo");

			string resposta = ConsultaLote(protocolo);

			// An issued lot reports Situacao 4 together with its CompNfse.
			Assert.Equal("4", Valor(resposta, "Situacao"));
			XElement nfse = Raiz(resposta).Element(ns + "ListaNfse").Element(ns + "CompNfse").Element(ns + "Nfse").Element(ns + "InfNfse");
			Assert.Equal("1", nfse.Element(ns + "Numero").Value);
			Assert.Equal(Valor(ConsultaRps("5"), "CodigoVerificacao"), nfse.Element(ns + "CodigoVerificacao").Value);
			Assert.Equal("2021-05-19T00:00:00", Valor(resposta, "Competencia"));

			// A protocol never sent yields Situacao 3 and E04.
			string naoEnviado = ConsultaLote("9.A.1");

			Assert.Equal("3", Valor(naoEnviado, "Situacao"));
			Assert.Equal("E04", Valor(naoEnviado, "Codigo"));
		}

		[Fact]
		public void ConsultarNfseRps_traz_a_CompNfse_do_rps_ou_a_lista_de_erros()
		{
			Emite("3");

			// "003" finds the RPS sent as "3", and the response echoes the number as "3".
			string resposta = ConsultaRps("003");

			Assert.Equal(ns + "ConsultarNfseRpsResposta", Raiz(resposta).Name);
			Assert.Equal("1", Valor(resposta, "Numero"));
			Assert.Equal("3", Raiz(resposta).Descendants(ns + "IdentificacaoRps").Single().Element(ns + "Numero").Value);

			string desconhecido = ConsultaRps("4");

			Assert.Equal("E04", Raiz(desconhecido).Element(ns + "ListaMensagemRetorno").Element(ns + "MensagemRetorno").Element(ns + "Codigo").Value);
		}

		[Fact]
		public void ConsultarNfse_por_faixa_traz_a_primeira_nfse_ou_o_erro()
		{
			Emite("1");
			Emite("2");

			// Two NFSe exist in the range, yet exactly one CompNfse, number 1, is expected.
			string resposta = ConsultaFaixa("1", "2");

			Assert.Equal(ns + "ConsultarNfseFaixaResposta", Raiz(resposta).Name);
			Assert.Equal("1", Raiz(resposta).Element(ns + "ListaNfse").Elements(ns + "CompNfse").Single().Descendants(ns + "Numero").First().Value);

			// A range with no NFSe yields E04.
			string vazia = ConsultaFaixa("3", "10");

			Assert.Equal("E04", Raiz(vazia).Element(ns + "ListaMensagemRetorno").Element(ns + "MensagemRetorno").Element(ns + "Codigo").Value);
		}

		[Fact]
		public void CancelarNfse_assinado_cancela_uma_vez_e_recusa_de_novo()
		{
			Emite("1");

			string resposta = Cancela("1");

			Assert.Equal(ns + "CancelarNfseResposta", Raiz(resposta).Name);
			Assert.Equal("1", Valor(resposta, "Numero"));
			// The response carries exactly one XML-DSig Signature.
			Assert.Single(Raiz(resposta).Descendants(XName.Get("Signature", "http://www.w3.org/2000/09/xmldsig#")));

			// Cancelling the same NFSe a second time is refused with E79.
			string denovo = Cancela("1");

			Assert.Equal(ns + "CancelarNfseResposta", Raiz(denovo).Name);
			Assert.Equal("E79", Raiz(denovo).Element(ns + "ListaMensagemRetorno").Element(ns + "MensagemRetorno").Element(ns + "Codigo").Value);
		}
	}
}
