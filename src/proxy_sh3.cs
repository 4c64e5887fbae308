// Proxies do web service do provedor: só guardam o endereço e os certificados de cliente; o envio
// em si é feito por plugin_sh3.transmite.
using System.Security.Cryptography.X509Certificates;

namespace proxy_sh3
{
	public class NfseWSService
	{
		public string Url;
		public X509CertificateCollection ClientCertificates = new X509CertificateCollection();
	}
}

namespace proxy_sh3_soap
{
	public class NfseWSService
	{
		public string Url;
		public X509CertificateCollection ClientCertificates = new X509CertificateCollection();
	}
}
