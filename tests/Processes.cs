using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests start and look for processes by name, so none of them may run beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunningProcs_WinForm.Tests
{
	static class Processes
	{
		public static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

		// Under Mono a process is seen by its executable's name, so a copy of sleep under that
		// name stands for a program of that name.
		public static Process StartNamed(string name)
		{
			string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(dir);
			File.Copy("/bin/sleep", Path.Combine(dir, name));
			return Process.Start(Path.Combine(dir, name), "60");
		}

		// The companion's stand-in, as the README starts it.
		public static Process StartRaceHub()
		{
			return Process.Start(Path.Combine(Output, "..", "..", "..", "..", "stubs", "RaceHub"));
		}

		// The built program, as the README starts it.
		public static Process StartService()
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "RaceHub_Service.exe");
			info.WorkingDirectory = Output;
			info.UseShellExecute = false;
			return Process.Start(info);
		}

		public static void Stop(Process proc)
		{
			if (!proc.HasExited) proc.Kill();
			proc.WaitForExit();
		}
	}
}
