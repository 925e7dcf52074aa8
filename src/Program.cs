/*
 * Opens the form only when the process holds the Administrators role; otherwise it starts a new
 * copy through the runas verb, which asks for elevation, and exits.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;

namespace CertificateUpdater
{
	static class Program
	{
		private static bool IsAdministrator()
		{
			WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(windowsIdentity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			try
			{
				if (!IsAdministrator())
				{
					FormMain.LogMessage(@"Restart " + Application.ExecutablePath + "\n");
					// If the elevation prompt is declined, Process.Start throws and the catch logs
					// it; either way this copy returns.
					Process.Start(new ProcessStartInfo(Application.ExecutablePath) { UseShellExecute = true, CreateNoWindow = true, Verb = "runas" });
					return;
				}

				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				Application.Run(new FormMain());
			}
			catch(Exception e)
			{
				FormMain.LogMessage(e.ToString());
			}
		}
	}
}
