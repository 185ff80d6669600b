/*
 * Runs the Service form with visual styles only when no process named RaceHub_Service, other than
 * this one, is found.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;

namespace RunningProcs_WinForm
{
	static class Program
	{
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			//*********Running only one instance at a time
			int currentProcessId = Process.GetCurrentProcess().Id;
			Process[] procs =  Process.GetProcessesByName("RaceHub_Service");
			bool canInitFormWorker = true;
			foreach (var proc in procs)
			{
				// This process can match its own name, so only a different id counts as another
				// instance.
				if (proc.Id != currentProcessId) { canInitFormWorker = false; break; }
			}

			if (canInitFormWorker)
			{
				Application.Run(new Service());
			}
			

		}
	}
}
