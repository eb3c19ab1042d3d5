using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace albeBex.Tests
{
    /// <summary>The remote server started as its README says, with the stand-ins running, and the example's tray part.</summary>
    public sealed class RemoteServer : IDisposable
    {
        public static readonly string Exe = ProgramRunner.ExePath("007_albeBexRemote", "albeBexRemote.exe");
        public static readonly string Example = ProgramRunner.ExePath("examples/albeBexExample", "albeBexExample.exe");
        public readonly string Registry = Path.Combine(Path.GetTempPath(), "albebex-server-" + Guid.NewGuid().ToString("N"));
        public readonly string Email = $"remote-{Guid.NewGuid():N}@example.com";
        readonly List<string> output = new List<string>();
        Process process;

        public string Output { get { lock (output) return string.Join("\n", output); } }

        /// <summary>Writes the server's configuration through the example's tray part.</summary>
        public string Configure(bool disabled = false) => Tray($"configure {Email} {Guid.NewGuid()} Desk {SignedInCloud.Host}" + (disabled ? " disabled" : ""));

        public string Tray(string command) => ProgramRunner.Run(Example, "tray " + command, Registry).output;

        public void Start(string activeSession = "1")
        {
            var info = new ProcessStartInfo("mono", "\"" + Exe + "\"")
            {
                WorkingDirectory = Path.GetDirectoryName(Exe),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["ALBEBEX_ACTIVE_SESSION"] = activeSession;
            process = new Process { StartInfo = info };
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        /// <summary>Waits until the server has printed a line that matches.</summary>
        public bool WaitFor(string pattern, int seconds = 30)
        {
            for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
                if (Regex.IsMatch(Output, pattern)) return true;
            return false;
        }

        public bool Exited(int seconds) => process.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            if (process != null && !process.HasExited) process.Kill();
        }
    }

    [CollectionDefinition("remote server", DisableParallelization = true)]
    public class RemoteServerCollection { }

    [Collection("remote server")]
    public class RemoteServerTests
    {
        [Fact]
        public void StartsWaitsForItsConfigurationAndListensToTheTray()
        {
            using (var server = new RemoteServer())
            {
                server.Start();
                Assert.True(server.WaitFor("StateWaitConfig"), server.Output);
                Assert.Contains("albeBex Remote Service v", server.Output);
                string logDirectory = Regex.Match(server.Output, "Logging enabled to (.*)").Groups[1].Value.Replace('\\', '/');
                Assert.Contains(Directory.GetFiles(logDirectory), f => File.ReadAllText(f).Contains("StateWaitConfig"));
                Assert.Contains("ManagerGetStatusAPI Success: status: WaitConfigFile", server.Tray("info"));
            }
        }

        [Fact]
        public void DisabledConnectionsKeepItDisabled()
        {
            using (var server = new RemoteServer())
            {
                server.Configure(disabled: true);
                server.Start();
                Assert.True(server.WaitFor("-> StateDisabled"), server.Output);
                Assert.Contains("status: Disabled", server.Tray("info"));
            }
        }

        [Fact]
        public void SignsInAndAnswersTheTray()
        {
            using (var server = new RemoteServer())
            {
                server.Configure();
                server.Start();
                Assert.True(server.WaitFor("-> StateWaitClientInitiate"), server.Output);
                // R17: kept awake through the Windows API
                Assert.True(server.WaitFor(@"SetThreadExecutionState\(0x8"), server.Output);

                string info = server.Tray("info");
                Assert.True(info.Contains("ManagerGetStatusAPI Success: status: Available, connectedParty: " + server.Email), info + server.Output);
                Assert.Contains("albeBex Remote Diagnostics", info);

                Assert.Contains("ManagerStoreApplicationAPI Success", server.Tray("storeapp Notes /usr/bin/true"));

                Assert.Contains("ManagerUpdateConfigurationAPI Success", server.Tray("update Study"));
                Assert.True(server.WaitFor("Read updated configuration"), server.Output);
                Assert.Contains("Config read:  Name: Study", server.Output);

                Assert.Contains("ManagerUserSignOutAPI Success", server.Tray("signout"));
                Assert.True(server.WaitFor("StateWaitClientInitiate -> StateWaitConfig"), server.Output);

                string stop = server.Tray("stop");
                Assert.True(stop.Contains("ManagerStopServerAPI Success"), stop + "\n-----\n" + server.Output);
                Assert.True(server.Exited(20), server.Output);
            }
        }

        [Fact]
        public void FollowsTheCloudsTeamSpaceAndSignOut()
        {
            using (var server = new RemoteServer())
            {
                server.Configure();
                server.Start();
                Assert.True(server.WaitFor("-> StateWaitClientInitiate"), server.Output);
                using (var cloud = new CloudPeer(server.Email))
                {
                    cloud.Line("CloudSignalRStarted");
                    // R16: the team space to join is saved, broadcast, and its meeting joined; removing it leaves
                    cloud.Send("teamspace 6d3e9c1a-team");
                    Assert.True(server.WaitFor("Joined team space meeting"), server.Output);
                    Assert.Matches("TeamSpace set.[^$]*Sending connection info", server.Output);
                    cloud.Send("teamspace");
                    Assert.True(server.WaitFor("Leaving team space meeting"), server.Output);
                    Assert.True(server.WaitFor("StateTeamSpace -> StateWaitConfig"), server.Output);
                    Assert.True(server.WaitFor("-> StateWaitClientInitiate", 10), server.Output);

                    // R13: a sign-out forced by the cloud reaches the tray
                    string tray = null;
                    var listen = new Thread(() => tray = server.Tray("listen 8"));
                    listen.Start();
                    Thread.Sleep(3000);
                    cloud.Send("signout");
                    listen.Join();
                    Assert.Contains("ManagerClientForcedSignOut Success", tray);
                    Assert.True(server.WaitFor("-> StateWaitConfig"), server.Output);
                }
            }
        }

        [Fact]
        public void StopsWhenNoLongerOnTheActiveSession()
        {
            using (var server = new RemoteServer())
            {
                server.Start(activeSession: "2");
                Assert.True(server.Exited(30), server.Output);
                Assert.Contains("no longer on active session", server.Output);
            }
        }
    }
}
