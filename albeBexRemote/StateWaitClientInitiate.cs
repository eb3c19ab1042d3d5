/*
 * Tells the cloud manager the server is available on entry, then waits for one of three events: a
 * headset connect request starts the media token step, a config update that disables connections
 * moves to disabled, and a team space change moves to team space when an auto-join guid is set.
 */
using albeBex.BaseLibrary;

using static albeBex.SignalRPeerToPeerMessaging;

namespace albeBex.Remote
{
    /// <summary>
    /// Hosting state waiting for a headset's connect request.
    /// </summary>
    class StateWaitClientInitiate : FSM.StateHandler
    {
        public override string GetStateName()
        {
            return "StateWaitClientInitiate";
        }

        public StateWaitClientInitiate(albeBex.BaseLibrary.FSM fsm) : base(fsm) { }
            
        public override void OnEntry(object parameters)
        {
            RemoteSystemMain.cloudManager.SetConnectionStatus(RemoteConnectionInfo.ERemoteServerStatus.STATUS_AVAILABLE);
        }

        public override void OnEvent(int eventId, object eventParameters)
        {
            if(eventId == (int)MyFSM.FSMCustomStimulusId.ReceivedClientConnectionRequest)
            {
                // The request message is forwarded as the next state's parameters.
                ChangeState((int)MyFSM.ERemoteStates.WaitMediaServerToken, eventParameters);
            }
            else if(eventId == (int)MyFSM.FSMCustomStimulusId.ConfigUpdated)
            {
                // A config update that still allows connections keeps this state waiting.
                if(RemoteSystemMain.configManager.GetIsConnectionsDisabled())
                {
                    ChangeState((int)MyFSM.ERemoteStates.Disabled, null);
                }
            }
            else if(eventId == (int)MyFSM.FSMCustomStimulusId.TeamSpaceChanged && !string.IsNullOrEmpty(RemoteSystemMain.configManager.GetTeamSpaceAutoJoinGuid()))
            {
                // A team space change with a null or empty auto-join guid leaves this state
                // unchanged.
                ChangeState((int)MyFSM.ERemoteStates.TeamSpace, null);
            }
        }
    }
}
