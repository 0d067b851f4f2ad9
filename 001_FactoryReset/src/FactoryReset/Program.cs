/*
 * Performs a factory reset by picking a platform-specific routine at startup and having external
 * programs do the work. On Linux it runs one command and answers its confirmation prompt through
 * redirected standard input. On Windows it first kills running processes through the shared
 * utility class, then runs a stop command and a reset executable one after the other from the
 * install directory. Any exception is printed to the console instead of propagating.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FieldUtilities;

namespace FactoryReset
{

    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                if (Utils.IsLinux)
                {
                    FactoryResetLinux();
                }
                else
                {
                    FactoryResetWindows();
                }
            }
            catch (Exception e) {
                Console.WriteLine("Exception: {0}", e);
            }
        }

        private static void FactoryResetLinux()
        {
            using (Process p = new Process())
            {
                var psi = new ProcessStartInfo();
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = true;
                psi.FileName = "/usr/bin/go";
                psi.Arguments = "sfrs";
                p.StartInfo = psi;
                p.Start();
                // Answers the command's prompt with "Y". This only works because
                // RedirectStandardInput is set above; without it, StandardInput throws
                // InvalidOperationException.
                p.StandardInput.WriteLine("Y");
                // Waits at most 300000 ms (five minutes). If the child is still running then, the
                // method returns anyway, and disposing the Process object does not stop it.
                p.WaitForExit(300000);
            }
        }

        private static void FactoryResetWindows()
        {
            Utils.KillWinProcesses();

            // Launch CMD /cgo stop.
            Directory.SetCurrentDirectory(Utils.WinInstallPath);
            using (Process initSQL = new Process())
            {
                initSQL.StartInfo = new ProcessStartInfo("CMD.exe", "/cgo stop");
                initSQL.StartInfo.UseShellExecute = false;
                initSQL.Start();
                initSQL.WaitForExit(5 * 60 * 1000); // 5 minutes in milliseconds
            }

            // Short pause after the stop command exits or its five-minute wait runs out, before
            // the reset executable starts.
            Thread.Sleep(500);

            // Launch AhEhSrvr exe with -FACTORY_DEFAULTS to remove customer data.
            using (Process factoryReset = new Process())
            {
                factoryReset.StartInfo = new ProcessStartInfo("AhEhSrvr.exe", "-FACTORY_DEFAULTS");
                factoryReset.StartInfo.UseShellExecute = false;
                factoryReset.Start();
                factoryReset.WaitForExit(5 * 60 * 1000); // 5 minutes in milliseconds
            }
        }

    }

}
