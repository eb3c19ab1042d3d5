/*
 * Declares the contract for a cloud client: opening with a version and event callback, signing in
 * by email, reading SignalR and login session state, reporting remote session start and stop with
 * WebRTC metrics, and sending peer-to-peer messages. Most members report status through
 * EErrorCode.
 */
using static albeBex.ClientDataTypes;

namespace albeBex
{
    public interface ICloudAPI
    {
        EErrorCode Open(string version, AppEventDelegate eventCallbackDelegate, int callerCallbackId);
        /// <summary>
        /// The single sign-on code and state default to null when omitted, and sendMfaEmail
        /// defaults to true.
        /// </summary>
        EErrorCode SignIn(
            string email,
            string guid,
            string vwaasDomain,
            bool fStartSignalR,
            bool fTryOneTime,
            bool fKeepSignedInOnFailure,
            string singleSignOnCode = default,
            string singleSignOnState = default,
            bool sendMfaEmail = true);

        bool IsSignalRConnected();
        string GetSignalRConnectionId();
        string GetLoginSessionId();
        string GetLoginEmail();
        EErrorCode GetUserRoles();
        EErrorCode QuitApp();
        EErrorCode Close();
        EErrorCode ClientRemoteSessionStarted(albeBex.WebRtcMetrics metrics, bool isAutoConnect, bool isReconnect, string clientLoginSessionId);
        EErrorCode ClientRemoteSessionStopped(albeBex.WebRtcMetrics metrics, bool videoTargetBitrateChanged, bool audioTargetBitrateChanged);
        EErrorCode SendToEmailAddress(SignalRPeerToPeerMessaging.GenericMessage messageToSend, string emailAddress);
        EErrorCode SendToConnectionId(SignalRPeerToPeerMessaging.GenericMessage messageToSend, string connectionId);
    }
}
