/*
 * Tests SMF against the named shared-memory block it publishes, reading the block back through a
 * fresh mapping each time. The layout the tests rely on is an 8-byte header, Int32 values at
 * offsets 8 and 12, the companion's state byte at 16, an update counter at 17, the name count at
 * 18, and 64-byte name slots from offset 22.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace RunningProcs_WinForm.Tests
{
	public class SMFTests
	{
		/// <summary>
		/// Opening by this name succeeds only while an SMF holds the block; the first test reads it
		/// straight after the constructor, before any Refresh.
		/// </summary>
		const string blockName = @"Local\RaceHub_SMF_RunningProcs";

		static byte[] ReadBlock()
		{
			using (MemoryMappedFile map = MemoryMappedFile.OpenExisting(blockName))
			using (MemoryMappedViewStream view = map.CreateViewStream())
			{
				// This is 22 header bytes plus 1024 slots of 64 bytes, so 65,558 bytes in all.
				byte[] block = new byte[22 + 1024 * 64];
				view.Read(block, 0, block.Length);
				return block;
			}
		}

		static List<string> Names(byte[] block)
		{
			List<string> names = new List<string>();
			// The loop is bounded by the count at offset 18, and slot i starts at 22 + 64·i, so
			// slot 2 starts at 150.
			for (int i = 0; i < BitConverter.ToInt32(block, 18); i++)
			{
				// A slot holds UTF-16 text padded with zero bytes, so 64 bytes fit 32 characters
				// and the padding is trimmed.
				names.Add(Encoding.Unicode.GetString(block, 22 + i * 64, 64).TrimEnd('\0'));
			}
			return names;
		}

		[Fact]
		public void Refresh_PublishesTheHeaderAndTheRunningProcesses()
		{
			SMF smf = new SMF();
			try
			{
				byte[] block = ReadBlock();
				Assert.Equal(new byte[] { 1, 0, 0, 1, 1, 0, 0, 1 }, block.Take(8));
				Assert.Equal(64, BitConverter.ToInt32(block, 8));
				Assert.Equal(1024, BitConverter.ToInt32(block, 12));
				Assert.Contains(Process.GetCurrentProcess().ProcessName, Names(block));

				// Processes that end while a refresh reads their names are left out of the list.
				bool done = false;
				// Short-lived processes keep starting and ending during the refreshes until done
				// is set.
				Thread starter = new Thread(() => { while (!done) Process.Start("/bin/true").WaitForExit(); });
				starter.Start();
				try
				{
					for (int i = 0; i < 100; i++) smf.Refresh();
				}
				finally
				{
					done = true;
					starter.Join();
				}
				Assert.Contains(Process.GetCurrentProcess().ProcessName, Names(ReadBlock()));
			}
			finally
			{
				smf.Close();
			}
		}

		[Fact]
		public void Refresh_EndsEachUpdateOnAnEvenStateAndRewritesTheBlockAfterClose()
		{
			SMF smf = new SMF();
			try
			{
				byte first = ReadBlock()[17];
				smf.Refresh();
				byte[] block = ReadBlock();
				Assert.Equal(0, first % 2);
				// The counter is even before the update and two higher after it, so 4 would become
				// 6.
				Assert.Equal(first + 2, block[17]);

				smf.Close();
				// A Refresh after Close writes the header and names again.
				smf.Refresh();
				block = ReadBlock();
				Assert.Equal(new byte[] { 1, 0, 0, 1, 1, 0, 0, 1 }, block.Take(8));
				Assert.Contains(Process.GetCurrentProcess().ProcessName, Names(block));
			}
			finally
			{
				smf.Close();
			}
		}

		[Fact]
		public void Refresh_CutsNamesTo32CharactersAndWritesAtMost1024()
		{
			List<Process> procs = new List<Process>();
			procs.Add(Processes.StartNamed("a_process_name_longer_than_32_characters"));
			SMF smf = new SMF();
			try
			{
				Assert.Contains("a_process_name_longer_than_32_ch", Names(ReadBlock()));

				// More names than the block's pages could hold past its header.
				for (int i = 0; i < 1100; i++) procs.Add(Process.Start("/bin/sleep", "60"));
				smf.Refresh();
				// More than 1100 processes are running here, yet the count stops at the 1024
				// slots.
				Assert.Equal(1024, BitConverter.ToInt32(ReadBlock(), 18));
			}
			finally
			{
				smf.Close();
				procs.ForEach(Processes.Stop);
			}
		}

		[Fact]
		public void IsRaceHubRunning_FollowsTheCompanionsProcessAndStateByte()
		{
			Process self = Processes.StartNamed("RaceHub_Service");
			Process raceHub = null;
			SMF smf = new SMF();
			try
			{
				// The 15 s after the header is written count as a change of the state byte.
				Assert.True(smf.isRaceHubRunning());
				Thread.Sleep(15500);
				smf.Refresh();
				Assert.False(smf.isRaceHubRunning());

				raceHub = Processes.StartNamed("RaceHub");
				smf.Refresh();
				Assert.True(smf.isRaceHubRunning());
				Processes.Stop(raceHub);
				smf.Refresh();
				Assert.False(smf.isRaceHubRunning());

				using (MemoryMappedFile map = MemoryMappedFile.OpenExisting(blockName))
				using (MemoryMappedViewAccessor view = map.CreateViewAccessor())
				{
					// Raising the byte at offset 16 by one counts as a change of the state byte,
					// so the companion counts as running without any RaceHub process.
					view.Write(16, (byte)(view.ReadByte(16) + 1));
				}
				smf.Refresh();
				Assert.True(smf.isRaceHubRunning());

				smf.Close();
				// After Close the check reports false.
				Assert.False(smf.isRaceHubRunning());
			}
			finally
			{
				smf.Close();
				Processes.Stop(self);
				if (raceHub != null) Processes.Stop(raceHub);
			}
		}
	}
}
