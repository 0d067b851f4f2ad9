using System;
using System.Diagnostics;
using System.IO;

namespace FieldUtilities.Tests
{
    /// <summary>
    /// Starts a built tool as a process. The tests build to tests/FieldUtilities.Tests/bin/Configuration/tfm/,
    /// and each tool to the same bin/Configuration/tfm/ under its own project folder.
    /// </summary>
    static class Tool
    {
        static readonly string TestProject = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
        static readonly string Output = Path.GetRelativePath(TestProject, AppContext.BaseDirectory);
        public static readonly string Root = Path.GetFullPath(Path.Combine(TestProject, "../.."));

        /// <summary>
        /// Runs the tool in the given folder, with the given folder first on PATH when one is given,
        /// and returns its exit code and standard output.
        /// </summary>
        public static (int ExitCode, string Output) Run(string project, string workDir, string firstOnPath, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = workDir
            };
            psi.ArgumentList.Add(Path.Combine(Root, project, Output, Path.GetFileName(project) + ".dll"));
            foreach (string arg in args)
            {
                psi.ArgumentList.Add(arg);
            }
            if (firstOnPath != null)
            {
                psi.Environment["PATH"] = firstOnPath + Path.PathSeparator + psi.Environment["PATH"];
            }

            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }
    }
}
