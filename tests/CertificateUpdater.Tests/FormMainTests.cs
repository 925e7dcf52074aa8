/*
 * Integration tests that build a throwaway lab PC folder with a tool directory, an optional copy
 * of sadmin.exe and an optional instrument executable, then run FormMain and capture four results:
 * its closing dialog text, its progress bar value, the part of the updater log this run wrote, and
 * the lines sadmin.exe appended to sadmin.record. A WinForms timer polls for the message box,
 * reads its text by reflection and clicks OK, so Application.Run returns. Each test must call
 * LayOut before Run, because Run moves the working directory and ProgramW6432 into that folder.
 * Dispose undoes the directory change before deleting the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CertificateUpdater.Tests
{
	/// <summary>
	/// Each test lays out a stand-in lab PC in a temp folder, as stubs/start does, and runs FormMain as
	/// Program.Main does. The tests share one class, so they run one after another.
	/// </summary>
	public class FormMainTests : IDisposable
	{
		/// <summary>
		/// The certificate file name the tests expect in the Certificates folder. The third failure
		/// row also expects it in the log when that folder is absent.
		/// </summary>
		private const string CERT_FILE = "2cc6adfd16e3c0a175f3eca65478b5bfb565ce4fc782221ee4715b20505e96c2.cer";
		private const string AQUIOS_CL_WORKING_DIRECTORY = @"C:\AQUIOS\SW\";
		private const string VICELL_BLU_WORKING_DIRECTORY = @"C:\Instrument\Software\";

		/// <summary>
		/// A new GUID-named folder for each instance, and xUnit builds one instance per test, so no
		/// test sees another's files.
		/// </summary>
		private readonly string _pc = Path.Combine(Path.GetTempPath(), "lab-pc." + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Captured before Run changes the working directory, so Dispose can put it back.
		/// </summary>
		private readonly string _workingDirectory = Directory.GetCurrentDirectory();

		static FormMainTests()
		{
			// Mono reads this once, at the first registry access: the tests get an empty registry of their own.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
		}

		private string Solidcore => Path.Combine(_pc, "ProgramFiles", "McAfee", "Solidcore");

		public void Dispose()
		{
			// Restoring first moves the process out of _pc before the folder is deleted.
			Directory.SetCurrentDirectory(_workingDirectory);
			Directory.Delete(_pc, true);
		}

		/// <summary>
		/// Mono reads a Windows path such as C:\AQUIOS\SW\ as one name in the working directory, which is the PC's folder.
		/// </summary>
		private void LayOut(bool sadmin, bool certificates, string instrumentDirectory, string instrumentFile)
		{
			// Creating Certificates also creates Solidcore. When certificates is false, only
			// Solidcore exists, which the third failure row relies on.
			Directory.CreateDirectory(certificates ? Path.Combine(Solidcore, "Certificates") : Solidcore);
			if (sadmin)
			{
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sadmin.exe"), Path.Combine(Solidcore, "sadmin.exe"));
			}
			if (instrumentDirectory != null)
			{
				Directory.CreateDirectory(Path.Combine(_pc, instrumentDirectory));
				// An empty file is enough, because the tests only need it to be found and listed
				// in the log.
				File.WriteAllBytes(Path.Combine(_pc, instrumentDirectory, instrumentFile), new byte[0]);
			}
		}

		/// <summary>
		/// Runs FormMain on an STA thread until the user's OK on its dialog closes it.
		/// </summary>
		private (string Dialog, int Bar, string Log, string[] Record) Run()
		{
			// The log outlives single runs, so only bytes after this offset are read. For example,
			// with a 4000-byte log, reading starts at byte 4000.
			long logStart = File.Exists(UpdaterCommand.LogFile) ? new FileInfo(UpdaterCommand.LogFile).Length : 0;
			// The log assertions expect the tool folder to be found under this directory.
			Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(_pc, "ProgramFiles"));
			Directory.SetCurrentDirectory(_pc);

			string dialog = null;
			// -1 stays when no dialog was seen.
			int bar = -1;
			var thread = new Thread(() =>
			{
				// Ticks on this thread's message loop, so it fires while FormMain runs.
				var timer = new System.Windows.Forms.Timer { Interval = 100 };
				timer.Tick += delegate
				{
					// Mono lists the open message box among the open forms.
					Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(form => !(form is FormMain) && form.Visible);
					if (box == null)
					{
						return;
					}
					// Stopped before clicking, so a later tick cannot handle the same box again.
					timer.Stop();
					dialog = (string) box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
					// Read while the dialog is still open. Success expects 100.
					bar = Application.OpenForms.OfType<FormMain>().Single().Controls.OfType<ProgressBar>().Single().Value;
					box.AcceptButton.PerformClick();
				};
				timer.Start();
				Application.Run(new FormMain());
			}) { IsBackground = true };
			// WinForms forms need a single-threaded apartment.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// The one-minute cap makes a hung form fail the test. Because the thread is a
			// background thread, it cannot keep the process alive.
			Assert.True(thread.Join(TimeSpan.FromMinutes(1)), "FormMain did not close");

			string log;
			using (var reader = new StreamReader(UpdaterCommand.LogFile))
			{
				reader.BaseStream.Seek(logStart, SeekOrigin.Begin);
				log = reader.ReadToEnd();
			}
			string record = Path.Combine(Solidcore, "sadmin.record");
			// An empty array when sadmin never ran, which the failure rows assert.
			return (dialog, bar, log, File.Exists(record) ? File.ReadAllLines(record) : new string[0]);
		}

		[Fact]
		public void AquiosCl_AddsTheEmbeddedCertificateWithZ()
		{
			LayOut(true, true, AQUIOS_CL_WORKING_DIRECTORY, "Aquios.exe");

			var result = Run();

			Assert.Equal(FormMain.FormMain_ShowFinishDialog_SuccessMessage, result.Dialog);
			Assert.Equal(100, result.Bar);
			var embedded = new MemoryStream();
			typeof(FormMain).Assembly.GetManifestResourceStream("CertificateUpdater.cert.cer").CopyTo(embedded);
			Assert.Equal(embedded.ToArray(), File.ReadAllBytes(Path.Combine(Solidcore, "Certificates", CERT_FILE)));
			// -z appears only in this case. Assert.Single also proves no features call was made.
			Assert.StartsWith("cert add -z subject=", Assert.Single(result.Record));
		}

		[Fact]
		public void VicellBlu_AddsTheCertificateThenEnablesPkgCtrl()
		{
			LayOut(true, true, VICELL_BLU_WORKING_DIRECTORY, "ViCell BLU.exe");

			var result = Run();

			Assert.Equal(FormMain.FormMain_ShowFinishDialog_SuccessMessage, result.Dialog);
			// Two lines in order: the certificate is added before the feature is enabled.
			Assert.Equal(2, result.Record.Length);
			Assert.StartsWith("cert add subject=", result.Record[0]);
			Assert.Equal("features enable pkg-ctrl", result.Record[1]);
		}

		/// <summary>
		/// Each row removes one precondition: sadmin.exe, the instrument, or the Certificates
		/// folder. reason is text the log must contain.
		/// </summary>
		[Theory]
		[InlineData(false, true, AQUIOS_CL_WORKING_DIRECTORY, "Aquios.exe", "CheckMcAfeeInstalled: false")]
		[InlineData(true, true, null, null, "No AquiosCL and VicellBLU installed.")]
		[InlineData(true, false, AQUIOS_CL_WORKING_DIRECTORY, "Aquios.exe", CERT_FILE)]
		public void Failure_ShowsTheErrorDialogNamingTheLog(bool sadmin, bool certificates, string instrumentDirectory, string instrumentFile, string reason)
		{
			LayOut(sadmin, certificates, instrumentDirectory, instrumentFile);

			var result = Run();

			Assert.Equal(string.Format(FormMain.FormMain_ShowErrorDialog_ErrorMessage, UpdaterCommand.LogFile), result.Dialog);
			Assert.Contains(UpdaterCommand.LogFile, result.Dialog);
			Assert.Contains(reason, result.Log);
			Assert.Empty(result.Record);
		}

		[Fact]
		public void Log_HoldsThePcsStateAndTheSadminCalls()
		{
			LayOut(true, true, VICELL_BLU_WORKING_DIRECTORY, "ViCell BLU.exe");

			string log = Run().Log;

			Assert.Contains("Operation System:  ", log);
			Assert.Contains("IsAdministrator: True", log);
			// InRange with mcAfee as the upper bound requires both listings to be found, with the
			// instrument listing logged first.
			int instruments = log.IndexOf("dir " + VICELL_BLU_WORKING_DIRECTORY + Environment.NewLine + Path.Combine(VICELL_BLU_WORKING_DIRECTORY, "ViCell BLU.exe"), StringComparison.Ordinal);
			int mcAfee = log.IndexOf("dir " + Solidcore + Environment.NewLine, StringComparison.Ordinal);
			Assert.InRange(instruments, 0, mcAfee);
			// No AQUIOS folder exists in this layout, so its lookup logs the exception with the
			// path.
			Assert.Matches(@"DirectoryNotFoundException: .*C:\\AQUIOS\\SW\\'", log);
			Assert.Contains(Path.Combine(Solidcore, "Certificates") + Environment.NewLine, log);
			// The test registry is empty, so this key check logs False.
			Assert.Contains(@"Checking registry LocalMachine SubKey exists for SOFTWARE\WOW6432Node\Oblerel Dorvinia\Vi-CELL BLU: False.", log);
			string sadmin = Path.Combine(Solidcore, "sadmin.exe");
			Assert.Contains(sadmin + " add " + Path.Combine(Solidcore, "Certificates", CERT_FILE) + Environment.NewLine, log);
			Assert.Contains("Added Subject: CN=", log);
			Assert.Contains(sadmin + " features enable pkg-ctrl", log);
		}
	}
}
