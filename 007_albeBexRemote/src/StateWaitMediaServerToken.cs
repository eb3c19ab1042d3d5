using albeBex.BaseLibrary.FSM;
using static albeBex.SignalRPeerToPeerMessaging;
using static albeBex.WebRtcInterface;

namespace albeBex.Remote
{
    /// <summary>
    /// Requests media server tokens for the headset and passes them on to the connect state; a
    /// missing or wrong-typed payload goes to the server error state.
    /// </summary>
    class StateWaitMediaServerToken : StateHandler
    {
        public override string GetStateName()
        {
            return "StateWaitMediaServerToken";
        }

        public StateWaitMediaServerToken(albeBex.BaseLibrary.FSM fsm) : base(fsm) { }

        public override void OnEntry(object parameters)
        {
            // Expects the connect request message forwarded by the wait-for-client state.
            if (parameters is RemoteDesktopConnectionRequestMessage message)
            {
                RemoteSystemMain.clientManager.ConnectToWebRtcServerAndRequestTokens(message.clientHeadsetType, message.remotePreferredVideoCodec);
            }
            else
            {
                VsLogger.LogError("FSM", "StateWaitMediaServerToken::OnEntry() Invalid parameters - was not SignalRPeerToPeerMessaging.RemoteDesktopConnectionRequestMessage");
                ChangeState((int)FSM.EStates.StateServerError, null);
            }
        }

        public override void OnEvent(int eventId, object eventParameters)
        {
            if (eventId == (int)RemoteClientManager.EEvents.WebRtcTokensRecieved)
            {
                if (eventParameters is SLiveSwitchTokens tokens)
                {
                    ChangeState((int)FSM.EStates.StateWaitWebRtcConnect, tokens);
                }
                else
                {
                    VsLogger.LogError("FSM", "WebRtcGenerateTokensApi eventObject was unexpected type");
                    ChangeState((int)FSM.EStates.StateServerError, null);
                }
            }
            else if(eventId == (int)RemoteClientManager.EEvents.WebRtcTokensErrorRecieved)
            {
                VsLogger.LogError("FSM", "Could not get WebRtc connection tokens");
                ChangeState((int)FSM.EStates.StateServerError, null);
            }
        }
    }
}
