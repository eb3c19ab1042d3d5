/*
 * Holds the state machine in an error state for a fixed delay, then hands over to the stopping
 * state, which ends the process.
 */
using static albeBex.ClientDataTypes;
using System.Security.Cryptography;
using albeBex.BaseLibrary;

namespace albeBex.Remote
{
    /// <summary>
    /// Waits 15 seconds, then moves to stopping, so the process exits.
    /// </summary>
    class StateUnrecoverableError : FSM.StateHandler
    {
        const int KTimerID = 99;

        public override string GetStateName()
        {
            return "StateUnrecoverableError";
        }

        public StateUnrecoverableError(albeBex.BaseLibrary.FSM fsm) : base(fsm) { }

        public override void OnEntry(object parameters)
        {
            SetOneShotTimer(KTimerID, 15 * 1000);
        }

        public override void OnTimer(int timerId)
        {
            // Other timer ids are ignored, so only this state's own timer triggers the move to
            // stopping.
            if (KTimerID == timerId)
                ChangeState((int)MyFSM.ERemoteStates.Stopping, null);
        }
    }
}
