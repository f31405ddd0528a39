/*
 * xUnit tests that run the client and responder entry points in-process. Each test runs in a fresh
 * temporary directory with a self-signed CN=localhost certificate, and the tests check console
 * output and written files.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

public class X509ClientTests
{
	StringWriter output=new();

	public X509ClientTests()
	{
		Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
		Console.SetOut(output);
		X509Certificate2 certificate=new CertificateRequest("CN=localhost", RSA.Create(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
		File.WriteAllBytes("localhost.pfx", certificate.Export(X509ContentType.Pfx, "secret"));
		File.WriteAllText("localhost.pem", certificate.ExportCertificatePem());
	}

	int Run(params string[] args)
	{
		return (int)Assembly.Load("X509Client").EntryPoint.Invoke(null, [args]);
	}

	string Text()
	{
		// Locked on Console.Out so that reading the buffer does not interleave with writes from
		// the responder thread.
		lock (Console.Out)
			return output.ToString();
	}

	bool Printed(string pattern)
	{
		return SpinWait.SpinUntil(() => Regex.IsMatch(Text(), pattern), 5000);
	}

	void Config(string from, string to)
	{
		// Runs the client once with placeholder values so that it leaves X509Client.xml behind,
		// then edits that file as plain text.
		Run("-h:x", "-sc:x", "-sp:x", "-ec:x", "-ep:x");
		File.WriteAllText("X509Client.xml", File.ReadAllText("X509Client.xml").Replace(from, to));
	}

	int Client(string host, string parser, params string[] args)
	{
		// Port 0 lets the system choose a free port. The thread is a background thread, so the
		// endless accept loop does not keep the test process alive.
		new Thread(() => Assembly.Load("Responder").EntryPoint.Invoke(null, [new[] { "0", "localhost.pfx", "secret", parser }])) { IsBackground=true }.Start();
		Assert.True(Printed(":\\d+\n"));
		// Takes the first :port in the output, which gives an argument such as -p:54321.
		return Run([.. args, "-h:" + host, "-p" + Regex.Match(Text(), ":\\d+").Value, "-sc:localhost.pfx", "-sp:secret"]);
	}

	[Fact]
	public void StartAndUsage()
	{
		Assert.Equal(1, Run());
		Run("-?");
		Run("-h:localhost");
		Assert.Matches("use -\\? for help(?s).*port to listen to.*missing argument -signCertificate", Text());
	}

	[Fact]
	public void ConfigFileIsWrittenThenRead()
	{
		Config("off", "on");
		Assert.Contains("sha256", File.ReadAllText("X509Client.xml"));
		Assert.Equal(1, Run("-h:x", "-sc:x", "-sp:x", "-ec:x", "-ep:x"));
		Assert.Matches("cannot find certificate  x(?s).*cannot read config file.", Text());
	}

	[Fact]
	public void AuthenticatesInXml()
	{
		Config("binary", "xml");
		// -e- sets the flag with short name e to false, by the trailing-minus rule in Parser.
		Client("localhost", "xml", "-ec:x", "-ep:x", "-e-");
		Assert.Matches("succesfully authenticated!\n(?!session)", Text());
	}

	[Fact]
	public void EstablishesKeysAndLogs()
	{
		Client("localhost", "", "-ec:localhost.pfx", "-ep:secret");
		// Both keys are 32 hex digits, which is 16 bytes at the default 128 bits. The responder
		// prints its pair as (own, peer), so its tuple must hold the two keys in swapped order.
		Assert.True(Printed("initiator:\n(\\w{32})\n- responder:\n(\\w{32})(?s).*\\(\\2, \\1\\)"));
		Assert.Contains("authenticated CN=localhost: True", File.ReadAllText("X509.log"));
	}

	[Fact]
	public void RefusesAnotherResponder()
	{
		Client("127.0.0.1", "", "-ec:x", "-ep:x", "-e-");
		Assert.DoesNotContain("succesfully", Text());
	}
}
