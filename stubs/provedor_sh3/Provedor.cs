// Stand-in for the municipality's NFS-e web service (ABRASF 2.02), written from what plugin_sh3
// sends and reads: an HTTP server that issues, finds and cancels NFS-e, kept while it runs.
// It takes the bare request document with a quoted SOAPAction header and answers a SOAP envelope
// whose <OperacaoResponse>/<outputXML> holds the reply document, escaped.
using System;
using System.Xml;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.Xml;

namespace provedor_sh3
{
	public class Provedor : IDisposable
	{
		const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
		readonly HttpListener listener = new HttpListener();
		readonly List<Nota> notas = new List<Nota>();

		class Nota
		{
			public string Cnpj;
			public string Rps;
			public int Numero;
			public string CompNfse;
			public bool Cancelada;
		}

		public static void Main(string[] args)
		{
			string prefixo = (args.Length > 0) ? args[0] : "http://127.0.0.1:8090/";
			new Provedor(prefixo);
			Console.WriteLine("provedor_sh3 atendendo em " + prefixo);
			Thread.Sleep(Timeout.Infinite);
		}

		public Provedor(string prefixo)
		{
			listener.Prefixes.Add(prefixo);
			listener.Start();
			new Thread(Atende) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Close();
		}

		void Atende()
		{
			while (true)
			{
				HttpListenerContext contexto;
				try
				{
					contexto = listener.GetContext();
				}
				catch (Exception)
				{
					return; // servidor parado
				}
				Responde(contexto);
			}
		}

		void Responde(HttpListenerContext contexto)
		{
			string acao = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
			string operacao = acao.Substring(acao.LastIndexOf('/') + 1);
			string resposta;
			try
			{
				XmlDocument pedido = new XmlDocument();
				pedido.PreserveWhitespace = true;
				pedido.XmlResolver = null;
				pedido.Load(contexto.Request.InputStream);
				lock (notas)
				{
					switch (operacao)
					{
						case "GerarNfse": resposta = GerarNfse(pedido); break;
						case "ConsultarNfsePorRps": resposta = ConsultarNfsePorRps(pedido); break;
						case "ConsultarNfsePorFaixa": resposta = ConsultarNfsePorFaixa(pedido); break;
						case "CancelarNfse": resposta = CancelarNfse(pedido); break;
						default: throw new NotSupportedException("SOAPAction desconhecida: " + acao);
					}
				}
				resposta = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
					+ "<" + operacao + "Response xmlns=\"http://nfse.abrasf.org.br\"><outputXML>" + SecurityElement.Escape(resposta) + "</outputXML></" + operacao + "Response>"
					+ "</soap:Body></soap:Envelope>";
			}
			catch (Exception ex)
			{
				contexto.Response.StatusCode = 500;
				resposta = ex.Message;
			}
			byte[] dados = Encoding.UTF8.GetBytes(resposta);
			contexto.Response.ContentType = "text/xml; charset=utf-8";
			contexto.Response.OutputStream.Write(dados, 0, dados.Length);
			contexto.Response.Close();
		}

		string GerarNfse(XmlDocument pedido)
		{
			if (!AssinaturaValida(pedido))
				return Erro("GerarNfseResposta", "E01", "Assinatura inválida.", "Assine o RPS com o certificado do prestador.");
			XmlNode inf = No(pedido, "InfDeclaracaoPrestacaoServico");
			string cnpj = Texto(No(inf, "Prestador"), "CpfCnpj");
			string rps = ChaveRps(No(inf, "IdentificacaoRps"));
			if (notas.Exists(n => n.Cnpj == cnpj && n.Rps == rps))
				return Erro("GerarNfseResposta", "E10", "RPS " + rps + " já informado.", "Envie um RPS com outro número.");

			Nota nota = new Nota { Cnpj = cnpj, Rps = rps, Numero = notas.Count + 1 };
			nota.CompNfse = "<CompNfse><Nfse versao=\"2.02\"><InfNfse Id=\"nfse" + nota.Numero + "\"><Numero>" + nota.Numero + "</Numero>"
				+ "<CodigoVerificacao>" + Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper() + "</CodigoVerificacao>"
				+ "<DataEmissao>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataEmissao>"
				+ "<DeclaracaoPrestacaoServico>" + inf.OuterXml + "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
			notas.Add(nota);
			return "<GerarNfseResposta xmlns=\"" + NAMESPACE + "\"><ListaNfse>" + nota.CompNfse + "</ListaNfse></GerarNfseResposta>";
		}

