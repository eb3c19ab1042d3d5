using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static albeBex.ClientDataTypes;

namespace albeBex.Tests
{
    public class ManagerConfigurationTests
    {
        [Fact]
        public void WrittenConfigurationReadsBackThroughTheRegistry()
        {
            IManagerAPI manager = new ManagerInterface();
            var written = new RemoteServiceConfiguration("me@example.com", "1f2e3d", "localhost:44300", "Desk", true, false, 2, false, true, true, false, false, "team-1");
            Assert.Equal(EErrorCode.Success, manager.WriteConfiguration(written));

            // the private values are stored encrypted
            Assert.NotEqual("me@example.com", Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "a", null));

            Assert.Equal(EErrorCode.Success, manager.ReadConfiguration(out RemoteServiceConfiguration read));
            Assert.Equal(("me@example.com", "1f2e3d", "localhost:44300", "Desk", "team-1"), (read.email, read.guid, read.vwaasDomain, read.friendlyName, read.teamSpaceGuidAutoConnect));
            Assert.Equal((true, false, 2, true), (read.isEnabledAtBoot, read.isKeptFromSleeping, read.numberVirtualMonitors, read.isConnectionsDisabled));
        }

        [Fact]
        public void StartAtLoginWritesAndRemovesItsRunValue()
        {
            IManagerAPI manager = new ManagerInterface();
            Assert.Equal(EErrorCode.Success, manager.StartAtCurrentUserLogin("albeBexTest", "/opt/albeBex/tray.exe", true));
            Assert.True(manager.IsRunAtCurrentUserLoginEnabled("albeBexTest"));
            Assert.Equal(EErrorCode.Success, manager.StartAtCurrentUserLogin("albeBexTest", "/opt/albeBex/tray.exe", false));
            Assert.False(manager.IsRunAtCurrentUserLoginEnabled("albeBexTest"));
        }
    }

    public class LoggingTests
    {
        [Fact]
        public void LogLinesReachTheLogFileWithSeverityAndTag()
        {
            string directory = Path.Combine(Path.GetTempPath(), "albebex-log-" + Guid.NewGuid().ToString("N"));
            Assert.True(VsLogger.TestLogFileLocation(directory));
            VsLogger.SetPlatformCapabilities(new VsLogger.LoggerPlatformCapabilities(false, true, true, 10000L, false, 10000000L, true, directory, "none"));
            VsLogger.StartProcessingEvents(null, null, null, null);
            VsLogger.LogWarning("TestTag", "disk almost full");
            VsLogger.LogError("TestTag", "disk full");
            VsLogger.Shutdown();

            string log = File.ReadAllText(Directory.GetFiles(directory).Single());
            Assert.Matches(@" W .*TestTag: disk almost full", log);
            Assert.Matches(@" E .*TestTag: disk full", log);
        }
    }
}
