using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using Xunit;

namespace albeBex.Tests
{
    /// <summary>A program under Mono, its printed lines and its command input: an end of a WebRTC session (tests/WebRtcPeer), the example's headset part.</summary>
    sealed class Peer : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        readonly StringBuilder seen = new StringBuilder();

        public static readonly string WebRtcPeer = ProgramRunner.ExePath("tests/WebRtcPeer", "WebRtcPeer.exe");

        public Peer(string exe, params string[] args)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            process = Process.Start(info);
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Send(string command) => process.StandardInput.WriteLine(command);

        /// <summary>Waits up to 30 s for the line, skipping the others.</summary>
        public void Expect(string line)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (lines.TryTake(out var next, TimeSpan.FromTicks(Math.Max(0, (until - DateTime.UtcNow).Ticks))))
            {
                seen.AppendLine(next);
                if (next == line) return;
            }
            Assert.Fail("no line \"" + line + "\" in:\n" + seen);
        }

        /// <summary>Ends its input and waits up to 30 s for it to exit (the library's worker threads, stopped as their owners are
        /// finalized, can hold an exit for 5 s or more); its exit code, -1 if it had to be killed.</summary>
        public int Exit()
        {
            process.StandardInput.Close();
            if (process.WaitForExit(30000)) return process.ExitCode;
            process.Kill();
            return -1;
        }

        public void Dispose() { if (!process.HasExited) Exit(); }
    }

    /// <summary>WebRTC sessions between two processes (tests/WebRtcPeer), through the cloud and LiveSwitch stand-ins.</summary>
    public class WebRtcTests
    {
        static string NewEmail() => "webrtc-" + Guid.NewGuid().ToString("N") + "@example.com";

        [Fact]
        public void ServerOffersToClientAndBothExchangeMessagesVideoAndAudioUntilOneDisconnectsThenBothConnectAgain()
        {
            string email = NewEmail(), channel = Guid.NewGuid().ToString();
            using (var server = new Peer(Peer.WebRtcPeer, "server", email, SignedInCloud.Host, channel))
            using (var client = new Peer(Peer.WebRtcPeer, "client", email, SignedInCloud.Host, channel))
            {
                server.Expect("WebRtcDataStreamOpen Success Client");
                client.Expect("WebRtcDataStreamOpen Success RemoteServerWindowsUserMode");

                server.Send("send ClientEvent 7 {\"a\":1} 010203");
                client.Expect("message ClientEvent 7 {\"a\":1} 010203");
                client.Send("send ClientCapabilities 8 {\"b\":2} FF");
                server.Expect("message ClientCapabilities 8 {\"b\":2} FF");

                server.Send("video 64 48");
                client.Expect("video 64x48");
                client.Send("audio 960"); // 20 ms of 48 kHz mono, which reaches the virtual microphone as 48 kHz stereo
                server.Expect("microphone 48000 2 3840");

                client.Send("disconnect");
                client.Expect("WebRtcDisconnectAPI Success ");
                server.Expect("WebRtcDisconnected Success DataStreamFailed");

                // the same two ends connect again
                server.Send("connect");
                client.Send("connect");
                server.Expect("WebRtcDataStreamOpen Success Client");
                client.Expect("WebRtcDataStreamOpen Success RemoteServerWindowsUserMode");
            }
        }

        [Fact]
        public void ConnectWithAJoinTokenTheGatewayRefusesReportsTheChannelCouldNotBeJoined()
        {
            using (var client = new Peer(Peer.WebRtcPeer, "client", NewEmail(), SignedInCloud.Host, Guid.NewGuid().ToString(), "not.signed"))
                client.Expect("WebRtcConnectAPI WebRtcInternalError CouldNotJoinLiveSwitchChannel");
        }
    }
}
