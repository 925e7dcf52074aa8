/*
 * Runs the update from a small dialog: once the form is first shown, it logs system details and
 * folder listings, checks that sadmin.exe exists in the Solidcore folder, and then picks the first
 * instrument it finds by registry key or executable. The matching UpdaterCommand steps then run on
 * a pool thread. Every path ends in a success box or a warning box, after which the form closes.
 * Two loggers share one file: the static LogMessage appends at once, while UpdaterCommand holds
 * text until FlushLogMessage, which both dialog methods call first.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace CertificateUpdater
{
	/// <summary>
	/// Main form for GUI
	/// </summary>
	partial class FormMain : Form
	{
		/// <summary>
		/// Registry key, folder and executable name for the instrument that CheckAquiosCl looks
		/// for. The key is opened under LocalMachine by IsRegistryLocalMachineSubKeyExists.
		/// </summary>
		private const string AQUIOS_CL_REGISTRY_KEY = @"SOFTWARE\WOW6432Node\Oblerel Dorvinia, Inc.\Aquios\SW";
		private const string AQUIOS_CL_WORKING_DIRECTORY = @"C:\AQUIOS\SW\";
		private const string AQUIOS_CL_EXECUTIVE_FILE = @"Aquios.exe";

		private const string VICELL_BLU_REGISTRY_KEY = @"SOFTWARE\WOW6432Node\Oblerel Dorvinia\Vi-CELL BLU";
		private const string VICELL_BLU_WORKING_DIRECTORY = @"C:\Instrument\Software\";
		/// <summary>
		/// The asterisk makes IsExecutiveFileExists search the folder with this pattern, so any
		/// matching executable counts.
		/// </summary>
		private const string VICELL_BLU_EXECUTIVE_FILE = @"ViCell*.exe";

		/// <summary>
		/// One instance serves both the certificate run and the feature command, so its log buffer
		/// and captured output span both calls.
		/// </summary>
		private readonly UpdaterCommand _updaterCommand = new UpdaterCommand();

		/// <summary>
		/// Main form constructor
		/// </summary>
		public FormMain()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A failure while gathering details is logged rather than thrown, so the update still
		/// proceeds.
		/// </summary>
		private void CollectOsInfo()
		{
			try
			{
				LogMessage(GetSystemInfo());
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());
			}
		}

		/// <summary>
        /// Write the specified message to log file.
        /// </summary>
        /// <param name="message">message</param>
		static public void LogMessage(string message)
		{
			// Writes to the file at once, unlike UpdaterCommand.LogMessage, which holds text until
			// FlushLogMessage. It throws if the file cannot be written.
			File.AppendAllText(UpdaterCommand.LogFile, message);
		}

		private string GetSystemInfo()
		{
			StringBuilder logMessage = new StringBuilder(string.Empty);
			logMessage.AppendFormat("Operation System:  {0}\n", Environment.OSVersion);
			logMessage.AppendFormat("Processor Architecture:  {0}\n", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"));
			logMessage.AppendFormat("Processor Model:  {0}\n", Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER"));
			logMessage.AppendFormat("Processor Level:  {0}\n", Environment.GetEnvironmentVariable("PROCESSOR_LEVEL"));
			logMessage.AppendFormat("SystemDirectory:  {0}\n", Environment.SystemDirectory);
			logMessage.AppendFormat("ProcessorCount:  {0}\n", Environment.ProcessorCount);
			logMessage.AppendFormat("UserDomainName:  {0}\n", Environment.UserDomainName);
			logMessage.AppendFormat("UserName: {0}\n", Environment.UserName);
			logMessage.AppendFormat("IsAdministrator: {0}\n", UpdaterCommand.IsAdministrator());
			logMessage.AppendFormat("LogicalDrives:\n");
			// A drive whose name cannot be read is logged on its own and skipped, and the rest are
			// still listed.
			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				try
				{
					logMessage.AppendFormat("\t Drive: {0}\n", drive.Name);
				}
				catch (Exception e)
				{
					LogMessage(e.ToString());
				}
			}
			logMessage.AppendFormat("Version:  {0}\n", Environment.Version);

			return logMessage.ToString();
		}

		/// <summary>
		/// Only a true result from Run gives the success box. Any exception is logged and shown as
		/// the warning box, so this path always ends in one of the two dialogs.
		/// </summary>
		private void RunAquiosClUpdaterCommand(bool uninstallUsingWmic)
		{
			try
			{
				if (_updaterCommand.Run(uninstallUsingWmic))
				{
					ShowFinishDialog();
				}
				else
				{
					ShowErrorDialog();
				}
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());
				ShowErrorDialog();
			}
		}

		private void RunVicellBluUpdaterCommand(bool uninstallUsingWmic)
		{
			try
			{
				// Both steps always run because both results are computed before the test, so a
				// failed certificate add still tries the feature command.
				bool ret1 = _updaterCommand.Run(uninstallUsingWmic);

				bool ret2 = RunEnableFeatureCommand();
				if (ret1 & ret2)
				{
					ShowFinishDialog();
				}
				else
				{
					ShowErrorDialog();
				}
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());
				ShowErrorDialog();
			}
		}

		/// <summary>
		/// Returns false only when an exception reaches this catch. The text sadmin prints is
		/// logged but not inspected.
		/// </summary>
		private bool RunEnableFeatureCommand()
		{
			try
			{
				string mcAfeeFolder = _updaterCommand.GetMcAfeeFolder();
				string file = @"sadmin.exe";
				string args = @"features enable pkg-ctrl";

				_updaterCommand.LogMessage(Path.Combine(mcAfeeFolder, file) + @" " + args);
				string output = _updaterCommand.RunCommand(mcAfeeFolder, Path.Combine(mcAfeeFolder, file), args);
				_updaterCommand.LogMessage(output);
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());
				return false;
			}

			return true;
		}

		private void ProgressBarFinish()
		{
			//Stop the animation.
			//Display like constant rate progress. 
			progressBarMain.Style = ProgressBarStyle.Continuous;
			// After switching to Continuous, setting Value to Maximum draws a full bar.
			progressBarMain.Value = progressBarMain.Maximum;
		}

		private void ShowFinishDialog()
		{
			// Close is queued only after the modal box is dismissed, so the form stays open until
			// the user clicks OK. UpdaterCommand's lines are written first, so the log is whole while
			// the dialog shows.
			_updaterCommand.FlushLogMessage();
			// Callers on the pool thread need Invoke to reach the UI thread. When called from
			// StartUpdateLogic, which already runs on that thread, the delegate runs directly.
			Invoke(new MethodInvoker(() =>
			{
				ProgressBarFinish();

				MessageBox.Show(this, FormMain_ShowFinishDialog_SuccessMessage, Text, MessageBoxButtons.OK);

				Invoke(new MethodInvoker(Close));
			}));
		}
		/// <summary>
		/// Points the message at the shared log file that both loggers write.
		/// </summary>
		private void ShowErrorDialog()
		{
			ShowErrorDialog(UpdaterCommand.LogFile);
		}

		private void ShowErrorDialog(string logFile)
		{
			_updaterCommand.FlushLogMessage();
			Invoke(new MethodInvoker(() =>
			{
				ProgressBarFinish();

				// The resource text receives the log path through its {0} placeholder.
				string message = string.Format(FormMain_ShowErrorDialog_ErrorMessage, logFile);
				MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);

				Invoke(new MethodInvoker(Close));
			}));
		}

		private void FormMain_Shown(object sender, EventArgs e)
		{
			// Shown fires once the window is visible, so the checks below run on the UI thread
			// with the marquee already on screen.
			StartUpdateLogic();
		}

		private void StartUpdateLogic()
		{
			try
			{
				CollectOsInfo();

				CollectInstrumentInfo();
				CollectMcAfeeInfo();

				// sadmin.exe must be present before any instrument is considered. The first
				// instrument is tested first, so if both are installed only its branch runs.
				if (CheckMcAfeeInstalled())
				{
					if (CheckAquiosCl())
					{
						// Task.Run keeps the UI thread free so the marquee keeps animating. The
						// task is not awaited, and its exceptions are handled inside the Run
						// methods.
						Task.Run(delegate
						{
							// True makes Run add the -z password argument.
							RunAquiosClUpdaterCommand(uninstallUsingWmic: true);
						});
					}
					else if (CheckVicellBlu())
					{
						Task.Run(delegate
						{
							RunVicellBluUpdaterCommand(uninstallUsingWmic: false);
						});
					}
					else
					{
						LogMessage("No AquiosCL and VicellBLU installed.\n");

						ShowErrorDialog();
					}
				}
				else
				{
					LogMessage("CheckMcAfeeInstalled: false\n");

					ShowErrorDialog();
				}
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());

				ShowErrorDialog();
			}
		}

		private bool IsRegistryLocalMachineSubKeyExists(string name)
		{
			bool ret = Registry.LocalMachine.OpenSubKey(name) != null;
			LogMessage($"Checking registry LocalMachine SubKey exists for {name}: {ret}.\n");

			return ret;
		}

		private bool CheckMcAfeeInstalled()
		{
			// This result is only logged; the decision rests on whether sadmin.exe exists.
			IsRegistryLocalMachineSubKeyExists(@"Software\McAfee");

			string mcAfeeFolder = _updaterCommand.GetMcAfeeFolder();
			string file = @"sadmin.exe";
			return File.Exists(Path.Combine(mcAfeeFolder, file));
		}

		private void CollectMcAfeeInfo()
		{
			CollectDirectoryInfo(_updaterCommand.GetMcAfeeFolder());
		}

		/// <summary>
		/// The listing is lazy, so errors such as a missing folder or denied access can arise
		/// inside the loop too; all of them are logged, and an absent instrument folder does not
		/// stop the run.
		/// </summary>
		private void CollectDirectoryInfo(string folder)
		{
			try
			{
				var entries = Directory.EnumerateFileSystemEntries(folder);

				StringBuilder logMessage = new StringBuilder();
				logMessage.AppendLine(@"dir " + folder);
				foreach (string entry in entries)
				{
					logMessage.AppendLine(entry ?? string.Empty);
				}
				logMessage.AppendLine();

				LogMessage(logMessage.ToString());
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());
			}
		}

		private void CollectInstrumentInfo()
		{
			CollectDirectoryInfo(AQUIOS_CL_WORKING_DIRECTORY);
			CollectDirectoryInfo(VICELL_BLU_WORKING_DIRECTORY);
		}

		/// <summary>
		/// A path whose file part holds an asterisk is split and searched. For example,
		/// C:\Instrument\Software\ViCell*.exe becomes GetFiles on C:\Instrument\Software with the
		/// pattern ViCell*.exe, and any matches are logged. A missing folder throws, and the caller
		/// catches it. A path without an asterisk tests the fixed path built from the AQUIOS
		/// constants.
		/// </summary>
		private bool IsExecutiveFileExists(string fileFullPath)
		{
			if (fileFullPath == null)
			{
				throw new ArgumentNullException(nameof(fileFullPath));
			}

			string fileName = Path.GetFileName(fileFullPath);
			if (fileName.Contains(@"*"))
			{
				var directoryName = Path.GetDirectoryName(fileFullPath) ?? throw new InvalidOperationException();
				var files = Directory.GetFiles(directoryName, fileName);
				bool ret = files.Length != 0;
				if (ret)
				{
					LogMessage("File exists: " + string.Join(@";", files) + "\n");
				}

				return ret;
			}

			return File.Exists(Path.Combine(AQUIOS_CL_WORKING_DIRECTORY, AQUIOS_CL_EXECUTIVE_FILE));
		}

		private bool CheckAquiosCl()
		{
			try
			{
				bool ret1 = IsRegistryLocalMachineSubKeyExists(AQUIOS_CL_REGISTRY_KEY);
				bool ret2 = IsExecutiveFileExists(Path.Combine(AQUIOS_CL_WORKING_DIRECTORY, AQUIOS_CL_EXECUTIVE_FILE));
				// Either sign is enough, and both checks run first so both get logged. If the file
				// check throws, the registry result is lost and the method returns false.
				return ret1 || ret2;
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());
			}

			return false;
		}

		private bool CheckVicellBlu()
		{
			try
			{
				bool ret1 = IsRegistryLocalMachineSubKeyExists(VICELL_BLU_REGISTRY_KEY);
				bool ret2 = IsExecutiveFileExists(Path.Combine(VICELL_BLU_WORKING_DIRECTORY, VICELL_BLU_EXECUTIVE_FILE));
				return ret1 || ret2;
			}
			catch (Exception e)
			{
				LogMessage(e.ToString());
			}

			return false;
		}
	}
}
