/*
 * Links the headset's connect request to the WebRTC connect step: entry asks the client manager to
 * connect to the WebRTC server and request tokens using the request's headset type and preferred
 * codec, and the tokens come back later as an event. A wrong parameter type, a wrong token payload
 * type or a token error leads to the unrecoverable error state, which stops the process after its
 * delay.
 */
using albeBex.BaseLibrary;
using static albeBex.SignalRPeerToPeerMessaging;
using static albeBex.WebRtcInterface;

namespace albeBex.Remote
{
    /// <summary>
    /// Requests media server tokens for the headset and passes them on to the connect state; a
    /// missing or wrong-typed payload goes to the server error state.
    /// </summary>
    class StateWaitMediaServerToken : FSM.StateHandler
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
                // This only starts the request; the tokens arrive later as the received-tokens
                // event handled below.
                RemoteSystemMain.clientManager.ConnectToWebRtcServerAndRequestTokens(message.clientHeadsetType, message.remotePreferredVideoCodec);
            }
            else
            {
                VsLogger.LogError("FSM", "StateWaitMediaServerToken::OnEntry() Invalid parameters - was not SignalRPeerToPeerMessaging.RemoteDesktopConnectionRequestMessage");
                ChangeState((int)MyFSM.ERemoteStates.UnrecoverableError, null);
            }
        }

        public override void OnEvent(int eventId, object eventParameters)
        {
            // Other events, including config updates, are ignored while tokens are pending.
            if (eventId == (int)MyFSM.FSMCustomStimulusId.ReceivedMediaServerTokens)
            {
                if (eventParameters is SLiveSwitchTokens tokens)
                {
                    // The tokens become the entry parameters of the WebRTC connect state, which
                    // casts them straight back.
                    ChangeState((int)MyFSM.ERemoteStates.WaitWebRtcConnect, tokens);
                }
                else
                {
                    VsLogger.LogError("FSM", "WebRtcGenerateTokensApi eventObject was unexpected type");
                    ChangeState((int)MyFSM.ERemoteStates.UnrecoverableError, null);
                }
            }
            else if(eventId == (int)MyFSM.FSMCustomStimulusId.ErrorGettingWebRtcTokens)
            {
                VsLogger.LogError("FSM", "Could not get WebRtc connection tokens");
                ChangeState((int)MyFSM.ERemoteStates.UnrecoverableError, null);
            }
        }
    }
}