		string ConsultarNfsePorRps(XmlDocument pedido)
		{
			string cnpj = Texto(No(pedido, "Prestador"), "CpfCnpj");
			string rps = ChaveRps(No(pedido, "IdentificacaoRps"));
			Nota nota = notas.Find(n => n.Cnpj == cnpj && n.Rps == rps);
			if (nota == null)
				return Erro("ConsultarNfseRpsResposta", "E04", "RPS " + rps + " não encontrado.", "Confira o número, a série e o tipo do RPS.");
			return "<ConsultarNfseRpsResposta xmlns=\"" + NAMESPACE + "\">" + nota.CompNfse + "</ConsultarNfseRpsResposta>";
		}

		string ConsultarNfsePorFaixa(XmlDocument pedido)
		{
			string cnpj = Texto(No(pedido, "Prestador"), "CpfCnpj");
			long inicial = long.Parse(Texto(pedido, "NumeroNfseInicial"));
			long final = long.Parse(Texto(pedido, "NumeroNfseFinal"));
			string lista = string.Concat(notas.Where(n => n.Cnpj == cnpj && n.Numero >= inicial && n.Numero <= final).Select(n => n.CompNfse));
			if (lista == "")
				return Erro("ConsultarNfseFaixaResposta", "E04", "Nenhuma NFS-e de " + inicial + " a " + final + ".", "Confira a faixa e o prestador.");
			return "<ConsultarNfseFaixaResposta xmlns=\"" + NAMESPACE + "\"><ListaNfse>" + lista + "</ListaNfse></ConsultarNfseFaixaResposta>";
		}

		string CancelarNfse(XmlDocument pedido)
		{
			if (!AssinaturaValida(pedido))
				return Erro("CancelarNfseResposta", "E01", "Assinatura inválida.", "Assine o pedido com o certificado do prestador.");
			XmlNode identificacao = No(pedido, "IdentificacaoNfse");
			string cnpj = Texto(identificacao, "CpfCnpj");
			long numero = long.Parse(Texto(identificacao, "Numero"));
			Nota nota = notas.Find(n => n.Cnpj == cnpj && n.Numero == numero);
			if (nota == null)
				return Erro("CancelarNfseResposta", "E78", "NFS-e " + numero + " não encontrada.", "Confira o número da NFS-e.");
			if (nota.Cancelada)
				return Erro("CancelarNfseResposta", "E79", "NFS-e " + numero + " já cancelada.", "Confira o número da NFS-e.");
			nota.Cancelada = true;
			return "<CancelarNfseResposta xmlns=\"" + NAMESPACE + "\"><RetCancelamento><NfseCancelamento><Confirmacao>" + No(pedido, "Pedido").OuterXml
				+ "<DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
		}

		/// <summary>
		/// Sem assinatura o pedido passa; com ela, só quando SignedXml a confere.
		/// </summary>
		static bool AssinaturaValida(XmlDocument pedido)
		{
			XmlNodeList assinaturas = pedido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
			if (assinaturas.Count == 0)
				return true;
			SignedXml signedXml = new SignedXml(pedido);
			signedXml.LoadXml((XmlElement)assinaturas[0]);
			return signedXml.CheckSignature();
		}

		static string Erro(string raiz, string codigo, string mensagem, string correcao)
		{
			return "<" + raiz + " xmlns=\"" + NAMESPACE + "\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + SecurityElement.Escape(mensagem)
				+ "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno></ListaMensagemRetorno></" + raiz + ">";
		}

		static string ChaveRps(XmlNode identificacaoRps)
		{
			return Texto(identificacaoRps, "Numero") + "." + Texto(identificacaoRps, "Serie") + "." + Texto(identificacaoRps, "Tipo");
		}

		static XmlNode No(XmlNode pai, string nome)
		{
			return pai.SelectSingleNode(".//*[local-name()='" + nome + "']");
		}

		static string Texto(XmlNode pai, string nome)
		{
			return No(pai, nome).InnerText.Trim();
		}
	}
}
