/*
 * Waits until the configuration manager reports that configuration has been read. It then moves to
 * Disabled if connections are disabled, or to WaitCloudToken otherwise. Entry makes one read
 * attempt and transitions immediately if it succeeded. Otherwise it arms a one-second one-shot
 * timer. The timer handler rereads and rearms without checking the result, so after the first
 * attempt the transition comes only from a ConfigUpdated event.
 */
using albeBex.BaseLibrary;
using static albeBex.ClientDataTypes;

namespace albeBex.Remote
{
    class StateWaitConfig : FSM.StateHandler
    {
        /// <summary>
        /// Id of this state's retry timer; OnTimer ignores ticks carrying any other id.
        /// </summary>
        const int KTimerID = 1;
        public override string GetStateName()
        {
            return "StateWaitConfig";
        }

        public StateWaitConfig(albeBex.BaseLibrary.FSM fsm_) : base(fsm_) { }

        public override void OnEntry(object parameters)
        {
            RemoteSystemMain.configManager.ReadConfiguration();
            if (RemoteSystemMain.configManager.isConfigRead())
            {
                if (RemoteSystemMain.configManager.GetIsConnectionsDisabled())
                {
                    ChangeState((int)MyFSM.ERemoteStates.Disabled, null);
                }
                else
                {
                    ChangeState((int)MyFSM.ERemoteStates.WaitCloudToken, null);
                }
            }
            else
            {
                // Read not complete yet: schedule a retry in 1000 ms instead of blocking.
                SetOneShotTimer(KTimerID, 1000);
            }
        }

        public override void OnEvent(int eventId, object eventParameters)
        {
            if (eventId == (int)MyFSM.FSMCustomStimulusId.ConfigUpdated)
            {
                // A ConfigUpdated event before the configuration has been read is ignored, leaving
                // the retry timer to keep reading.
                if (RemoteSystemMain.configManager.isConfigRead())
                {
                    if (RemoteSystemMain.configManager.GetIsConnectionsDisabled())
                    {
                        ChangeState((int)MyFSM.ERemoteStates.Disabled, null);
                    }
                    else
                    {
                        ChangeState((int)MyFSM.ERemoteStates.WaitCloudToken, null);
                    }
                }
            }
        }

        public override void OnTimer(int timerId)
        {
            if (KTimerID == timerId)
            {
                RemoteSystemMain.configManager.ReadConfiguration();
                // The timer is one-shot, so rearming it here is what makes the reread repeat about
                // every 1000 ms.
                SetOneShotTimer(KTimerID, 1000);
            }
        }
    }
}
