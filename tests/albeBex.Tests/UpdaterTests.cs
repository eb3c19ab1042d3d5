using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using albeBex.BaseLibrary;
using albeBex.OS;
using albeBex.Updater;
using Newtonsoft.Json;
using Xunit;
using static albeBex.ClientDataTypes;

namespace albeBex.Tests
{
    /// <summary>The updater against the cloud stand-in's downloads folder (files from DOWNLOADS_DIR, default stubs/.run/downloads).</summary>
    public class UpdaterTests : IDisposable
    {
        static readonly string Downloads = Environment.GetEnvironmentVariable("DOWNLOADS_DIR") ?? Path.Combine(ProgramRunner.RepoRoot, "stubs", ".run", "downloads");
        static readonly string ServerUrl = "https://" + SignedInCloud.Host + "/downloads/";

        readonly IUpdaterAPI updater = new UpdaterInterface();
        readonly BlockingCollection<(EErrorCode error, ENotificationType type)> events = new BlockingCollection<(EErrorCode, ENotificationType)>();
        readonly string installer = "albeBexSetup-" + Guid.NewGuid().ToString("N") + ".exe";
        int progressEvents;

        /// <summary>Puts the installer stand-in (tests/InstallerStandIn) into the downloads folder; its SHA-256 as sha256sum writes it.</summary>
        string ServeInstaller()
        {
            string path = Path.Combine(Downloads, installer);
            File.Copy(ProgramRunner.ExePath("tests/InstallerStandIn", "InstallerStandIn.exe"), path);
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(File.ReadAllBytes(path)).Select(b => b.ToString("x2")));
        }

        /// <summary>Serves the product's update package: the installer, at this program's version plus newer.</summary>
        void ServePackage(EProducts product, int newer, string checksum)
        {
            string current = null;
            DateTime built = default;
            Helpers.GetAssemblyVersionAndBuildDate(ref current, ref built);
            Version v = new Version(current);
            var package = new UpdatePackage(installer, "New albeBex", "", "notes", "", "1.0.0.0", new Version(v.Major, v.Minor, v.Build, v.Revision + newer).ToString(), false, checksum);
            File.WriteAllText(Path.Combine(Downloads, updater.GetPackageFilename(product, UpdateChannel.Release, true)), JsonConvert.SerializeObject(package));
        }

        /// <summary>The next event that is not a download's progress (those are counted).</summary>
        (EErrorCode error, ENotificationType type) Next()
        {
            while (events.TryTake(out var e, 30000))
                if (e.type != ENotificationType.UpdaterProgressNotification) return e; else progressEvents++;
            throw new TimeoutException("no updater event");
        }

        public void Dispose()
        {
            updater.Close();
            foreach (string file in new[] { Path.Combine(Downloads, installer), Path.Combine(Win32.GetDownloadsPath(), installer), Path.Combine(Win32.GetDownloadsPath(), installer + ".args") })
                File.Delete(file);
        }

        void Open(EProducts product) =>
            Assert.True(updater.Open(product, (error, type, data, callerId, requestId) => events.Add((error, type)), 0, ServerUrl, null));

        [Fact]
        public void ReportsANewerVersionNotAnEqualOneAndRunsItsCheckedInstaller()
        {
            string checksum = ServeInstaller();
            ServePackage(EProducts.RemoteDesktop, 1, checksum);
            Open(EProducts.RemoteDesktop);
            Assert.Equal((EErrorCode.Success, ENotificationType.UpdaterUpdateAvailable), Next());
            Assert.True(updater.IsUpdatePending());

            ServePackage(EProducts.RemoteDesktop, 0, checksum);
            Assert.Equal(EErrorCode.RequestQueued, updater.UpdateNow(true));
            Assert.Equal((EErrorCode.UpdaterNoUpdateAvailable, ENotificationType.UpdaterUpdateNowAPI), Next());

            ServePackage(EProducts.RemoteDesktop, 1, checksum);
            Assert.Equal(EErrorCode.RequestQueued, updater.UpdateNow(true));
            Assert.Equal((EErrorCode.Success, ENotificationType.UpdaterUpdateNowAPI), Next());
            Assert.True(progressEvents > 0);
            string arguments = Path.Combine(Win32.GetDownloadsPath(), installer + ".args");
            for (int i = 0; i < 100 && !File.Exists(arguments); i++) Thread.Sleep(100);
            Assert.Equal("/CLOSEAPPLICATIONS /LOG=installLog.txt /VERYSILENT", File.ReadAllText(arguments));
        }

        [Fact]
        public void AWrongChecksumIsRefused()
        {
            ServeInstaller();
            ServePackage(EProducts.Windows_2D, 1, new string('0', 64));
            Open(EProducts.Windows_2D);
            Assert.Equal((EErrorCode.Success, ENotificationType.UpdaterUpdateAvailable), Next());
            Assert.Equal(EErrorCode.RequestQueued, updater.UpdateNow(true));
            Assert.Equal((EErrorCode.UpdaterChecksumMismatch, ENotificationType.UpdaterUpdateNowAPI), Next());
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(Win32.GetDownloadsPath(), installer + ".args")));
        }
    }
}
