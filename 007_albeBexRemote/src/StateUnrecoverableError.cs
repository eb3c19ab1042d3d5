using static albeBex.ClientDataTypes;
using System.Security.Cryptography;
using albeBex.BaseLibrary.FSM;

namespace albeBex.Remote
{
    /// <summary>
    /// Waits 15 seconds, then moves to stopping, so the process exits.
    /// </summary>
    class StateUnrecoverableError : StateHandler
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
            if (KTimerID == timerId)
                ChangeState((int)FSM.EStates.StateStopping, null);
        }
    }
}
