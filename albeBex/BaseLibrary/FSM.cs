using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace albeBex.BaseLibrary
{
    /// <summary>
    /// Finite state machine. States are StateHandler objects added under int ids; the current one
    /// gets the events and its own one-shot timers, which fire from OnTick (the owner calls it
    /// regularly, so a timer fires on the first tick at or after its time). Changing state calls
    /// OnExit of the old state and OnEntry of the new one, and cancels the old state's timers.
    /// Thread-safe through one re-entrant lock: a handler may change state or raise an event
    /// itself, and that is handled at once on the same thread. A state that is no longer the
    /// current one (e.g. after such a nested change) cannot change state or set timers.
    /// </summary>
    public class FSM
    {
        private const string LOGTAG = "FSM";

        private readonly object fsmLock = new object();
        private readonly Dictionary<int, StateHandler> states = new Dictionary<int, StateHandler>();
        private readonly Dictionary<int, long> timers = new Dictionary<int, long>();   // timer id -> due time on clock
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private StateHandler currentState;
        private volatile int currentStateId;   // 0 until the first ChangeState

        /// <summary>
        /// Name of an event id for the log; subclasses name their own events.
        /// </summary>
        public virtual string EventIdToString(int eventId)
        {
            return eventId.ToString();
        }

        public void AddState(int stateId, StateHandler handler)
        {
            lock (fsmLock)
            {
                states[stateId] = handler;
            }
        }

        public int GetCurrentStateId()
        {
            return currentStateId;
        }

        /// <summary>
        /// Moves to stateId, passing parameters to its OnEntry. A change to the current state, or
        /// to an id without a handler, is ignored.
        /// </summary>
        public void ChangeState(int stateId, object parameters = null)
        {
            lock (fsmLock)
            {
                if (!states.TryGetValue(stateId, out StateHandler next))
                {
                    VsLogger.LogError(LOGTAG, $"ChangeState to unknown state id {stateId} ignored");
                    return;
                }
                if (next == currentState)
                {
                    VsLogger.LogDebug(LOGTAG, $"Already in {next.GetStateName()}");
                    return;
                }
                StateHandler previous = currentState;
                VsLogger.LogInformation(LOGTAG, $"State change: {(previous == null ? "none" : previous.GetStateName())} -> {next.GetStateName()}");
                if (previous != null)
                {
                    Run(previous, "OnExit", () => previous.OnExit());
                }
                timers.Clear();
                currentState = next;
                currentStateId = stateId;
                Run(next, "OnEntry", () => next.OnEntry(parameters));
            }
        }

        /// <summary>
        /// Hands the event to the current state.
        /// </summary>
        public void OnEvent(int eventId, object eventParameters = null)
        {
            lock (fsmLock)
            {
                StateHandler state = currentState;
                if (state == null)
                {
                    VsLogger.LogWarning(LOGTAG, $"Event {EventIdToString(eventId)} before the first state ignored");
                    return;
                }
                VsLogger.LogDebug(LOGTAG, $"{state.GetStateName()}: event {EventIdToString(eventId)}");
                Run(state, "OnEvent", () => state.OnEvent(eventId, eventParameters));
            }
        }

        /// <summary>
        /// Fires the timers that are due, earliest first; each fires once.
        /// </summary>
        public void OnTick()
        {
            lock (fsmLock)
            {
                long now = clock.ElapsedMilliseconds;
                List<int> dueTimers = timers.Where(t => t.Value <= now).OrderBy(t => t.Value).Select(t => t.Key).ToList();
                foreach (int timerId in dueTimers)
                {
                    // An earlier timer's handler may have changed state (cancelling the timers) or re-armed this one.
                    if (!timers.TryGetValue(timerId, out long dueTime) || dueTime > now)
                        continue;
                    timers.Remove(timerId);
                    StateHandler state = currentState;
                    Run(state, "OnTimer", () => state.OnTimer(timerId));
                }
            }
        }

        private void ChangeStateFrom(StateHandler from, int stateId, object parameters)
        {
            lock (fsmLock)
            {
                if (from != currentState)
                {
                    VsLogger.LogDebug(LOGTAG, $"{from.GetStateName()} is not the current state - its ChangeState to id {stateId} ignored");
                    return;
                }
                ChangeState(stateId, parameters);
            }
        }

        private void SetOneShotTimer(StateHandler from, int timerId, int milliseconds)
        {
            lock (fsmLock)
            {
                if (from != currentState)
                {
                    VsLogger.LogDebug(LOGTAG, $"{from.GetStateName()} is not the current state - its timer {timerId} ignored");
                    return;
                }
                timers[timerId] = clock.ElapsedMilliseconds + milliseconds;
            }
        }

        /// <summary>
        /// A handler's exception is logged and does not reach whoever raised the event.
        /// </summary>
        private static void Run(StateHandler state, string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(LOGTAG, $"{state.GetStateName()}.{what} threw", e);
            }
        }

        /// <summary>
        /// Base of the states: override what the state reacts to.
        /// </summary>
        public class StateHandler
        {
            protected const int KMillisecondsInSecond = 1000;

            private readonly FSM fsm;

            protected StateHandler(FSM fsm_)
            {
                fsm = fsm_;
            }

            public virtual string GetStateName()
            {
                return GetType().Name;
            }

            public virtual void OnEntry(object parameters) { }

            public virtual void OnExit() { }

            public virtual void OnEvent(int eventId, object eventParameters) { }

            public virtual void OnTimer(int timerId) { }

            /// <summary>
            /// Ignored unless this is the current state.
            /// </summary>
            protected void ChangeState(int stateId, object parameters = null)
            {
                fsm.ChangeStateFrom(this, stateId, parameters);
            }

            /// <summary>
            /// Arms (or re-arms) timerId to fire OnTimer once after milliseconds; cancelled when the
            /// state is left. Ignored unless this is the current state.
            /// </summary>
            protected void SetOneShotTimer(int timerId, int milliseconds)
            {
                fsm.SetOneShotTimer(this, timerId, milliseconds);
            }
        }
    }
}
