using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using albeBex;
using albeBexExample;
using albeBex.LiveSwitch;
using static albeBex.ClientDataTypes;
using Messages = albeBex.Messaging.Messages;

// Test helper: one end of a WebRTC session, in a process of its own (LiveSwitchManager.DefaultClient is per
// process). args: server|client, email, cloud domain, channel id[, a join token to connect with instead of the issued
// one]. Signs in to the cloud, gets the LiveSwitch tokens, connects and prints what arrives: WebRTC events,
// messages, the size of each video frame (client) and microphone audio (server); the client has the headset app's media
// (the example's). Commands, one a line:
//   send TYPE REQUESTID JSON HEX | video WIDTH HEIGHT (server) | audio SAMPLES (client) | disconnect | connect (again: initializes and gets new tokens)
static class Program
{
    static readonly IWebRtcAPI webRtc = new WebRtcInterface();
    static HeadsetLocalMedia clientMedia;

    static void Print(string line) { lock (webRtc) Console.WriteLine(line); }

    static string Text(ArraySegment<byte> s) => s.Array == null ? "" : Encoding.ASCII.GetString(s.Array, s.Offset, s.Count);

    static string Hex(ArraySegment<byte> s) => s.Array == null ? "" : BitConverter.ToString(s.Array, s.Offset, s.Count).Replace("-", "");

    static void Main(string[] args)
    {
        bool server = args[0] == "server";
        var signedIn = new ManualResetEventSlim();
        ICloudAPI cloud = new CloudInterface();
        cloud.Open("WebRtcPeer", (error, type, data, callerId, requestId) => { if (type == ENotificationType.CloudSignInAPI) signedIn.Set(); }, 0);
        cloud.SignIn(args[1], Guid.NewGuid().ToString(), args[2], false, true, false, null, null, false);
        signedIn.Wait();

        var peer = server ? ELiveSwitchClientProcessType.Client : ELiveSwitchClientProcessType.RemoteServerWindowsUserMode;
        Action connect = () =>
        {
            webRtc.Initialize(server ? ELiveSwitchClientProcessType.RemoteServerWindowsUserMode : ELiveSwitchClientProcessType.Client,
                EHeadsetType.PC_2D, args[3], args[1], cloud.GetLoginSessionId(),
                server ? null : (LiveSwitchManager.LocalMediaCreatorDelegate)((type, codec) => clientMedia = new HeadsetLocalMedia(type, codec)),
                server ? null : (LiveSwitchManager.RemoteMediaCreatorDelegate)((clientTag, tag) => new HeadsetRemoteMedia(tag.DataType, tag.VideoCodec, buffer => Print($"video {buffer.Width}x{buffer.Height}"))),
                (error, type, data, callerId, requestId) =>
                {
                    Print($"{type} {error} {(data is ConnectionFailureInfo failure ? failure.failureReason : data)}");
                    if (type == ENotificationType.WebRtcGetTokensApi && data is WebRtcInterface.SLiveSwitchTokens tokens)
                        webRtc.Connect(tokens.clientRegistrationToken, args.Length > 4 ? args[4] : tokens.joinChannelToken, 0);
                },
                (callerId, type, requestId, json, binary) => Print($"message {type} {requestId} {Text(json)} {Hex(binary)}"),
                (data, rate, channels, sequence) => Print($"microphone {rate} {channels} {data.Count}"), null, 0, 0);
            webRtc.GetTokenParameters(out var tokenArgs);
            webRtc.GetTokens(tokenArgs, 0);
        };
        connect();

        for (string line; (line = Console.ReadLine()) != null;)
        {
            var w = line.Split(' ');
            if (w[0] == "send")
            {
                var binary = Enumerable.Range(0, w[4].Length / 2).Select(i => Convert.ToByte(w[4].Substring(2 * i, 2), 16)).ToArray();
                webRtc.SendMessage(peer, (Messages.EMessageType)Enum.Parse(typeof(Messages.EMessageType), w[1]), int.Parse(w[2]), w[3],
                    new ArraySegment<byte>(binary), false, null, 0);
            }
            else if (w[0] == "video")
            {
                int width = int.Parse(w[1]), height = int.Parse(w[2]);
                var handle = GCHandle.Alloc(new byte[width * height * 4], GCHandleType.Pinned);
                webRtc.VideoData(uint.MaxValue, handle.AddrOfPinnedObject(), width * height * 4, width, height, true);
                handle.Free();
            }
            else if (w[0] == "audio")
                clientMedia.Microphone.HandleFrame(new ArraySegment<float>(new float[int.Parse(w[1])]));
            else if (w[0] == "disconnect")
                webRtc.Disconnect(0);
            else if (w[0] == "connect")
                connect();
        }
        Environment.Exit(0);
    }
}
