/*
 * Builds the host-side nfsetipos request objects that the plug-in tests pass in, all for one
 * prestador whose CNPJ and inscrição come from the same constant and helpers. Lote makes one fully
 * filled RPS per number given and wraps the lot in a BeltaroEnviarLoteRpsEnvio. CpfCnpj, Prestador
 * and Rps are shared, so later query and cancel envelopes can carry the same identifying data as
 * what was sent.
 */
using System;
using nfsecomum;

namespace plugin_sh3.Tests
{
	/// <summary>
	/// Envelopes do integrador com um prestador e RPS de série A, tipo 1.
	/// </summary>
	static class Envelopes
	{
		/// <summary>
		/// Shared by the lot and every prestador built here, so a service that matches by CNPJ,
		/// such as the provedor_sh3 stub, finds what was sent.
		/// </summary>
		public const string CNPJ = "11222333000181";

		/// <summary>
		/// QuantidadeRps follows the number of arguments, so Lote() gives an empty ListaRps and 0.
		/// Each RPS Id is "rps" plus the trimmed number, while Numero keeps the number untrimmed:
		/// Lote("1", " 2") gives Ids rps1 and rps2 with Numeros "1" and " 2".
		/// </summary>
		public static BeltaroEnviarLoteRpsEnvio Lote(params string[] numerosRps)
		{
			nfsetipos.tcLoteRps lote = new nfsetipos.tcLoteRps { Id = "lote1", versao = "2.02", NumeroLote = "1", CpfCnpj = CpfCnpj(CNPJ), InscricaoMunicipal = "12345", QuantidadeRps = numerosRps.Length };
			lote.ListaRps = Array.ConvertAll(numerosRps, numero => new nfsetipos.tcDeclaracaoPrestacaoServico
			{
				InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico
				{
					Rps = new nfsetipos.tcInfRps { Id = "rps" + numero.Trim(), IdentificacaoRps = Rps(numero), DataEmissao = new DateTime(2021, 5, 19), Status = 1 },
					Competencia = new DateTime(2021, 5, 19),
					Servico = new nfsetipos.tcDadosServico
					{
						Valores = new nfsetipos.tcValoresDeclaracaoServico { ValorServicos = 100m },
						IssRetido = 2,
						ItemListaServico = "01.01",
						Discriminacao = "Desenvolvimento de sistemas",
						CodigoMunicipio = 3550308,
						ExigibilidadeISS = 1,
					},
					Prestador = Prestador(),
					Tomador = new nfsetipos.tcDadosTomador
					{
						IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador { CpfCnpj = new nfsetipos.tcCpfCnpj { Item = "12345678909", ItemElementName = nfsetipos.ItemChoiceType.Cpf } },
						RazaoSocial = "Tomador de teste",
						Endereco = new nfsetipos.tcEndereco { Endereco = "Rua A", Numero = "10", Bairro = "Centro", CodigoMunicipio = 3550308, CodigoMunicipioSpecified = true, Uf = "SP", CodigoPais = 132, Cep = "01001000" },
					},
					OptanteSimplesNacional = 2,
					IncentivoFiscal = 2,
				},
			});
			return new BeltaroEnviarLoteRpsEnvio { EnviarLoteRpsEnvio = new nfsetipos.EnviarLoteRpsEnvio { LoteRps = lote } };
		}

		public static nfsetipos.tcCpfCnpj CpfCnpj(string cnpj)
		{
			// ItemElementName Cnpj makes the value serialize as a <Cnpj> element.
			return new nfsetipos.tcCpfCnpj { Item = cnpj, ItemElementName = nfsetipos.ItemChoiceType.Cnpj };
		}

		public static nfsetipos.tcIdentificacaoPrestador Prestador()
		{
			return new nfsetipos.tcIdentificacaoPrestador { CpfCnpj = CpfCnpj(CNPJ), InscricaoMunicipal = "12345" };
		}

		public static nfsetipos.tcIdentificacaoRps Rps(string numero)
		{
			return new nfsetipos.tcIdentificacaoRps { Numero = numero, Serie = "A", Tipo = 1 };
		}
	}
}
