/*
 * Stops and restarts helper processes on Windows around other work, and reports whether the host
 * is Unix-like. KillWinProcesses records in two static flags whether each named process was
 * killed. StartWinProcesses reads those flags, so it must run after KillWinProcesses, and it
 * restarts only what was stopped.
 */
using System.Diagnostics;
using System.IO;
using System;
using System.Threading;

namespace FieldUtilities
{
	public class Utils
	{
		public static bool IsLinux => Environment.OSVersion.Platform == PlatformID.Unix
		                              || Environment.OSVersion.Platform == PlatformID.MacOSX
		                              || (int) Environment.OSVersion.Platform == 128;

		private static bool osdKilled;
		private static bool shellKilled;

		public static string WinInstallPath => Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
			@"Northwind Systems\Media Control Server\bin\FX2_0");

		/// <summary>
		/// The flag is overwritten for each process, so the result is that of the last process
		/// tried; a null or empty array returns false.
		/// </summary>
		public static bool SafeKillWinProcess(Process[] running)
		{
			bool isKilled = false;

			if (running != null)
			{
				foreach (Process appProc in running)
				{
					try
					{
						appProc.Kill();
						isKilled = true;
					}
					catch
					{
						// shell might not terminate properly all the time, but can be buried -  don't throw exception
						isKilled = false;
					}
				}
			}

			return isKilled;
		}

		public static void SafeStartWinProcess(string name, string path)
		{
			Process[] processArray = Process.GetProcessesByName(name);

			// The program is started only when no process with that name is running, and the call
			// then waits up to 60 seconds for it to exit.
			if (processArray == null || processArray.Length == 0)
			{
				using (Process p = new Process())
				{
					p.StartInfo = new ProcessStartInfo(path);
					p.StartInfo.UseShellExecute = false;
					p.Start();
					p.WaitForExit(60000);
				}
			}
		}

		public static void KillWinProcesses()
		{
			osdKilled = SafeKillWinProcess(Process.GetProcessesByName("OSD"));
			shellKilled = SafeKillWinProcess(Process.GetProcessesByName("shell"));
		}

		public static void StartWinProcesses()
		{
			if (osdKilled)
			{
				SafeStartWinProcess("OSD", Path.Combine(WinInstallPath, @"OSD\OSD.exe"));
			}

			Thread.Sleep(50);

			if (shellKilled)
			{
				Process.Start(@"C:\shell.exe");
			}
		}
	}
}
