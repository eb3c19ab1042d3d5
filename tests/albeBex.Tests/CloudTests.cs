using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using albeBex.MeetingNetworking.ServiceBus;
using Newtonsoft.Json.Linq;
using Xunit;
using static albeBex.ClientDataTypes;
using static albeBex.SignalRPeerToPeerMessaging;

namespace albeBex.Tests
{
    /// <summary>This process's caller of the cloud stand-in (stubs/CloudServer, started by stubs/standins.sh), signed in once.</summary>
    public class SignedInCloud : IDisposable
    {
        public static readonly string Host = "localhost:" + (Environment.GetEnvironmentVariable("CLOUD_PORT") ?? "44300");
        public readonly ICloudAPI Cloud = new CloudInterface();
        public readonly string Email = "caller-" + Guid.NewGuid().ToString("N") + "@example.com";
        public readonly List<(EErrorCode error, ENotificationType type, object data)> SignInEvents = new List<(EErrorCode, ENotificationType, object)>();
        readonly BlockingCollection<(EErrorCode error, ENotificationType type, object data)> events = new BlockingCollection<(EErrorCode, ENotificationType, object)>();

        public SignedInCloud()
        {
            Cloud.Open("CloudTests", (error, type, data, callerId, requestId) => events.Add((error, type, data)), 0);
            SignIn();
        }

        /// <summary>Signs in (again, once signed out) and keeps the signed-in and SignalR-connected events, which may come in either order.</summary>
        public void SignIn()
        {
            SignInEvents.Clear();
            Cloud.SignIn(Email, Guid.NewGuid().ToString(), Host, true, true, false, null, null, false);
            while (SignInEvents.Select(e => e.type).Distinct().Count() < 2)
                SignInEvents.Add(Next(ENotificationType.CloudSignInAPI, ENotificationType.CloudSignalRStarted));
        }

        public (EErrorCode error, ENotificationType type, object data) SignInEvent(ENotificationType type) => SignInEvents.Single(e => e.type == type);

        public void Dispose() => Cloud.Close();

        /// <summary>The next event of one of these types; others are passed over.</summary>
        public (EErrorCode error, ENotificationType type, object data) Next(params ENotificationType[] types)
        {
            while (events.TryTake(out var e, 30000))
                if (types.Contains(e.type)) return e;
            throw new TimeoutException("no " + string.Join("/", types));
        }

        /// <summary>A test hook of the cloud stand-in: GET, or POST of a JSON body.</summary>
        public static string Hook(string pathAndQuery, string body = null)
        {
            using (var web = new WebClient())
            {
                string url = "https://" + Host + pathAndQuery;
                if (body == null) return web.DownloadString(url);
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                return web.UploadString(url, body);
            }
        }
    }

