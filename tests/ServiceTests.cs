using System.Diagnostics;
using Xunit;

namespace RunningProcs_WinForm.Tests
{
	public class ServiceTests
	{
		[Fact]
		public void Start_KeepsTheFormWhileRaceHubRunsAndEndsWithZeroOnceItIsGone()
		{
			Process raceHub = Processes.StartRaceHub();
			Process service = Processes.StartService();
			try
			{
				// Past the 15 s after start, only the companion's process keeps it open.
				Assert.False(service.WaitForExit(17000));
				Processes.Stop(raceHub);
				Assert.True(service.WaitForExit(5000));
				Assert.Equal(0, service.ExitCode);
			}
			finally
			{
				// A second Stop does no harm, because Stop kills only a process that is still
				// running.
				Processes.Stop(raceHub);
				Processes.Stop(service);
			}
		}

		[Fact]
		public void Start_EndsAtOnceWithZeroWhenAnotherCopyRuns()
		{
			Process other = Processes.StartNamed("RaceHub_Service");
			try
			{
				Process service = Processes.StartService();
				Assert.True(service.WaitForExit(10000));
				Assert.Equal(0, service.ExitCode);
			}
			finally
			{
				Processes.Stop(other);
			}
		}
	}
}
