/*
 * Holds the client's command-line options and reads its XML settings file. The Argument attributes
 * on AppParams tell the argument parser which options are required, their short names and their
 * defaults. ConfigParams loads the settings file, or first writes one with default values if it is
 * missing. It then turns the string values into flags, a log file name, a hash name, a key size
 * and a parser instance. Any exception while loading leaves isOk false, so callers check isOk
 * before using the other fields.
 */
using System;
using System.IO;
using System.Text;

using Nini.Config;

using X509.Util;
using X509.Actors.Parsing;

namespace X509.StrongAuth
{
	internal class AppParams 
	{
		/// <summary>
		/// The client also uses this value as the server's CN and to build the default public key
		/// file name.
		/// </summary>
		[Argument(ArgumentType.Required, ShortName="h", HelpText="interface address.")]
		public string hostname=null;

		[Argument(ArgumentType.AtMostOnce, ShortName="p", DefaultValue=8081, HelpText="port to listen to.")]
		public int port=0;

		[Argument(ArgumentType.Required, ShortName="sc", HelpText="PFX certificate for digital signatures")]
		public string signCertificate=null;
		
		[Argument(ArgumentType.Required, ShortName="sp", HelpText="digital signatures certificate passphrase")]
		public string signPassword=null;
		
		[Argument(ArgumentType.Required, ShortName="ec", HelpText="PFX certificate for encryption")]
		public string encCertificate=null;
		
		[Argument(ArgumentType.Required, ShortName="ep", HelpText="encryption certificate passphrase")]
		public string encPassword=null;

		/// <summary>
		/// When this option is omitted, the client uses hostname + ".pem", so hostname "srv" gives
		/// "srv.pem".
		/// </summary>
		[Argument(ArgumentType.AtMostOnce, ShortName="pk", HelpText="PEM responder's public key certificate. default is hostname.pem")]
		public string encPublicKey=null;

		/// <summary>
		/// When true, the client loads the encryption and responder certificates and runs key
		/// establishment instead of plain authentication.
		/// </summary>
		[Argument(ArgumentType.AtMostOnce, ShortName="e", DefaultValue=true, HelpText="establish encryption key.")]
		public bool establish;
	}

	internal class ConfigParams
	{
		public bool enableLog;
		public bool compress;
		public string logFile;
		public bool warning;
		public AbstractParser parser;
		public string hash_algorithm;

		public bool debug;
		public int keyBits;

		/// <summary>
		/// Saving the defaults to configFile means later runs read this file instead of recreating
		/// it.
		/// </summary>
		static XmlConfigSource Create(string configFile)
		{
			XmlConfigSource xmlConfigSource = new XmlConfigSource();
			
			xmlConfigSource.AddConfig("Log");
			xmlConfigSource.AddConfig("General");

			xmlConfigSource.Configs["Log"].Set("enable","on");
			xmlConfigSource.Configs["Log"].Set("file","X509.log");
			
			xmlConfigSource.Configs["General"].Set("parser","binary"); 
			xmlConfigSource.Configs["General"].Set("compress", "off"); 
			xmlConfigSource.Configs["General"].Set("warning", "off"); 
			xmlConfigSource.Configs["General"].Set("hash_algorithm", "sha256"); 
			xmlConfigSource.Configs["General"].Set("debug", "on");
			xmlConfigSource.Configs["General"].Set("key_bits", "128");
		
			xmlConfigSource.Save(configFile);
			return xmlConfigSource;
		}

		public bool isOk=false;

		public ConfigParams(string configFile)
		{
			try
			{
				XmlConfigSource config;
				if (File.Exists(configFile)){
					config=new XmlConfigSource(configFile);
				}
				else {
					config=Create(configFile);
				}

				// Only the exact string "on" sets a flag, so a value such as "yes" or "On" counts
				// as off.
				this.enableLog=(config.Configs["Log"].GetString("enable") == "on");
				this.logFile=config.Configs["Log"].GetString("file");
				this.compress=(config.Configs["General"].GetString("compress") == "on");
 				this.warning=(config.Configs["General"].GetString("warning") == "on");
 				this.hash_algorithm=config.Configs["General"].GetString("hash_algorithm");

				this.debug=(config.Configs["General"].GetString("debug") == "on");
				// A non-numeric key_bits makes GetInt throw, which the catch below turns into isOk
				// false.
				this.keyBits=config.Configs["General"].GetInt("key_bits");

				// If compress is "on", the constructor throws here, so isOk stays false and the
				// client refuses to start.
				if (compress){
					throw new NotSupportedException();
				}

				AbstractForwarder forwarder=new PlainForwarder();
				// Any value other than "xml", including the default "binary", selects the
				// ASN1Parser.
				switch (config.Configs["General"].GetString("parser")) {
					case "xml":
						parser=new XmlParser(Encoding.UTF8, forwarder);
						break;
					default:
						parser=new ASN1Parser(Encoding.UTF8, forwarder);
						break;
				}
				
				if ((logFile != null) && (hash_algorithm != null)){
					isOk=true;
				}
			}
			catch(Exception)
			{
				// Fields assigned before the failure keep their values, and only isOk reports that
				// loading failed.
				isOk=false;
			}
		}
		
	}
}
