using System;
using System.Diagnostics;
using System.IO;

namespace albeBex.Tests
{
    /// <summary>Runs one of the built programs under Mono, as its user starts it.</summary>
    public static class ProgramRunner
    {
        public static readonly string RepoRoot = FindRepoRoot();

        static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "albeBex.slnx")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        /// <summary>The program's exe in its project's output folder, built in this test's configuration.</summary>
        public static string ExePath(string projectFolder, string exeName)
        {
            string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            return Path.Combine(RepoRoot, projectFolder, "bin", configuration, "net48", exeName);
        }

        public static (int exitCode, string output) Run(string exe, string arguments, string registryPath, int timeoutMs = 60000)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registryPath;
            info.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                if (!p.WaitForExit(timeoutMs)) { p.Kill(); throw new TimeoutException(exe); }
                return (p.ExitCode, output);
            }
        }
    }
}