    /// <summary>The test helper tests/CloudPeer: a second cloud caller in a process of its own.</summary>
    sealed class CloudPeer : IDisposable
    {
        readonly Process process;
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public CloudPeer(string email)
        {
            string exe = ProgramRunner.ExePath("tests/CloudPeer", "CloudPeer.exe");
            process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" \"{email}\" {SignedInCloud.Host}")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true,
            });
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.BeginOutputReadLine();
        }

        /// <summary>A command line to the peer.</summary>
        public void Send(string line) => process.StandardInput.WriteLine(line);

        /// <summary>The next line the peer prints that starts with prefix (its log lines are passed over).</summary>
        public string Line(string prefix)
        {
            while (lines.TryTake(out string line, 30000))
                if (line.StartsWith(prefix)) return line;
            throw new TimeoutException("the peer printed no " + prefix);
        }

        public void Dispose()
        {
            process.StandardInput.Close();
            if (!process.WaitForExit(10000)) process.Kill();
        }
    }

    public partial class CloudTests : IClassFixture<SignedInCloud>
    {
        readonly SignedInCloud signedIn;
        ICloudAPI Cloud => signedIn.Cloud;

        public CloudTests(SignedInCloud signedIn) { this.signedIn = signedIn; }

        [Fact]
        public void SignInGivesSignedInAndSignalRConnectedAndTheRolesFollow()
        {
            Assert.Equal(2, signedIn.SignInEvents.Count);
            var signIn = signedIn.SignInEvent(ENotificationType.CloudSignInAPI);
            Assert.Equal((EErrorCode.Success, (object)Cloud.GetLoginSessionId()), (signIn.error, signIn.data));
            Assert.True(long.TryParse(Cloud.GetLoginSessionId(), out _));
            var signalR = signedIn.SignInEvent(ENotificationType.CloudSignalRStarted);
            Assert.Equal((EErrorCode.Success, (object)Cloud.GetSignalRConnectionId()), (signalR.error, signalR.data));
            Assert.NotEmpty(Cloud.GetSignalRConnectionId());

            SignedInCloud.Hook("/_test/roles?email=" + signedIn.Email, "[\"User\",\"Staff\",\"betateam\"]");
            Assert.Equal(EErrorCode.RequestQueued, Cloud.GetUserRoles());
            var roles = signedIn.Next(ENotificationType.CloudGetUserRolesAPI);
            Assert.Equal((EErrorCode.Success, (object)(1 | 8 | 4)), (roles.error, roles.data));
        }

        [Fact]
        public void TwoSignedInCallersExchangeAPeerMessageAndItsAnswer()
        {
            string peerEmail = "peer-" + Guid.NewGuid().ToString("N") + "@example.com";
            var answers = new BlockingCollection<(string from, RemoteDesktopDetectionResponse response)>();
            EventHandler<ServiceBusEventArgs> onMessage = (sender, e) =>
            {
                var model = (ReceiveMessageModel)e;
                if (TryGetMessageInfoFromHeader(model.header, out EMessageType type, out var from) && type == EMessageType.RemoteDesktopDetectionResponse
                    && model.TryDeserializeMessageAndVerifyLoginSessionId(out RemoteDesktopDetectionResponse response))
                    answers.Add((from.User.EmailAddress, response));
            };
            ReceiveMessageNotify.Subscribe(onMessage);
            using (var peer = new CloudPeer(peerEmail))
            {
                Assert.StartsWith("CloudSignInAPI Success", peer.Line("CloudSignInAPI"));
                Assert.StartsWith("CloudSignalRStarted Success", peer.Line("CloudSignalRStarted"));

                Assert.Equal(EErrorCode.RequestQueued, Cloud.SendToEmailAddress(new RemoteDesktopDetectionRequest(Cloud.GetSignalRConnectionId()), peerEmail));
                Assert.Equal("request from " + signedIn.Email, peer.Line("request from"));
                Assert.True(answers.TryTake(out var answer, 30000), "no answer");
                // the answer comes from the peer and names the sender the peer saw
                Assert.Equal((peerEmail, signedIn.Email), (answer.from, answer.response.connectionInfo.friendlyName));
            }
            ReceiveMessageNotify.Unsubscribe(onMessage);
        }

        [Fact]
        public void TheRemoteComputersRefusalToReconnectReachesTheSameUsersCaller()
        {
            using (var peer = new CloudPeer(signedIn.Email))
            {
                Assert.StartsWith("CloudSignalRStarted Success", peer.Line("CloudSignalRStarted"));
                peer.Send("prevent Desk");
                var prevented = signedIn.Next(ENotificationType.CloudRemotePreventReconnection, ENotificationType.CloudUnknownMessage);
                Assert.Equal((ENotificationType.CloudRemotePreventReconnection, "Desk"), (prevented.type, ((RemoteDesktopPreventReconnectionMessage)prevented.data).connectionInfo.friendlyName));
            }
        }

        [Fact]
        public void SignInWithAnEmptyEmailFails()
        {
            using (var peer = new CloudPeer(""))
                Assert.Equal("CloudSignInAPI AuthenticationError email required", peer.Line("CloudSignInAPI"));
        }

        [Fact]
        public void SessionMetricsStartAndStopReachTheCloudWithTheirFigures()
        {
            var data = new WebRtcMetrics.BaseMessageMetrics { txFrames = 12, txBytes = 3400, rxFrames = 5, rxBytes = 600 };
            var video = new WebRtcMetrics.BaseMessageMetrics { txFrames = 300, txBytes = 2000000 };
            var metrics = new WebRtcMetrics
            {
                activeCandidateType = EWebRtcConnectionCandidateType.Relayed, remoteIPAddress = "10.1.1.1", clientIPAddress = "10.2.2.2",
                connectionStartTime = DateTimeOffset.Now.AddMinutes(-2), videoTargetBitrateKbps = 8000, audioTargetBitrateKbps = 64,
                data = data, videoRaw = video, videoEnc = video,
                connectionsInfoList = new List<WebRtcMetrics.ConnectionInfo> { new WebRtcMetrics.ConnectionInfo { data = data, videoRaw = video, videoEnc = video } },
            };
            Assert.Equal(EErrorCode.Success, Cloud.ClientRemoteSessionStarted(metrics, true, false, "4711"));
            // the stop needs the session id that the start's answer brings; until it is back, a stop sends nothing
            JToken session = null;
            for (int i = 0; i < 100 && session?["stop"]?.Type != JTokenType.String; i++, Thread.Sleep(100))
            {
                Assert.Equal(EErrorCode.Success, Cloud.ClientRemoteSessionStopped(metrics, true, false));
                session = JArray.Parse(SignedInCloud.Hook("/_test/metrics?email=" + signedIn.Email)).SingleOrDefault();
            }

            var start = JObject.Parse((string)session["start"]);
            Assert.Equal(((int)EWebRtcConnectionCandidateType.Relayed, true, false, "10.1.1.1", "10.2.2.2", 4711L),
                ((int)start["activeCandidateType"], (bool)start["automaticConnection"], (bool)start["reconnectionAfterDrop"], (string)start["remoteIPAddress"], (string)start["clientIPAddress"], (long)start["clientLoginSessionId"]));
            var stop = JObject.Parse((string)session["stop"]);
            Assert.Equal(((long)session["id"], 8000, true, 64, false), ((long)stop["remoteConnectionId"], (int)stop["videoTargetBitrateKbps"], (bool)stop["videoTargetBitrateChanged"], (int)stop["audioTargetBitrateKbps"], (bool)stop["audioTargetBitrateChanged"]));
            Assert.InRange((long)stop["durationSeconds"], 119, 130);
            var total = stop["total"];
            Assert.Equal((2000000UL, 300UL, 3400UL, 12UL, 600UL, 5UL), ((ulong)total["videoBytesSent"], (ulong)total["videoFramesSent"], (ulong)total["dataBytesSent"], (ulong)total["dataMessagesSent"], (ulong)total["dataBytesReceived"], (ulong)total["dataMessagesReceived"]));
            Assert.Equal(3400UL, (ulong)JObject.Parse((string)stop["data"])["connections"][0]["trafficInfo"]["dataBytesSent"]);
        }
    }
}
