// Stand-in for the responder, on loopback. Arguments: PORT PFX PASSWORD [xml]
using System.Net;
using System.Net.Sockets;
using System.Text;

using X509.Actors.Parsing;

using Org.Mentalis.Security.Certificates;

namespace X509.Actors
{
	class Responder(AbstractParser parser) : AbstractActor(parser, "sha256")
	{
		public override bool EstablishKey(Certificate sign, Certificate enc, Certificate responder)
		{
			string[] request=Receive(), answer;
			string kb="", rB=Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), own=sign.ToX509().Subject;
			if (request[3] != ""){
				byte[] key=RandomNumberGenerator.GetBytes((int)KEYLENGTH / 8);
				SESSIONKEYS=(Convert.ToHexString(key), Convert.ToHexString(sign.ToX509().GetRSAPrivateKey().Decrypt(Convert.FromBase64String(request[3]), RSAEncryptionPadding.Pkcs1)));
				kb=Convert.ToBase64String(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(request[4])).GetRSAPublicKey().Encrypt(key, RSAEncryptionPadding.Pkcs1));
			}
			Send(sign, DateTime.UtcNow.ToString("o"), rB, request[5], request[1], kb);
			answer=Receive();
			if (request[2] != own || answer[0] != rB || answer[1] != own || answer[2] != request[5]){
				throw new Exception("not meant for " + own);
			}
			Console.WriteLine("authenticated " + request[5] + " " + SESSIONKEYS);
			return true;
		}

		static void Main(string[] args)
		{
			Certificate certificate=Certificate.CreateFromPfxFile(args[1], args[2], true);
			AbstractParser parser=args[^1] == "xml" ? new XmlParser(Encoding.UTF8, new PlainForwarder()) : new ASN1Parser(Encoding.UTF8, new PlainForwarder());
			TcpListener listener=new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("listening on " + listener.LocalEndpoint);
			while (true){
				Responder responder=new Responder(parser);
				responder.stream=listener.AcceptTcpClient().GetStream();
				try {
					responder.Authenticate(certificate);
				}
				catch (Exception e){
					Console.WriteLine("refused: " + e.Message);
				}
				responder.Close();
			}
		}
	}
}
