/*
 * Converts the host's generic NFS-e request objects into this provider's serializable types, sends
 * them as raw HTTP POSTs and rewrites the provider's replies into the generic response XML placed
 * in each ref resposta. Every Beltaro operation follows the same path: a Converte method builds
 * the request, XmlSerializer turns it into text, the lot send and cancel may sign it through
 * AssinadorXml, and ValidadorXml checks it against nfse_sh3.xsd. transmite then posts it,
 * retiraSOAP unwraps the payload, and the result is either a CompNfse rebuilt by MontaCompNfse or
 * a list of MensagemRetorno entries. A lot send is carried out as a direct generation of its first
 * RPS. The plugin builds its own protocol "numero.serie.tipo" and writes the rebuilt CompNfse to
 * lotes\<protocolo>; a later lot query splits that protocol back into a query by RPS. State shared
 * between calls is limited to the process-wide ServicePointManager settings and the files in the
 * lotes folder.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Data;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;

using nfsecomum;
using nfse_sh3;

namespace plugins
{
	/// <summary>
	/// Holds no instance fields, so every public method works only from its arguments, the static
	/// ServicePointManager configuration and the lotes folder, and each call can be made on its
	/// own.
	/// </summary>
	public class plugin_sh3 : nfsecomum.IPluginSolucao
	{
		/// <summary>
		/// Value that Versao reports to the host through its ref parameter.
		/// </summary>
		const string VERSAONOVA = "3"; 
		/// <summary>
		/// Only written to the log at the start of each operation, so the log shows which build
		/// handled a call.
		/// </summary>
		const string VERSAO = "v3 19/05/2021";
		/// <summary>
		/// Root namespace handed to ValidaXML, and the same default namespace the hand-built
		/// responses below declare on their root elements.
		/// </summary>
		const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
		const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.02\"><versaoDados>2.02</versaoDados></cabecalho>";
		
		/// <summary>
		/// Always answers "3" and does nothing else.
		/// </summary>
		public void Versao(ref string versao)
		{
			versao = VERSAONOVA;
			return;
		}
		/// <summary>
		/// Assigns fixed production and homologation endpoint addresses; nothing in this class
		/// reads them back, since each operation receives its own url argument.
		/// </summary>
		public void RetornaURLs(ref string producao, ref string homologacao)
		{
			producao = "https://nfse.MUNICIPIO.UF.gov.br/soap/";
			homologacao = "https://homologa.nfse.MUNICIPIO.UF.gov.br/soap/";
		}

		/// <summary>
		/// Installed as the process-wide server certificate callback: it logs the server
		/// certificate's subject and accepts the certificate only when SslPolicyErrors is None, so
		/// a name mismatch, a chain error or a missing certificate makes the TLS handshake fail and
		/// the request throw.
		/// </summary>
		private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			Log.WriteLine("Validando certificado: " + certificate.GetName());
			
			return sslPolicyErrors == SslPolicyErrors.None;
		}
		
		/// <summary>
		/// Sends only the first RPS of the lot as a direct generation request, and on success
		/// answers with an invented protocol while storing the rebuilt CompNfse under that protocol
		/// for the later lot query. On provider errors it answers with the collected messages
		/// instead.
		/// </summary>
		public void BeltaroEnviarLoteRps(
			BeltaroEnviarLoteRpsEnvio  envio,                        // [in] lote de RPSs a ser enviado
			string url,                           // [in] URL do web service
			X509Certificate2 certificado,         // [in] certificado do contribuinte
			ref string resposta)                  // [out] resposta do provedor, em caso de falha na transmissão. \
			{
			Log.WriteLine("plugin_sh3 BeltaroEnviarLoteRps " + VERSAO);
			
			// Converte BeltaroEnviarLoteRpsEnvio (objeto genérico) para tipo específico
			GerarNfseEnvio envioConvertido = ConverteGerarNfseEnvio(envio);
			// 512000 is only the initial capacity; the MemoryStream grows if the serialized text
			// is larger, and its Length is cast to Int32 below.
			Stream stream = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(envioConvertido.GetType());
			x.Serialize(stream, envioConvertido);
			// Serialize leaves the position at the end of the stream, so without this rewind the
			// Read below would copy no bytes.
			stream.Seek(0, SeekOrigin.Begin);
			Byte[] Data = new Byte[stream.Length];
			// A single Read is enough here because a MemoryStream returns every requested byte
			// that is available.
			stream.Read(Data,0,(Int32)stream.Length);
			string StringXML = System.Text.Encoding.UTF8.GetString(Data);

			Log.WriteLine("ENVIO convertido\r\n" + StringXML);
			// These are exact-text replacements that strip the xsi and xsd declarations
			// XmlSerializer puts on the root element, plus the XML declaration, so the document
			// that is signed and posted carries only the default namespace; if the serializer's
			// output differs by even a space, the Replace has no effect.
			StringXML = StringXML.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" ", "");
			StringXML = StringXML.Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" ", "");
			StringXML = StringXML.Replace("<?xml version=\"1.0\"?>", "");
			
			// This XmlDocument is what gets signed, validated and posted, so its OuterXml rather
			// than the text above becomes the request body.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(StringXML);
			
			// Without a certificate the request skips signing but is still validated and sent.
			if (certificado != null)
			{
				Log.WriteLine("certificado versao:" + certificado.Version);
				Log.WriteLine("certificado expira:"+certificado.GetExpirationDateString());
				
				// Signs the Rps element located by its Id attribute, starting from
				// InfDeclaracaoPrestacaoServico; doc is passed by ref, so the signer may hand back
				// a different instance, which is why OuterXml is read from doc afterwards.
				AssinadorXml.AssinaXML(
					certificado,  // [in]         certificado a ser usado na assinatura
					"Rps",        // [in]         tag a ser assinada (se vazio assina o documento inteiro)
					"Id",         // [in]         nome do atributo identificador
					"InfDeclaracaoPrestacaoServico",         // [in]         atributo a partir de onde assinar
					ref doc);
			}
			
			// Read after signing so the posted text contains the signature; when nothing was
			// signed this is just the stripped serialization.
			StringXML = doc.OuterXml;
			Log.WriteLine("ENVIO assinado\r\n" + StringXML);
			// Validation runs on the signed document, so the schema must accept the signature
			// elements; what happens on an invalid document is decided inside ValidadorXml.
			ValidadorXml.ValidaXML(
				NAMESPACE, // [in]         namespace da marcação raiz
				"nfse_sh3.xsd",  // [in]         documento XSD
				doc);          // [in]         documento a ser validado
			
			Log.WriteLine("XML Validado");
			
			// Cria uma instância do Web Service do provedor apontando para o endpoint original
			proxy_sh3_soap.NfseWSService svc = new proxy_sh3_soap.NfseWSService();
			svc.Url = url;

			// Ajusta as configurações de comunicação
			ServicePointManager.Expect100Continue = false;
			// ServicePointManager settings are static for the whole process, so Expect100Continue
			// off and TLS 1.2 also apply to the HttpWebRequest created in transmite and to any
			// other request the host makes afterwards.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			// Only a URL starting with lowercase "https" installs the callback; assigning it
			// replaces any callback set earlier in the process.
			if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
				svc.ClientCertificates.Add(certificado);
			}

			// The lot send is posted under the GerarNfse action, which matches the GerarNfseEnvio
			// body built above.
			string soapAction = "http://nfse.abrasf.org.br/GerarNfse";
			// transmite returns the raw reply text; an HTTP error status surfaces as a
			// WebException that leaves this method without setting a response.
			resposta = transmite(url, certificado, soapAction, StringXML);
			Log.WriteLine("RESPOSTA\r\n" + resposta);
			// After unwrapping, resposta holds the provider's payload; if no known wrapper element
			// was found it is empty and the LoadXml below throws.
			resposta = retiraSOAP(resposta);

			doc = new XmlDocument();
			// A null XmlResolver keeps the parser from fetching external DTDs or entities
			// referenced by the provider's reply.
			doc.XmlResolver = null;
			doc.LoadXml(resposta);

			//Verifica se Teve Nota Gerada
			XmlNodeList lstCompNfse = doc.GetElementsByTagName("CompNfse", "*");

			// Success is decided only by the presence of a CompNfse element in any namespace
			// anywhere in the payload.
			if (lstCompNfse != null && lstCompNfse.Count>0)
			{
				// MontaCompNfse parses the unwrapped payload again; the lot's CpfCnpj selects the
				// number-format parameter it checks.
				string CompNfse = this.MontaCompNfse(resposta,envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item);
				// Local time without an offset, formatted as a plain xs:dateTime.
				string DataRecebimento = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

				string NumeroNota="";
				lstCompNfse = doc.GetElementsByTagName("Numero", "*");

				if (lstCompNfse != null && lstCompNfse.Count>0)
				{
					if(!Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
					{
						NumeroNota = Funcoes.FunGenericas.retornaNumeroNfse(lstCompNfse[0].InnerText);
					}else
						NumeroNota = lstCompNfse[0].InnerText;
				}

				// The protocol is taken from the first RPS, which is the only one that was sent.
				string serie = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
				// int.Parse drops leading zeros and surrounding spaces, so the protocol matches
				// the numbers the converters send; a non-numeric Numero throws a FormatException.
				string numero =  int.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString();
				string tipo = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString();
				
				// Example: Numero "00012", Serie "A" and Tipo 1 give "12.A.1";
				// ConverteConsultarNfseRpsLoteEnvio later splits this on dots, so a series that
				// contains a dot would not survive the round trip.
				string protocolo = numero + "." + serie + "." + tipo;
				// NumeroLote and the protocol are concatenated without escaping, so they must not
				// contain XML markup characters.
				resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
					+"<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>"
					+"<DataRecebimento>" + DataRecebimento + "</DataRecebimento>"
					+"<Protocolo>" + protocolo + "</Protocolo>"
					+"</EnviarLoteRpsResposta>";
				// The tomador's identification or its CpfCnpj may be absent; in that case an empty
				// string is appended below.
				nfsetipos.tcIdentificacaoTomador idTomador = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador;
				// Writes a single line, the CompNfse immediately followed by the tomador CPF/CNPJ,
				// to lotes\<protocolo>; retornaCompNfse splits that line at "</CompNfse>". Sending
				// the same RPS again overwrites the file.
				GravaRetornoConsultarLote(CompNfse + ((idTomador != null && idTomador.CpfCnpj != null) ? idTomador.CpfCnpj.Item : ""), protocolo);
				
			}
			else
			{
				// When the payload has neither CompNfse nor MensagemRetorno, resposta keeps the
				// unwrapped provider text as it is.
				string strErro ="";
				XmlNodeList lstErros = doc.GetElementsByTagName("MensagemRetorno", "*");
				if (lstErros != null && lstErros.Count>0)
				{
					XmlNodeList lstRets = doc.GetElementsByTagName("MensagemRetorno", "*");
					Log.WriteLine("MensagemRetorno:" + lstRets.Count + "|" + lstRets[0].InnerText);
					if (lstRets != null && lstRets.Count>0)
					{
						// Every MensagemRetorno in the payload, in document order, becomes one
						// entry in the generic error list.
						for(int i=0;i<lstRets.Count;i++)
						{
							XmlNode tmp = lstRets[i];
							Log.WriteLine("erro:" + tmp.InnerText);
							string cod = "";
							string mensagem = "";
							// Only direct children are read, matched by local name so any prefix
							// is ignored; if a child repeats, the last one wins, and a missing
							// child leaves an empty string.
							foreach(XmlNode nd in tmp.ChildNodes)
							{
								if(nd.LocalName.Equals("Codigo"))
									cod = nd.InnerText;
								else if(nd.LocalName.Equals("Mensagem"))
									mensagem = nd.InnerText;
							}
							// Mensagem is escaped with SecurityElement.Escape (&, <, >, quotes),
							// while Codigo is only trimmed and inserted as is; the Correcao text
							// is fixed.
							strErro = strErro + "<MensagemRetorno><Codigo>" + cod.Trim() + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(mensagem) +"</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>";
						}// fim FOR
					}// fim IF lstRets != null && lstRets.Count>0
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
						+ "<ListaMensagemRetorno>"
						+ strErro
						+ "</ListaMensagemRetorno>"
						+ "</EnviarLoteRpsResposta>";
				} // fim IF lstErros != null && lstErros.Count>0
			} // fim If verificação se deu certo
		}
		
		/// <summary>
		/// Performs no request: it logs the call and puts into resposta whatever
		/// Rotinas.OperacaoNaoImplementada returns for this operation name, ignoring the lot, URL,
		/// certificate, tentativas and intervalo.
		/// </summary>
		public void BeltaroEnviarLoteRpsSincrono(
			BeltaroEnviarLoteRpsEnvio  envio,                        // [in] lote de RPSs a ser enviado
			string url,                           // [in] URL do web service
			X509Certificate2 certificado,         // [in] certificado do contribuinte
			int tentativas,                       // [in] quantidade de consultas que serão realizadas, caso com
			//      o processamento assíncrono do lote
			int intervalo,                        // [in] intervalo (em milissegundos) entre cada consulta
			ref string resposta)                  // [out] resposta do provedor, em caso de falha na transmissão ou
			//      processamento assíncrono do lote
			{
			Log.WriteLine("plugin_sh3 BeltaroEnviarLoteRpsSincrono " + VERSAO);
			resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
		}
		
		/// <summary>
		/// A lot query is answered through a query by RPS, using the protocol built by
		/// BeltaroEnviarLoteRps.
		/// </summary>
		public void BeltaroConsultarLoteRps(
			BeltaroConsultarLoteRpsEnvio envio,                        // [in] objeto com dados do XML de envio
			string url,                           // [in] URL do web service
			X509Certificate2 certificado,         // [in] certificado do contribuinte
			ref string resposta)                  // [out] resposta do provedor, em caso de falha na transmissão. \
			{
			// The Protocolo in envio must have the "numero.serie.tipo" form produced by
			// BeltaroEnviarLoteRps, and the Prestador identifies the issuer; the file saved under
			// lotes is not read here, because the answer is rebuilt from a fresh provider reply.
			Log.WriteLine("plugin_sh3 BeltaroConsultarLoteRps " + VERSAO);
			// Converte BeltaroConsultarLoteRpsEnvio (objeto genérico) para tipo específico
			ConsultarNfseRpsEnvio envioConvertido = ConverteConsultarNfseRpsLoteEnvio(envio);
			// Unlike the lot send, this request is neither stripped of the serializer's namespace
			// declarations nor signed before validation.
			Stream stream = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(envioConvertido.GetType());
			x.Serialize(stream, envioConvertido);
			stream.Seek(0, SeekOrigin.Begin);
			Byte[] Data = new Byte[stream.Length];
			stream.Read(Data,0,(Int32)stream.Length);
			string StringXML = System.Text.Encoding.UTF8.GetString(Data);
			Log.WriteLine("ENVIO convertido\r\n" + StringXML);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(StringXML);
			
			// Valida o XML de acordo com o XSD
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sh3.xsd", doc);
			
			// Cria uma instância do Web Service do provedor apontando para o endpoint original
			proxy_sh3.NfseWSService svc = new proxy_sh3.NfseWSService();
			svc.Url = url;

			// Ajusta as configurações de comunicação
			ServicePointManager.Expect100Continue = false;
			// Sets the same process-wide communication settings as the lot send, before transmite
			// creates its request.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
				svc.ClientCertificates.Add(certificado);
			}

			// Uses the same query-by-RPS action as BeltaroConsultarNfseRps, because the lot
			// protocol has already been turned into an RPS identification.
			string soapAction = "http://nfse.abrasf.org.br/ConsultarNfsePorRps";
			string retorno = transmite(url, certificado, soapAction, StringXML);
			Log.WriteLine("RESPOSTA\r\n" + retorno);
			retorno = retiraSOAP(retorno);

			doc = new XmlDocument();
			doc.XmlResolver = null;
			// The parser again resolves no external resources while reading the unwrapped reply.
			doc.LoadXml(retorno);
				
			//Verifica se Teve Nota Gerada
			XmlNodeList lstCompNfse = doc.GetElementsByTagName("CompNfse", "*");
			
			// A CompNfse anywhere in the reply means the RPS has become a note.
			if (lstCompNfse != null && lstCompNfse.Count>0)
			{
				// The Prestador CpfCnpj from the lot query selects the number-format parameter
				// inside MontaCompNfse.
				string compNfse =this.MontaCompNfse(retorno,envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

				// A found note is reported with Situacao 4 and a ListaNfse holding the single
				// rebuilt CompNfse.
				resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
						"<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
						"<Situacao>4</Situacao>" +
						"<ListaNfse>" + compNfse + "</ListaNfse>"+ 
						"</ConsultarLoteRpsResposta>";
			}
			else
			{
				// Provider messages are reported with Situacao 3; here the Correcao element is
				// left empty.
				string strErro ="";
				XmlNodeList lstErros = doc.GetElementsByTagName("MensagemRetorno", "*");
				if (lstErros != null && lstErros.Count>0)
				{
					XmlNodeList lstRets = doc.GetElementsByTagName("MensagemRetorno", "*");
					Log.WriteLine("MensagemRetorno:" + lstRets.Count + "|" + lstRets[0].InnerText);
					if (lstRets != null && lstRets.Count>0)
					{
						for(int i=0;i<lstRets.Count;i++)
						{
							XmlNode tmp = lstRets[i];
							Log.WriteLine("erro:" + tmp.InnerText);
							string cod = "";
							string mensagem = "";
							foreach(XmlNode nd in tmp.ChildNodes)
							{
								if(nd.LocalName.Equals("Codigo"))
									cod = nd.InnerText;
								else if(nd.LocalName.Equals("Mensagem"))
									mensagem = nd.InnerText;
							}
							strErro = strErro + "<MensagemRetorno><Codigo>" + cod.Trim() + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(mensagem) +"</Mensagem><Correcao></Correcao></MensagemRetorno>";
						}// fim FOR
					}// fim IF lstRets != null && lstRets.Count>0
					// If the reply has neither a note nor messages, resposta is never assigned in
					// this method and keeps whatever the caller passed in.
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
						+ "<Situacao>3</Situacao>"
						+ "<ListaMensagemRetorno>"
						+ strErro
						+ "</ListaMensagemRetorno>"
						+ "</ConsultarLoteRpsResposta>";

				} // fim IF lstErros != null && lstErros.Count>0
			} // fim If verificação se deu certo
		}
		
		/// <summary>
		/// Queries one note by RPS identification; ConverteConsultarNfseRpsEnvio normalizes the RPS
		/// number, so " 0007" is sent as "7".
		/// </summary>
		public void BeltaroConsultarNfseRps(
			BeltaroConsultarNfseRpsEnvio envio,                        // [in] objeto com dados do XML de envio
			string url,                           // [in] URL do web service
			X509Certificate2 certificado,         // [in] certificado do contribuinte
			ref string resposta)                  // [out] resposta do provedor, em caso de falha na transmissão. \
			{
			Log.WriteLine("plugin_sh3 BeltaroConsultarNfseRps " + VERSAO);
			// Converte BeltaroConsultarNfseRpsEnvio (objeto genérico) para tipo específico
			ConsultarNfseRpsEnvio envioConvertido = ConverteConsultarNfseRpsEnvio(envio);
			Stream stream = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(envioConvertido.GetType());
			x.Serialize(stream, envioConvertido);
			stream.Seek(0, SeekOrigin.Begin);
			Byte[] Data = new Byte[stream.Length];
			stream.Read(Data,0,(Int32)stream.Length);
			string StringXML = System.Text.Encoding.UTF8.GetString(Data);
			// The serialized query is validated without signing and without stripping the xsi and
			// xsd declarations.
			Log.WriteLine("ENVIO convertido\r\n" + StringXML);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(StringXML);
			
			// Valida o XML de acordo com o XSD
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sh3.xsd", doc);
			// Cria uma instância do Web Service do provedor apontando para o endpoint original
			proxy_sh3.NfseWSService svc = new proxy_sh3.NfseWSService();
			svc.Url = url;

			// Ajusta as configurações de comunicação
			ServicePointManager.Expect100Continue = false;
			// The same process-wide TLS 1.2 and Expect100Continue settings apply to the request
			// transmite makes next.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
				svc.ClientCertificates.Add(certificado);
			}

			// Same action and unwrapping path as the lot query; only the response shape differs.
			string soapAction = "http://nfse.abrasf.org.br/ConsultarNfsePorRps";
			string retorno = transmite(url, certificado, soapAction, StringXML);
			Log.WriteLine("RESPOSTA\r\n" + retorno);
			retorno = retiraSOAP(retorno);

			doc = new XmlDocument();
			doc.XmlResolver = null;
			// Parsed without resolving external resources, like every provider reply in this
			// class.
			doc.LoadXml(retorno);

			//Verifica se Teve Nota Gerada
			XmlNodeList lstCompNfse = doc.GetElementsByTagName("CompNfse", "*");
			
			if (lstCompNfse != null && lstCompNfse.Count>0)
			{
				// The Prestador CpfCnpj of this query selects the number format used for the
				// rebuilt note.
				string compNfse =this.MontaCompNfse(retorno, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);

				// On success the CompNfse goes directly inside ConsultarNfseRpsResposta with no
				// ListaNfse and no XML declaration, while the error form below has a declaration.
				resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + compNfse + "</ConsultarNfseRpsResposta>";
			}
			else
			{
				// Errors are collected in the same way as in the other operations; when neither a
				// note nor a message comes back, resposta is left unassigned here.
				string strErro ="";
				XmlNodeList lstErros = doc.GetElementsByTagName("MensagemRetorno", "*");
				if (lstErros != null && lstErros.Count>0)
				{
					XmlNodeList lstRets = doc.GetElementsByTagName("MensagemRetorno", "*");
					Log.WriteLine("MensagemRetorno:" + lstRets.Count + "|" + lstRets[0].InnerText);
					if (lstRets != null && lstRets.Count>0)
					{
						for(int i=0;i<lstRets.Count;i++)
						{
							XmlNode tmp = lstRets[i];
							Log.WriteLine("erro:" + tmp.InnerText);
							string cod = "";
							string mensagem = "";
							foreach(XmlNode nd in tmp.ChildNodes)
							{
								if(nd.LocalName.Equals("Codigo"))
									cod = nd.InnerText;
								else if(nd.LocalName.Equals("Mensagem"))
									mensagem = nd.InnerText;
							}
							strErro = strErro + "<MensagemRetorno><Codigo>" + cod.Trim() + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(mensagem) +"</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>";
						}// fim FOR
					}// fim IF lstRets != null && lstRets.Count>0
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
						+ "<ListaMensagemRetorno>"
						+ strErro
						+ "</ListaMensagemRetorno>"
						+ "</ConsultarNfseRpsResposta>";

				} // fim IF lstErros != null && lstErros.Count>0
			} // fim If verificação se deu certo
		}
		
		/// <summary>
		/// Queries notes by a number range and page, and answers with a ListaNfse; MontaCompNfse
		/// reads only the first Numero, CodigoVerificacao and DataEmissao of the reply, so a range
		/// that returns several notes yields a single CompNfse built from the first one.
		/// </summary>
		public void BeltaroConsultarNfse(
			BeltaroConsultarNfseEnvio  envio,                        // [in] objeto com dados do XML de envio
			string url,                           // [in] URL do web service
			X509Certificate2 certificado,         // [in] certificado do contribuinte
			ref string resposta)                  // [out] resposta do provedor, em caso de falha na transmissão. \
			{
			Log.WriteLine("plugin_sh3 BeltaroConsultarNfse " + VERSAO);
			// Converte BeltaroConsultarNfseEnvio (objeto genérico) para tipo específico
			ConsultarNfseFaixaEnvio envioConvertido = ConverteConsultarNfseEnvio(envio);
			Stream stream = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(envioConvertido.GetType());
			x.Serialize(stream, envioConvertido);
			stream.Seek(0, SeekOrigin.Begin);
			Byte[] Data = new Byte[stream.Length];
			stream.Read(Data,0,(Int32)stream.Length);
			string StringXML = System.Text.Encoding.UTF8.GetString(Data);
			// The range request is logged as serialized and then validated without signing.
			Log.WriteLine("ENVIO convertido\r\n" + StringXML);

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(StringXML);
			
			// Valida o XML de acordo com o XSD
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sh3.xsd", doc);
			
			// Cria uma instância do Web Service do provedor apontando para o endpoint original
			proxy_sh3.NfseWSService svc = new proxy_sh3.NfseWSService();
			svc.Url = url;
			
			// This method does not touch Expect100Continue or SecurityProtocol, so the request
			// runs with whatever ServicePointManager values the process holds at that moment.
			if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
				svc.ClientCertificates.Add(certificado);
			}
			
			// The range query has its own action; retiraSOAP recognizes its
			// ConsultarNfsePorFaixaResponse wrapper.
			string soapAction = "http://nfse.abrasf.org.br/ConsultarNfsePorFaixa";
			string retorno = transmite(url, certificado, soapAction, StringXML);
			Log.WriteLine("RESPOSTA\r\n" + retorno);
			retorno = retiraSOAP(retorno);
			
			doc = new XmlDocument();
			doc.XmlResolver = null;
			// The unwrapped range reply is parsed without resolving external resources.
			doc.LoadXml(retorno);

			//Verifica se Teve Nota Gerada
			XmlNodeList lstCompNfse = doc.GetElementsByTagName("CompNfse", "*");
			
			if (lstCompNfse != null && lstCompNfse.Count>0)
			{
				// The Prestador CpfCnpj selects the number format for the note number put into the
				// rebuilt CompNfse.
				string compNfse =this.MontaCompNfse(retorno, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);
				resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + compNfse + "</ListaNfse></ConsultarNfseFaixaResposta>";
			}
			else
			{
				// Provider messages are mapped to the generic list with the fixed Correcao text;
				// when there is neither a note nor a message, resposta stays unassigned.
				string strErro ="";
				XmlNodeList lstErros = doc.GetElementsByTagName("MensagemRetorno", "*");
				if (lstErros != null && lstErros.Count>0)
				{
					XmlNodeList lstRets = doc.GetElementsByTagName("MensagemRetorno", "*");
					Log.WriteLine("MensagemRetorno:" + lstRets.Count + "|" + lstRets[0].InnerText);
					if (lstRets != null && lstRets.Count>0)
					{
						for(int i=0;i<lstRets.Count;i++)
						{
							XmlNode tmp = lstRets[i];
							Log.WriteLine("erro:" + tmp.InnerText);
							string cod = "";
							string mensagem = "";
							foreach(XmlNode nd in tmp.ChildNodes)
							{
								if(nd.LocalName.Equals("Codigo"))
									cod = nd.InnerText;
								else if(nd.LocalName.Equals("Mensagem"))
									mensagem = nd.InnerText;
							}
							strErro = strErro + "<MensagemRetorno><Codigo>" + cod.Trim() + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(mensagem) +"</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>";
						}// fim FOR
					}// fim IF lstRets != null && lstRets.Count>0
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
						+ "<ListaMensagemRetorno>"
						+ strErro
						+ "</ListaMensagemRetorno>"
						+ "</ConsultarNfseFaixaResposta>";

				} // fim IF lstErros != null && lstErros.Count>0
			} // fim If verificação se deu certo
		}
		
		/// <summary>
		/// Sends a cancellation request, optionally signed, and passes the provider's unwrapped
		/// reply straight through on success; otherwise it translates the provider's messages into
		/// a CancelarNfseResposta.
		/// </summary>
		public void BeltaroCancelarNfse(
			BeltaroCancelarNfseEnvio  envio,                        // [in] objeto com dados do XML de envio
			string url,                           // [in] URL do web service
			X509Certificate2 certificado,         // [in] certificado do contribuinte
			ref string resposta)                  // [out] resposta do provedor, em caso de falha na transmissão. \
			{
			Log.WriteLine("plugin_sh3 BeltaroCancelarNfse " + VERSAO);
			// The conversion always marks CodigoCancelamento as specified, so the element is
			// serialized even when it holds its default value.
			CancelarNfseEnvio envioConvertido = ConverteCancelarNfseEnvio(envio);
			Stream stream = new MemoryStream(512000);
			System.Xml.Serialization.XmlSerializer x = new System.Xml.Serialization.XmlSerializer(envioConvertido.GetType());
			x.Serialize(stream, envioConvertido);
			stream.Seek(0, SeekOrigin.Begin);
			Byte[] Data = new Byte[stream.Length];
			stream.Read(Data,0,(Int32)stream.Length);
			string StringXML = System.Text.Encoding.UTF8.GetString(Data);

			Log.WriteLine("ENVIO convertido\r\n" + StringXML);
			
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(StringXML);
			
			// Assina o XML com o certificado do contribuinte

			if (certificado != null)
			{
				// Signs the InfPedidoCancelamento element located by its Id attribute; the null
				// start argument means no inner element is named as the starting point, unlike the
				// lot send.
				AssinadorXml.AssinaXML(
					certificado,  // [in]         certificado a ser usado na assinatura
					"InfPedidoCancelamento",        // [in]         tag a ser assinada (se vazio assina o documento inteiro)
					"Id",         // [in]         nome do atributo identificador
					null,         // [in]         atributo a partir de onde assinar
					ref doc);
				// Without a certificate StringXML stays as the raw serializer output, which still
				// contains the XML declaration and the xsi and xsd declarations, since this method
				// does no Replace.
				StringXML = doc.OuterXml;
			}
			// The log line says "assinado" even when no certificate was given and nothing was
			// signed.
			Log.WriteLine("ENVIO assinado\r\n" + StringXML);

			// Valida o XML de acordo com o XSD
			ValidadorXml.ValidaXML(NAMESPACE, "nfse_sh3.xsd", doc);
			
			// Cria uma instância do Web Service do provedor apontando para o endpoint original
			proxy_sh3.NfseWSService svc = new proxy_sh3.NfseWSService();
			svc.Url = url;

			// Ajusta as configurações de comunicação
			ServicePointManager.Expect100Continue = false;
			// These static settings apply to the HttpWebRequest that transmite creates for the
			// cancellation.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

			if (url.StartsWith("https"))
			{
				ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
				svc.ClientCertificates.Add(certificado);
			}

			// The cancellation action; its reply is unwrapped through the CancelarNfseResponse
			// wrapper.
			string soapAction = "http://nfse.abrasf.org.br/CancelarNfse";
			resposta = transmite(url, certificado, soapAction, StringXML);
			Log.WriteLine("RESPOSTA\r\n" + resposta);
			resposta = retiraSOAP(resposta);


			doc = new XmlDocument();
			doc.XmlResolver = null;
			// From here on resposta holds the unwrapped payload, which is returned unchanged on
			// success.
			doc.LoadXml(resposta);

			//Verifica se Teve Nota Gerada
			XmlNodeList lstRetorno = doc.GetElementsByTagName("Numero", "*");

			// Success is judged only by the presence of any element named Numero in any namespace,
			// in which case the unwrapped payload is returned as received.
			if(lstRetorno != null && lstRetorno.Count >0){
				resposta = resposta;
			}else{
				//Busca se teve erro de retorno.
				string strErro ="";
				// Without a Numero, MensagemRetorno entries are collected; if there are none
				// either, resposta keeps the unwrapped payload.
				XmlNodeList lstErros = doc.GetElementsByTagName("MensagemRetorno", "*");
				if (lstErros != null && lstErros.Count>0)
				{
					XmlNodeList lstRets = doc.GetElementsByTagName("MensagemRetorno", "*");
					Log.WriteLine("MensagemRetorno:" + lstRets.Count + "|" + lstRets[0].InnerText);
					if (lstRets != null && lstRets.Count>0)
					{
						for(int i=0;i<lstRets.Count;i++)
						{
							XmlNode tmp = lstRets[i];
							Log.WriteLine("erro:" + tmp.InnerText);
							string cod = "";
							string mensagem = "";
							foreach(XmlNode nd in tmp.ChildNodes)
							{
								if(nd.LocalName.Equals("Codigo"))
									cod = nd.InnerText;
								else if(nd.LocalName.Equals("Mensagem"))
									mensagem = nd.InnerText;
							}
							// Each message keeps its trimmed code and its escaped text, followed
							// by the fixed Correcao text.
							strErro = strErro + "<MensagemRetorno><Codigo>" + cod.Trim() + "</Codigo><Mensagem>" + System.Security.SecurityElement.Escape(mensagem) +"</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>";
						}// fim FOR
					}// fim IF lstRets != null && lstRets.Count>0
					resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">"
					+ "<ListaMensagemRetorno>"
					+ strErro
					+ "</ListaMensagemRetorno>"
					+ "</CancelarNfseResposta>";
				} // fim IF lstErros != null && lstErros.Count>0
			}//FIM de erro de retorno 
		}

		/// <summary>
		/// Maps a whole generic lot into this provider's EnviarLoteRpsEnvio, with one
		/// tcDeclaracaoPrestacaoServico per RPS; the per-RPS rules match ConverteGerarNfseEnvio.
		/// </summary>
		public EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{
			EnviarLoteRpsEnvio dest = new EnviarLoteRpsEnvio();
			dest.LoteRps = new tcLoteRps();
			dest.LoteRps.Id = orig.EnviarLoteRpsEnvio.LoteRps.Id;
			dest.LoteRps.versao = orig.EnviarLoteRpsEnvio.LoteRps.versao;
			dest.LoteRps.NumeroLote = orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
			
			dest.LoteRps.CpfCnpj = new tcCpfCnpj();
			// Any ItemElementName other than Cnpj is mapped to Cpf.
			dest.LoteRps.CpfCnpj.ItemElementName = ((orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
			dest.LoteRps.CpfCnpj.Item = orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
			
			dest.LoteRps.InscricaoMunicipal = orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
			dest.LoteRps.QuantidadeRps = orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;
			// The array is sized from QuantidadeRps and the loop reads ListaRps[i] and
			// ComplementoServicos[i], so both source arrays need at least QuantidadeRps entries or
			// indexing throws.
			dest.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[dest.LoteRps.QuantidadeRps];
			for(int i=0; i<dest.LoteRps.QuantidadeRps; i++)
			{
				dest.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();
				dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
				tcInfDeclaracaoPrestacaoServico infOut = dest.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				nfsetipos.tcInfDeclaracaoPrestacaoServico infIn = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
				infOut.Rps = new tcInfRps();
				tcInfRps rpsOut = infOut.Rps;
				nfsetipos.tcInfRps rpsIn = infIn.Rps;
				infOut.Competencia = infIn.Competencia;
				infOut.Servico = new tcDadosServico();
				tcDadosServico servOut = infOut.Servico;
				nfsetipos.tcDadosServico servIn = infIn.Servico;
				
				rpsOut.Id = rpsIn.Id;
				rpsOut.IdentificacaoRps = new tcIdentificacaoRps();
				// Converting to int and back strips padding, e.g. " 00012 " becomes "12"; a
				// non-numeric number throws a FormatException.
				int num = Convert.ToInt32(rpsIn.IdentificacaoRps.Numero.Trim());
				rpsOut.IdentificacaoRps.Numero = num.ToString();
				rpsOut.IdentificacaoRps.Serie = rpsIn.IdentificacaoRps.Serie;
				rpsOut.IdentificacaoRps.Tipo = rpsIn.IdentificacaoRps.Tipo;
				rpsOut.DataEmissao = rpsIn.DataEmissao;
				rpsOut.Status = rpsIn.Status;
				// Replaced RPS and intermediary data are never carried into the provider request.
				rpsOut.RpsSubstituido = null;
				
				infOut.RegimeEspecialTributacaoSpecified = infIn.RegimeEspecialTributacaoSpecified;
				infOut.RegimeEspecialTributacao = infIn.RegimeEspecialTributacao;

				infOut.OptanteSimplesNacional = infIn.OptanteSimplesNacional;

				infOut.IncentivoFiscal = infIn.IncentivoFiscal;
				
				servOut.Valores = new tcValoresDeclaracaoServico();
				tcValoresDeclaracaoServico valOut = servOut.Valores;
				nfsetipos.tcValoresDeclaracaoServico valIn = servIn.Valores;
				valOut.ValorServicos = valIn.ValorServicos;
				valOut.ValorDeducoes = valIn.ValorDeducoes;
				valOut.ValorDeducoesSpecified = valIn.ValorDeducoesSpecified;
				valOut.ValorPis = valIn.ValorPis;
				valOut.ValorPisSpecified = valIn.ValorPisSpecified;
				valOut.ValorCofins = valIn.ValorCofins;
				valOut.ValorCofinsSpecified = valIn.ValorCofinsSpecified;
				valOut.ValorInss = valIn.ValorInss;
				valOut.ValorInssSpecified = valIn.ValorInssSpecified;
				valOut.ValorIr = valIn.ValorIr;
				valOut.ValorIrSpecified = valIn.ValorIrSpecified;
				valOut.ValorCsll = valIn.ValorCsll;
				valOut.ValorCsllSpecified = valIn.ValorCsllSpecified;
				valOut.OutrasRetencoes = valIn.OutrasRetencoes;
				valOut.OutrasRetencoesSpecified = valIn.OutrasRetencoesSpecified;
				valOut.ValorIss = valIn.ValorIss;
				valOut.ValorIssSpecified = valIn.ValorIssSpecified;
				valOut.Aliquota = valIn.Aliquota;
				valOut.AliquotaSpecified = valIn.AliquotaSpecified;
				valOut.DescontoIncondicionado = valIn.DescontoIncondicionado;
				valOut.DescontoIncondicionadoSpecified = valIn.DescontoIncondicionadoSpecified;
				valOut.DescontoCondicionado = valIn.DescontoCondicionado;
				valOut.DescontoCondicionadoSpecified = valIn.DescontoCondicionadoSpecified;
				
				servOut.IssRetido = servIn.IssRetido;

				//Inserido tratamento conforme solicitado nas observações da solução
				//Logo após iss_retido informativo condicional similar ao citado acima para {responsavel_retencao} = 1


				if (servOut.IssRetido == 1) {
					// Only IssRetido 1 sets ResponsavelRetencao to 1 and marks it specified; for
					// any other value the Specified flag stays false and XmlSerializer omits the
					// element.
					servOut.ResponsavelRetencao = 1;
					servOut.ResponsavelRetencaoSpecified = true;
				}

				servOut.ItemListaServico = servIn.ItemListaServico;
				servOut.CodigoCnaeSpecified = servIn.CodigoCnaeSpecified;
				servOut.CodigoCnae = servIn.CodigoCnae;
				servOut.CodigoTributacaoMunicipio = servIn.CodigoTributacaoMunicipio;
				servOut.Discriminacao = servIn.Discriminacao;
				servOut.CodigoMunicipio = servIn.CodigoMunicipio;
				
				// A missing service country defaults to "1058".
				if (servIn.CodigoPais != null)
					servOut.CodigoPais = servIn.CodigoPais;
				else
					servOut.CodigoPais = "1058";

				servOut.ExigibilidadeISS = servIn.ExigibilidadeISS;
				servOut.MunicipioIncidenciaSpecified = false;
				// For ExigibilidadeISS 1, 6 or 7, MunicipioIncidencia is set to the service's own
				// CodigoMunicipio; for other values it is left unspecified and omitted.
				if (servIn.ExigibilidadeISS == 1 || servIn.ExigibilidadeISS == 6 || servIn.ExigibilidadeISS == 7)
				{
					servOut.MunicipioIncidenciaSpecified = true;
					servOut.MunicipioIncidencia = servIn.CodigoMunicipio;
				}
				servOut.NumeroProcesso = servIn.NumeroProcesso;
				
				infOut.Prestador = new tcIdentificacaoPrestador();
				infOut.Prestador.CpfCnpj = new tcCpfCnpj();
				infOut.Prestador.CpfCnpj.ItemElementName = ((infIn.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
				infOut.Prestador.CpfCnpj.Item = infIn.Prestador.CpfCnpj.Item;
				infOut.Prestador.InscricaoMunicipal = infIn.Prestador.InscricaoMunicipal;
				
				infOut.Tomador = new tcDadosTomador();
				tcDadosTomador tomOut = infOut.Tomador;
				nfsetipos.tcDadosTomador tomIn = infIn.Tomador;
				
				if (tomIn.IdentificacaoTomador != null)
				{
					tomOut.IdentificacaoTomador = new tcIdentificacaoTomador();
					if (tomIn.IdentificacaoTomador.CpfCnpj != null)
					{
						tomOut.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
						tomOut.IdentificacaoTomador.CpfCnpj.ItemElementName = ((tomIn.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
						tomOut.IdentificacaoTomador.CpfCnpj.Item = tomIn.IdentificacaoTomador.CpfCnpj.Item;
					}
					tomOut.IdentificacaoTomador.InscricaoMunicipal = tomIn.IdentificacaoTomador.InscricaoMunicipal;
				}
				tomOut.RazaoSocial = tomIn.RazaoSocial;
				
				// Runs after the default above, so for ExigibilidadeISS 4 a non-null country from
				// ComplementoServicos[i] overrides both the source value and "1058".
				if (servIn.ExigibilidadeISS == 4) { //4 Isenta
					if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
						servOut.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;
				}

				if (tomIn.Endereco != null)
				{
					tomOut.Endereco = new tcEndereco();
					tomOut.Endereco.Endereco = tomIn.Endereco.Endereco;
					tomOut.Endereco.Numero = tomIn.Endereco.Numero;
					tomOut.Endereco.Complemento = tomIn.Endereco.Complemento;
					tomOut.Endereco.Bairro = tomIn.Endereco.Bairro;
					tomOut.Endereco.CodigoMunicipioSpecified = tomIn.Endereco.CodigoMunicipioSpecified;
					tomOut.Endereco.CodigoMunicipio = tomIn.Endereco.CodigoMunicipio;
					tomOut.Endereco.Uf = tomIn.Endereco.Uf;
					// The tomador's address country is copied only when the service country is
					// something other than "1058".
					if(servOut.CodigoPais.Trim()!="1058" && servOut.CodigoPais != null)
						tomOut.Endereco.CodigoPais = tomIn.Endereco.CodigoPais.ToString();
					tomOut.Endereco.Cep = tomIn.Endereco.Cep;
				}
				
				if (tomIn.Contato != null)
				{
					tomOut.Contato = new tcContato();
					tomOut.Contato.Telefone = tomIn.Contato.Telefone;
					tomOut.Contato.Email = tomIn.Contato.Email;
				}
				// The intermediary is never sent.
				infOut.Intermediario = null;
			}
			return dest;
		}

		/// <summary>
		/// Builds a direct generation request from ListaRps[0] and ComplementoServicos[0] only,
		/// applying the same field rules as the lot conversion; lot-level fields such as NumeroLote
		/// and QuantidadeRps are not carried over.
		/// </summary>
		public GerarNfseEnvio ConverteGerarNfseEnvio(BeltaroEnviarLoteRpsEnvio orig)
		{
			GerarNfseEnvio dest = new GerarNfseEnvio();
			
			dest.Rps = new tcDeclaracaoPrestacaoServico();
			dest.Rps.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
			tcInfDeclaracaoPrestacaoServico infOut = dest.Rps.InfDeclaracaoPrestacaoServico;
			nfsetipos.tcInfDeclaracaoPrestacaoServico infIn = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
			infOut.Rps = new tcInfRps();
			tcInfRps rpsOut = infOut.Rps;
			nfsetipos.tcInfRps rpsIn = infIn.Rps;
			infOut.Competencia = infIn.Competencia;
			infOut.Servico = new tcDadosServico();
			tcDadosServico servOut = infOut.Servico;
			nfsetipos.tcDadosServico servIn = infIn.Servico;
			
			rpsOut.Id = rpsIn.Id;
			rpsOut.IdentificacaoRps = new tcIdentificacaoRps();
			
			// Same padding removal as in the lot conversion: "0042" becomes "42", and non-numeric
			// text throws.
			int num = Convert.ToInt32(rpsIn.IdentificacaoRps.Numero.Trim());
			rpsOut.IdentificacaoRps.Numero = num.ToString();
			rpsOut.IdentificacaoRps.Serie = rpsIn.IdentificacaoRps.Serie;
			rpsOut.IdentificacaoRps.Tipo = rpsIn.IdentificacaoRps.Tipo;
			rpsOut.DataEmissao = rpsIn.DataEmissao;
			rpsOut.Status = rpsIn.Status;
			
			rpsOut.RpsSubstituido = null;
			
			infOut.RegimeEspecialTributacaoSpecified = infIn.RegimeEspecialTributacaoSpecified;
			infOut.RegimeEspecialTributacao = infIn.RegimeEspecialTributacao;
			infOut.OptanteSimplesNacional = infIn.OptanteSimplesNacional;
			infOut.IncentivoFiscal = infIn.IncentivoFiscal;
			
			servOut.Valores = new tcValoresDeclaracaoServico();
			tcValoresDeclaracaoServico valOut = servOut.Valores;
			nfsetipos.tcValoresDeclaracaoServico valIn = servIn.Valores;
			valOut.ValorServicos = valIn.ValorServicos;
			valOut.ValorDeducoes = valIn.ValorDeducoes;
			valOut.ValorDeducoesSpecified = valIn.ValorDeducoesSpecified;
			valOut.ValorPis = valIn.ValorPis;
			valOut.ValorPisSpecified = valIn.ValorPisSpecified;
			valOut.ValorCofins = valIn.ValorCofins;
			valOut.ValorCofinsSpecified = valIn.ValorCofinsSpecified;
			valOut.ValorInss = valIn.ValorInss;
			valOut.ValorInssSpecified = valIn.ValorInssSpecified;
			valOut.ValorIr = valIn.ValorIr;
			valOut.ValorIrSpecified = valIn.ValorIrSpecified;
			valOut.ValorCsll = valIn.ValorCsll;
			valOut.ValorCsllSpecified = valIn.ValorCsllSpecified;
			valOut.OutrasRetencoes = valIn.OutrasRetencoes;
			valOut.OutrasRetencoesSpecified = valIn.OutrasRetencoesSpecified;
			valOut.ValorIss = valIn.ValorIss;
			valOut.ValorIssSpecified = valIn.ValorIssSpecified;
			valOut.Aliquota = valIn.Aliquota;
			valOut.AliquotaSpecified = valIn.AliquotaSpecified;
			valOut.DescontoIncondicionado = valIn.DescontoIncondicionado;
			valOut.DescontoIncondicionadoSpecified = valIn.DescontoIncondicionadoSpecified;
			valOut.DescontoCondicionado = valIn.DescontoCondicionado;
			valOut.DescontoCondicionadoSpecified = valIn.DescontoCondicionadoSpecified;
			
			servOut.IssRetido = servIn.IssRetido;

			//Inserido tratamento conforme solicitado nas observações da solução
			//Logo após iss_retido informativo condicional similar ao citado acima para {responsavel_retencao} = 1

			if (servOut.IssRetido == 1) {
				// IssRetido 1 is the only case that emits ResponsavelRetencao, with value 1.
				servOut.ResponsavelRetencao = 1;
				servOut.ResponsavelRetencaoSpecified = true;
			}

			servOut.ItemListaServico = servIn.ItemListaServico;
			servOut.CodigoCnaeSpecified = servIn.CodigoCnaeSpecified;
			servOut.CodigoCnae = servIn.CodigoCnae;
			servOut.CodigoTributacaoMunicipio = servIn.CodigoTributacaoMunicipio;
			servOut.Discriminacao = servIn.Discriminacao;
			servOut.CodigoMunicipio = servIn.CodigoMunicipio;

			// A null service country is replaced by "1058" before the ExigibilidadeISS 4 override
			// further down.
			if (servIn.CodigoPais != null)
				servOut.CodigoPais = servIn.CodigoPais;
			else
				servOut.CodigoPais = "1058";

			servOut.ExigibilidadeISS = servIn.ExigibilidadeISS;
			servOut.MunicipioIncidenciaSpecified = false;
			// ExigibilidadeISS 1, 6 or 7 copies the service municipality into MunicipioIncidencia
			// and marks it specified.
			if (servIn.ExigibilidadeISS == 1 || servIn.ExigibilidadeISS == 6 || servIn.ExigibilidadeISS == 7)
			{
				servOut.MunicipioIncidenciaSpecified = true;
				servOut.MunicipioIncidencia = servIn.CodigoMunicipio;
			}
			servOut.NumeroProcesso = servIn.NumeroProcesso;
			
			infOut.Prestador = new tcIdentificacaoPrestador();
			infOut.Prestador.CpfCnpj = new tcCpfCnpj();
			infOut.Prestador.CpfCnpj.ItemElementName = ((infIn.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
			infOut.Prestador.CpfCnpj.Item = infIn.Prestador.CpfCnpj.Item;
			infOut.Prestador.InscricaoMunicipal = infIn.Prestador.InscricaoMunicipal;
			
			infOut.Tomador = new tcDadosTomador();
			tcDadosTomador tomOut = infOut.Tomador;
			nfsetipos.tcDadosTomador tomIn = infIn.Tomador;
			
			if (tomIn.IdentificacaoTomador != null)
			{
				tomOut.IdentificacaoTomador = new tcIdentificacaoTomador();
				if (tomIn.IdentificacaoTomador.CpfCnpj != null)
				{
					tomOut.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
					tomOut.IdentificacaoTomador.CpfCnpj.ItemElementName = ((tomIn.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
					tomOut.IdentificacaoTomador.CpfCnpj.Item = tomIn.IdentificacaoTomador.CpfCnpj.Item;
				}
				tomOut.IdentificacaoTomador.InscricaoMunicipal = tomIn.IdentificacaoTomador.InscricaoMunicipal;
			}
			
			tomOut.RazaoSocial = tomIn.RazaoSocial;
			
			if (servIn.ExigibilidadeISS == 4) { //4 Isenta
				// ComplementoServicos must have a first entry whenever ExigibilidadeISS is 4, or
				// this index throws.
				if (orig.ComplementoServicos[0].Servico.CodigoPais != null)
					servOut.CodigoPais = orig.ComplementoServicos[0].Servico.CodigoPais;
			}
			
			if (tomIn.Endereco != null)
			{
				tomOut.Endereco = new tcEndereco();
				tomOut.Endereco.Endereco = tomIn.Endereco.Endereco;
				tomOut.Endereco.Numero = tomIn.Endereco.Numero;
				tomOut.Endereco.Complemento = tomIn.Endereco.Complemento;
				tomOut.Endereco.Bairro = tomIn.Endereco.Bairro;
				tomOut.Endereco.CodigoMunicipioSpecified = tomIn.Endereco.CodigoMunicipioSpecified;
				tomOut.Endereco.CodigoMunicipio = tomIn.Endereco.CodigoMunicipio;
				tomOut.Endereco.Uf = tomIn.Endereco.Uf;
				// The address country follows the same rule as in the lot conversion: it is only
				// set when the service country is not "1058".
				if(servOut.CodigoPais.Trim()!="1058" && servOut.CodigoPais != null)
					tomOut.Endereco.CodigoPais = tomIn.Endereco.CodigoPais.ToString();
				tomOut.Endereco.Cep = tomIn.Endereco.Cep;
			}
			
			if (tomIn.Contato != null)
			{
				tomOut.Contato = new tcContato();
				tomOut.Contato.Telefone = tomIn.Contato.Telefone;
				tomOut.Contato.Email = tomIn.Contato.Email;
			}
			infOut.Intermediario = null;
			
			return dest;
		}
		
		/// <summary>
		/// Copies the Prestador identification and the Protocolo text unchanged into the provider's
		/// lot query type.
		/// </summary>
		public ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
		{
			ConsultarLoteRpsEnvio dest = new ConsultarLoteRpsEnvio();

			dest.Prestador = new tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = ((orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
			dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
			dest.Protocolo = orig.ConsultarLoteRpsEnvio.Protocolo;
			return dest;
		}
		
		/// <summary>
		/// Copies the Prestador and RPS identification for a query by RPS, normalizing the number
		/// through int so that leading zeros and spaces are dropped.
		/// </summary>
		public ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
		{
			ConsultarNfseRpsEnvio dest = new ConsultarNfseRpsEnvio();
			
			dest.Prestador = new tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = ((orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
			dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;
			dest.IdentificacaoRps = new tcIdentificacaoRps();
			int num = Convert.ToInt32(orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero.Trim());
			dest.IdentificacaoRps.Numero = num.ToString();
			dest.IdentificacaoRps.Serie = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
			dest.IdentificacaoRps.Tipo = orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;
			
			return dest;
		}

		/// <summary>
		/// Turns a protocol produced by BeltaroEnviarLoteRps back into an RPS identification, so a
		/// lot query can be answered by the query-by-RPS operation.
		/// </summary>
		public ConsultarNfseRpsEnvio ConverteConsultarNfseRpsLoteEnvio(BeltaroConsultarLoteRpsEnvio orig)
		{
			ConsultarNfseRpsEnvio dest = new ConsultarNfseRpsEnvio();
			
			dest.Prestador = new tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = ((orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
			dest.Prestador.CpfCnpj.Item = orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
			dest.IdentificacaoRps = new tcIdentificacaoRps();

			// The protocol must have at least three dot-separated parts; example: "12.A.1" gives
			// Numero "12", Serie "A" and Tipo 1.
			string[] dados_protocolo = orig.ConsultarLoteRpsEnvio.Protocolo.Split('.');

			// A non-numeric first part throws a FormatException.
			int num = Convert.ToInt32(dados_protocolo[0].Trim());
			dest.IdentificacaoRps.Numero = num.ToString();
			dest.IdentificacaoRps.Serie = dados_protocolo[1].Trim();
			// Tipo is parsed as sbyte, so values outside -128 to 127 or non-numeric text throw.
			dest.IdentificacaoRps.Tipo = sbyte.Parse(dados_protocolo[2].Trim());
			
			return dest;
		}
		
		/// <summary>
		/// Copies the Prestador, the number range and the page unchanged into the provider's range
		/// query.
		/// </summary>
		public ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig)
		{
			ConsultarNfseFaixaEnvio dest = new ConsultarNfseFaixaEnvio();
			dest.Prestador = new tcIdentificacaoPrestador();
			dest.Prestador.CpfCnpj = new tcCpfCnpj();
			dest.Prestador.CpfCnpj.ItemElementName = ((orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
			dest.Prestador.CpfCnpj.Item = orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;
			dest.Prestador.InscricaoMunicipal = orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;
			dest.Faixa = new ConsultarNfseFaixaEnvioFaixa();
			dest.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
			dest.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal;
			dest.Pagina = orig.ConsultarNfseFaixaEnvio.Pagina;
			return dest;
		}
		
		/// <summary>
		/// Rebuilds the cancellation request field by field; the Id is kept because the signer
		/// locates InfPedidoCancelamento through it.
		/// </summary>
		public CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
		{
			CancelarNfseEnvio dest = new CancelarNfseEnvio();
			dest.Pedido = new tcPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
			dest.Pedido.InfPedidoCancelamento.Id = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ((orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
			dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;
			// Forcing Specified to true makes XmlSerializer always emit CodigoCancelamento.
			dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;

			return dest;
		}

		/// <summary>
		/// Copies a provider note into the generic nfsetipos model, the reverse direction of the
		/// Converte methods above; sections whose source is null are left unset on the destination.
		/// </summary>
		private void ConverteNfse(tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
		{
			nfseDest.Id = nfseOrig.Id;
			nfseDest.Numero = nfseOrig.Numero;
			nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
			nfseDest.DataEmissao = Convert.ToDateTime(nfseOrig.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
			nfseDest.DataEmissao = nfseOrig.DataEmissao;
			// Substituted-note data and OutrasInformacoes are always cleared.
			nfseDest.NfseSubstituida = null;
			nfseDest.OutrasInformacoes = null;
			if (nfseOrig.ValoresNfse != null)
			{
				nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
				nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
				nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
				nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
				nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
				nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
				nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
				nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
			}
			nfseDest.ValorCredito = nfseOrig.ValorCredito;
			nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;

			//Montando informações do endereço do prestador
			if(nfseOrig.PrestadorServico != null){
				// PrestadorServico's Endereco must be non-null whenever PrestadorServico is
				// present, because its fields are read without a check.
				nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
				nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
				nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
				nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
				nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
				nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
				nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
				nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;

			// The country text is trimmed and parsed as an int, e.g. " 1058 " becomes 1058;
			// non-numeric text throws, and Specified below is true only when the text is
			// non-empty.
			if(nfseOrig.PrestadorServico.Endereco.CodigoPais != null && nfseOrig.PrestadorServico.Endereco.CodigoPais != "")
				nfseDest.EnderecoPrestadorServico.CodigoPais = Int32.Parse(nfseOrig.PrestadorServico.Endereco.CodigoPais.Trim());

			nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = nfseOrig.PrestadorServico.Endereco.CodigoPais != null && nfseOrig.PrestadorServico.Endereco.CodigoPais != "";
			nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
			}

			//informações do orgao gerador
			if (nfseOrig.OrgaoGerador != null)
			{
				nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
				nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
				nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
			}
			
			//informações da declaração de prestação de serviço
			if (nfseOrig.DeclaracaoPrestacaoServico != null)
			{
				nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
				nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
				nfsetipos.tcInfDeclaracaoPrestacaoServico infOut = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
				tcInfDeclaracaoPrestacaoServico infIn = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
				
				// The RPS identification is copied, but Status is always set to 1 and the replaced
				// RPS is dropped.
				infOut.Rps = new nfsetipos.tcInfRps();
				infOut.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
				infOut.Rps.IdentificacaoRps.Numero = infIn.Rps.IdentificacaoRps.Numero;
				infOut.Rps.IdentificacaoRps.Serie = infIn.Rps.IdentificacaoRps.Serie;
				infOut.Rps.IdentificacaoRps.Tipo = infIn.Rps.IdentificacaoRps.Tipo;
				// Formatting to whole seconds and parsing back removes any fraction of a second
				// from the RPS date.
				infOut.Rps.DataEmissao = Convert.ToDateTime(infIn.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
				infOut.Rps.Status = 1;
				infOut.Rps.RpsSubstituido = null;
				
				infOut.Competencia = infIn.Competencia;
				infOut.Competencia = Convert.ToDateTime(infIn.Competencia.ToString("yyyy-MM-ddTHH:mm:ss"));

				if (infIn.Servico != null)
				{
					infOut.Servico = new nfsetipos.tcDadosServico();
					tcDadosServico servIn = infIn.Servico;
					nfsetipos.tcDadosServico servOut = infOut.Servico;
					if (servIn.Valores != null)
					{
						// valores desta rps
						infOut.Servico.Valores = new nfsetipos.tcValoresDeclaracaoServico();
						tcValoresDeclaracaoServico valIn = servIn.Valores;
						// servOut is infOut.Servico, so valOut is the Valores instance created
						// just above and the copies below fill that object.
						nfsetipos.tcValoresDeclaracaoServico valOut = servOut.Valores;
						valOut.ValorServicos = valIn.ValorServicos;
						valOut.ValorDeducoesSpecified = valIn.ValorDeducoesSpecified;
						valOut.ValorDeducoes = valIn.ValorDeducoes;
						valOut.ValorPisSpecified = valIn.ValorPisSpecified;
						valOut.ValorPis = valIn.ValorPis;
						valOut.ValorCofinsSpecified = valIn.ValorCofinsSpecified;
						valOut.ValorCofins = valIn.ValorCofins;
						valOut.ValorInssSpecified = valIn.ValorInssSpecified;
						valOut.ValorInss = valIn.ValorInss;
						valOut.ValorIrSpecified = valIn.ValorIrSpecified;
						valOut.ValorIr = valIn.ValorIr;
						valOut.ValorCsllSpecified = valIn.ValorCsllSpecified;
						valOut.ValorCsll = valIn.ValorCsll;
						valOut.OutrasRetencoesSpecified = valIn.OutrasRetencoesSpecified;
						valOut.OutrasRetencoes = valIn.OutrasRetencoes;
						valOut.ValorIssSpecified = valIn.ValorIssSpecified;
						valOut.ValorIss = valIn.ValorIss;
						valOut.AliquotaSpecified = valIn.AliquotaSpecified;
						valOut.Aliquota = valIn.Aliquota;
						valOut.DescontoIncondicionadoSpecified = valIn.DescontoIncondicionadoSpecified;
						valOut.DescontoIncondicionado = valIn.DescontoIncondicionado;
						valOut.DescontoCondicionadoSpecified = valIn.DescontoCondicionadoSpecified;
						valOut.DescontoCondicionado = valIn.DescontoCondicionado;
					}
					
					// Retention data are copied as they are, including the Specified flag, with no
					// IssRetido rule applied in this direction.
					servOut.IssRetido = servIn.IssRetido;

					servOut.ResponsavelRetencaoSpecified = servIn.ResponsavelRetencaoSpecified;
					servOut.ResponsavelRetencao = servIn.ResponsavelRetencao;

					servOut.ItemListaServico = servIn.ItemListaServico;
					servOut.CodigoCnaeSpecified = servIn.CodigoCnaeSpecified;
					servOut.CodigoCnae = servIn.CodigoCnae;
					servOut.CodigoTributacaoMunicipio = servIn.CodigoTributacaoMunicipio;
					servOut.Discriminacao = servIn.Discriminacao;
					servOut.CodigoMunicipio = servIn.CodigoMunicipio;
					servOut.CodigoPais = servIn.CodigoPais;
					servOut.ExigibilidadeISS = servIn.ExigibilidadeISS;
					servOut.MunicipioIncidenciaSpecified = servIn.MunicipioIncidenciaSpecified;
					servOut.MunicipioIncidencia = servIn.MunicipioIncidencia;
					servOut.NumeroProcesso = servIn.NumeroProcesso;
				}
				
				if (infIn.Prestador != null)
				{
					infOut.Prestador = new nfsetipos.tcIdentificacaoPrestador();
					infOut.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
					// The Prestador is always tagged as Cnpj, whatever the source ItemElementName
					// says.
					infOut.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
					infOut.Prestador.CpfCnpj.Item = infIn.Prestador.CpfCnpj.Item;
					infOut.Prestador.InscricaoMunicipal = infIn.Prestador.InscricaoMunicipal;
				}
				
				if (infIn.Tomador != null)
				{
					infOut.Tomador = new nfsetipos.tcDadosTomador();
					infOut.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
					infOut.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
					// IdentificacaoTomador and its CpfCnpj must be present whenever Tomador is,
					// because they are read without checks.
					infOut.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = ((infIn.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj) ? nfsetipos.ItemChoiceType.Cnpj : nfsetipos.ItemChoiceType.Cpf);
					infOut.Tomador.IdentificacaoTomador.CpfCnpj.Item = infIn.Tomador.IdentificacaoTomador.CpfCnpj.Item;
					infOut.Tomador.IdentificacaoTomador.InscricaoMunicipal = infIn.Tomador.IdentificacaoTomador.InscricaoMunicipal;
					infOut.Tomador.RazaoSocial = infIn.Tomador.RazaoSocial;
					
					if (infIn.Tomador.Endereco != null)
					{
						infOut.Tomador.Endereco = new nfsetipos.tcEndereco();
						infOut.Tomador.Endereco.Endereco = infIn.Tomador.Endereco.Endereco;
						infOut.Tomador.Endereco.Numero = infIn.Tomador.Endereco.Numero;
						infOut.Tomador.Endereco.Complemento = infIn.Tomador.Endereco.Complemento;
						infOut.Tomador.Endereco.Bairro = infIn.Tomador.Endereco.Bairro;
						infOut.Tomador.Endereco.CodigoMunicipioSpecified = infIn.Tomador.Endereco.CodigoMunicipioSpecified;
						infOut.Tomador.Endereco.CodigoMunicipio = infIn.Tomador.Endereco.CodigoMunicipio;
						infOut.Tomador.Endereco.Uf = infIn.Tomador.Endereco.Uf;
						// CodigoPaisSpecified is set to true even when the source country is
						// empty, in which case the int default 0 is what gets serialized.
						infOut.Tomador.Endereco.CodigoPaisSpecified = true;
						if(infIn.Tomador.Endereco.CodigoPais != null && infIn.Tomador.Endereco.CodigoPais != "")
							infOut.Tomador.Endereco.CodigoPais = Int32.Parse(infIn.Tomador.Endereco.CodigoPais.Trim());

						// Cep is converted with ToString, so a null Cep throws here.
						infOut.Tomador.Endereco.Cep = infIn.Tomador.Endereco.Cep.ToString();
					}
					
					if (infIn.Tomador.Contato != null)
					{
						infOut.Tomador.Contato = new nfsetipos.tcContato();
						infOut.Tomador.Contato.Email = infIn.Tomador.Contato.Email;
						infOut.Tomador.Contato.Telefone = infIn.Tomador.Contato.Telefone;
					}
				}
				
				// Intermediary and construction data are always cleared.
				infOut.Intermediario = null;
				infOut.ConstrucaoCivil = null;
				
				infOut.RegimeEspecialTributacaoSpecified = infIn.RegimeEspecialTributacaoSpecified;
				infOut.RegimeEspecialTributacao = infIn.RegimeEspecialTributacao;
				infOut.OptanteSimplesNacional = infIn.OptanteSimplesNacional;
				infOut.IncentivoFiscal = infIn.IncentivoFiscal;
				
			}
		}

		/// <summary>
		/// Builds one single-line CompNfse string from values found in the provider's unwrapped
		/// reply, completing the fields the reply does not supply with fixed values; that one-line
		/// form is what GravaRetornoConsultarLote stores and retornaCompNfse reads back with
		/// ReadLine.
		/// </summary>
		private string MontaCompNfse(string respPrefeitura, string cnpj){
			XmlDocument docx = new XmlDocument();
			docx.XmlResolver = null;
			docx.LoadXml(respPrefeitura);
			
			string NumeroNota="";
			// Takes the first element named Numero in any namespace, in document order.
			XmlNodeList lstNumero = docx.GetElementsByTagName("Numero", "*");

			if (lstNumero != null && lstNumero.Count>0)
			{
				// The parameter lookup for this CPF/CNPJ decides whether the raw Numero text is
				// used or the text returned by retornaNumeroNfse; with no Numero in the reply the
				// number stays empty.
				if(!Funcoes.FunGenericas.CarregaParamNumeroNotaPrefeitura(cnpj))
				{
					NumeroNota = Funcoes.FunGenericas.retornaNumeroNfse(lstNumero[0].InnerText);
				}else
					NumeroNota = lstNumero[0].InnerText;
			}

			// Without a namespace argument, GetElementsByTagName matches the qualified name, so
			// these elements are found only when they are unprefixed; if none is found the
			// indexing below fails.
			XmlNodeList lstIdentificacaoRps = docx.GetElementsByTagName("IdentificacaoRps");
			XmlNodeList lstInfo = docx.GetElementsByTagName("InfDeclaracaoPrestacaoServico");
			// Values are read by position: children 0, 1 and 2 are taken as number, series and
			// type. XmlDocument drops insignificant whitespace by default, so indentation does not
			// shift positions, but a different element order would.
			string numero = lstIdentificacaoRps[0].ChildNodes[0].InnerText;
			string serie = lstIdentificacaoRps[0].ChildNodes[1].InnerText;
			string tipo = lstIdentificacaoRps[0].ChildNodes[2].InnerText;
			// The second child of the first InfDeclaracaoPrestacaoServico supplies the date, and
			// "T00:00:00" is appended below; this only produces a valid dateTime when that child
			// holds a bare date.
			string data =  lstInfo[0].ChildNodes[1].InnerText;

			XmlNodeList lstDataEmissao = docx.GetElementsByTagName("DataEmissao", "*");
			XmlNodeList lstCodVerificacao = docx.GetElementsByTagName("CodigoVerificacao", "*");

			// Status 0, OptanteSimplesNacional 2 and IncentivoFiscal 2 are fixed values, and the
			// date is reused for Competencia. All values are inserted unescaped, and the fragment
			// declares no namespace of its own, so it takes the default namespace of whatever
			// response element wraps it.
			return "<CompNfse><Nfse><InfNfse><Numero>"+ NumeroNota +"</Numero><CodigoVerificacao>" + lstCodVerificacao[0].InnerText + "</CodigoVerificacao><DataEmissao>"+ lstDataEmissao[0].InnerText +"</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>"+ numero +"</Numero><Serie>"+ serie +"</Serie><Tipo>"+ tipo +"</Tipo></IdentificacaoRps><DataEmissao>"+ data +"T00:00:00</DataEmissao> <Status>0</Status></Rps><Competencia>"+ data +"T00:00:00</Competencia><OptanteSimplesNacional>2</OptanteSimplesNacional><IncentivoFiscal>2</IncentivoFiscal></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
		}

		/// <summary>
		/// Posts the given text as the body of a single HTTP request and returns the whole response
		/// body as text; it adds no SOAP envelope of its own.
		/// </summary>
		private string transmite(string url, X509Certificate2 certificado, string soapAction, string soap)
		{

			Log.WriteLine("soapAction:"+ soapAction);
			
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
			// Here the scheme check is case-insensitive, and only then is the client certificate
			// attached to the request.
			if (url.ToLower().StartsWith("https"))
			{
				request.ClientCertificates.Add(certificado);
			}

			request.Method = "POST";
			request.ContentType = "text/xml; charset=utf-8";
			// The action value is sent wrapped in double quotes.
			request.Headers.Add("SOAPAction", "\"" + soapAction + "\"");
			UTF8Encoding utfenc = new UTF8Encoding();
			byte[] soapBytes = utfenc.GetBytes(soap);
			// ContentLength counts encoded bytes, not characters: a "ç" counts as two bytes in
			// UTF-8.
			request.ContentLength = soapBytes.Length;
			Stream strm = request.GetRequestStream();
			strm.Write(soapBytes, 0, soapBytes.Length);
			// The request stream has to be closed before GetResponse, so the request body is
			// complete when the response is requested.
			strm.Close();
			// HttpWebRequest throws a WebException for 4xx and 5xx statuses, so a provider fault
			// returned with status 500 reaches the calling Beltaro method as an exception rather
			// than as text.
			WebResponse wr = request.GetResponse();
			// StreamReader decodes as UTF-8 unless it detects a byte-order mark, whatever charset
			// the response header names.
			StreamReader str = new StreamReader(wr.GetResponseStream());
			string ret = str.ReadToEnd();
			str.Close();

			//Envio ao retorno de string, com o SOAP
			return ret;
		}

		//Procediento de retirada de SOAP em todas as respostas da classe.
		private string retiraSOAP(string xml) 
		{

			// Finds the first known wrapper element in the SOAP reply and returns its trimmed
			// text, or an empty string when none of them is present.
			XmlDocument docmsg = new XmlDocument();
			docmsg.XmlResolver = null;
			docmsg.LoadXml(xml);
			
			// All lookups use the "*" namespace, so the wrappers are matched by local name
			// whatever prefix the provider uses.
			XmlNodeList lstMsgRetorno = docmsg.GetElementsByTagName("nfseDadosMsg", "*");
			XmlNodeList lstMsgRetornoGerarNfseResult = docmsg.GetElementsByTagName("GerarNfseResponse", "*");
			XmlNodeList lstMsgRetornoConsultarNfsePorRpsResult = docmsg.GetElementsByTagName("ConsultarNfsePorRpsResponse", "*");
			XmlNodeList lstMsgRetornoGerarNfseResposta = docmsg.GetElementsByTagName("GerarNfseResposta", "*");
			XmlNodeList lstMsgRetornoConsultarNfsePorFaixaResult = docmsg.GetElementsByTagName("ConsultarNfsePorFaixaResponse", "*");
			XmlNodeList lstMsgRetornoCancelarNfseResult = docmsg.GetElementsByTagName("CancelarNfseResponse", "*");

			// The checks run in a fixed order, so a nfseDadosMsg element takes precedence over any
			// of the response wrappers.
			if (lstMsgRetorno != null && lstMsgRetorno.Count>0)
			{
				
				// InnerText joins only text content, so this yields a parseable document only when
				// the provider sends the payload as escaped text inside the wrapper; a payload
				// sent as child elements comes back as bare text.
				return lstMsgRetorno[0].InnerText.Trim();
				
			}
			else if (lstMsgRetornoGerarNfseResult != null && lstMsgRetornoGerarNfseResult.Count>0)
			{
				return lstMsgRetornoGerarNfseResult[0].InnerText.Trim();
				
			}
			else if (lstMsgRetornoConsultarNfsePorRpsResult != null && lstMsgRetornoConsultarNfsePorRpsResult.Count>0)
			{
				return lstMsgRetornoConsultarNfsePorRpsResult[0].InnerText.Trim();
				
			}
			else if (lstMsgRetornoGerarNfseResposta != null && lstMsgRetornoGerarNfseResposta.Count>0)
			{
				return lstMsgRetornoGerarNfseResposta[0].InnerText.Trim();
				
			}
			else if (lstMsgRetornoConsultarNfsePorFaixaResult != null && lstMsgRetornoConsultarNfsePorFaixaResult.Count>0)
			{
				return lstMsgRetornoConsultarNfsePorFaixaResult[0].InnerText.Trim();
				
			}
			else if (lstMsgRetornoCancelarNfseResult != null && lstMsgRetornoCancelarNfseResult.Count>0)
			{
				return lstMsgRetornoCancelarNfseResult[0].InnerText.Trim();
				
			}


			// The callers pass this result to LoadXml, which throws an XmlException on an empty
			// string.
			return "";
		}


		/// <summary>
		/// Reads back the line saved by GravaRetornoConsultarLote under the given key: it returns
		/// the CompNfse part, outputs the tomador CPF/CNPJ that follows it and the first
		/// CodigoVerificacao, and on any failure returns an error list with erro set to true.
		/// </summary>
		public string retornaCompNfse(string chave, out string cpfCnpjTomador, out string codVer, out bool erro)
		{
			erro = false;
			string resposta="";
			codVer = "";
			cpfCnpjTomador = "";
			Log.WriteLine("chave = " + chave);
			try
			{
				// The relative path is resolved against the process's current directory and uses a
				// backslash separator.
				StreamReader SR = new StreamReader("lotes\\" + chave);
				// Only the first line is read, which matches the single line that WriteLine
				// stored.
				resposta = SR.ReadLine();
				SR.Close();
				
				// 11 is the length of "</CompNfse>"; example: for
				// "<CompNfse>…</CompNfse>98765432100" the tomador becomes "98765432100", and an
				// empty tail gives an empty string.
				cpfCnpjTomador = resposta.Substring(resposta.IndexOf("</CompNfse>")+11);
				Log.WriteLine("CPF/CNPJ Tomador: " + cpfCnpjTomador);
				
				resposta = resposta.Substring(0, resposta.IndexOf("</CompNfse>")+11);
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(resposta);
				// The first CodigoVerificacao in any namespace is taken; if there is none the
				// indexing fails and control goes to the catch block.
				codVer = doc.GetElementsByTagName("CodigoVerificacao", "*")[0].InnerText;
			}
			catch
			{
				// Every exception, such as a missing file, a missing closing tag, bad XML or a
				// missing element, is reported with code 99 and the same "not found" message.
				erro = true;
				resposta = "<ListaMensagemRetorno><MensagemRetorno><Codigo>99</Codigo><Mensagem>Arquivo " + chave + " não encontrado na pasta lotes!</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno>";
			}
			return resposta;
		}

		
		/// <summary>
		/// Creates or overwrites the file lotes\&lt;chave&gt; with one line of text; the lotes
		/// folder must already exist in the current directory, or the StreamWriter constructor
		/// throws.
		/// </summary>
		private void GravaRetornoConsultarLote(string resposta, string chave)
		{
			StreamWriter SW = new StreamWriter("lotes\\" + chave);
			// WriteLine adds a line break after the text, which retornaCompNfse's ReadLine stops
			// at, so the stored text itself must not contain line breaks.
			SW.WriteLine(resposta);
			SW.Close();
		}
	}
}
