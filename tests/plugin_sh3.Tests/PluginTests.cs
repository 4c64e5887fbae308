/*
 * Unit tests for plugin_sh3 that need no running provider. They check how a Beltaro lot is
 * converted into the ABRASF types RPS by RPS, how a lot protocol is split back into RPS number,
 * series and type, and that the synchronous send and a schema-invalid lot return without reaching
 * the network. The URLs point at loopback port 1.
 */
using System;
using System.Xml.Linq;
using System.Xml.Schema;
using nfsecomum;
using nfse_sh3;
using Xunit;

namespace plugin_sh3.Tests
{
	public class PluginTests
	{
		/// <summary>
		/// Responses are qualified in this namespace, so element lookups without it would find
		/// nothing.
		/// </summary>
		static readonly XNamespace ns = "http://www.abrasf.org.br/nfse.xsd";
		readonly plugins.plugin_sh3 plugin = new plugins.plugin_sh3();

		[Fact]
		public void ConverteEnviarLoteRpsEnvio_converte_cada_rps_com_as_regras_de_servico_e_pais()
		{
			// The lot holds two RPS; the first number is padded with spaces and zeros and is
			// expected back as "42".
			BeltaroEnviarLoteRpsEnvio envio = Envelopes.Lote(" 00042 ", "43");
			// Retained ISS on the first RPS must come out as ResponsavelRetencao 1 with its
			// Specified flag set. The second RPS, with ExigibilidadeISS 4, gets neither
			// ResponsavelRetencao nor MunicipioIncidencia.
			envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.IssRetido = 1;
			envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 4;
			// Complements pair with RPS by index. With no CodigoPais, Servico gets "1058" and the
			// Tomador country stays null. "0132" is kept on Servico and reaches the Tomador
			// address as "132".
			envio.ComplementoServicos = new[]
			{
				new ComplementoServico { Servico = new nfsetipos.tcDadosServico() },
				new ComplementoServico { Servico = new nfsetipos.tcDadosServico { CodigoPais = "0132" } },
			};

			EnviarLoteRpsEnvio lote = plugin.ConverteEnviarLoteRpsEnvio(envio);

			Assert.Equal(2, lote.LoteRps.ListaRps.Length);
			tcInfDeclaracaoPrestacaoServico primeiro = lote.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
			tcInfDeclaracaoPrestacaoServico segundo = lote.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico;
			Assert.Equal("42", primeiro.Rps.IdentificacaoRps.Numero);
			Assert.Equal("43", segundo.Rps.IdentificacaoRps.Numero);
			Assert.True(primeiro.Servico.ResponsavelRetencaoSpecified);
			Assert.Equal(1, primeiro.Servico.ResponsavelRetencao);
			Assert.False(segundo.Servico.ResponsavelRetencaoSpecified);
			Assert.True(primeiro.Servico.MunicipioIncidenciaSpecified);
			Assert.Equal(3550308, primeiro.Servico.MunicipioIncidencia);
			Assert.False(segundo.Servico.MunicipioIncidenciaSpecified);
			Assert.Equal("1058", primeiro.Servico.CodigoPais);
			Assert.Null(primeiro.Tomador.Endereco.CodigoPais);
			Assert.Equal("0132", segundo.Servico.CodigoPais);
			Assert.Equal("132", segundo.Tomador.Endereco.CodigoPais);
		}

		[Fact]
		public void Consulta_de_lote_leva_o_prestador_e_le_o_protocolo_como_numero_serie_tipo()
		{
			// The same protocol goes unchanged into the lot query, and is split on its dots for
			// the RPS query: "123" number, "A" series, 1 type.
			BeltaroConsultarLoteRpsEnvio envio = new BeltaroConsultarLoteRpsEnvio { ConsultarLoteRpsEnvio = new nfsetipos.ConsultarLoteRpsEnvio { Prestador = Envelopes.Prestador(), Protocolo = "123.A.1" } };

			ConsultarLoteRpsEnvio lote = plugin.ConverteConsultarLoteRpsEnvio(envio);
			ConsultarNfseRpsEnvio rps = plugin.ConverteConsultarNfseRpsLoteEnvio(envio);

			Assert.Equal(Envelopes.CNPJ, lote.Prestador.CpfCnpj.Item);
			Assert.Equal(ItemChoiceType.Cnpj, lote.Prestador.CpfCnpj.ItemElementName);
			Assert.Equal("123.A.1", lote.Protocolo);
			Assert.Equal("123", rps.IdentificacaoRps.Numero);
			Assert.Equal("A", rps.IdentificacaoRps.Serie);
			Assert.Equal(1, rps.IdentificacaoRps.Tipo);
		}

		[Fact]
		public void EnviarLoteRpsSincrono_responde_operacao_nao_implementada()
		{
			string resposta = null;

			// The operation is answered locally with an ABRASF error response naming it.
			plugin.BeltaroEnviarLoteRpsSincrono(Envelopes.Lote("1"), "http://127.0.0.1:1/", null, 3, 1000, ref resposta);

			XElement raiz = XDocument.Parse(resposta).Root;
			Assert.Equal(ns + "EnviarLoteRpsSincronoResposta", raiz.Name);
			Assert.Contains("EnviarLoteRpsSincrono", raiz.Element(ns + "ListaMensagemRetorno").Element(ns + "MensagemRetorno").Element(ns + "Mensagem").Value);
		}

		[Fact]
		public void retornaCompNfse_sem_o_arquivo_do_lote_da_erro_99()
		{
			// A protocol with no saved lot sets the error flag and returns a message with code 99.
			string falta = plugin.retornaCompNfse("nao_existe", out _, out _, out bool erroFalta);

			Assert.True(erroFalta);
			Assert.Contains("<Codigo>99</Codigo>", falta);
		}

		[Fact]
		public void EnviarLoteRps_sem_Discriminacao_e_recusado_pelo_xsd_antes_do_envio()
		{
			BeltaroEnviarLoteRpsEnvio envio = Envelopes.Lote("1");
			envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = null;
			string resposta = null;

			// Nothing listens on port 1, so the test passes only if XSD validation throws before
			// any post; resposta stays null.
			XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() => plugin.BeltaroEnviarLoteRps(envio, "http://127.0.0.1:1/", null, ref resposta));

			Assert.Contains("Discriminacao", erro.Message);
			Assert.Null(resposta);
		}
	}
}
