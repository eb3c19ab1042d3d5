using albeBex.MeetingNetworking.Clients;
using albeBex.MeetingNetworking.Models;
using albeBex.MeetingNetworking.ServiceBus;

namespace albeBex.Remote
{
    /// <summary>
    /// While the server is in the TeamSpace state, keeps this computer in the team space's meeting
    /// as its shared screen, and leaves the meeting on Stop.
    /// </summary>
    public static class MeetingManager
    {
        private const string LOGTAG = "MeetingManager";
        private static readonly object meetingLock = new object();
        private static string teamSpaceGuid;
        private static string sessionId;

        public static void Start(string teamSpaceGuid_)
        {
            lock (meetingLock)
            {
                teamSpaceGuid = teamSpaceGuid_;
            }
            VsLogger.LogNotice(LOGTAG, $"Joining team space {teamSpaceGuid_}");
            MeetingApi.Join(new MeetingJoinRequest { guid = teamSpaceGuid_, state = "ScreenConnected" }, result =>
            {
                lock (meetingLock)
                {
                    if (!result.ok)
                    {
                        VsLogger.LogError(LOGTAG, $"Unable to join team space {teamSpaceGuid_}: {result.error}");
                    }
                    else if (teamSpaceGuid == teamSpaceGuid_)
                    {
                        sessionId = result.session_id;
                        VsLogger.LogNotice(LOGTAG, $"Joined team space meeting {sessionId}");
                    }
                    else
                    {
                        // stopped (or moved to another team space) while the join was on its way
                        MeetingApi.Exit(new MeetingExitRequest { session_id = result.session_id }, null);
                    }
                }
            });
        }

        public static void Stop()
        {
            lock (meetingLock)
            {
                if (!string.IsNullOrEmpty(sessionId))
                {
                    VsLogger.LogNotice(LOGTAG, $"Leaving team space meeting {sessionId}");
                    MeetingApi.Exit(new MeetingExitRequest { session_id = sessionId }, null);
                }
                teamSpaceGuid = null;
                sessionId = null;
            }
        }

        /// <summary>
        /// Meeting notifications are logged; the meeting is left on Stop.
        /// </summary>
        public static void HandleSignalRMessage(ReceiveMessageModel msg)
        {
            VsLogger.LogInformation(LOGTAG, $"Meeting message {msg?.header?.subject} from {msg?.header?.from}");
        }
    }
}
