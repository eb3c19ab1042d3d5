/*
 * Gives the remote service its state machine on top of the base FSM. The constructor registers one
 * handler for each ERemoteStates value except Initializing, keyed by the enum's integer value.
 * Each Event method turns a named occurrence into a numeric stimulus, optionally with a payload,
 * and passes it to the base OnEvent. Start, Restart and ForceStop drive direct state changes.
 * GetServerState collapses the current state into the coarser EServerStatus that callers report.
 */
using albeBex.BaseLibrary;

namespace albeBex.Remote
{
    public class MyFSM : FSM
    {
        /// <summary>
        /// Values are implicit and sequential from 0, and those integers are the state ids given to
        /// AddState and ChangeState, so inserting a member renumbers every later state.
        /// </summary>
        public enum ERemoteStates
        {
            Initializing = 0,
            WaitConfig,                 // before valid sign-in - wait for valid configuration file
            WaitCloudToken,             // have valid config - wait for valid cloud token
            WaitClientInitiate,         // have valid cloud token - wait for valid client connect request
                                        // have client connect request - waiting for webrtc tokens from middleware
            WaitMediaServerToken,
            // have webrtc tokens - need WebRTC connection to add streams
            WaitWebRtcConnect,
            Connected,
            UnrecoverableError,
            Stopping,
            Disabled,
            TeamSpace,
        }

        /// <summary>
        /// These integers are the stimulus ids passed to OnEvent; EventIdToString has to list the
        /// same members to name them.
        /// </summary>
        public enum FSMCustomStimulusId
        {
            SignInSuccess = 0,
            SignInFailed,
            ConfigUpdated,
            SignalRConnected,
            ReceivedClientConnectionRequest,
            ReceivedMediaServerTokens,      // Tokens from the cloud for signaling MediaServer
            ReceivedDataStreamOpen,         // WebRTC datastream opened
            ReceivedWebRtcConnect,          // WebRTC video and audio streams opened
            ReceivedWebRtcDisconnect,
            ErrorGettingWebRtcTokens,
            ErrorClientConnect,
            TeamSpaceChanged
        }

        /// <summary>
        /// Initializing gets no handler, so it can never be entered through ChangeState; it only
        /// appears in GetServerState.
        /// </summary>
        public MyFSM()
        {
            // All states must be added immediately after construction
            AddState((int)ERemoteStates.WaitConfig, new StateWaitConfig(this));
            AddState((int)ERemoteStates.WaitCloudToken, new StateWaitCloudToken(this));
            AddState((int)ERemoteStates.WaitClientInitiate, new StateWaitClientInitiate(this));
            AddState((int)ERemoteStates.WaitMediaServerToken, new StateWaitMediaServerToken(this));
            AddState((int)ERemoteStates.WaitWebRtcConnect, new StateWaitWebRtcConnect(this));
            AddState((int)ERemoteStates.Connected, new StateConnected(this));
            AddState((int)ERemoteStates.UnrecoverableError, new StateUnrecoverableError(this));
            AddState((int)ERemoteStates.Stopping, new StateStopping(this));
            AddState((int)ERemoteStates.Disabled, new StateDisabled(this));
            AddState((int)ERemoteStates.TeamSpace, new StateTeamSpace(this));
        }

        /// <summary>
        /// Several states share one status: WaitMediaServerToken and WaitWebRtcConnect already
        /// report Connected even though the WebRTC link is not up yet, and TeamSpace also reports
        /// Connected.
        /// </summary>
        public ClientDataTypes.EServerStatus GetServerState()
        {
            switch (GetCurrentStateId())
            {
                case (int)ERemoteStates.WaitClientInitiate:
                    return ClientDataTypes.EServerStatus.Available;
                case (int)ERemoteStates.WaitMediaServerToken:
                case (int)ERemoteStates.WaitWebRtcConnect:
                case (int)ERemoteStates.Connected:
                case (int)ERemoteStates.TeamSpace:
                    return ClientDataTypes.EServerStatus.Connected;
                case (int)ERemoteStates.WaitConfig:
                    return ClientDataTypes.EServerStatus.WaitConfigFile;
                case (int)ERemoteStates.WaitCloudToken:
                    return ClientDataTypes.EServerStatus.WaitSignIn;
                case (int)ERemoteStates.Initializing:
                case (int)ERemoteStates.UnrecoverableError:
                case (int)ERemoteStates.Stopping:
                    return ClientDataTypes.EServerStatus.NotRunning;
                case (int)ERemoteStates.Disabled:
                    return ClientDataTypes.EServerStatus.Disabled;
                // Any id outside the enum, such as a value cast from a bad integer, reports
                // NotRunning.
                default:
                    return ClientDataTypes.EServerStatus.NotRunning;
            }
        }

