/*
 * Provides platform detection, the Windows install folder under Program Files, and helpers that
 * stop and restart named Windows processes. KillWinProcesses records in two static flags whether
 * killing each process group succeeded. StartWinProcesses reads those flags, so it restarts
 * anything only when KillWinProcesses ran earlier in the same process. Starting OSD is skipped
 * when an instance is already running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FieldUtilities
{
    public class Utils
    {

        public static bool IsLinux
        {
            get
            {
                int p = (int)Environment.OSVersion.Platform;
                // Treats Unix, MacOSX and the raw platform value 128 as non-Windows. Every other
                // value counts as Windows.
                return (p == (int)PlatformID.Unix) || (p == (int)PlatformID.MacOSX) || (p == 128);
            }
        }

        public static string WinInstallPath { get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                    "Contoso Devices\\Media Control Server\\bin\\FX2_0");
        } }



        /// <summary>
        /// Kills each process in the array, and a later failure overwrites an earlier success. So
        /// with two processes where the first kill works and the second throws, the result is
        /// false. A null or empty array also returns false.
        /// </summary>
        public static bool SafeKillWinProcess(Process[] running)
        {
            bool killed = false;
            // Assume at most one instance of OSD running.
            if (running != null)
            {
                foreach (Process p in running)
                {
                    try
                    {
                        p.Kill();
                        killed = true;
                    }
                    catch
                    {
                        killed = false;
                    }
                }
            }
            return killed;
        }

        public static void SafeStartWinProcess(string name, string path) 
        {
            Process[] running = Process.GetProcessesByName(name);
            // Assume at most one instance of OSD running.
            if (running == null || running.Length == 0)
            {
                using (Process serv = new Process())
                {
                    serv.StartInfo = new ProcessStartInfo(path);
                    serv.StartInfo.UseShellExecute = false; 
                    serv.Start();
                    // Waits up to 60000 ms for the started program to exit, so the caller blocks
                    // while it runs.
                    serv.WaitForExit(60000); 
                }
            }
        }

        /// <summary>
        /// Set by KillWinProcesses and read by StartWinProcesses. Both stay false until
        /// KillWinProcesses runs.
        /// </summary>
        private static bool osdKilled, shellKilled;
        public static void KillWinProcesses()
        {
            osdKilled = SafeKillWinProcess(Process.GetProcessesByName("OSD"));
            shellKilled = SafeKillWinProcess(Process.GetProcessesByName("shell"));            
        }

        public static void StartWinProcesses()
        {
            if (osdKilled)
            {
                SafeStartWinProcess("OSD", Path.Combine(WinInstallPath, "OSD\\OSD.exe"));
            }
            Thread.Sleep(50);
            if (shellKilled)
            {
                // Unlike OSD, the shell is started from a fixed path without checking for an
                // instance that is already running.
                Process.Start(@"C:\shell.exe");
            }
        }


    }
}
