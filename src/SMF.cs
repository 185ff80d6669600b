/*
 * Publishes the names of running processes into a named shared memory block and reports whether a
 * RaceHub program seems active. SMF scans the process list and hands it to the nested
 * SMF_RunningProcs, which owns the mapping, a 22-byte header and the name slots after it. The
 * constructor opens the mapping and writes the header before the first Refresh. Each Refresh
 * rescans and rewrites the table. A RaceHub program counts as running if the scan finds one, or if
 * the other side's state byte changed within the last 15 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.MemoryMappedFiles;
using System.Diagnostics;
using System.Text;

namespace RunningProcs_WinForm
{
	public class SMF
	{
		SMF_RunningProcs smf;
		bool isInitialized;
        List<string> procNames;
        bool foundRaceHubProc;

		public SMF()
		{
			smf = new SMF_RunningProcs();
			Initialize();
			Refresh();
		}

        /// <summary>
        /// Returns false until the header has been written, then combines the last scan with the
        /// 15-second state-byte check.
        /// </summary>
        public bool isRaceHubRunning()
        {
            if (!isInitialized) return false;
            return foundRaceHubProc || smf.isRaceHubWriting();
        }

		/// <summary>
		/// A later Refresh reopens the mapping and rewrites the header through Initialize, because
		/// both sides' flags are cleared here.
		/// </summary>
		public void Close()
		{
			isInitialized = false;
			smf.Close();
		}

		/// <summary>
		/// Once true, the result is cached; a false result is retried on the next call.
		/// </summary>
		bool Initialize()
		{
			if (isInitialized) return isInitialized;

			isInitialized = smf.isInitialized();
			return isInitialized;
		}

		public void Refresh()
		{
			if (!Initialize()) return;

			procNames = GetProcessList();
			smf.WriteData(procNames);
		}

		/// <summary>
		/// The name test is case-sensitive and excludes only the exact service name, so a name like
		/// RaceHubApp sets the flag but racehubapp does not.
		/// </summary>
		List<string> GetProcessList()
		{
			procNames = new List<string>();
            bool foundProc = false;
            Process[] procs = Process.GetProcesses();
			foreach (Process proc in procs)
			{
                // Reading ProcessName can throw for a process that has exited; that process is
                // skipped and the scan goes on.
                try
                {
                    if (proc != null && proc.ProcessName != null) {
                        if (proc.ProcessName.Contains("RaceHub") && proc.ProcessName != "RaceHub_Service")
                        {
                            foundProc = true;
                        }
                        procNames.Add(proc.ProcessName);
                    }
                }
                catch (Exception)
                {

                }
			}

            foundRaceHubProc = foundProc;
			return procNames;
		}

		/// <summary>
		/// Layout: bytes 0-3 hold the current version, 4-7 the compatible version, 8-11 the slot
		/// size in bytes (64) and 12-15 the maximum number of names (1024). Byte 16 is the other
		/// side's state, 17 is this writer's state, 18-21 hold the name count, and UTF-16 name
		/// slots start at 22.
		/// </summary>
		class SMF_RunningProcs
		{
			const int maxNameLength = 64;
			const int maxTaskLength = 1024;
			bool isOpen;
			bool isWrittenHeader;
			byte state;
            byte raceHubState;
			long smSize;
			MemoryMappedFile mmf;
			MemoryMappedViewAccessor accessor;
			MemoryMappedViewStream ViewStr;
			readonly Version currentVersion = new Version(1, 0, 0, 1);
			readonly Version backwardsCompatibleVersion = new Version(1, 0, 0, 1);
            DateTime raceHubState_lastChanged = DateTime.Now;
            TimeSpan timeOut = new TimeSpan(0, 0, 15);
            int offsetState = 17;
            int offsetRaceHubState = 16;
            int headerSize = 22;
			string smName = @"Local\RaceHub_SMF_RunningProcs";

			public SMF_RunningProcs()
			{ }

			bool Open()
			{
				if (isOpen) return isOpen;

				try
				{
					smSize = headerSize + (maxTaskLength * maxNameLength);
					// The Local prefix keeps the name per session. Any failure leaves isOpen
					// false, so callers skip writing.
					mmf = MemoryMappedFile.CreateOrOpen(smName, smSize);
					ViewStr = mmf.CreateViewStream();
					smSize = ViewStr.Capacity;
					accessor = mmf.CreateViewAccessor();
					isOpen = true;
				}
				catch { isOpen = false; }

				return isOpen;
			}

			public void Close()
			{
				if (isOpen)
				{
					// Clearing these flags makes the next writeHeader reopen the mapping and write
					// the header again.
					isWrittenHeader = false;
					isOpen = false;
					ViewStr.Dispose();
					accessor.Dispose();
					mmf.Dispose();
				}
			}

            public bool isRaceHubWriting()
            {
                // Also true for 15 seconds after the header is written, because writeHeader resets
                // the timestamp.
                if (DateTime.Now - raceHubState_lastChanged < timeOut) return true;
                return false;
            }
			public bool isInitialized()
			{
				return Initialize();
			}

			bool Initialize()
			{
				if (!writeHeader())
				{
					isWrittenHeader = false;
					return false;
				}
				return isWrittenHeader;
			}

			public bool writeHeader()
			{
				if (isWrittenHeader) return isWrittenHeader;
				if (!Open()) return isOpen;
				int idx = 0;
				byte[] data = new byte[headerSize];

				// Current Version
				data[idx] = (byte)currentVersion.Major; idx++;
				data[idx] = (byte)currentVersion.Minor; idx++;
				data[idx] = (byte)currentVersion.Build; idx++;
				data[idx] = (byte)currentVersion.Revision; idx++;

				// Backwards Compatabile Version
				data[idx] = (byte)backwardsCompatibleVersion.Major; idx++;
				data[idx] = (byte)backwardsCompatibleVersion.Minor; idx++;
				data[idx] = (byte)backwardsCompatibleVersion.Build; idx++;
				data[idx] = (byte)backwardsCompatibleVersion.Revision; idx++;

				// ProcessName Max Length
				byte[] len = BitConverter.GetBytes(maxNameLength);
                Array.Copy(len, 0, data, idx, len.Length); 
				idx += len.Length;

				// Max Task Length
				len = BitConverter.GetBytes(maxTaskLength);
                Array.Copy(len, 0, data, idx, len.Length); 
				idx += len.Length;

				// Initial state
				data[offsetState] = 1; idx++;


				// The buffer starts zeroed, so this write also clears byte 16 and the count at
				// 18-21.
				ViewStr.Position = 0;
				ViewStr.Write(data, 0, data.Length);
                raceHubState_lastChanged = DateTime.Now;
				isWrittenHeader = true;
				return true;
			}

            public bool WriteData(List<string> procNames)
            {
                if (isWrittenHeader && !Initialize()) return isWrittenHeader;

                // The state is odd while names are being written and even once done, so 4 becomes
                // 5 before the write and 6 after. Past 253 it wraps: 254 goes to 255, is reset to
                // 3 and ends as 4.
                state++;
                if (state > 253 || state % 2 == 0) state = 3;
                ViewStr.Position = offsetState;
                ViewStr.WriteByte(state);
                int idx = 0;
                int procCount = procNames.Count;
                int processesToWrite;
                if (procCount > maxTaskLength) { processesToWrite = maxTaskLength; } else { processesToWrite = procCount; }
                // Four bytes for the count, then one 64-byte slot per name, with names beyond 1024
                // dropped.
                byte[] data = new byte[4+(processesToWrite * maxNameLength)];

                // ProcessNames currently Writing;
                byte[] len = BitConverter.GetBytes(processesToWrite);
                Array.Copy(len, 0, data, idx, len.Length);
                idx += len.Length;

                for (int p = 0; p < processesToWrite; p++)
                {
                    len = Encoding.Unicode.GetBytes(procNames[p]);

                    // UTF-16 takes two bytes per character, so names over 32 characters are cut to
                    // 64 bytes. An 8-character name fills 16 bytes and leaves 48 zero.
                    if (len.Length > maxNameLength)
                    {
                        Array.Copy(len, 0, data, idx, maxNameLength);
                        idx += maxNameLength;
                    } else
                    {
                        Array.Copy(len, 0, data, idx, len.Length);
                        // idx always advances a full slot, so each name starts on a 64-byte
                        // boundary.
                        idx += maxNameLength;
                    }
                }
                ViewStr.Position = offsetState + 1;
                ViewStr.Write(data, 0, data.Length);

                // Check if remote has read
                byte rState = accessor.ReadByte(offsetRaceHubState);
                if (rState != raceHubState)
                {
                    raceHubState = rState;
                    raceHubState_lastChanged = DateTime.Now;
                }

                state++;
                ViewStr.Position = offsetState;
                ViewStr.WriteByte(state);

                return true;
            }

            /// <summary>
            /// Reads the block back using the slot size and count stored in it rather than the
            /// constants, and trims the zero padding from each slot.
            /// </summary>
            public List<string> GetData()
            {
                List<string> procNames = new List<string>();
                ViewStr.Position = 0;
                byte[] header = new byte[headerSize];
                ViewStr.Read(header, 0, header.Length);
                int currentState = header[offsetState] % 2;
                Version cVer = new Version(header[0], header[1], header[2], header[3]);
                Version bcVer = new Version(header[4], header[5], header[6], header[7]);
                int maxName = BitConverter.ToInt32(header, 8);
                int maxTask = BitConverter.ToInt32(header, 12);
                byte remoteState = header[offsetRaceHubState];
                
                int procsToRead = BitConverter.ToInt32(header, offsetState+1);


                ViewStr.Position = headerSize;
                byte[] names = new byte[(procsToRead * maxName)];
                ViewStr.Read(names, 0, names.Length);
                for (int i = 0; i < procsToRead; i++)
                {
                    string name = Encoding.Unicode.GetString(names, i * maxName, maxName).Trim('\0');  
                    procNames.Add(name);
                }

                return procNames;
            }
		}
	}
}
