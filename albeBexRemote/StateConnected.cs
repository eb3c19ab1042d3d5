/*
 * The remote state machine's connected state; it supplies only its name and an entry handler that
 * does nothing.
 */
using albeBex.BaseLibrary;

namespace albeBex.Remote
{
    class StateConnected : FSM.StateHandler
    {
        public override string GetStateName()
        {
            return "StateConnected";
        }

        public StateConnected(albeBex.BaseLibrary.FSM fsm) : base(fsm) { }

        public override void OnEntry(object parameters)
        {
        }
    }
}
