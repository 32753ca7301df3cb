/*
 * Starts a built program through dotnet in a given working directory, passes the arguments
 * unchanged and returns its exit code with everything it printed.
 */
using System.Diagnostics;
using System.IO;

namespace Tests
{
    // Starts a built program of this repository as 1C does: dotnet Program.dll args...
    static class Program
    {
        public static (int Code, string Output) Run(string dir, string dll, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            info.ArgumentList.Add(Path.Combine(System.AppContext.BaseDirectory, dll));
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            using Process process = Process.Start(info);
            // Reading the whole output before WaitForExit keeps a full pipe from blocking the
            // child.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }
    }
}
