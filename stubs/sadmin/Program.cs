// Stand-in for the endpoint security tool's sadmin.exe, a host program that is not here. It answers
// only the calls that CertificateUpdater makes, and appends each one to sadmin.record beside itself.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Sadmin
{
	static class Program
	{
		static int Main(string[] args)
		{
			string record = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sadmin.record");
			if (args.Length >= 2 && args[0] == "cert" && args[1] == "add")
			{
				int u = Array.IndexOf(args, "-u");
				bool withZ = Array.IndexOf(args, "-z") >= 0;
				if (u < 0 || u + 1 >= args.Length)
				{
					Console.Error.WriteLine("cert add: -u <certificate file> is missing");
					return 1;
				}

				X509Certificate2 certificate;
				try
				{
					certificate = new X509Certificate2(args[u + 1]);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine($"cert add: {args[u + 1]}: {e.Message}");
					return 1;
				}

				File.AppendAllText(record, $"cert add{(withZ ? " -z" : "")} subject={certificate.Subject} thumbprint={certificate.Thumbprint}\n");
				Console.WriteLine("Added Subject: " + certificate.Subject);
				return 0;
			}

			if (args.Length == 3 && args[0] == "features" && args[1] == "enable")
			{
				File.AppendAllText(record, $"features enable {args[2]}\n");
				Console.WriteLine($"Feature {args[2]} enabled.");
				return 0;
			}

			Console.Error.WriteLine("usage: sadmin cert add [-z <value>] -u <certificate file>\n       sadmin features enable <feature>");
			return 1;
		}
	}
}
