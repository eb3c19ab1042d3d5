using albeBex.BaseLibrary.FSM;

using static albeBex.SignalRPeerToPeerMessaging;

namespace albeBex.Remote
{
    /// <summary>
    /// Hosting state waiting for a headset's connect request.
    /// </summary>
    class StateWaitClientInitiate : StateHandler
    {
        public override string GetStateName()
        {
            return "StateWaitClientInitiate";
        }

        public StateWaitClientInitiate(albeBex.BaseLibrary.FSM fsm) : base(fsm) { }
            
        public override void OnEntry(object parameters)
        {
            RemoteSystemMain.cloudManager.SetConnectionStatus(ClientDataTypes.RemoteConnectionInfo.ERemoteServerStatus.ServerHosting);
        }

        public override void OnEvent(int eventId, object eventParameters)
        {
            if(eventId == (int)RemoteClientManager.EEvents.RemoteConnectRequestOpening)
            {
                // The request message is forwarded as the next state's parameters.
                ChangeState((int)FSM.EStates.StateWaitMediaServerToken, eventParameters);
            }
            else if(eventId == (int)RemoteSystemConfiguration.EEvents.ParametersParsed)
            {
                if(RemoteSystemMain.configManager.GetIsConnectionsDisabled())
                {
                    ChangeState((int)FSM.EStates.StateConnectionsDisabled, null);
                }
            }
            else if(eventId == (int)RemoteSystemConfiguration.EEvents.RemoteTeamSpaceGuidChanged && !string.IsNullOrEmpty(RemoteSystemMain.configManager.GetTeamSpaceAutoJoinGuid()))
            {
                ChangeState((int)FSM.EStates.StateCreateTeamSpaceAutoJoin, null);
            }
        }
    }
}
