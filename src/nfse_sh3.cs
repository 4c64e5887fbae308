// Tipos do provedor no layout ABRASF 2.02 (namespace http://www.abrasf.org.br/nfse.xsd), com os
// membros que o plugin_sh3 usa. XmlSerializer os escreve na ordem do nfse_sh3.xsd.
using System;
using System.Xml.Serialization;

namespace nfse_sh3
{
	/// <summary>
	/// IncludeInSchema = false keeps the enum out of generated schemas. Its member names must stay
	/// equal to the element names on tcCpfCnpj.Item, since XmlSerializer maps each value to the
	/// element of that name.
	/// </summary>
	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
	public enum ItemChoiceType
	{
		Cnpj,
		Cpf,
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcCpfCnpj
	{
		/// <summary>
		/// Only one of the two elements is written: the one ItemElementName names, so Item
		/// "11222333000181" with Cnpj gives &lt;Cnpj&gt;11222333000181&lt;/Cnpj&gt;. Left unset,
		/// ItemElementName is 0 (Cnpj), so a CPF stored without setting it comes out as
		/// &lt;Cnpj&gt;. Reading sets ItemElementName from the element found.
		/// </summary>
		[XmlElement("Cnpj", typeof(string))]
		[XmlElement("Cpf", typeof(string))]
		[XmlChoiceIdentifier("ItemElementName")]
		public string Item;
		[XmlIgnore]
		public ItemChoiceType ItemElementName;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
	public class GerarNfseEnvio
	{
		/// <summary>
		/// Carries a single RPS rather than a lot; the provedor_sh3 stub's GerarNfse reads the
		/// InfDeclaracaoPrestacaoServico found inside it.
		/// </summary>
		public tcDeclaracaoPrestacaoServico Rps;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
	public class EnviarLoteRpsEnvio
	{
		public tcLoteRps LoteRps;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcLoteRps
	{
		[XmlAttribute]
		public string Id;
		[XmlAttribute]
		public string versao;
		public string NumeroLote;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		/// <summary>
		/// Written as stored; nothing here keeps it equal to the length of ListaRps.
		/// </summary>
		public int QuantidadeRps;
		/// <summary>
		/// Each entry is written as an &lt;Rps&gt; inside &lt;ListaRps&gt;; with IsNullable = false
		/// a null entry is left out instead of being written with xsi:nil.
		/// </summary>
		[XmlArrayItem("Rps", IsNullable = false)]
		public tcDeclaracaoPrestacaoServico[] ListaRps;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcDeclaracaoPrestacaoServico
	{
		public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcInfDeclaracaoPrestacaoServico
	{
		public tcInfRps Rps;
		/// <summary>
		/// DataType = "date" writes only the day, in yyyy-MM-dd form, so the time of day is lost;
		/// an unset field gives the day of DateTime.MinValue.
		/// </summary>
		[XmlElement(DataType = "date")]
		public DateTime Competencia;
		public tcDadosServico Servico;
		public tcIdentificacaoPrestador Prestador;
		public tcDadosTomador Tomador;
		/// <summary>
		/// An empty class: a non-null value writes an empty &lt;Intermediario/&gt;, and a null one
		/// writes nothing.
		/// </summary>
		public tcDadosIntermediario Intermediario;
		public sbyte RegimeEspecialTributacao;
		/// <summary>
		/// XmlSerializer writes RegimeEspecialTributacao only while this flag is true, and sets the
		/// flag when it reads the element; the same holds for every ...Specified field in this
		/// file. At its default, false, the value is dropped even if it was assigned.
		/// </summary>
		[XmlIgnore]
		public bool RegimeEspecialTributacaoSpecified;
		/// <summary>
		/// Value-type fields without a Specified flag, such as this one, are always written, as 0
		/// when never set.
		/// </summary>
		public sbyte OptanteSimplesNacional;
		public sbyte IncentivoFiscal;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcDadosIntermediario
	{
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcInfRps
	{
		[XmlAttribute]
		public string Id;
		public tcIdentificacaoRps IdentificacaoRps;
		[XmlElement(DataType = "date")]
		public DateTime DataEmissao;
		public sbyte Status;
		/// <summary>
		/// Reference-type fields left null, such as RpsSubstituido, are omitted.
		/// </summary>
		public tcIdentificacaoRps RpsSubstituido;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcIdentificacaoRps
	{
		public string Numero;
		public string Serie;
		public sbyte Tipo;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcDadosServico
	{
		public tcValoresDeclaracaoServico Valores;
		public sbyte IssRetido;
		public sbyte ResponsavelRetencao;
		[XmlIgnore]
		public bool ResponsavelRetencaoSpecified;
		public string ItemListaServico;
		public int CodigoCnae;
		[XmlIgnore]
		public bool CodigoCnaeSpecified;
		public string CodigoTributacaoMunicipio;
		public string Discriminacao;
		public int CodigoMunicipio;
		public string CodigoPais;
		public sbyte ExigibilidadeISS;
		public int MunicipioIncidencia;
		[XmlIgnore]
		public bool MunicipioIncidenciaSpecified;
		public string NumeroProcesso;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcValoresDeclaracaoServico
	{
		/// <summary>
		/// Decimals are written in the invariant culture and keep their scale: 100m gives 100 and
		/// 100.50m gives 100.50.
		/// </summary>
		public decimal ValorServicos;
		public decimal ValorDeducoes;
		[XmlIgnore]
		public bool ValorDeducoesSpecified;
		public decimal ValorPis;
		[XmlIgnore]
		public bool ValorPisSpecified;
		public decimal ValorCofins;
		[XmlIgnore]
		public bool ValorCofinsSpecified;
		public decimal ValorInss;
		[XmlIgnore]
		public bool ValorInssSpecified;
		public decimal ValorIr;
		[XmlIgnore]
		public bool ValorIrSpecified;
		public decimal ValorCsll;
		[XmlIgnore]
		public bool ValorCsllSpecified;
		public decimal OutrasRetencoes;
		[XmlIgnore]
		public bool OutrasRetencoesSpecified;
		public decimal ValorIss;
		[XmlIgnore]
		public bool ValorIssSpecified;
		public decimal Aliquota;
		[XmlIgnore]
		public bool AliquotaSpecified;
		public decimal DescontoIncondicionado;
		[XmlIgnore]
		public bool DescontoIncondicionadoSpecified;
		public decimal DescontoCondicionado;
		[XmlIgnore]
		public bool DescontoCondicionadoSpecified;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcIdentificacaoPrestador
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcDadosTomador
	{
		public tcIdentificacaoTomador IdentificacaoTomador;
		public string RazaoSocial;
		public tcEndereco Endereco;
		public tcContato Contato;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcIdentificacaoTomador
	{
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcEndereco
	{
		public string Endereco;
		public string Numero;
		public string Complemento;
		public string Bairro;
		public int CodigoMunicipio;
		[XmlIgnore]
		public bool CodigoMunicipioSpecified;
		public string Uf;
		/// <summary>
		/// A string here, while the host type nfsetipos.tcEndereco keeps CodigoPais as an int with
		/// CodigoPaisSpecified; a null string omits the element.
		/// </summary>
		public string CodigoPais;
		public string Cep;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcContato
	{
		public string Telefone;
		public string Email;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
	public class ConsultarLoteRpsEnvio
	{
		public tcIdentificacaoPrestador Prestador;
		public string Protocolo;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
	public class ConsultarNfseRpsEnvio
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public tcIdentificacaoPrestador Prestador;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
	public class ConsultarNfseFaixaEnvio
	{
		public tcIdentificacaoPrestador Prestador;
		public ConsultarNfseFaixaEnvioFaixa Faixa;
		/// <summary>
		/// Always written, as 0 when never set.
		/// </summary>
		public int Pagina;
	}

	/// <summary>
	/// AnonymousType makes Faixa's content an unnamed type nested under ConsultarNfseFaixaEnvio
	/// rather than a named schema type.
	/// </summary>
	[XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class ConsultarNfseFaixaEnvioFaixa
	{
		/// <summary>
		/// Kept as strings; the provedor_sh3 stub parses both with long.Parse, so a non-numeric
		/// value makes it answer with status 500.
		/// </summary>
		public string NumeroNfseInicial;
		public string NumeroNfseFinal;
	}

	[XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
	public class CancelarNfseEnvio
	{
		public tcPedidoCancelamento Pedido;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcPedidoCancelamento
	{
		public tcInfPedidoCancelamento InfPedidoCancelamento;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcInfPedidoCancelamento
	{
		[XmlAttribute]
		public string Id;
		public tcIdentificacaoNfse IdentificacaoNfse;
		public sbyte CodigoCancelamento;
		/// <summary>
		/// Unlike nfsetipos.tcInfPedidoCancelamento, which has no such flag, this type writes
		/// CodigoCancelamento only when this field is set to true.
		/// </summary>
		[XmlIgnore]
		public bool CodigoCancelamentoSpecified;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcIdentificacaoNfse
	{
		public string Numero;
		public tcCpfCnpj CpfCnpj;
		public string InscricaoMunicipal;
		public int CodigoMunicipio;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcInfNfse
	{
		[XmlAttribute]
		public string Id;
		public string Numero;
		public string CodigoVerificacao;
		/// <summary>
		/// Has no DataType, so it is read as a full dateTime, such as the yyyy-MM-ddTHH:mm:ss text
		/// the provedor_sh3 stub writes.
		/// </summary>
		public DateTime DataEmissao;
		public tcValoresNfse ValoresNfse;
		public decimal ValorCredito;
		[XmlIgnore]
		public bool ValorCreditoSpecified;
		/// <summary>
		/// The prestador's address comes nested in PrestadorServico/Endereco here, whereas
		/// nfsetipos.tcInfNfse holds it directly in EnderecoPrestadorServico.
		/// </summary>
		public tcDadosPrestador PrestadorServico;
		public tcIdentificacaoOrgaoGerador OrgaoGerador;
		public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcValoresNfse
	{
		public decimal BaseCalculo;
		[XmlIgnore]
		public bool BaseCalculoSpecified;
		public decimal Aliquota;
		[XmlIgnore]
		public bool AliquotaSpecified;
		public decimal ValorIss;
		[XmlIgnore]
		public bool ValorIssSpecified;
		/// <summary>
		/// Always written, even when 0.
		/// </summary>
		public decimal ValorLiquidoNfse;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcDadosPrestador
	{
		public tcEndereco Endereco;
	}

	[XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
	public class tcIdentificacaoOrgaoGerador
	{
		public int CodigoMunicipio;
		public string Uf;
	}
}
