using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace albeBex.Tests
{
    /// <summary>The remote server started as its README says, with the stand-ins running, and the example's tray part.</summary>
    public sealed class RemoteServer : IDisposable
    {
        public static readonly string Exe = ProgramRunner.ExePath("albeBexRemote", "albeBexRemote.exe");
        public static readonly string Example = ProgramRunner.ExePath("examples/albeBexExample", "albeBexExample.exe");
        public readonly string Registry = Path.Combine(Path.GetTempPath(), "albebex-server-" + Guid.NewGuid().ToString("N"));
        public readonly string Email = $"remote-{Guid.NewGuid():N}@example.com";
        public readonly string DeviceGuid = Guid.NewGuid().ToString();
        readonly List<string> output = new List<string>();
        Process process;

        public string Output { get { lock (output) return string.Join("\n", output); } }

        /// <summary>Writes the server's configuration through the example's tray part.</summary>
        public string Configure(bool disabled = false) => Tray($"configure {Email} {DeviceGuid} Desk {SignedInCloud.Host}" + (disabled ? " disabled" : ""));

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
                // kept awake through the Windows API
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
                    // the team space to join is saved, broadcast, and its meeting joined; removing it leaves
                    cloud.Send("teamspace 6d3e9c1a-team");
                    Assert.True(server.WaitFor("Joined team space meeting"), server.Output);
                    Assert.Matches("TeamSpace set.[^$]*Sending connection info", server.Output);
                    cloud.Send("teamspace");
                    Assert.True(server.WaitFor("Leaving team space meeting"), server.Output);
                    Assert.True(server.WaitFor("StateTeamSpace -> StateWaitConfig"), server.Output);
                    Assert.True(server.WaitFor("-> StateWaitClientInitiate", 10), server.Output);

                    // a sign-out forced by the cloud reaches the tray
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

        /// <summary>The server's sessions as the cloud stand-in received their metrics: (start, stop) of each.</summary>
        static (bool start, bool stop)[] Sessions(RemoteServer server) =>
            JArray.Parse(SignedInCloud.Hook("/_test/metrics?email=" + server.Email)).Select(s => (s["start"].Type == JTokenType.String, s["stop"].Type == JTokenType.String)).ToArray();

        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "albebex-headset-" + Guid.NewGuid().ToString("N"))).FullName;

        [Fact]
        public void AHeadsetFindsTheServerConnectsUsesTheDesktopAndClosesAndTheServerThenTakesTheNext()
        {
            using (var server = new RemoteServer())
            {
                server.Configure();
                server.Start();
                Assert.True(server.WaitFor("-> StateWaitClientInitiate"), server.Output);
                string outDir = NewFolder(), serverDir = NewFolder();
                // the tray, which starts programs for the server in the user's session
                string tray = null;
                var listen = new Thread(() => tray = server.Tray("listen 15"));
                listen.Start();
                using (var headset = new Peer(RemoteServer.Example, "headset", server.Email, SignedInCloud.Host, outDir, serverDir))
                {
                    headset.Expect("signed in as " + server.Email);
                    // the answer to a detection request names the server's status and device (the LiveSwitch channel)
                    headset.Expect($"server found: Desk, Available, device {server.DeviceGuid}");
                    // the request is accepted, the two join the channel and the data channel opens
                    headset.Expect("connection request accepted");
                    headset.Expect("opened");
                    Assert.True(server.WaitFor("StateWaitWebRtcConnect -> StateConnected"), server.Output);

                    // the client's requests are carried out on the server and answered; a JPEG frame decodes to the size stated
                    headset.Expect("displays: DISPLAY1 1280x720");
                    headset.Expect("stream 0: 1280x720");
                    headset.Expect($"frame 1: 1280x720 saved to {outDir}/frame.png");
                    using (var frame = Image.FromFile(Path.Combine(outDir, "frame.png")))
                        Assert.Equal(new Size(1280, 720), frame.Size);
                    headset.Expect("mouse at 200,100");
                    headset.Expect("key 0x41 pushed");
                    headset.Expect($"file {serverDir}/albeBexExample.txt: 16 bytes written, read back the same");
                    Assert.Equal("from the headset", File.ReadAllText(Path.Combine(serverDir, "albeBexExample.txt")));
                    headset.Expect($"directory {serverDir}: albeBexExample.txt");
                    headset.Expect("microphone: 20 ms sent");
                    headset.Expect("webcam: 64x48 frame sent");
                    // the server's audio: a volume set and read back, its sound at that volume, and none after the stop
                    headset.Expect("volume of Speakers (High Definition Audio Device): set to 40, read back 40");
                    headset.Expect("audio capture: peak 6400, 0 bytes after the stop");
                    // the start of a program is passed to the tray, and the tray's result back
                    listen.Join();
                    Assert.Contains("ManagerStartApplication Success", tray);
                    string pid = Regex.Match(tray, @"started /bin/sleep: Success, pid ([1-9]\d*)").Groups[1].Value;
                    Assert.NotEmpty(pid);
                    headset.Expect("application started on the server: Success, pid " + pid);
                    // the program runs there as an application with a window: listed, streamed at a scale, closed for real; every stream has its scale
                    headset.Expect("running on the server: /bin/sleep 30 (sleep, appGuid 0x1000, RunningAtConnection)");
                    headset.Expect("window stream: 640x360 at 60,40, frame 640x360, after StreamUpdate(0.5) 320x180");
                    headset.Expect("StreamStopEvent appGuid: 0x1000, AppClosedEvent appGuid: 0x1000");
                    headset.Expect("desktop at scale 0.5: 640x360, frame 640x360");
                    // clicks and keys come back with mouse and keyboard events on
                    headset.Expect("MouseEvent: position: DisplayIndex: 0 (200,100), button: Primary, clickType: SingleClick, alt: False, ctrl: False, shift: False, system: False");
                    headset.Expect("KeyboardEvent: direction: DownAndUp, fSystemKey: False, virtualKeyCode: 42, fExtendedKeyPush: False, fInjected: True, fAltPressed: False, fTransitionRelease: False, unicodeKey: B");
                    headset.Expect("press Enter to close");
                    Assert.True(server.WaitFor(@"albeBexDLL: InputKeyPush\(0x41, 2\)"), server.Output);
                    Assert.True(server.WaitFor("albeBexDLL: AudioPlaybackStream opened"), server.Output);
                    Assert.True(server.WaitFor(@"albeBexDLL: VirtualWebcamSendRGBData\(64x48\)"), server.Output);
                    Assert.DoesNotContain("Error queu", server.Output);

                    // a second headset is refused while this one is connected
                    using (var second = new Peer(RemoteServer.Example, "headset", server.Email, SignedInCloud.Host, outDir, serverDir))
                    {
                        second.Expect("connection request refused: Already connected to different client");
                        Assert.Equal(1, second.Exit());
                    }

                    // the session's start reached the cloud
                    Assert.Equal(new[] { (true, false) }, Sessions(server));

                    // the client closes, the server tidies up and waits again
                    headset.Send("");
                    headset.Expect("closed");
                    Assert.Equal(0, headset.Exit());
                }
                Assert.True(server.WaitFor("OnConnectionDropped"), server.Output);
                Assert.True(server.WaitFor("StateConnected -> StateWaitConfig[^$]*-> StateWaitClientInitiate"), server.Output);
                for (int i = 0; i < 50 && !Sessions(server)[0].stop; i++) Thread.Sleep(100);
                Assert.Equal(new[] { (true, true) }, Sessions(server));

                using (var next = new Peer(RemoteServer.Example, "headset", server.Email, SignedInCloud.Host, NewFolder(), serverDir))
                {
                    next.Send("");
                    next.Expect("connection request accepted");
                    next.Expect("closed");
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