        public void Start()
        {
            // WaitConfig is the first state entered; everything later follows from events and
            // timers.
            ChangeState((int)ERemoteStates.WaitConfig);
        }

        public void Restart()
        {
            // Once shutdown has begun, a restart request, such as one from a dropped connection,
            // is ignored so Stopping is not left.
            if(GetCurrentStateId() == (int)ERemoteStates.Stopping)
            {
                return;
            }
            
            ChangeState((int)ERemoteStates.WaitConfig);
        }
        public void ForceStop()
        {
            // Unconditional, so it can interrupt any state.
            ChangeState((int)ERemoteStates.Stopping);
        }

        public void EventSignInSuccess()
        {
            OnEvent((int)FSMCustomStimulusId.SignInSuccess);
        }

        public void EventSignInFailed()
        {
            OnEvent((int)FSMCustomStimulusId.SignInFailed);
        }
        public void EventConfigUpdated()
        {
            OnEvent((int)FSMCustomStimulusId.ConfigUpdated);
        }

        public void EventSignalRConnected()
        {
            OnEvent((int)FSMCustomStimulusId.SignalRConnected);
        }

        /// <summary>
        /// The payload is passed through unchanged to the current state's handler.
        /// </summary>
        public void EventReceivedClientConnectionRequest(object eventObject)
        {
            OnEvent((int)FSMCustomStimulusId.ReceivedClientConnectionRequest, eventObject);
        }

        /// <summary>
        /// Carries the tokens object as the event payload.
        /// </summary>
        public void EventReceivedMediaServerTokens(object eventObject)
        {
            OnEvent((int)FSMCustomStimulusId.ReceivedMediaServerTokens, eventObject);
        }

        public void EventReceivedDataStreamOpen()
        {
            OnEvent((int)FSMCustomStimulusId.ReceivedDataStreamOpen);
        }

        public void EventReceivedWebRtcConnect()
        {
            OnEvent((int)FSMCustomStimulusId.ReceivedWebRtcConnect);
        }

        public void EventReceivedWebRtcDisconnect()
        {
            OnEvent((int)FSMCustomStimulusId.ReceivedWebRtcDisconnect);
        }

        public void EventErrorGettingWebRtcTokens()
        {
            OnEvent((int)FSMCustomStimulusId.ErrorGettingWebRtcTokens);
        }

        public void EventErrorClientConnect()
        {
            OnEvent((int)FSMCustomStimulusId.ErrorClientConnect);
        }

        public void EventTeamSpaceChanged()
        {
            OnEvent((int)FSMCustomStimulusId.TeamSpaceChanged);
        }

        public override string EventIdToString(int stimulus)
        {
            // Casting an int to the enum never throws, so any unlisted value reaches the discard
            // arm and gives "Unknown".
            return ((FSMCustomStimulusId)stimulus) switch
            {
                FSMCustomStimulusId.SignInSuccess => "SignInSuccess",
                FSMCustomStimulusId.SignInFailed => "SignInFailed",
                FSMCustomStimulusId.ConfigUpdated => "ConfigUpdated",
                FSMCustomStimulusId.SignalRConnected => "SignalRConnected",
                FSMCustomStimulusId.ReceivedClientConnectionRequest => "ReceivedClientConnectionRequest",
                FSMCustomStimulusId.ReceivedMediaServerTokens => "ReceivedMediaServerTokens",
                FSMCustomStimulusId.ReceivedDataStreamOpen => "ReceivedDataStreamOpen",
                FSMCustomStimulusId.ReceivedWebRtcConnect => "ReceivedWebRtcConnect",
                FSMCustomStimulusId.ReceivedWebRtcDisconnect => "ReceivedWebRtcDisconnect",
                FSMCustomStimulusId.ErrorGettingWebRtcTokens => "ErrorGettingWebRtcTokens",
                FSMCustomStimulusId.ErrorClientConnect => "ErrorClientConnect",
                FSMCustomStimulusId.TeamSpaceChanged => "TeamSpaceChanged",
                _ => "Unknown",
            };
        }
    }
}
