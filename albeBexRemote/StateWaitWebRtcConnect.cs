/*
 * Starts a WebRTC connection with the tokens passed on entry. It then waits for two independent
 * events, the connect notification and the data stream opening, before moving to Connected. A flag
 * records each event, so they may arrive in either order. A connect request that is not queued, or
 * an ErrorClientConnect event, sends the machine to UnrecoverableError.
 */
using albeBex.BaseLibrary;
using static albeBex.WebRtcInterface;
using static albeBex.ClientDataTypes;

namespace albeBex.Remote
{
    class StateWaitWebRtcConnect : FSM.StateHandler
    {
        bool fReceivedConnect = false;
        bool fReceivedDataChannelOpen = false;
        public SLiveSwitchTokens webRtcTokens;

        public override string GetStateName()
        {
            return "StateWaitWebRtcConnect";
        }

        public StateWaitWebRtcConnect(albeBex.BaseLibrary.FSM fsm) : base(fsm) { }

        public override void OnEntry(object parameters)
        {
            // Both flags are reset on each entry, so a flag left over from an earlier visit cannot
            // complete the pair on its own.
            fReceivedConnect = false;
            fReceivedDataChannelOpen = false;
            // The entry parameter must be the token set; the cast throws if another type is
            // passed.
            webRtcTokens = (SLiveSwitchTokens)parameters;
            // Only RequestQueued counts as success, because the connection outcome arrives later
            // as events; any other returned code is treated as unrecoverable.
            if (RemoteSystemMain.clientManager.ConnectToWebRtcClient(webRtcTokens) != EErrorCode.RequestQueued)
            {
                ChangeState((int)MyFSM.ERemoteStates.UnrecoverableError, null);
            }
            return;
        }

        public override void OnEvent(int eventId, object eventParameters)
        {
            if (eventId == (int)MyFSM.FSMCustomStimulusId.ReceivedWebRtcConnect)
            {
                fReceivedConnect = true;
            }
            else if (eventId == (int)MyFSM.FSMCustomStimulusId.ReceivedDataStreamOpen)
            {
                fReceivedDataChannelOpen = true;
            }
            else if (eventId == (int)MyFSM.FSMCustomStimulusId.ErrorClientConnect)
            {
                ChangeState((int)MyFSM.ERemoteStates.UnrecoverableError, null);
                return;
            }
            // Tested after either flag event, so whichever of the two arrives second triggers
            // Connected; repeated events just set a flag that is already true.
            if (fReceivedConnect && fReceivedDataChannelOpen)
            {
                ChangeState((int)MyFSM.ERemoteStates.Connected, null);
            }
        }
    }
}
