/*
 * Waits until the cloud manager reports both a completed sign-in and a live SignalR connection. It
 * then moves the machine to TeamSpace when a team-space auto-join GUID is configured, or to
 * WaitClientInitiate otherwise. Entry checks both conditions at once; if the user is not signed
 * in, it only requests sign-in. SignInSuccess or SignalRConnected events then recheck the pair. A
 * ConfigUpdated event that reports connections disabled sends the machine to Disabled instead.
 */
using static albeBex.ClientDataTypes;
using albeBex.BaseLibrary;

namespace albeBex.Remote
{
    class StateWaitCloudToken : FSM.StateHandler
    {
        public override string GetStateName()
        {
            return "StateWaitCloudToken";
        }

        public StateWaitCloudToken(albeBex.BaseLibrary.FSM fsm) : base(fsm) { }

        public override void OnEntry(object parameters)
        {
            if (RemoteSystemMain.cloudManager.IsCloudSignedIn())
            {
                // Signed in but SignalR not yet connected: the state stays put, and a later
                // SignalRConnected event rechecks both conditions.
                if (RemoteSystemMain.cloudManager.IsSignalRConnected())
                {
                    if (!string.IsNullOrEmpty(RemoteSystemMain.configManager.GetTeamSpaceAutoJoinGuid()))
                    {
                        ChangeState((int)MyFSM.ERemoteStates.TeamSpace, null);
                    }
                    else
                    {
                        ChangeState((int)MyFSM.ERemoteStates.WaitClientInitiate, null);
                    }
                }
            }
            else
            {
                RemoteSystemMain.cloudManager.CloudRequestSignIn();
            }
        }

        public override void OnEvent(int eventId, object eventParameters)
        {
            // The two events can arrive in either order, so both conditions are tested together;
            // only the event that completes the pair causes the transition.
            if ((eventId == (int)MyFSM.FSMCustomStimulusId.SignInSuccess) || ((int)MyFSM.FSMCustomStimulusId.SignalRConnected == eventId))
            {
                if (RemoteSystemMain.cloudManager.IsSignalRConnected() && RemoteSystemMain.cloudManager.IsCloudSignedIn())
                {
                    if (!string.IsNullOrEmpty(RemoteSystemMain.configManager.GetTeamSpaceAutoJoinGuid()))
                    {
                        ChangeState((int)MyFSM.ERemoteStates.TeamSpace, null);
                    }
                    else
                    {
                        ChangeState((int)MyFSM.ERemoteStates.WaitClientInitiate, null);
                    }
                }
            }
            else if (eventId == (int)MyFSM.FSMCustomStimulusId.ConfigUpdated)
            {
                // Only the disabled case is acted on here; a config update that keeps connections
                // enabled leaves the state waiting.
                if (RemoteSystemMain.configManager.GetIsConnectionsDisabled())
                {
                    ChangeState((int)MyFSM.ERemoteStates.Disabled, null);
                }
            }
        }
    }
}
