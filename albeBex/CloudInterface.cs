/*
 * Connects a caller to a cloud account service. It opens a channel, signs in in the background,
 * reports user roles and app quit, records remote-connection metrics, sends peer-to-peer messages
 * and forwards incoming SignalR messages, and it reports results through one event delegate that
 * carries the caller's callback id. Open registers that delegate, subscribes to SignalR
 * connection, incoming-message and token-expiry events, and starts a pump thread; Close stops that
 * thread. Sign-in is a small state machine held in a volatile field. Public calls and the
 * token-expiry handler only set it to REQUESTED, and the pump thread, ticking every 50 ms, sends
 * the token request, times out replies that do not come, and schedules retries with growing,
 * jittered delays. The sign-in, roles, quit and send calls return ChannelNotOpen before Open, and
 * the ones whose outcome comes later return RequestQueued.
 */
namespace albeBex
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using static albeBex.ClientDataTypes;
    using albeBex.BaseLibrary;
    using albeBex.MeetingNetworking;
    using albeBex.MeetingNetworking.Clients;
    using albeBex.MeetingNetworking.Models;
    using albeBex.MeetingNetworking.ServiceBus;
    using albeBex.Net.Http;

    /// <summary>
    /// Each interface member is implemented explicitly, so callers reach these methods only through
    /// an ICloudAPI reference.
    /// </summary>
    public class CloudInterface : ICloudAPI
    {
        public enum ECloudType
        {
            OLD_CLOUD,
            NEW_CLOUD
        }

        private const string LOGTAG = "ICloudAPI";

        /// <summary>
        /// A sign-in request that gets no reply within this time is reported as CloudRequestTimeout
        /// by the pump thread.
        /// </summary>
        private const int MILLISECONDS_WAIT_FOR_SIGNIN_RESPONSE = 45000;
        /// <summary>
        /// Starting backoff delay. It is also restored after a successful sign-in and on QuitApp.
        /// </summary>
        private const int MILLISECONDS_WAIT_BEFORE_RETRY_SIGNIN = 5000;
        /// <summary>
        /// Cap on the base delay. Jitter of up to half the base is added on top, so a single wait
        /// can reach just under 120000 ms.
        /// </summary>
        private const int MILLISECONDS_WAIT_BEFORE_RETRY_SIGNIN_MAXIMUM = 80000;

        /// <summary>
        /// SIGNEDOUT is idle and REQUESTED is picked up by the pump thread on its next tick.
        /// WAITRESPONSE waits up to 45 s for a reply, and SIGNEDIN makes SignIn return Success at
        /// once. WAITRETRY waits for the backoff to end and then goes back to REQUESTED.
        /// ERRORRESPONSE marks a refused sign-in, which the pump moves to WAITRETRY on its next
        /// tick.
        /// </summary>
        private enum ESignInState
        {
            SIGNEDOUT = 0,
            REQUESTED = 1,
            WAITRESPONSE = 2,
            SIGNEDIN = 3,
            WAITRETRY = 4,
            ERRORRESPONSE = 5
        };

        /// <summary>
        /// Sign-in parameters are written by SignInHelper on the caller's thread and read by the
        /// pump thread when it builds the token request. Being volatile, each write is seen by that
        /// other thread.
        /// </summary>
        private volatile string _email;
        private volatile string _guid;
        private volatile string _vwaasDomain;
        private volatile string _singleSignOnCode;
        private volatile string _singleSignOnState;
        /// <summary>
        /// Passed to AccessTokenRequest as its last argument.
        /// </summary>
        private volatile bool _fStartSignalR;
        /// <summary>
        /// When set, a refused or timed-out sign-in goes straight to SIGNEDOUT instead of
        /// scheduling a retry.
        /// </summary>
        private volatile bool _fSignInSingleTry;
        /// <summary>
        /// When set, an expired OAuth token queues a new sign-in with the stored parameters.
        /// </summary>
        private volatile bool _fKeepSignedInOnFailure;
        private volatile bool _sendMfaEmail;

        /// <summary>
        /// Sent as integers in the token request. SignIn always passes the default value of each
        /// type.
        /// </summary>
        private EHeadsetType _headsetType;
        private ReleaseChannel _releaseChannel;

        /// <summary>
        /// Blocks a second Open. It also makes the sign-in, roles, quit and send calls return
        /// ChannelNotOpen once Close has run.
        /// </summary>
        private bool isChannelOpen;

        // Special case for failed connections - exponential backoff required. Logic implemented in GetAndUpdateRetryWaitTime()
        private volatile int currentRetryTimeInMilliseconds = MILLISECONDS_WAIT_BEFORE_RETRY_SIGNIN;
        /// <summary>
        /// Supplies the jitter added to each retry wait. It is used only from the pump thread,
        /// through GetAndUpdateRetryWaitTime.
        /// </summary>
        private readonly Random randomNumberGenerator = new Random();

        /// <summary>
        /// Set by a successful sign-in and returned by GetLoginSessionId. It stays empty until
        /// then.
        /// </summary>
        private string loginSessionId = "";
        /// <summary>
        /// Lowercased email of the last successful sign-in. Incoming messages are matched against
        /// it to accept only those sent by the same account.
        /// </summary>
        private string loginEmail = "";

        /// <summary>
        /// Shared between caller threads, callbacks and the pump thread. Only the pump thread sends
        /// the request; the others only change the state.
        /// </summary>
        private volatile ESignInState signInState = ESignInState.SIGNEDOUT;
        /// <summary>
        /// Set by Open. Every notification goes through this delegate, and each one carries
        /// callerCallbackId back unchanged.
        /// </summary>
        private AppEventDelegate eventCallbackDelegate;
        private int callerCallbackId;

        /// <summary>
        /// Server id for the current remote connection's metrics. The StartMetrics callback sets
        /// it, and it is cleared once StopMetrics has been sent; null means a stop has nothing to
        /// report.
        /// </summary>
        private long? remoteConnectionMetricsDatabaseId;

        /// <summary>
        /// A second Open while the channel is open returns ChannelAlreadyOpen and changes nothing.
        /// The handlers are subscribed before the pump thread starts, and isChannelOpen is set only
        /// after the thread is running.
        /// </summary>
        EErrorCode ICloudAPI.Open(string version, AppEventDelegate eventCallbackDelegate_, int callerCallbackId_)
        {
            VsLogger.LogDebug(LOGTAG, "Open()");
            if (isChannelOpen)
            {
                return EErrorCode.ChannelAlreadyOpen;
            }

            eventCallbackDelegate = eventCallbackDelegate_;
            callerCallbackId = callerCallbackId_;

            // Prepares the HTTP layer with the version and the system temp folder before any
            // subscription is made on it.
            albeBexHttp.Awake(version, System.IO.Path.GetTempPath(), true, false, false);

            // A first connect and a reconnect both report CloudSignalRStarted with the current
            // connection id.
            albeBexHttp.SignalR.OnConnectedSubscribe(OnSignalRConnected);
            albeBexHttp.SignalR.OnReconnectedSubscribe(OnSignalRConnected);
            ServiceBusNotify<ReceiveMessageNotify>.Subscribe(HandleIncomingSignalRMessage);
            OauthToken.Instance.OnAccessTokenExpiredSubscribe(HandleOathTokenExpired);

            // Clears the stop flag, so a pump thread started after an earlier Close runs its loop
            // instead of exiting at once.
            fStopThread = false;
            cloudPumpThread = new Thread(() => { CloudPumpThread(); });
            cloudPumpThread.Start();

            isChannelOpen = true;

            return EErrorCode.Success;
        }

        private void OnSignalRConnected()
        {
            eventCallbackDelegate?.Invoke(
                EErrorCode.Success,
                ENotificationType.CloudSignalRStarted,
                albeBexHttp.SignalR.ConnectionId,
                callerCallbackId
            );
        }

        /// <summary>
        /// Returns Success at once when already signed in, without sending a new request. Otherwise
        /// it queues a request and returns RequestQueued.
        /// </summary>
        EErrorCode ICloudAPI.SignIn(string email, string guid, string vwaasDomain, bool fStartSignalR, bool fTryOneTime, bool fKeepSignedInOnFailure, string singleSignOnCode, string singleSignOnState, bool sendMfaEmail)
        {
            VsLogger.LogDebug(LOGTAG, "SignIn()");
            if (!isChannelOpen)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if (signInState == ESignInState.SIGNEDIN)
            {
                return EErrorCode.Success;
            }

            return SignInHelper(email, guid, vwaasDomain, singleSignOnCode, singleSignOnState, fStartSignalR, fTryOneTime, fKeepSignedInOnFailure, sendMfaEmail, default(EHeadsetType), default(ReleaseChannel));
        }

        /// <summary>
        /// SignInHelper only records the parameters and flags a request. The pump thread sends it
        /// on its next tick, and the outcome arrives later as CloudSignInAPI.
        /// </summary>
        private EErrorCode SignInHelper(string email, string guid, string vwaasDomain, string singleSignOnCode, string singleSignOnState, bool startSignalR, bool fTryOneTime, bool fKeepSignedInOnFailure, bool sendMfaEmail, EHeadsetType headsetType, ReleaseChannel releaseChannel)
        {
            VsLogger.LogDebug(LOGTAG, "SignInHelper()");

            _email = email;
            _guid = guid;
            _vwaasDomain = vwaasDomain;
            _singleSignOnCode = singleSignOnCode;
            _singleSignOnState = singleSignOnState;
            _fStartSignalR = startSignalR;
            _fSignInSingleTry = fTryOneTime;
            _fKeepSignedInOnFailure = fKeepSignedInOnFailure;
            _sendMfaEmail = sendMfaEmail;
            _headsetType = headsetType;
            _releaseChannel = releaseChannel;

            // The state is set last. The pump thread polls this field, so when it picks up the
            // request the new parameters are already stored.
            signInState = ESignInState.REQUESTED;

            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The result arrives through CloudGetUserRolesAPI as a bit set built from role names:
        /// Staff sets 8, User sets 1 and betateam sets 4. Unknown and null entries are logged and
        /// skipped.
        /// </summary>
        EErrorCode ICloudAPI.GetUserRoles()
        {
            VsLogger.LogDebug(LOGTAG, "GetUserRoles()");

            if (!isChannelOpen)
            {
                return EErrorCode.ChannelNotOpen;
            }

            AccountApi.GetUserRoles(result =>
            {
                // The set starts at 1, so Staff plus betateam gives 1|8|4 = 13. A failed call or a
                // null list still reports 1.
                int ret = 1;
                EErrorCode errorCode = EErrorCode.CloudGetRolesFailed;
                // A null or failed result keeps CloudGetRolesFailed. A successful result with a
                // null list gives CloudGetRolesNullList, and any list, even an empty one, gives
                // Success.
                if (result != null && result.ok)
                {
                    if (result.roles != null)
                    {
                        errorCode = EErrorCode.Success;
                        for (int i = 0; i < result.roles.Count; i++)
                        {
                            if (result.roles[i] != null)
                            {
                                if (result.roles[i] == "Staff")
                                {
                                    ret |= 8;
                                }
                                else if (result.roles[i] == "User")
                                {
                                    ret |= 1;
                                }
                                else if (result.roles[i] == "betateam")
                                {
                                    ret |= 4;
                                }
                                else
                                {
                                    VsLogger.LogError(LOGTAG, $"Unknown user role.  Role: {result.roles[i]}");
                                }
                            }
                            else
                            {
                                VsLogger.LogError(LOGTAG, $"Received null user role");
                            }
                        }
                    }
                    else 
                    {
                        errorCode = EErrorCode.CloudGetRolesNullList;
                    }
                }
                eventCallbackDelegate?.Invoke(
                    errorCode,
                    ENotificationType.CloudGetUserRolesAPI,
                    ret,
                    callerCallbackId
                );
            });
            
            return EErrorCode.RequestQueued;
        }

        EErrorCode ICloudAPI.QuitApp()
        {
            VsLogger.LogDebug(LOGTAG, "QuitApp()");
            if (!isChannelOpen)
            {
                return EErrorCode.ChannelNotOpen;
            }

            // The state and backoff are reset before the request goes out, so a retry waiting on
            // the pump thread is dropped.
            signInState = ESignInState.SIGNEDOUT;
            currentRetryTimeInMilliseconds = MILLISECONDS_WAIT_BEFORE_RETRY_SIGNIN;

            // CloudQuitAppAPI is reported with Success whatever the reply contains.
            AccountApi.QuitApp(new QuitAppRequest(), quitAppResult =>
            {
                eventCallbackDelegate?.Invoke(
                    EErrorCode.Success,
                    ENotificationType.CloudQuitAppAPI,
                    null,
                    callerCallbackId
                );
            });

            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Signals the pump thread and waits up to 200 ms for it. A join timeout only logs an
        /// error, and the reference is dropped anyway. The thread is stopped even when the channel
        /// is not open, and that case then returns ChannelNotOpen.
        /// </summary>
        EErrorCode ICloudAPI.Close()
        {
            VsLogger.LogDebug(LOGTAG, "Close()");
            fStopThread = true;
            try
            {
                if (cloudPumpThread != null && !cloudPumpThread.Join(200))
                {
                    VsLogger.LogError(LOGTAG, "cloudPumpThread failed to terminate");
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(LOGTAG, "cloudPumpThread.Join() threw exception", exception);
            }
            cloudPumpThread = null;

            if (!isChannelOpen)
            {
                return EErrorCode.ChannelNotOpen;
            }

            isChannelOpen = false;
            return EErrorCode.Success;
        }

        bool ICloudAPI.IsSignalRConnected()
        {
            return albeBexHttp.SignalR.IsConnected;
        }

        string ICloudAPI.GetSignalRConnectionId()
        {
            // Returns an empty string while disconnected instead of whatever ConnectionId holds.
            if (!albeBexHttp.SignalR.IsConnected)
            {
                return "";
            }
            return albeBexHttp.SignalR.ConnectionId;
        }

        string ICloudAPI.GetLoginSessionId()
        {
            return loginSessionId;
        }

        string ICloudAPI.GetLoginEmail()
        {
            return loginEmail;
        }

        /// <summary>
        /// Converting clientLoginSessionId to a long throws on text that is not a number. That
        /// exception, and any other thrown while issuing the request, becomes CloudOtherError.
        /// Success only means the request was issued; the database id arrives later in the
        /// callback.
        /// </summary>
        EErrorCode ICloudAPI.ClientRemoteSessionStarted(WebRtcMetrics metrics, bool isAutoConnect, bool isReconnect, string clientLoginSessionId)
        {
            try
            {
                RemoteConnectionApi.StartMetrics(new RemoteConnectionMetricsStartRequest
                {
                    activeCandidateType = (int)metrics.activeCandidateType,
                    automaticConnection = isAutoConnect,
                    reconnectionAfterDrop = isReconnect,
                    clientIPAddress = metrics.clientIPAddress,
                    remoteIPAddress = metrics.remoteIPAddress,
                    clientLoginSessionId = Convert.ToInt64(clientLoginSessionId)
                }, result =>
                {
                    if (result.ok)
                    {
                        remoteConnectionMetricsDatabaseId = result.remoteConnectionId;
                        VsLogger.LogDebug(LOGTAG, "RemoteConnectionApi.StartMetrics succeeded");
                    }
                    else
                    {
                        // A failed start clears the id, so the matching stop sends nothing.
                        remoteConnectionMetricsDatabaseId = null;
                        VsLogger.LogError(LOGTAG, "RemoteConnectionApi.StartMetrics failed with error: " + result.error);
                    }
                });
                return EErrorCode.Success;
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(LOGTAG, "ClientRemoteSessionStarted failed", exception);
                return EErrorCode.CloudOtherError;
            }
        }

        /// <summary>
        /// With no start id held, as after a failed start or a second stop, it only returns
        /// Success.
        /// </summary>
        EErrorCode ICloudAPI.ClientRemoteSessionStopped(WebRtcMetrics metrics, bool videoTargetBitrateChanged, bool audioTargetBitrateChanged)
        {
            try
            {
                if (remoteConnectionMetricsDatabaseId.HasValue)
                {
                    // The cast truncates the duration to whole seconds, so 90.7 s gives 90. Totals
                    // come from the whole-session metrics, and each entry of connectionsInfoList
                    // gets its own traffic record.
                    var requestData = new RemoteConnectionMetricsStopRequest
                    {
                        remoteConnectionId = remoteConnectionMetricsDatabaseId.Value,
                        durationSeconds = (long)((DateTimeOffset.Now - metrics.connectionStartTime).TotalSeconds),
                        total = RemoteConnectionMetricsStopRequest.TrafficData.FromWebrtcMetricsBaseMessageMetrics(metrics.data, metrics.videoRaw, metrics.videoEnc, metrics.audioRaw, metrics.audioEnc),
                        videoTargetBitrateKbps = metrics.videoTargetBitrateKbps,
                        videoTargetBitrateChanged = videoTargetBitrateChanged,
                        audioTargetBitrateKbps = metrics.audioTargetBitrateKbps,
                        audioTargetBitrateChanged = audioTargetBitrateChanged,
                        AdditionalData = new RemoteConnectionMetricsStopRequest.AdditionalSessionData
                        {
                            connections = metrics.connectionsInfoList.Select(info =>
                                new RemoteConnectionMetricsStopRequest.ConnectionInfo
                                {
                                    trafficInfo = RemoteConnectionMetricsStopRequest.TrafficData.FromWebrtcMetricsBaseMessageMetrics(info.data, info.videoRaw, info.videoEnc, info.audioRaw, info.audioEnc)
                                }).ToList()

                        }
                    };
                    RemoteConnectionApi.StopMetrics(requestData, result =>
                    {
                        if (result.ok)
                        {
                            VsLogger.LogDebug(LOGTAG, "RemoteConnectionApi.StopMetrics succeeded");
                        }
                        else
                        {
                            VsLogger.LogError(LOGTAG, "RemoteConnectionApi.StopMetrics failed with error: " + result.error);
                        }
                    });
                    // The id is cleared right after sending, without waiting for the reply, so a
                    // later stop for the same session sends nothing.
                    remoteConnectionMetricsDatabaseId = null;
                }

                return EErrorCode.Success;
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(LOGTAG, "ClientRemoteSessionStopped failed", exception);
                return EErrorCode.CloudOtherError;
            }
        }

        EErrorCode ICloudAPI.SendToEmailAddress(SignalRPeerToPeerMessaging.GenericMessage messageToSend, string emailAddress)
        {
            if (!isChannelOpen)
            {
                return EErrorCode.ChannelNotOpen;
            }

            // Only null is rejected here, so an empty address is passed on to SendToUsername. The
            // send is queued and is not confirmed.
            if ((messageToSend == null) || (emailAddress == null))
            {
                VsLogger.LogError(LOGTAG, $"SendToEmailAddress() validation failed - messageToSend: {(messageToSend == null ? "Null" : "Valid")}, emailAddress: {(emailAddress == null ? "Null" : "Valid")}");
                return EErrorCode.InvalidParameter;
            }

            SignalRPeerToPeerMessaging.SendToUsername(messageToSend, emailAddress);
            return EErrorCode.RequestQueued;
        }

        EErrorCode ICloudAPI.SendToConnectionId(SignalRPeerToPeerMessaging.GenericMessage messageToSend, string connectionId)
        {
            if (!isChannelOpen)
            {
                return EErrorCode.ChannelNotOpen;
            }

            // Unlike the email variant, an empty connection id is rejected as well as null.
            if ((messageToSend == null) || string.IsNullOrEmpty(connectionId))
            {
                VsLogger.LogError(LOGTAG, $"SendToConnectionId() validation failed - messageToSend: {(messageToSend == null ? "Null" : "Valid")}, connectionId: {(string.IsNullOrEmpty(connectionId) ? "Null or empty" : "Valid")}");
                return EErrorCode.InvalidParameter;
            }

            SignalRPeerToPeerMessaging.SendToConnectionId(messageToSend, connectionId);
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Queuing REQUESTED reuses the parameters of the last sign-in, because the pump thread
        /// builds the request from the stored fields.
        /// </summary>
        private void HandleOathTokenExpired()
        {
            VsLogger.LogDebug(LOGTAG, "HandleOathTokenExpired()");
            eventCallbackDelegate?.Invoke(
                EErrorCode.Success,
                ENotificationType.CloudOauthTokenExpired,
                null,
                callerCallbackId
            );
            // When the caller asked to stay signed in, an expired token queues a fresh sign-in for
            // the pump thread. Otherwise only CloudOauthTokenExpired is reported.
            if (_fKeepSignedInOnFailure)
            {
                signInState = ESignInState.REQUESTED;
            }
        }

        /// <summary>
        /// These four types bypass both the numeric range check and the same-sender check in
        /// HandleIncomingSignalRMessage.
        /// </summary>
        private static readonly HashSet<SignalRPeerToPeerMessaging.EMessageType> clientMeetingMessageTypesToHandle = new HashSet<SignalRPeerToPeerMessaging.EMessageType>
        {
            SignalRPeerToPeerMessaging.EMessageType.ALBEBEX_TO_SERVER_FORCE_DEVICE_DISCONNECT,
            SignalRPeerToPeerMessaging.EMessageType.SERVER_TO_ALBEBEX_FORCE_DEVICE_DISCONNECT,
            SignalRPeerToPeerMessaging.EMessageType.CLIENT_FORCE_DEVICE_DISCONNECT,
            SignalRPeerToPeerMessaging.EMessageType.CLIENT_TO_USERINTERFACE_FORCE_DEVICE_DISCONNECT
        };

        /// <summary>
        /// Filters first, then dispatches. A message is dropped when no delegate is set, the model
        /// or header is missing, the sender or subject is empty, or the subject is not an integer.
        /// </summary>
        private void HandleIncomingSignalRMessage(object sender, ServiceBusEventArgs model)
        {
            if (eventCallbackDelegate == null) return;

            var messageEventArgs = model as ReceiveMessageModel;
            if (messageEventArgs == null || messageEventArgs.header == null)
            {
                VsLogger.LogWarning(LOGTAG, "ReceiveMessageModel is missing data");
                return;
            }

            if (string.IsNullOrEmpty(messageEventArgs.header.from))
            {
                VsLogger.LogWarning(LOGTAG, "email is null or empty");
                return;
            }

            if (string.IsNullOrEmpty(messageEventArgs.header.subject))
            {
                VsLogger.LogWarning(LOGTAG, "message subject is null or empty");
                return;
            }

            int messageType;
            if (!int.TryParse(messageEventArgs.header.subject, out messageType))
            {
                VsLogger.LogWarning(LOGTAG, "message subject was not parseable");
                return;
            }

            // A subject outside the range 300000 to 399999 is dropped unless it is one of the four
            // listed types; 300123, for example, passes this check.
            bool clientSpecificMessage = ((messageType >= 300000) && (messageType <= 399999));
            bool meetingInterceptMessage = clientMeetingMessageTypesToHandle.Contains((SignalRPeerToPeerMessaging.EMessageType)messageType);
            if ((!clientSpecificMessage) && (!meetingInterceptMessage))
            {
                return;
            }

            // The comparison ignores case against the lowercased login email. Before any
            // successful sign-in loginEmail is empty, and the sender was already checked to be
            // non-empty, so only the four listed types get through until a sign-in succeeds.
            bool isSameUser = string.Equals(messageEventArgs.header.from, loginEmail, StringComparison.OrdinalIgnoreCase);
            if (!isSameUser && !meetingInterceptMessage)
            {
                return;
            }

            // The subject number is used directly as the notification type, so each case matches
            // on that number.
            ENotificationType eMessageType = (ENotificationType)messageType;

            switch (eMessageType)
            {
                case ENotificationType.CloudRemoteData:
                    {
                        // Each remote case turns the JSON body into its own message type. A parse
                        // failure is still reported, with CloudOtherError and a null payload.
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteDesktopDataMessage messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudRemoteData,
                            success ? messageObj : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CloudRemoteGetStatus:
                    {
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteDesktopDetectionRequest messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudRemoteGetStatus,
                            success ? messageObj : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CloudRemoteStatus:
                    {
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteDesktopDetectionResponse messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudRemoteStatus,
                            success ? messageObj : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CloudRemoteConnect:
                    {
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteDesktopConnectionRequestMessage messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudRemoteConnect,
                            success ? messageObj : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CloudRemoteConnectResponse:
                    {
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteDesktopConnectionResponseMessage messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudRemoteConnectResponse,
                            success ? messageObj : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CloudRemoteDisconnect:
                    {
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteDesktopDisconnectionMessage messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudRemoteDisconnect,
                            success ? messageObj : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CloudRemotePreventReconnection:
                    {
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteDesktopPreventReconnectionMessage messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudRemotePreventReconnection,
                            success ? messageObj : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CloudClientForcedRemoteSignOut:
                    {
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteDesktopSignOutRequestMessage messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudClientForcedRemoteSignOut,
                            success ? messageObj : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CloudUpdateRemoteTeamSpace:
                    {
                        // Only the team-space guid is passed on, not the whole message.
                        bool success = messageEventArgs.message.JsonToObject(out SignalRPeerToPeerMessaging.RemoteTeamSpaceAutoJoinMessage messageObj);
                        eventCallbackDelegate(
                            success ? EErrorCode.Success : EErrorCode.CloudOtherError,
                            ENotificationType.CloudUpdateRemoteTeamSpace,
                            success ? messageObj.teamSpaceGuid : null,
                            callerCallbackId
                        );
                    }
                    break;

                case ENotificationType.CLIENT_FORCE_DEVICE_DISCONNECT:
                case ENotificationType.ALBEBEX_TO_SERVER_FORCE_DEVICE_DISCONNECT:
                case ENotificationType.SERVER_TO_ALBEBEX_FORCE_DEVICE_DISCONNECT:
                case ENotificationType.CLIENT_TO_USERINTERFACE_FORCE_DEVICE_DISCONNECT:
                    {
                        // Force-disconnect messages pass the whole received model, header
                        // included, so the receiver also gets the sender field.
                        eventCallbackDelegate(
                            EErrorCode.Success,
                            eMessageType,
                            messageEventArgs,
                            callerCallbackId
                        );
                    }
                    break;

                // Dropped without a callback or log.
                case ENotificationType.SIGNALRMETRICS_CONNECTION_RESET:
                    break;

                // Any other type is logged and forwarded as CloudUnknownMessage with the raw
                // message body.
                default:
                    VsLogger.LogWarning(LOGTAG, $"Unhandled EMessageType: {eMessageType}");
                    Console.WriteLine($"Unhandled EMessageType: {eMessageType}");
                    eventCallbackDelegate(
                        EErrorCode.Success,
                        ENotificationType.CloudUnknownMessage,
                        messageEventArgs.message,
                        callerCallbackId
                    );
                    break;
            }
        }

        #region Cloud Sign In Logic
        /// <summary>
        /// Builds the token request from the stored parameters, and the log line leaves out the
        /// email and guid.
        /// </summary>
        private void SendAccessTokenRequest()
        {
            VsLogger.LogDebug(LOGTAG, $"SendAccessTokenRequest(email: redacted, guid: redacted, startSignalR: {_fStartSignalR}, sendMfaEmail: {_sendMfaEmail})");
            IdentityClientApi.AccessTokenRequest(new GrantTokenRequest
            {
                email = _email,
                device_guid = _guid,
                domainName = _vwaasDomain,
                headset_type = (int)_headsetType,
                release_channel = (int)_releaseChannel,
                send_mfa_email = _sendMfaEmail
            },
            result =>
            {
                // The lowercased email is stored before HandleAccessTokenResult runs, so
                // loginEmail is already set when CloudSignInAPI reports Success.
                if (result.ok)
                {
                    loginEmail = _email.ToLowerInvariant();
                }
                else if (result.errno == 404)
                {
                    VsLogger.LogErrorUnity(LOGTAG, "Domain not found on server.");
                }
                HandleAccessTokenResult(result);
            }, 
            _fStartSignalR);
        }
        
        /// <summary>
        /// Success resets the backoff to 5000 ms and moves to SIGNEDIN. A failure moves to
        /// SIGNEDOUT for a single try, or to ERRORRESPONSE so the pump thread schedules a retry.
        /// </summary>
        private void HandleAccessTokenResult(AccessTokenResult result)
        { 
            if (result.ok)
            {
                currentRetryTimeInMilliseconds = MILLISECONDS_WAIT_BEFORE_RETRY_SIGNIN;
                VsLogger.LogDebug(LOGTAG, "AccessTokenRequest successful (Cloud signed in). Login session id: " + result.login_session_id + ".");
                signInState = ESignInState.SIGNEDIN;
                loginSessionId = result.login_session_id;
                eventCallbackDelegate?.Invoke(
                    EErrorCode.Success,
                    ENotificationType.CloudSignInAPI,
                    loginSessionId,
                    callerCallbackId
                );
            }
            else
            {
                VsLogger.LogError(LOGTAG, $"AccessTokenRequest error - signing in - errno: {result.errno}, error: {result.error}");
                signInState = _fSignInSingleTry ? ESignInState.SIGNEDOUT : ESignInState.ERRORRESPONSE;

                // The error text picks the code. An email-confirmation error gives
                // CloudVerificationRequired, "PIN required" gives CloudPINRequired and the timeout
                // text gives CloudRequestTimeout. Anything else gives AuthenticationError with the
                // text as payload.
                if (!string.IsNullOrEmpty(result.error) && IdentityClientApi.ErrorIndicatesEmailConfirmationRequired(result.error))
                {
                    eventCallbackDelegate?.Invoke(
                        EErrorCode.CloudVerificationRequired,
                        ENotificationType.CloudSignInAPI,
                        null,
                        callerCallbackId
                    );
                }
                else if (result.error == "PIN required")
                {
                    eventCallbackDelegate?.Invoke(
                        EErrorCode.CloudPINRequired,
                        ENotificationType.CloudSignInAPI,
                        null,
                        callerCallbackId
                    );
                }
                else if (result.error == "The operation has timed out")
                {
                    eventCallbackDelegate?.Invoke(
                        EErrorCode.CloudRequestTimeout,
                        ENotificationType.CloudSignInAPI,
                        null,
                        callerCallbackId
                    );
                }
                else
                {
                    eventCallbackDelegate?.Invoke(
                        EErrorCode.AuthenticationError,
                        ENotificationType.CloudSignInAPI,
                        result.error,
                        callerCallbackId
                    );
                }
            }
        }

        /// <summary>
        /// Each tick moves the sign-in state machine by at most one branch and then calls
        /// albeBexHttp.Update. waitEndTime serves as the response deadline in WAITRESPONSE and as
        /// the retry time in WAITRETRY.
        /// </summary>
        private void CloudPumpThread()
        {
            DateTime waitEndTime = DateTime.MinValue;
            using (new VsThreadInstance("CloudPumpThread", "Handles pumping the cloud http code"))
            {
                while (!fStopThread)
                {
                    // Checked before the REQUESTED branch, so when a retry wait ends its request
                    // goes out in the same tick.
                    if ((signInState == ESignInState.WAITRETRY) && (waitEndTime < DateTime.UtcNow))
                    {
                        signInState = ESignInState.REQUESTED;
                    }

                    if (signInState == ESignInState.REQUESTED)
                    {
                        SendAccessTokenRequest();
                        signInState = ESignInState.WAITRESPONSE;
                        // The response deadline is 45 s after sending.
                        waitEndTime = DateTime.UtcNow.AddMilliseconds(MILLISECONDS_WAIT_FOR_SIGNIN_RESPONSE);
                    }
                    else if (signInState == ESignInState.WAITRESPONSE)
                    {
                        // With single try off, the first timeout reports CloudRequestTimeout and
                        // then waits 5000 to 7499 ms before the next request.
                        if (waitEndTime < DateTime.UtcNow)
                        {
                            eventCallbackDelegate?.Invoke(
                                EErrorCode.CloudRequestTimeout,
                                ENotificationType.CloudSignInAPI,
                                null,
                                callerCallbackId
                            );

                            if (_fSignInSingleTry)
                            {
                                signInState = ESignInState.SIGNEDOUT;
                            }
                            else
                            {
                                signInState = ESignInState.WAITRETRY;
                                waitEndTime = GetAndUpdateRetryWaitTime();
                            }
                        }
                    }
                    else if (signInState == ESignInState.ERRORRESPONSE)
                    {
                        // A refused sign-in waits on the same backoff as a timeout, with no second
                        // callback, since HandleAccessTokenResult has already reported it.
                        signInState = ESignInState.WAITRETRY;
                        waitEndTime = GetAndUpdateRetryWaitTime();
                    }

                    albeBexHttp.Update();
                    // This sleep sets the tick rate, so deadlines and stop requests are noticed
                    // with a lag of about 50 ms plus the time Update takes.
                    Thread.Sleep(50);
                }
                // Runs once the loop ends after Close has set fStopThread.
                albeBexHttp.StopWebRequestThread();
            }
        }

        /// <summary>
        /// The base doubles after each wait and stays at 80000 ms once it gets there. Waits fall in
        /// 5000 to 7499, 10000 to 14999, 20000 to 29999 and 40000 to 59999 ms, then 80000 to 119999
        /// ms every time after. Random.Next excludes its upper bound, and the base never drops
        /// below 5000, so that bound is always positive.
        /// </summary>
        private DateTime GetAndUpdateRetryWaitTime()
        {
            int retryTimeMilliseconds = currentRetryTimeInMilliseconds + randomNumberGenerator.Next(0, currentRetryTimeInMilliseconds / 2);
            VsLogger.LogDebug(LOGTAG, $"Waiting to retry.  milliseconds: {retryTimeMilliseconds}");

            currentRetryTimeInMilliseconds = currentRetryTimeInMilliseconds * 2;
            if (currentRetryTimeInMilliseconds > MILLISECONDS_WAIT_BEFORE_RETRY_SIGNIN_MAXIMUM)
            {
                currentRetryTimeInMilliseconds = MILLISECONDS_WAIT_BEFORE_RETRY_SIGNIN_MAXIMUM;
            }

            return DateTime.UtcNow.AddMilliseconds(retryTimeMilliseconds);
        }
        #endregion
        
        #region Cloud Stack Management
        /// <summary>
        /// Set by Close and cleared by Open, and the pump loop reads it at each tick.
        /// </summary>
        private volatile bool fStopThread;
        /// <summary>
        /// Kept so Close can join it, and null after Close.
        /// </summary>
        private Thread cloudPumpThread;
        #endregion
    }
}
