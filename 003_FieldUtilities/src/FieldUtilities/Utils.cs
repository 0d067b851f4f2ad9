using System;
using System.Linq.Expressions;
using System.Diagnostics;
using System.IO;

namespace FieldUtilities
{
    public class Utils
    {
        /// <summary>
        /// True when running on a Unix-like platform
        /// </summary>
        public static bool IsLinux
        {
            get
            {
                int p = (int)System.Environment.OSVersion.Platform;
                // PlatformID values 4 (Unix), 6 (MacOSX) and 128 (older Mono's Unix value) all
                // count as Unix-like.
                return (p == (int)PlatformID.Unix) || (p == (int)PlatformID.MacOSX) || (p == 128);
            }
        }

      /// <summary>
      /// ReturnS the MCS install directory
      /// </summary>
        public static string WinInstallPath
        {
            get
            {
                string folder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                return Path.Combine(folder, "Contoso Systems\\Media Control Server\\bin\\FX2_0");
            }
        }

        /// <summary>
        /// These flags record what KillWinProcesses stopped, so StartWinProcesses restarts only
        /// those processes.
        /// </summary>
        static bool osdKilled;
        static bool shellKilled;

      /// <summary>
      /// Attempts to kill a process IF it exists
      /// </summary>
      /// <param name="running"></param>
      /// <returns></returns>
        public static bool SafeKillWinProcess( Process[] running)
        {
            // The result reflects only the last process in the array. An earlier failure is
            // overwritten by a later success, and an empty or null array gives false.
            bool ret = false;
            if (running != null)
            {
                foreach (Process p in running)
                {
                    try
                    {
                        p.Kill();
                        ret = true;
                    }
                    catch
                    {
                        ret = false;
                    }
                }
            }
            return ret;
        }

      /// <summary>
      /// Stars a process only if it is not already running
      /// </summary>
      /// <param name="name"></param>
      /// <param name="path"></param>
        public static void SafeStartWinProcess( string name, string path )
        {
            Process[] running = Process.GetProcessesByName(name);
            // The process is started only when no instance with this name is running, so no
            // duplicates are created.
            if (running == null || running.Length == 0)
            {
                using (Process p = new Process())
                {
                    p.StartInfo = new ProcessStartInfo(path);
                    p.StartInfo.UseShellExecute = false;
                    p.Start();
                    // This blocks for up to 60000 ms and then returns without killing the child.
                    p.WaitForExit(60000); // 1 minute timeout
                }
            }
        }

        /// <summary>
        /// Kills both the OSD and shell
        /// </summary>
        public static void KillWinProcesses()
        {
            // OSD is killed before the shell, because killing the shell may end this process too.
            osdKilled = SafeKillWinProcess(Process.GetProcessesByName("OSD"));
            shellKilled = SafeKillWinProcess(Process.GetProcessesByName("shell"));
        }

        /// <summary>
        /// Starts both the OSD and shell if they were killed by usage
        /// </summary>
        public static void StartWinProcesses()
        {
            // The code in this project may be running inside the shell.exe process (shelltest).  We want to
            //  start the OSD, kill the shell, and then start the shell again.  However, when this code kills the
            //  shell, this program is killed with it.  A timeout is needed before starting the shell again so that the
            //  this program has a chance to start shell.exe again.
            if (osdKilled)
            {
                SafeStartWinProcess("OSD", Path.Combine(WinInstallPath, @"OSD\OSD.exe"));
            }

            // This short pause separates the OSD start from the shell start.
            System.Threading.Thread.Sleep(50);

            if (shellKilled)
            {
                // The shell starts unconditionally from a fixed path. It does not check whether
                // the shell is already running.
                Process.Start(@"C:\shell.exe");
            }
        }
    }
}
