using System;
using albeBex;
using albeBex.MeetingNetworking.Clients;
using albeBex.MeetingNetworking.Models;
using albeBex.MeetingNetworking.ServiceBus;
using static albeBex.ClientDataTypes;
using static albeBex.SignalRPeerToPeerMessaging;

// Test helper: a second cloud caller. Signs in with the email args[0] to the domain args[1], prints the
// sign-in and SignalR events, and answers each detection request with a detection response, sent to the
// requester's connection id, that names the sender it saw. Prints the meeting notifications it gets. Input lines, until
// the input closes: "join SESSION" joins that meeting (shared files then come in through UpdateSharedFile); what the
// cloud sends the user's remote computer: "signout" (forced sign-out), "teamspace [GUID]" (the team space to join, or none),
// "prevent NAME" (the remote computer NAME refuses reconnection).
static class Program
{
    static void Main(string[] args)
    {
        // the library logs to no console: under Mono its finalizers still log once the console is closed at exit
        VsLogger.SetPlatformCapabilities(new VsLogger.LoggerPlatformCapabilities(false, false, false, 10000L, false, 0L, false, null, "none"));
        ICloudAPI cloud = new CloudInterface();
        cloud.Open("CloudPeer", (error, type, data, callerId, requestId) =>
        {
            if (type == ENotificationType.CloudSignInAPI || type == ENotificationType.CloudSignalRStarted)
                Console.WriteLine($"{type} {error} {data}");
        }, 0);
        ReceiveMessageNotify.Subscribe((sender, e) =>
        {
            var model = (ReceiveMessageModel)e;
            if (TryGetMessageInfoFromHeader(model.header, out EMessageType type, out var from) && type == EMessageType.RemoteDesktopDetectionRequest
                && model.TryDeserializeMessageAndVerifyLoginSessionId(out RemoteDesktopDetectionRequest request))
            {
                Console.WriteLine("request from " + from.User.EmailAddress);
                cloud.SendToConnectionId(new RemoteDesktopDetectionResponse(new RemoteConnectionInfo { friendlyName = from.User.EmailAddress }), request.signalRConnectionId);
            }
        });
        MeetingStateNotify.Subscribe((sender, e) => { var m = (MeetingStateModel)e; Console.WriteLine($"meeting {m.state} {m.email} {m.sessionId}"); });
        MeetingSharedFileStateNotify.Subscribe((sender, e) => { var m = (MeetingSharedFileStateModel)e; Console.WriteLine($"shared {m.email} {m.url}"); });
        cloud.SignIn(args[0], Guid.NewGuid().ToString(), args[1], true, true, false, null, null, false);
        for (string line; (line = Console.ReadLine()) != null;)
        {
            string[] w = line.Split(' ');
            if (w[0] == "join")
                MeetingApi.Join(new MeetingJoinRequest { session_id = w[1], state = "HeadsetConnected" }, result => Console.WriteLine($"joined {result.ok} {result.session_id}"));
            else if (w[0] == "signout")
                cloud.SendToEmailAddress(new RemoteDesktopSignOutRequestMessage(false), args[0]);
            else if (w[0] == "teamspace")
                cloud.SendToEmailAddress(new RemoteTeamSpaceAutoJoinMessage { teamSpaceGuid = w.Length > 1 ? w[1] : null }, args[0]);
            else if (w[0] == "prevent")
                cloud.SendToEmailAddress(new RemoteDesktopPreventReconnectionMessage(new RemoteConnectionInfo { friendlyName = w[1] }), args[0]);
        }
        cloud.Close();
        Environment.Exit(0);
    }
}
