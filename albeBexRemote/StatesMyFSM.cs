using static albeBex.ClientDataTypes;
using albeBex.BaseLibrary;

// * Before signing in, the remote knows nothing and does not have a connection with the cloud - 
// When signed in, the remote has a configurationID it can use to request an authentication token which allows it to talk to the cloud

namespace albeBex.Remote
{
	/// <summary>
	/// Connections are off. Rereads the configuration each second so the service can leave this
	/// state when the setting changes.
	/// </summary>
	class StateDisabled : FSM.StateHandler
	{
		public override string GetStateName() { return "StateDisabled"; }
		private const int KTimerID = 1;

		public StateDisabled(FSM fsm_) : base(fsm_) { }

		public override void OnEntry(object parameters)
		{
			RemoteSystemMain.cloudManager.SetConnectionStatus(RemoteConnectionInfo.ERemoteServerStatus.STATUS_DISABLED);
			// One-shot and re-armed in OnTimer, so there is one pending timer at a time.
			SetOneShotTimer(KTimerID, KMillisecondsInSecond);
		}

		public override void OnEvent(int eventId, object eventParameters)
		{
			switch (eventId)
			{
				case (int)MyFSM.FSMCustomStimulusId.ConfigUpdated:
					// Stays disabled while connections remain disabled; any other config update
					// goes back to WaitConfig.
					if (!RemoteSystemMain.configManager.GetIsConnectionsDisabled())
						ChangeState((int)MyFSM.ERemoteStates.WaitConfig);
					break;
			}
		}

		public override void OnTimer(int timerId)
		{
			switch (timerId)
			{
				case KTimerID:
					// We do not change state here since we are already in this state - the FSM will never ask for entry or exit
					//This ensures that if the disable thing gets out of sync at the cloud level we'll resync by going back in here
					RemoteSystemMain.configManager.ReadConfiguration();
					SetOneShotTimer(KTimerID, KMillisecondsInSecond);
					break;
			}
		}
    }


    /// <summary>
    /// Runs the meeting manager for the configured team space while in this state, and stops it on
    /// exit.
    /// </summary>
    class StateTeamSpace : FSM.StateHandler
    {
        public override string GetStateName() { return "StateTeamSpace"; }

        public StateTeamSpace(FSM fsm_) : base(fsm_) { }

        public override void OnEntry(object parameters)
        {
            base.OnEntry(parameters);
            RemoteSystemMain.cloudManager.SetConnectionStatus(RemoteConnectionInfo.ERemoteServerStatus.STATUS_BUSY);
            MeetingManager.Start(RemoteSystemMain.configManager.GetTeamSpaceAutoJoinGuid());
        }

        public override void OnExit()
        {
            base.OnExit();
            MeetingManager.Stop();
        }

        public override void OnEvent(int eventId, object eventParameters)
        {
            switch (eventId)
            {
                case (int)MyFSM.FSMCustomStimulusId.TeamSpaceChanged:
                    // Goes back through WaitConfig, which exits this state and stops the meeting
                    // manager before the new setting is applied.
                    ChangeState((int)MyFSM.ERemoteStates.WaitConfig);
                    break;
            }
        }

    }
}
