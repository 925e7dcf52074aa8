/*
 * Installs an embedded certificate through sadmin.exe and runs its commands, capturing their
 * output. Run writes the certificate into the Solidcore Certificates folder, calls sadmin cert add
 * and judges success from the start of the output. Log lines collect in memory until
 * FlushLogMessage appends them to a file in the temp folder, which the finalizer also attempts.
 * RunCommand collects standard output into a builder that lives as long as the instance, while
 * standard error goes to the log buffer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace CertificateUpdater
{
	public class UpdaterCommand
	{
		private const string CERT_NAME = "2cc6adfd16e3c0a175f3eca65478b5bfb565ce4fc782221ee4715b20505e96c2";
		private const string DEFAULT_NAMESPACE = "CertificateUpdater";
		private readonly StringBuilder _outputStringBuilder = new StringBuilder();
		private readonly StringBuilder _logMessageStringBuilder = new StringBuilder();

		/// <summary>
		/// Temp folder plus the assembly name. An assembly named CertificateUpdater gives
		/// %TEMP%\CertificateUpdater.log.
		/// </summary>
		public static string LogFile => Path.Combine(Path.GetTempPath(), $"{Assembly.GetExecutingAssembly().GetName().Name}.log");

		public bool Run(bool uninstallUsingWmic)
		{
			//ex.  >sadmin.exe cert add -u C:\Program Files\McAfee\Solidcore\Certificates\2cc6adfd16e3c0a175f3eca65478b5bfb565ce4fc782221ee4715b20505e96c2.cer 
			byte[] bytes = ReadEmbeddedResource("cert.cer");
			// Replaces any existing file of that name, and throws if the folder is missing;
			// callers catch that.
			string destinationCertificateFile = Path.Combine(GetCertStoreFolder(), $"{CERT_NAME}.cer");
			File.WriteAllBytes(destinationCertificateFile, bytes);

			string mcAfeeFolder = GetMcAfeeFolder();
			string file = @"sadmin.exe";

			// The path is quoted because Program Files contains a space.
			string args = uninstallUsingWmic ?
				"cert add -z " + GetPassword() + " -u \"" + destinationCertificateFile + "\"" :
				"cert add -u \"" + destinationCertificateFile + "\"";

			// The logged line leaves out the arguments, so the -z value never reaches the log.
			LogMessage(Path.Combine(mcAfeeFolder, file) + @" " + "add " + destinationCertificateFile);
			string output = RunCommand(mcAfeeFolder, Path.Combine(mcAfeeFolder, file), args);
			LogMessage(output);

			// Empty output, including the empty string RunCommand returns after an exception,
			// counts as failure. Output lines are joined without separators, so only the text of
			// the first line decides.
			return !string.IsNullOrWhiteSpace(output) && output.StartsWith(@"Added Subject");
		}

		public string GetMcAfeeFolder()
		{
			return Path.Combine(GetProgramFilesFolder(), @"McAfee", @"Solidcore");
		}

		~UpdaterCommand()
		{
			// Messages still buffered reach the log file when this finalizer runs. An exception
			// thrown here would end the process.
			try
			{
				FlushLogMessage();
			}
			catch (IOException)
			{
			}
		}

		private string GetPassword()
		{
			// Reads the .z resource as text and decrypts it with a key made from the UTF-16 bytes
			// of the first 16 characters of CERT_NAME. That is 16 × 2 = 32 bytes, an AES-256 key.
			// The result is then Base64-decoded and read as UTF-8.
			return Encoding.UTF8.GetString(Convert.FromBase64String(Decrypt(Encoding.UTF8.GetString(ReadEmbeddedResource(".z")), Encoding.Unicode.GetBytes(CERT_NAME.Substring(0, 16)))));
		}

		private string GetProgramFilesFolder()
		{
			// Gives the 64-bit Program Files folder even in a 32-bit process. If the variable is
			// undefined, the text comes back unchanged.
			return Environment.ExpandEnvironmentVariables(@"%ProgramW6432%");
		}

		private string GetCertStoreFolder()
		{
			return Path.Combine(GetProgramFilesFolder(), @"McAfee", @"Solidcore", @"Certificates");
		}

		private byte[] ReadEmbeddedResource(string name)
		{
			// Create stream from embedded file as resource.
			Stream manifestResourceStream = GetType().Assembly.GetManifestResourceStream($"{DEFAULT_NAMESPACE}.{name}");
			// Resource names carry the namespace prefix, for example CertificateUpdater.cert.cer.
			// A name that is not found gives a null stream, which throws here.
			using (BinaryReader reader = new BinaryReader(manifestResourceStream ?? throw new InvalidOperationException()))
			{
				return reader.ReadBytes((int) manifestResourceStream.Length);
			}
		}

		/// <summary>
		/// Write the specified message to log file.
		/// </summary>
		/// <param name="message">message</param>
		public void LogMessage(string message)
		{
			// Nothing reaches the file until FlushLogMessage.
			_logMessageStringBuilder.AppendLine(message);
		}

		public void FlushLogMessage()
		{
			// Clearing after the append keeps a later flush from writing the same lines twice.
			File.AppendAllText(LogFile, _logMessageStringBuilder.ToString());
			_logMessageStringBuilder.Clear();
		}

		public static bool IsAdministrator()
		{
			WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(windowsIdentity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		public string RunCommand(string workingDirectory, string file, string arguments)
		{
			try
			{
				using (Process process = new Process
				{
					StartInfo =
					{
						FileName = file,
						Arguments = arguments,
						RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
						UseShellExecute = false, CreateNoWindow = false,
						WorkingDirectory = workingDirectory
					}
				})
				{
					process.OutputDataReceived += Process_OutputDataReceived;
					process.ErrorDataReceived += Process_ErrorDataReceived;

					process.Start();
					process.BeginOutputReadLine();
					process.BeginErrorReadLine();
					// WaitForExit without a timeout also waits for the redirected streams to reach
					// their end, so the builder is complete when read.
					process.WaitForExit();

					return _outputStringBuilder.ToString();
				}
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());
			}

			return string.Empty;
		}

		private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
		{
			// At end of stream Data is null, which appends nothing.
			_outputStringBuilder.Append(e.Data);
		}

		private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
		{
			// The null sent at end of stream becomes an empty log line.
			LogMessage(e.Data);
		}
		
		private string Decrypt(string encryptedText, byte[] key)
		{
			if (key == null)
			{
				throw new ArgumentNullException(nameof(key));
			}

			using (Aes aes = Aes.Create())
			{
				aes.Key = key;
				byte[] encryptedBytes = Convert.FromBase64String(encryptedText);
				
				// The first 16 bytes are the IV and the rest is ciphertext, decrypted with the Aes
				// defaults of CBC and PKCS7. Input shorter than 16 bytes throws at the copy.
				int length = encryptedBytes.Length;
				byte[] ivBytes = new byte[16];
				Buffer.BlockCopy(encryptedBytes, 0, ivBytes, 0, 16);
				aes.IV = ivBytes;

				byte[] payloadBytes = new byte[length - 16];
				Buffer.BlockCopy(encryptedBytes, 16, payloadBytes, 0, length - 16);
				
				var decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
				using (StreamReader reader = new StreamReader(new CryptoStream(new MemoryStream(payloadBytes), decryptor, CryptoStreamMode.Read)))
				{
					return reader.ReadToEnd();
				}
			}
		}
	}
}
