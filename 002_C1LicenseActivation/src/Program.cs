using System;
using System.Diagnostics;
using System.Security.Principal;
using System.Windows.Forms;
using C1LicenseActivation;

static class ElevatedLauncher
{
	/// <summary>
	/// The main entry point for the application.
	/// </summary>
	[STAThread]
	static int Main()
	{
		var commandLine = Environment.CommandLine;
		// Run the window in this process when the command line contains the marker string or the
		// process already has administrator rights; otherwise relaunch elevated.
		if (commandLine.IndexOf(StringResolver.LookupString(39965), StringComparison.OrdinalIgnoreCase) > -1 || ElevatedLauncher.IsAdministrator())
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			var form1 = new Form1();
			// The constructor may dispose the form, and running a disposed form would throw.
			if (!form1.IsDisposed)
			{
				Application.Run(form1);
			}
			return Environment.ExitCode;
		} 
		
		// Show the UAC Elevation authorization box
		if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
		{
			// Another process with this name is already running, so exit with 1 instead of
			// launching again.
			Environment.ExitCode = 1;
			return Environment.ExitCode;
		}
		// clean up the extra things about UAC from the StartInfo call..

		commandLine = commandLine.Replace(Environment.GetCommandLineArgs()[0], "").Replace(StringResolver.LookupString(39973), "").Trim();
		var psi = new ProcessStartInfo(Application.ExecutablePath, commandLine);

		// The Verb below is only used when ShellExecute is on.
		psi.UseShellExecute = true;

		//set process verb for elevation
		psi.Verb = StringResolver.LookupString(39968);

		var p = new Process { EnableRaisingEvents = true, StartInfo = psi};
		try
		{
			// start the process
			p.Start();
			// Wait so the elevated run's exit code can be passed back.
			p.WaitForExit();

			// send back the exit code
			Environment.ExitCode = p.ExitCode;

		}
		catch 
		{
			// Process wasn't started
			Environment.ExitCode = (int)ApplicationExitCode.Cancel;
		}
		
		// If Start threw, for example because the elevation was declined, the exit code is Cancel.
		return Environment.ExitCode;
	}

	// Returns an indication of whether the current process
	//  has administrator right. 
	public static bool IsAdministrator()
	{
		var wp = new WindowsPrincipal(WindowsIdentity.GetCurrent());
		return wp.IsInRole(WindowsBuiltInRole.Administrator);
	}
}
