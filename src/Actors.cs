/*
 * Runs one side of a signed key exchange over TCP: Connect, then EstablishKey, then Close. Send
 * signs the encoded fields of each message and appends the hash name, signature and certificate.
 * Receive strips those three, checks the signature and appends the signer's subject, so Initiator
 * reads the reply by index in that layout.
 */
using System.Net.Sockets;

using X509.Actors.Parsing;

using Org.Mentalis.Security.Certificates;

namespace X509.Actors
{
	public abstract class AbstractActor(AbstractParser parser, string hashAlgorithm)
	{
		public bool ENABLELOG, DEBUG;
		public string LOGFILE;
		/// <summary>
		/// Key size in bits. 128 gives 16 random bytes, and a value not divisible by 8 is rounded
		/// down (130 also gives 16).
		/// </summary>
		public uint KEYLENGTH=128;
		public (string Own, string Peer) SESSIONKEYS;
		protected Stream stream;

		public void Connect(string host, int port)
		{
			stream=new TcpClient(host, port).GetStream();
		}

		public void Close()
		{
			stream.Close();
		}

		public bool Authenticate(Certificate sign)
		{
			return EstablishKey(sign, null, null);
		}

		public abstract bool EstablishKey(Certificate sign, Certificate enc, Certificate responder);

		protected void Send(Certificate signer, params string[] fields)
		{
			X509Certificate2 certificate=signer.ToX509();
			Log("sent: " + string.Join(" | ", fields));
			// Only the encoded fields are signed, using the uppercased hash name ("sha256" becomes
			// SHA256) and PKCS#1 v1.5 padding. The hash name, signature and certificate follow the
			// fields and are not part of the signed bytes.
			parser.Send(stream, [.. fields, hashAlgorithm, Convert.ToBase64String(certificate.GetRSAPrivateKey().SignData(parser.Encode(fields), new HashAlgorithmName(hashAlgorithm.ToUpper()), RSASignaturePadding.Pkcs1)), Convert.ToBase64String(certificate.RawData)]);
		}

		protected string[] Receive()
		{
			// The last three tokens are the hash name, signature and certificate written by Send.
			// Everything before them is the payload.
			string[] token=parser.Receive(stream), fields=token[..^3];
			X509Certificate2 signer=X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token[^1]));
			Log("received: " + string.Join(" | ", fields));
			// This re-encodes the decoded fields, so it passes only if the parser reproduces the
			// signer's bytes. It checks against the key of the certificate carried in the same
			// message.
			if (!signer.GetRSAPublicKey().VerifyData(parser.Encode(fields), Convert.FromBase64String(token[^2]), new HashAlgorithmName(token[^3].ToUpper()), RSASignaturePadding.Pkcs1)){
				throw new CryptographicException("bad signature of " + signer.Subject);
			}
			return [.. fields, signer.Subject];
		}

		protected void Log(string line)
		{
			if (DEBUG){
				Console.WriteLine(line);
			}
			if (ENABLELOG){
				File.AppendAllText(LOGFILE, DateTime.Now + " " + line + "\n");
			}
		}
	}

	public class Initiator(AbstractParser parser, string responderName, string hashAlgorithm) : AbstractActor(parser, hashAlgorithm)
	{
		// sends tA, rA, B, KA, A's encryption certificate; gets tB, rB, A, rA, KB; sends rB, B
		public override bool EstablishKey(Certificate sign, Certificate enc, Certificate responder)
		{
			string rA=Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
			byte[] ka=RandomNumberGenerator.GetBytes((int)KEYLENGTH / 8);
			Send(sign, DateTime.UtcNow.ToString("o"), rA, responderName,
				responder == null ? "" : Convert.ToBase64String(responder.ToX509().GetRSAPublicKey().Encrypt(ka, RSAEncryptionPadding.Pkcs1)),
				enc == null ? "" : Convert.ToBase64String(enc.ToX509().RawData));
			string[] reply=Receive();
			// reply[5] is the subject added by Receive and must equal responderName exactly.
			// reply[2] must be this side's subject, and reply[3] must echo rA.
			bool authenticated=reply[5] == responderName && reply[2] == sign.ToX509().Subject && reply[3] == rA;
			if (authenticated){
				if (enc != null){
					// Stored as (own, peer): own is ka, and peer is reply[4] decrypted with the
					// encryption certificate's private key.
					SESSIONKEYS=(Convert.ToHexString(ka), Convert.ToHexString(enc.ToX509().GetRSAPrivateKey().Decrypt(Convert.FromBase64String(reply[4]), RSAEncryptionPadding.Pkcs1)));
				}
				Send(sign, reply[1], responderName);
			}
			Log("authenticated " + reply[5] + ": " + authenticated);
			return authenticated;
		}
	}
}
