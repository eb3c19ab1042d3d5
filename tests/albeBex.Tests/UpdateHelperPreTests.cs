using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace albeBex.Tests
{
    public class UpdateHelperPreTests
    {
        static readonly string Exe = ProgramRunner.ExePath("UpdateHelperPre", "UpdateHelperPre.exe");

        [Fact]
        public void TooFewArgumentsExitWithTwo()
        {
            var (exitCode, output) = ProgramRunner.Run(Exe, "SU \"albeBex\" ABC", Path.GetTempPath());
            Assert.Equal(2, exitCode);
            Assert.Equal("", output);
        }

        [Fact]
        public void UninstallsThePreviousInstallationFoundInTheRegistry()
        {
            string root = Path.Combine(Path.GetTempPath(), "u1-" + Guid.NewGuid().ToString("N"));
            string previous = Path.Combine(root, "previous");
            string current = Path.Combine(root, "current");
            Directory.CreateDirectory(previous);
            Directory.CreateDirectory(current);
            string uninstaller = Path.Combine(previous, "unins000.sh");
            File.WriteAllText(uninstaller, "#!/bin/sh\necho \"$@\" > \"" + Path.Combine(root, "uninstalled.txt") + "\"\n");
            // a running app of the previous installation: a native program under the app's name
            string runningApp = Path.Combine(previous, "albebexremote");
            File.Copy("/bin/sleep", runningApp);
            Process.Start("chmod", "+x \"" + uninstaller + "\" \"" + runningApp + "\"").WaitForExit();
            Process app = Process.Start(runningApp, "60");

            // the registry as the installer writes it, in a store of this test's own
            string registry = Path.Combine(root, "registry");
            string uninstallKey = Path.Combine(registry, "LocalMachine", "software", "wow6432node", "microsoft", "windows", "currentversion", "uninstall", "{abc}_is1");
            Directory.CreateDirectory(uninstallKey);
            File.WriteAllText(Path.Combine(uninstallKey, "values.xml"),
                "<values><value name=\"InstallLocation\" type=\"string\">" + previous + "/</value>" +
                "<value name=\"QuietUninstallString\" type=\"string\">&quot;" + uninstaller + "&quot; /SILENT /NORESTART</value></values>");

            var (exitCode, output) = ProgramRunner.Run(Exe, "SMKU \"albeBex\" ABC albeBexRemote.exe:albeBexTray.exe albeBexDev.exe \"" + current + "\"", registry);

            Assert.Equal(0, exitCode);
            Assert.Contains("sc stop albeBex Service", output);
            Assert.Contains("Found previous installation: " + previous, output);
            Assert.Equal("/SILENT /NORESTART", File.ReadAllText(Path.Combine(root, "uninstalled.txt")).Trim());
            Assert.Contains("albeBexRemote.exe is running", output);
            Assert.Equal("running", File.ReadAllText(Path.Combine(current, "albebexremote_running.txt")));
            Assert.True(app.WaitForExit(5000));
            Assert.EndsWith("Success\n", output);
        }
    }
}
