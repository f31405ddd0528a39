/*
 * Command-line entry point that authenticates to a server with X.509 certificates and can
 * optionally establish session keys. Main parses the arguments into AppParams and reads
 * ConfigParams from X509Client.xml in the working directory. It then loads and cross-checks the
 * certificates, configures an Initiator, connects, and runs either EstablishKey or Authenticate.
 * It returns 1 for no arguments, a failed parse, an unreadable config or any exception, and 0 once
 * the exchange finishes, whatever its outcome. The finally block closes the client whenever one
 * was created.
 */
using System;
using System.IO;

using X509.Util;
using X509.Actors;
using X509.Actors.Parsing;

using Org.Mentalis.Security.Certificates;

namespace X509.StrongAuth
{
	/// <summary>
	/// X509Client class.
	/// </summary>
	class X509Client
	{
		[STAThread]
		static int Main(string[] args)
		{
			bool authenticated;
			AbstractActor client=null;

			try
			{
	 			AppParams appParams = new AppParams();
				Console.WriteLine(string.Empty);

				// With no arguments, only a short hint is printed and the program exits with 1
				// before touching any file.
				if (args.Length == 0){
					Console.WriteLine(typeof(X509Client).Name + ": client for X509 authentication.");
					Console.WriteLine("use -? for help."); 
					return 1;
				}

				if (!Parser.ParseArgumentsWithUsage(args, appParams)){
					return 1;
				}

				// The config file name comes from the class name, so it is "X509Client.xml",
				// resolved against the current directory.
				ConfigParams configParams=new ConfigParams(typeof(X509Client).Name + ".xml");
				if (!configParams.isOk){
					Console.WriteLine("cannot read config file."); return 1;
				}

				if (!File.Exists(appParams.signCertificate)) {
					throw new Exception("cannot find certificate  " + appParams.signCertificate);
				}
				Certificate sign=Certificate.CreateFromPfxFile(appParams.signCertificate, appParams.signPassword, true);
				Certificate enc=null, responder=null;

				// When establish is false, enc and responder stay null and only the signature
				// certificate is used.
				if (appParams.establish){

					if (!File.Exists(appParams.encCertificate)) {
						throw new Exception("cannot find certificate  " + appParams.encCertificate);
					}
					enc=Certificate.CreateFromPfxFile(appParams.encCertificate, appParams.encPassword, true);
					
					if (appParams.encPublicKey == null){
						appParams.encPublicKey=appParams.hostname + ".pem";
					}
					if (!File.Exists(appParams.encPublicKey)) {
						throw new Exception("cannot find certificate  " + appParams.encPublicKey);
					}
					responder=Certificate.CreateFromPemFile(appParams.encPublicKey);
				}

				if (appParams.establish){
					// The encryption and signing certificates must carry the same subject name, so
					// both identify the same party.
					if (enc.ToX509().GetName() != sign.ToX509().GetName()){
						throw new Exception("encryption certificate subject does not match signature's one.");
					}
					// If the responder certificate's name differs from the hostname, the config's
					// warning setting decides whether this aborts the run or only prints a
					// warning.
					if (responder.GetName() != appParams.hostname){
						string warning = "public key certificate subject does not match server hostname";
						if (configParams.warning){
							throw new Exception(warning);
						}
						else {
							Console.WriteLine("WARNING: " + warning + ".");
						}
					}
				}

				Console.WriteLine("using for digital signatures certificate " + appParams.signCertificate);
				
				if (appParams.establish) {
					Console.WriteLine("using for encryption " + appParams.encCertificate);
					Console.WriteLine("using responder public key " + appParams.encPublicKey);
				}

				// The Initiator receives the server identity as "CN=" followed by the hostname.
				client = new Initiator(configParams.parser, "CN="+appParams.hostname, configParams.hash_algorithm);
				
				client.ENABLELOG=configParams.enableLog;
				client.LOGFILE=configParams.logFile;
				client.DEBUG=configParams.debug;
				// KEYLENGTH takes key_bits from the config, which defaults to 128.
				client.KEYLENGTH=(uint)configParams.keyBits;

				Console.WriteLine(string.Empty);
				Console.WriteLine("connecting to server " + appParams.hostname + " : " + appParams.port + " ...");

				client.Connect(appParams.hostname, appParams.port);

				Console.WriteLine("start authenticating:");

				// The establish path needs all three certificates; otherwise only the signature
				// certificate is sent.
				if (appParams.establish && enc != null && responder != null){
					authenticated = client.EstablishKey(sign, enc, responder);
				} else {
					authenticated = client.Authenticate(sign);
				}

				Console.WriteLine(string.Empty);

				// A failed authentication prints a warning but still reaches the return of 0.
				if (authenticated)
				{
					Console.WriteLine("succesfully authenticated!");
					if (appParams.establish){
						Console.WriteLine("session keys are:");
						Console.WriteLine("- initiator:\n" + client.SESSIONKEYS.Own);
						Console.WriteLine("- responder:\n" + client.SESSIONKEYS.Peer);
					}
				}
				else {
					Console.WriteLine("WARNING! cannot authenticate");
				}
			}
			catch (Exception e){
				Console.WriteLine("ERROR: " + e.Message);
				return 1;
			}
			finally {
				// The client is null if a failure happens before the Initiator is built. Errors
				// from Close are swallowed so they do not replace the return value.
				if (client != null){
					try {
						client.Close();
					}
					catch {
					}
				}
			}
			return 0;
		}
	}
}
