// Stand-in for the Mentalis.org Certificate: the members called, on X509Certificate2

namespace Org.Mentalis.Security.Certificates
{
	public class Certificate(X509Certificate2 certificate)
	{
		public static Certificate CreateFromPfxFile(string file, string password, bool exportable)
		{
			return new Certificate(X509CertificateLoader.LoadPkcs12FromFile(file, password, exportable ? X509KeyStorageFlags.Exportable : 0));
		}

		public static Certificate CreateFromPemFile(string file)
		{
			return new Certificate(X509CertificateLoader.LoadCertificateFromFile(file));
		}

		public X509Certificate2 ToX509()
		{
			return certificate;
		}

		public string GetName()
		{
			return certificate.GetNameInfo(X509NameType.SimpleName, false);
		}
	}
}
