/*
 * Connects one process (the client, or a user-mode or secure-mode remote server) to its
 * counterpart over LiveSwitch and implements IWebRtcAPI on top of that link. Initialize applies
 * headset-specific settings and the shared default client, GetTokens fetches the two tokens, and
 * Connect joins the channel. A data connection then opens with the opposite process type: the
 * remote offers it when a client joins, and the client accepts it in HandlePeerConnectionOffer.
 * SendMessage serializes messages into pooled writers, and per-destination threads drain them by
 * priority onto that connection. Video and audio frames go to the combined connection or to
 * per-monitor connections, and per-monitor timers drive bitrate recalculation. Disconnect clears
 * channelWrapper first, which stops every loop and callback that checks it.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static albeBex.ClientDataTypes;
using FM.LiveSwitch;
using Messages = albeBex.Messaging.Messages;
using albeBex.MeetingNetworking;
using Clients = albeBex.MeetingNetworking.Clients;
using albeBex.MeetingNetworking.Models;
using albeBex.LiveSwitch;
using static albeBex.BaseLibrary.Helpers;
using Timer = System.Threading.Timer;

namespace albeBex
{
    /// <summary>
    /// Implementation of IWebRtcAPI backed by a LiveSwitch SDK.
    /// </summary>
    public class WebRtcInterface : IWebRtcAPI
    {
        /// <summary>
        /// Maps the process type at the other end to its data connection.
        /// </summary>
        private readonly ConcurrentDictionary<ELiveSwitchClientProcessType, ConnectionWrapper> processTypeToBinaryAndStringConnectionMap
            = new ConcurrentDictionary<ELiveSwitchClientProcessType, ConnectionWrapper>();

        /// <summary>
        /// Used to track RemoteServerLocalMedia instances for separate monitors and quality settings that are waiting for a
        /// connection.
        /// </summary>
        private readonly ConcurrentDictionary<uint, RemoteServerLocalMedia> monitorIndicesWaitingForConnection
            = new ConcurrentDictionary<uint, RemoteServerLocalMedia>();

        /// <summary>
        /// Handler for the shared default client's state changes, subscribed in Initialize. Only
        /// the Unregistered state is acted on; every other state is ignored. Because it checks
        /// channelWrapper, an instance that never joined a channel, or has already disconnected,
        /// does nothing. In this way a lost registration of the process-wide client ends the
        /// session of each instance that is still joined.
        /// </summary>
        private void OnDefaultClientStateChanged(ClientState state)
        {
            // The default client is shared across instances, so losing its registration while this
            // instance still holds a channel triggers an automatic disconnect.
            if (state == ClientState.Unregistered &&
                this.channelWrapper != null)
            {
                VsLogger.LogError(kLogTag, $"LiveSwitchManager.DefaultClient changed to state {state} while still connected.  Going to automatically disconnect");
                // An automatic disconnect with request id 0 raises only the WebRtcDisconnected
                // event, not WebRtcDisconnectAPI. It carries DataStreamFailed as the failure
                // reason. This is the same reason used when the data connection itself closes or
                // fails.
                this.Disconnect(requestId: 0, wasAutomatic: true, new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.DataStreamFailed));
            }
        }

        /// <summary>
        /// Static so the socket-created logger is attached once per process even when several
        /// instances are initialized.
        /// </summary>
        private static bool addedUdpSocketCreatedCallback = false;

        /// <summary>
        /// The single data channel label. The send thread passes the same literal "D" to
        /// SendBytesToDataChannel, so the two must agree. Offers and acceptances that carry binary
        /// data create their data channel with this list.
        /// </summary>
        private static readonly List<string> kDataChannelLabels = new List<string>
        {
            "D"
        };

        /// <summary>
        /// Static, so it is shared by all instances in the process. SendMessage takes a writer from
        /// it, or creates a new one when it is empty. The send completion callback returns the
        /// writer once LiveSwitch no longer needs its buffer, and closes it instead of pooling it
        /// when the pool already holds 10.
        /// </summary>
        private static readonly ConcurrentQueue<BinaryWriter> sendMessageBinaryWriterPool =
            new ConcurrentQueue<BinaryWriter>();

        /// <summary>
        /// Per-destination send state. It holds the worker thread, three priority queues filled by
        /// SendMessage, an event that wakes the thread, and a count of sends started but not yet
        /// confirmed. The thread uses that count to cap how many sends are in flight at once.
        /// </summary>
        private sealed class SendMessageThread
        {
            public Thread thread;
            /// <summary>
            /// Changed only through Interlocked. The send thread increments it before each send,
            /// and the LiveSwitch completion callback decrements it, possibly from another thread.
            /// </summary>
            public long messagesWaitingToFinishSending;
            /// <summary>
            /// Starts unsignaled. It is set in three places: by SendMessage after it enqueues, by
            /// each send completion, and by Disconnect. The thread therefore wakes for new work,
            /// for freed in-flight capacity, or to notice shutdown.
            /// </summary>
            public ManualResetEvent resetEvent = new ManualResetEvent(initialState: false);
            public ConcurrentQueue<EnqueuedMessageInfo> lowPriorityQueue = new ConcurrentQueue<EnqueuedMessageInfo>();
            public ConcurrentQueue<EnqueuedMessageInfo> mediumPriorityQueue = new ConcurrentQueue<EnqueuedMessageInfo>();
            public ConcurrentQueue<EnqueuedMessageInfo> highPriorityQueue = new ConcurrentQueue<EnqueuedMessageInfo>();
            /// <summary>
            /// One queued message. The writer's stream holds the serialized bytes up to its
            /// Position. requestId is echoed back in the WebRtcMessageSentAPI notification.
            /// fLogMessage and logString decide whether a successful send is logged and with what
            /// text.
            /// </summary>
            public sealed class EnqueuedMessageInfo
            {
                public BinaryWriter binaryWriter;
                public int requestId;
                public bool fLogMessage;
                public string logString;

                public EnqueuedMessageInfo(
                    BinaryWriter binaryWriter_, 
                    int requestId_, 
                    bool fLogMessage_, 
                    string logString_)
                {
                    binaryWriter = binaryWriter_;
                    requestId = requestId_;
                    fLogMessage = fLogMessage_;
                    logString = logString_;
                }
            }
        }

        /// <summary>
        /// Send threads drain every High message before any Medium, and every Medium before any
        /// Low. SendMessage treats an unrecognized value as High and logs an error.
        /// </summary>
        public enum EMessagePriority
        {
            Low, // e.g. Asset downloads
            Medium, // e.g. SendAction, StreamAgreementResponse, metrics
            High, // e.g. StreamStateChanged, connection authentication, video frames
        }

        /// <summary>
        /// Temporary prototype that combines the video, audio, and binary data streams into a single connection.
        /// </summary>
        public static readonly bool kPrototypeCombinedVideoAudioDataStream = true;

        /// <summary>
        /// One entry per destination process type. SendMessage creates the entry on the first
        /// message to that destination. Disconnect signals and joins every thread, then clears the
        /// map, so the next session starts new threads.
        /// </summary>
        private readonly ConcurrentDictionary<ELiveSwitchClientProcessType, SendMessageThread>
            processTypeToSendMessageThreadInfoMap = new ConcurrentDictionary<ELiveSwitchClientProcessType, SendMessageThread>();

        /// <summary>
        /// ConfigureOpusEncoder updates both opus values. They are passed to the
        /// RemoteServerLocalMedia constructor whenever combined or audio-only media is created, so
        /// they apply to media created after the change. GetMetrics also reports the bitrate as
        /// audioTargetBitrateKbps.
        /// </summary>
        private bool opusEncoderUseMusicSignal = true;
        private int opusEncoderTargetBitrateKbps = 128;

        /// <summary>
        /// Sum total of the target bitrate of video across all the encoders
        /// </summary>
        private volatile int videoEncodersTargetTotalBitrateKbps = 10000;
        /// <summary>
        /// Per-encoder ceiling applied in UpdateTargetBitrateOfVideoEncoders. Initialize sets it
        /// per headset type: 6000 kbps for desktop and tethered headsets, and 4500 kbps for
        /// standalone headsets.
        /// </summary>
        private volatile int individualVideoEncoderMaxTargetBitrateKbps = 6000;
        /// <summary>
        /// Passed to every RemoteServerLocalMedia created for video: 5 for desktop and tethered
        /// headsets, and 10 for standalone headsets. Changing it affects only media created
        /// afterwards.
        /// </summary>
        private volatile int vpxEncoderMinQuantizer = 5;

        public const int kVirtualMicrophoneTargetBitrateKbps = 32;
        public const int kVirtualWebcamTargetBitrateKbps = 350;

        /// <summary>
        /// Maps monitor index to the timer that recalculates the target bitrates when no frames arrive
        /// </summary>
        private readonly ConcurrentDictionary<uint, Timer> monitorIndexToTimerForTargetBitrateCalculation
            = new ConcurrentDictionary<uint, Timer>();

        /// <summary>
        /// Stamped at the start of every Connect call, even when joining then fails, and reported
        /// by GetMetrics. It stays MinValue until Connect is first called, and Disconnect does not
        /// reset it.
        /// </summary>
        private DateTimeOffset connectionStartTime = DateTimeOffset.MinValue;
        /// <summary>
        /// Starts Unknown. The first stats callback in CheckConnectionActiveCandidatePair that
        /// finds a known type records it, and later connections are only compared against it.
        /// UpdateTargetBitrateOfVideoEncoders does nothing while it is Unknown. Disconnect does not
        /// reset it, so a later session on the same instance keeps the earlier type.
        /// </summary>
        private volatile EWebRtcConnectionCandidateType connectionActiveCandidateType =
            EWebRtcConnectionCandidateType.Unknown;
        /// <summary>
        /// Filled together with the first candidate type, as client-side and remote-side addresses
        /// whichever process this is. Both stay empty if the data stream transport or the candidate
        /// ids cannot be resolved. GetMetrics reports them as they are.
        /// </summary>
        private volatile string clientIPAddress = string.Empty;
        private volatile string remoteIPAddress = string.Empty;

        /// <summary>
        /// Used to calculate rates for metrics
        /// </summary>
        private readonly ConcurrentDictionary<ConnectionWrapper, ConnectionBytesAndFramesCounter>
            connectionIdToByteAndFrameCounter
            = new ConcurrentDictionary<ConnectionWrapper, ConnectionBytesAndFramesCounter>();

        /// <summary>
        /// Passed as the bitrate argument to the per-monitor and combined video media.
        /// UpdateTargetBitrateOfVideoEncoders also uses it as the threshold: above 3072 kbps per
        /// stream, encoders switch to static output bitrate, except on relayed connections.
        /// </summary>
        private const int kMaximumVideoBitrateWithAdaptiveBitrate = 3072;

        /// <summary>
        /// Counters for one connection, split into data, raw and encoded video, and raw and encoded
        /// audio. This class increments the raw counters as frames are handed in or out, and the
        /// data attempt count when messages are queued. GetMetrics fills the encoded and data byte
        /// and message counts from LiveSwitch stats on a snapshot copy, not on these counters.
        /// </summary>
        private class ConnectionBytesAndFramesCounter
        {
            /// <summary>
            /// Builds fresh objects on each call, so GetMetrics can overwrite fields with stats
            /// values without touching the running counters kept for the connection.
            /// </summary>
            public WebRtcMetrics.ConnectionInfo ToMetricsConnectionInfo()
            {
                return new WebRtcMetrics.ConnectionInfo
                {
                    data = data.ToBaseMessageMetrics(),
                    videoRaw = videoRaw.ToBaseMessageMetrics(),
                    videoEnc = videoEnc.ToBaseMessageMetrics(),
                    audioRaw = audioRaw.ToBaseMessageMetrics(),
                    audioEnc = audioEnc.ToBaseMessageMetrics()
                };
            }

            /// <summary>
            /// For raw video and audio, this class increments txFramesAttempted and txFrames
            /// together. txFramesNotReady is counted only by VideoDataEmptyFrame. For the data
            /// stream, only txFramesAttempted is counted here; its other values come from stats in
            /// GetMetrics.
            /// </summary>
            public class BytesAndFramesCounter
            {
                public ulong txFramesNotReady;
                public ulong txFramesAttempted;
                public ulong txFrames;
                public ulong txBytes;
                public ulong rxFrames;
                public ulong rxBytes;

                public WebRtcMetrics.BaseMessageMetrics ToBaseMessageMetrics()
                {
                    return new WebRtcMetrics.BaseMessageMetrics
                    {
                        txFramesNotReady = txFramesNotReady,
                        txFramesAttempted = txFramesAttempted,
                        txFrames = txFrames,
                        txBytes = txBytes,
                        rxFrames = rxFrames,
                        rxBytes = rxBytes
                    };
                }
            }

            public BytesAndFramesCounter data = new BytesAndFramesCounter();
            public BytesAndFramesCounter videoRaw = new BytesAndFramesCounter();
            public BytesAndFramesCounter videoEnc = new BytesAndFramesCounter();
            public BytesAndFramesCounter audioRaw = new BytesAndFramesCounter();
            public BytesAndFramesCounter audioEnc = new BytesAndFramesCounter();
        }

        /// <summary>
        /// Serializes UpdateTargetBitrateOfVideoEncoders. It is triggered from frame input,
        /// per-monitor timer callbacks, offer completions, ConfigureVideoEncoders and stats
        /// callbacks, which can run on different threads.
        /// </summary>
        private object updateTargetBitrateLock = new object();

        /// <summary>
        /// Used to track whether a video connection has already been initiated. LiveSwitch changed to not allow creating
        /// it twice.
        /// </summary>
        private volatile bool waitingForWebcamConnection;
        /// <summary>
        /// Set while an audio-only offer is pending, so that EncodeAndSendAudioData does not send a
        /// second offer for frames that arrive meanwhile. The offer's completion clears it, whether
        /// or not the offer succeeded.
        /// </summary>
        private volatile bool waitingForAudioConnection;
        /// <summary>
        /// Chosen per headset in Initialize: 700 for desktop and tethered headsets, 400 for
        /// standalone headsets. It is passed as videoStreamNackConfigBufferSize to every offer and
        /// acceptance that carries media, and is null before Initialize runs.
        /// </summary>
        private int? videoStreamNackConfigBufferLength;

        /// <summary>
        /// callbackId is the callerCallbackId given to Initialize. requestId is the value the
        /// sender passed as requestIdToDeliver. Both segments point into the received LiveSwitch
        /// buffer.
        /// </summary>
        public delegate void MessageReceivedDelegate(
            int callbackId,
            Messages.EMessageType messageType,
            int requestId,
            ArraySegment<byte> jsonData,
            ArraySegment<byte> binaryData);

        /// <summary>
        /// Invoked by OnMicrophoneDataReceivedFromClient when a RemoteServerRemoteMedia built by
        /// this class delivers audio from the client.
        /// </summary>
        public delegate void MicrophoneDataDelegate(ArraySegment<byte> data, int sampleRate, int channelCount, long sequenceNumber);
        public delegate void WebcamDataDelegate(VideoBuffer videoBuffer);
        private AppEventDelegate eventCallback;
        private MessageReceivedDelegate messageReceivedCallback;
        private MicrophoneDataDelegate microphoneDataReceivedFromClientDelegate;
        private WebcamDataDelegate webcamDataReceivedFromClientDelegate;
        /// <summary>
        /// Passed back as the callback id on every event and on every message callback, both
        /// through InvokeEventCallback and through the direct calls in
        /// OnDataChannelMessageReceived.
        /// </summary>
        private int callerCallbackId;
        /// <summary>
        /// Creates local media in two cases: when accepting a combined offer, and when opening a
        /// separate AvatarWebcam connection in GetWebcamLocalMedia.
        /// </summary>
        private LiveSwitchManager.LocalMediaCreatorDelegate localMediaCreator;
        /// <summary>
        /// When non-null, its result is used instead of a RemoteServerRemoteMedia built with this
        /// class's microphone and webcam handlers, both for combined offers sent here and for
        /// accepted media offers.
        /// </summary>
        private LiveSwitchManager.RemoteMediaCreatorDelegate remoteMediaCreator;

        /// <summary>
        /// Set in Initialize only after validation passes. It decides which side sends the data
        /// offer, which offers are accepted, how long the join timeout waits, and how the IP
        /// addresses are mapped.
        /// </summary>
        public ELiveSwitchClientProcessType CurrentProcessType { get; private set; }

        void IWebRtcAPI.SetDebugParameters(string jsonParameters_)
        {
        }

        /// <summary>
        /// Starts as the codec passed to Initialize, and ConfigureForAlreadyEncodedVideo may
        /// replace it. It is used for the combined connection's media and for each per-monitor
        /// video media.
        /// </summary>
        private EVideoCodec preferredVideoCodec;
        /// <summary>
        /// When true, frames are handed to EncodedVideoPassthroughVideoSource instead of
        /// FrameVideoSource. Raw byte counts are then estimated from the frame dimensions, and
        /// key-frame requests are forwarded without an error log.
        /// </summary>
        private bool videoAlreadyEncoded;

        /// <summary>
        /// Stored by Initialize and used by Connect to join the channel and by GetTokenParameters
        /// to look up token arguments.
        /// </summary>
        private string channelId;
        /// <summary>
        /// Non-null only from a successful join until Disconnect. It acts as the connected flag
        /// read by send threads, media input, timers, the join timeout and the automatic-disconnect
        /// handlers.
        /// </summary>
        private ChannelWrapper channelWrapper;
        /// <summary>
        /// The peer on the most recently opened data connection. Per-monitor video offers and audio
        /// offers are sent to it, and Disconnect clears it.
        /// </summary>
        private ClientInfoWrapper clientInfoConnectedTo;

        private const string kLogTag = "WebRtcInterface";
        /// <summary>
        /// GetMetrics waits up to this long for each connection in turn, so a call with three
        /// connections can block its caller for about three seconds.
        /// </summary>
        private const int kGetStatsTimeoutMilliseconds = 1000;

        /// <summary>
        /// Stores the callbacks first, then applies headset settings, then validates the inputs.
        /// Only eventCallback, channelId, emailAddress and loginSessionId are checked; the message,
        /// media and creator delegates may be null at this point. It returns Success or
        /// InvalidParameter and raises no event. It must precede Connect, GetTokenParameters and
        /// ConfigureForAlreadyEncodedVideo, which depend on the values stored here.
        /// </summary>
        EErrorCode IWebRtcAPI.Initialize(
            ELiveSwitchClientProcessType localProcessType,
            EHeadsetType clientHeadsetType,
            string channelId,
            string emailAddress,
            string loginSessionId,
            LiveSwitchManager.LocalMediaCreatorDelegate localMediaCreator,
            LiveSwitchManager.RemoteMediaCreatorDelegate remoteMediaCreator,
            AppEventDelegate eventCallbackDelegate,
            MessageReceivedDelegate messageReceivedDelegate,
            MicrophoneDataDelegate microphoneDataReceivedFromClientDelegate,
            WebcamDataDelegate webcamDataReceivedFromClientDelegate,
            int callerCallbackId,
            int requestId,
            EVideoCodec preferredVideoCodecRemote)
        {
            eventCallback = eventCallbackDelegate;
            messageReceivedCallback = messageReceivedDelegate;
            this.microphoneDataReceivedFromClientDelegate = microphoneDataReceivedFromClientDelegate;
            this.webcamDataReceivedFromClientDelegate = webcamDataReceivedFromClientDelegate;
            this.callerCallbackId = callerCallbackId;
            preferredVideoCodec = preferredVideoCodecRemote;

            // Changing from the default sends smaller packets (to prevent fragmentation)
            // Note: This must be called before any UdpSocket instances have been created
            int udpBufferSize;
            // Known headset types fall into two groups. Any value that is not listed gets the
            // desktop settings, plus an error log. EHeadsetType.Unknown is listed explicitly in
            // the desktop group, so it produces no error.
            switch (clientHeadsetType)
            {
                case EHeadsetType.Unknown:
                case EHeadsetType.PC_2D:
                case EHeadsetType.OSX_2D:
                case EHeadsetType.Linux:
                case EHeadsetType.OculusRift_CV1:
                case EHeadsetType.OculusRift_S:
                case EHeadsetType.HtcVive:
                case EHeadsetType.ValveIndex:
                case EHeadsetType.Cosmos:
                case EHeadsetType.Pimax:
                case EHeadsetType.WindowsMR:
                case EHeadsetType.Varjo:
                    // Desktop and tethered headsets get a 2,500,000-byte UDP buffer, a 700 NACK
                    // buffer length, a 6000 kbps per-encoder cap and VPX min quantizer 5.
                    udpBufferSize = 2500000;
                    videoStreamNackConfigBufferLength = 700;
                    individualVideoEncoderMaxTargetBitrateKbps = 6000;
                    vpxEncoderMinQuantizer = 5;
                    break;

                case EHeadsetType.OculusQuest:
                case EHeadsetType.OculusQuest2:
                case EHeadsetType.Quest3:
                case EHeadsetType.MetaQuestPro:
                case EHeadsetType.PicoNeo3:
                case EHeadsetType.ViveFocus:
                    // Standalone headsets get a 425,984-byte UDP buffer, a 400 NACK buffer length,
                    // a 4500 kbps per-encoder cap and VPX min quantizer 10.
                    udpBufferSize = 425984;
                    videoStreamNackConfigBufferLength = 400;
                    individualVideoEncoderMaxTargetBitrateKbps = 4500;
                    vpxEncoderMinQuantizer = 10;
                    // Quest 2 is the only standalone type that does not log a warning about its
                    // buffer size.
                    if (clientHeadsetType != EHeadsetType.OculusQuest2)
                    {
                        VsLogger.LogWarning(kLogTag, $"Need to find max udp socket buffer size for headset type: {clientHeadsetType}");
                    }
                    break;

                default:
                    udpBufferSize = 2500000;
                    videoStreamNackConfigBufferLength = 700;
                    individualVideoEncoderMaxTargetBitrateKbps = 6000;
                    vpxEncoderMinQuantizer = 5;
                    VsLogger.LogError(kLogTag, $"Initialize() passed unexpected headset type: {clientHeadsetType}");
                    break;
            }

            VsLogger.LogDebug(kLogTag, $"Changing UdpSocket.DefaultReceiveBufferSize from {UdpSocket.DefaultReceiveBufferSize} to {udpBufferSize}");
            VsLogger.LogDebug(kLogTag, $"Changing UdpSocket.DefaultSendBufferSize from {UdpSocket.DefaultSendBufferSize} to {udpBufferSize}");
            // These are process-wide LiveSwitch defaults, not per instance. The most recent
            // Initialize in the process therefore decides the buffer sizes of sockets created
            // afterwards.
            FM.LiveSwitch.UdpSocket.DefaultReceiveBufferSize = udpBufferSize;
            FM.LiveSwitch.UdpSocket.DefaultSendBufferSize = udpBufferSize;
            
            if (!addedUdpSocketCreatedCallback)
            {
                addedUdpSocketCreatedCallback = true;
                UdpSocket.OnSocketCreated += delegate(UdpSocket socket)
                {
                    try
                    {
                        // Exceptions are caught so that a failure while logging cannot escape into
                        // LiveSwitch's socket-creation event.
                        VsLogger.LogDebug(kLogTag, $"UdpSocket created with receive buffer of length {socket.ReceiveBufferSize} and send buffer of length {socket.SendBufferSize}");
                    }
                    catch (Exception exception)
                    {
                        VsLogger.LogErrorException(kLogTag, "UdpSocket.OnSocketCreated callback failed", exception);
                    }
                };
            }
            // Headset-specific settings and the static UDP defaults are applied before this
            // validation, so they take effect even when Initialize returns InvalidParameters.
            if (eventCallback == null ||
                String.IsNullOrEmpty(channelId) ||
                String.IsNullOrEmpty(emailAddress) ||
                String.IsNullOrEmpty(loginSessionId))
            {
                VsLogger.LogError(kLogTag, "Initialize passed invalid parameters");
                return EErrorCode.InvalidParameter;
            }

            // Assigned only after validation, so a failed Initialize leaves the previous process
            // type, channel and media creators in place.
            CurrentProcessType = localProcessType;
            this.channelId = channelId;
            this.localMediaCreator = localMediaCreator;
            this.remoteMediaCreator = remoteMediaCreator;

            // Default client is shared among all WebRtcInterface instances in a process (i.e. headset)
            LiveSwitchManager.CreateDefaultClientIfNecessary(
                emailAddress, 
                loginSessionId, 
                new LiveSwitchClientTagData
                {
                    ProcessType = CurrentProcessType
                });

            // The handler is subscribed on each successful Initialize and never removed here, so
            // initializing the same instance twice delivers state changes twice.
            LiveSwitchManager.DefaultClient.onStateChange += this.OnDefaultClientStateChanged;

            // Success means only that the default client exists and the handler is attached.
            // Tokens and joining come next, through GetTokens and Connect.
            return EErrorCode.Success;
        }

        /// <summary>
        /// Reads CurrentProcessType, which Initialize sets, and returns an error once a channel is
        /// joined. Examples: a Vp9 preference with H264 requested is rejected. An H264 preference
        /// with Vp8 requested is accepted, and later media use Vp8 with the passthrough video
        /// source.
        /// </summary>
        EErrorCode IWebRtcAPI.ConfigureForAlreadyEncodedVideo(EVideoCodec codec)
        {
            if (channelWrapper != null)
            {
                VsLogger.LogError(kLogTag, "ConfigureForAlreadyEncodedVideo() called after already connected. It needs to be called before Connect().");
                return EErrorCode.WebRtcInternalError;
            }
            // Already-encoded video is a remote-side mode; the client process is rejected.
            if (CurrentProcessType == ELiveSwitchClientProcessType.Client)
            {
                VsLogger.LogError(kLogTag, "ConfigureForAlreadyEncodedVideo() called on client, but should only be called on remote.");
                return EErrorCode.WebRtcInternalError;
            }

            // A VP8/VP9 preference cannot be switched to H.264/HEVC passthrough; the reverse and
            // same-family changes are allowed.
            if ((preferredVideoCodec == EVideoCodec.Vp8 || preferredVideoCodec == EVideoCodec.Vp9) &&
                (codec == EVideoCodec.H264 || codec == EVideoCodec.H265))
            {
                VsLogger.LogError(kLogTag, $"Client requested software encoding with {preferredVideoCodec}");
                return EErrorCode.WebRtcInternalError;
            }
            
            videoAlreadyEncoded = true;
            preferredVideoCodec = codec;

            VsLogger.LogDebug(kLogTag, $"ConfigureForAlreadyEncodedVideo() called with {codec}");
            return EErrorCode.Success;
        }

        /// <summary>
        /// Linear search in which the first candidate with a matching Id wins and null entries are
        /// skipped. With no match, ipAddress stays null and the method returns false.
        /// </summary>
        internal static bool FindIpAddressFromId(string candidateId, IEnumerable<CandidateStats> candidateStats, out string ipAddress)
        {
            ipAddress = null;
            foreach (var currentCandidate in candidateStats)
            {
                if (currentCandidate != null &&
                    currentCandidate.Id == candidateId)
                {
                    ipAddress = currentCandidate.IPAddress;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads the token generation arguments for the channelId stored by Initialize, so it gives
        /// a meaningful result only after Initialize succeeded.
        /// </summary>
        EErrorCode IWebRtcAPI.GetTokenParameters(out LiveSwitchManager.SLiveSwitchTokenGenerationArgs args)
        {
            if (LiveSwitchManager.TryGetLiveSwitchTokenGenerationArgs(channelId, out args) == false)
            {
                // A failed lookup is reported as EmailAddressAlreadyInUse, not a general failure.
                return EErrorCode.EmailAddressAlreadyInUse;
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Returns RequestQueued immediately. The outcome arrives later as a WebRtcGetTokensApi
        /// event with the given requestId. On success it carries SLiveSwitchTokens, which hold the
        /// two tokens Connect expects. On failure it carries NotConnected and a
        /// ConnectionFailureInfo.
        /// </summary>
        EErrorCode IWebRtcAPI.GetTokens(
            LiveSwitchManager.SLiveSwitchTokenGenerationArgs args,
            int requestId)
        {
            SLiveSwitchTokens tokens = new SLiveSwitchTokens();
            // The two token requests run in parallel; whichever completes second with success
            // reports both tokens, and this flag ensures at most one failure report when either or
            // both fail. The captured struct is shared by both callbacks.
            bool alreadyInvokedFailureCallback = false;

            {
                var generateTokenRequest = new GenerateClientRegisterTokenRequest();
                generateTokenRequest.applicationId = args.applicationId;
                generateTokenRequest.clientId = args.clientId;
                generateTokenRequest.channelIds = null;

                // Registration token is requested with null channelIds, so it is not tied to
                // specific channels; the channel is bound by the join token below.
                Clients.LiveSwitchApi.GenerateClientRegisterToken(
                    generateTokenRequest,
                    result =>
                    {
                        if (result.ok 
                            && !string.IsNullOrEmpty(result.token))
                        {
                            tokens.clientRegistrationToken = result.token;
                            // Success is reported only by the callback that finds the other token
                            // already stored. Example: the registration token arrives first and
                            // finds no join token, so nothing is reported; the join callback then
                            // finds both and reports once. If one request fails, the other's
                            // success finds an empty token and reports nothing.
                            if (!string.IsNullOrEmpty(tokens.joinChannelToken))
                            {
                                InvokeEventCallback(EErrorCode.Success,
                                    ENotificationType.WebRtcGetTokensApi,
                                    tokens, requestId);
                            }

                            VsLogger.LogDebug(kLogTag, $"Received client registration token");
                        }
                        else
                        {
                            if (!alreadyInvokedFailureCallback)
                            {
                                alreadyInvokedFailureCallback = true;
                                InvokeEventCallback(EErrorCode.NotConnected,
                                    ENotificationType.WebRtcGetTokensApi,
                                    new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.CouldNotGetRegistrationAndJoinChannelTokens),
                                    requestId);
                            }
                            VsLogger.LogError(kLogTag, $"Could not get client registration tokens {result.error}");
                        }
                    },
                    null);
            }

            {
                var generateTokenRequest = new GenerateClientJoinTokenRequest();
                generateTokenRequest.applicationId = args.applicationId;
                generateTokenRequest.clientId = args.clientId;
                // The join token is scoped to args.channelId. The registration token above carries
                // no channel.
                generateTokenRequest.channelId = args.channelId;

                Clients.LiveSwitchApi.GenerateClientJoinToken(
                    generateTokenRequest,
                    result =>
                    {
                        if (result.ok 
                            && !string.IsNullOrEmpty(result.token))
                        {
                            tokens.joinChannelToken = result.token;

                            if (!string.IsNullOrEmpty(tokens.clientRegistrationToken))
                            {
                                InvokeEventCallback(EErrorCode.Success,
                                    ENotificationType.WebRtcGetTokensApi,
                                    tokens, requestId);
                            }

                            VsLogger.LogDebug(kLogTag, $"Received channel join token");
                        }
                        else
                        {
                            if (!alreadyInvokedFailureCallback)
                            {
                                alreadyInvokedFailureCallback = true;
                                InvokeEventCallback(EErrorCode.NotConnected,
                                    ENotificationType.WebRtcGetTokensApi,
                                    new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.CouldNotGetRegistrationAndJoinChannelTokens),
                                    requestId);
                            }
                            VsLogger.LogError(kLogTag, $"Could not get channel join tokens {result.error}");
                        }
                    },
                    null);
            }

            // RequestQueued here only means both requests were started. The caller must wait for
            // the WebRtcGetTokensApi event.
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Started after joining: if after 20 seconds no data connection with the opposite process
        /// type exists, this disconnects with OtherEndOfConnectionNeverJoinedChannel. async void,
        /// so exceptions here are not observed by any caller.
        /// </summary>
        private async void TimeOutAfterDelayIfOtherEndOfConnectionHasNotJoinedAsync() {
            await Task.Delay(TimeSpan.FromSeconds(20));
            if (this.channelWrapper == null) {
                // Already left channel at this point.  This can happen when joining a channel takes longer than expected
                return;
            }

            bool shouldDisconnectToDueMissingConnectionWithOtherClient;
            // The client waits only for the user-mode remote. Either remote mode waits only for
            // the client. Example: a secure-mode remote that has no client data connection after
            // 20 seconds disconnects with OtherEndOfConnectionNeverJoinedChannel. Any other
            // process type never disconnects here.
            switch (CurrentProcessType)
            {
                case ELiveSwitchClientProcessType.Client:
                    shouldDisconnectToDueMissingConnectionWithOtherClient = !this.processTypeToBinaryAndStringConnectionMap.ContainsKey(ELiveSwitchClientProcessType.RemoteServerWindowsUserMode);
                    break;
                case ELiveSwitchClientProcessType.RemoteServerWindowsUserMode:
                case ELiveSwitchClientProcessType.RemoteServerWindowsSecureMode:
                    shouldDisconnectToDueMissingConnectionWithOtherClient = !this.processTypeToBinaryAndStringConnectionMap.ContainsKey(ELiveSwitchClientProcessType.Client);
                    break;
                default:
                    shouldDisconnectToDueMissingConnectionWithOtherClient = false;
                    VsLogger.LogWarning(kLogTag, $"Unhandled process type {CurrentProcessType}");
                    break;
            }

            if (shouldDisconnectToDueMissingConnectionWithOtherClient &&
                this.channelWrapper != null)
            {
                // The error is logged after Disconnect returns. The disconnect itself is reported
                // asynchronously, once leaving the channel finishes.
                this.Disconnect(
                    requestId: 0, 
                    wasAutomatic: true, 
                    new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.OtherEndOfConnectionNeverJoinedChannel));
                VsLogger.LogError(kLogTag, "Other end of connection never joined WebRtc channel. Going to automatically disconnect");
            }
        }

        /// <summary>
        /// Returns RequestQueued. The WebRtcConnectAPI event then reports the join result with the
        /// same requestId: Success, or WebRtcInternalError with CouldNotJoinLiveSwitchChannel. It
        /// relies on the channelId from Initialize and the tokens from GetTokens.
        /// </summary>
        EErrorCode IWebRtcAPI.Connect(string clientRegistrationToken, string joinChannelToken, int requestId)
        {
            connectionStartTime = DateTimeOffset.Now;

            LiveSwitchManager.JoinChannelWithAutomaticClientRegistration(
                channelId,
                clientRegistrationToken,
                joinChannelToken,
                onFinished: (joinChannelSuccess, channelWrapper) =>
                {
                    if (joinChannelSuccess &&
                        channelWrapper != null)
                    {
                        // Stored before existing clients are processed, because
                        // SendPeerConnectionOfferForBinaryData, reached from OnRemoteClientJoin,
                        // sends its offer through this field.
                        this.channelWrapper = channelWrapper;
                        // Clients already in the channel are handled as if they had just joined,
                        // because the join event only fires for later arrivals.
                        foreach (var clientInfo in channelWrapper.RemoteClientInfos.Keys)
                        {
                            OnRemoteClientJoin(clientInfo);
                        }

                        channelWrapper.onRemoteClientJoin += OnRemoteClientJoin;
                        channelWrapper.onRemoteClientLeave += OnRemoteClientLeave;

                        channelWrapper.onRemoteUpstreamConnectionOpen += (ConnectionInfoWrapper connectionInfo) =>
                        {
                            VsLogger.LogWarning(kLogTag, $"SFU not implemented for remove server connection");
                        };

                        // Offers from the other process go to HandlePeerConnectionOffer. On a
                        // remote process the data connection is offered rather than accepted, so
                        // this path mainly serves the client and separate media connections.
                        channelWrapper.onPeerConnectionOffer += HandlePeerConnectionOffer;
                        // Started without being awaited, so the join callback returns at once and
                        // the 20-second check runs on its own.
                        this.TimeOutAfterDelayIfOtherEndOfConnectionHasNotJoinedAsync();
                        InvokeEventCallback(
                            EErrorCode.Success,
                            ENotificationType.WebRtcConnectAPI,
                            eventObject: null,
                            callbackRequestId: requestId);
                        VsLogger.LogDebug(kLogTag, "Connected successfully");
                    }
                    else
                    {
                        InvokeEventCallback(
                            EErrorCode.WebRtcInternalError,
                            ENotificationType.WebRtcConnectAPI,
                            new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.CouldNotJoinLiveSwitchChannel),
                            callbackRequestId: requestId);
                        VsLogger.LogError(kLogTag, "Connect Remote failed");
                    }
                });

            return EErrorCode.RequestQueued;
        }

        EErrorCode IWebRtcAPI.Disconnect(int requestId)
        {
            // A caller-initiated disconnect raises WebRtcDisconnected and then WebRtcDisconnectAPI
            // with this requestId, both once leaving the channel finishes.
            return Disconnect(requestId, wasAutomatic: false, connectionFailureInfo: null);
        }

        /// <summary>
        /// Shared by the API and by every automatic path: state changes, send failures, the join
        /// timeout and a peer leaving. Only the call that gets the non-null channel raises events,
        /// and it returns RequestQueued. Later calls return NotConnected, and an exception returns
        /// WebRtcInternalError.
        /// </summary>
        private EErrorCode Disconnect(int requestId, bool wasAutomatic, ConnectionFailureInfo connectionFailureInfo)
        {
            try
            {
                // Clearing the field atomically first makes every loop and callback that checks
                // channelWrapper stop, and ensures only one caller gets a non-null wrapper to
                // leave with, so overlapping automatic disconnects leave the channel once.
                var localChannelWrapper = Interlocked.Exchange(ref channelWrapper, null);

                foreach (var threadInfo in processTypeToSendMessageThreadInfoMap.Values)
                {
                    // Setting the event wakes a thread blocked in WaitOne so it can see the null
                    // channelWrapper and exit; waiting is capped at 1 second per thread.
                    threadInfo.resetEvent.Set();
                    if (!threadInfo.thread.Join(millisecondsTimeout: 1000))
                    {
                        VsLogger.LogError(kLogTag, "Send message thread did not terminate properly");
                    }
                }

                // Thread entries are dropped even if a thread did not stop within its second.
                // Messages still queued are discarded with them, and no WebRtcMessageSentAPI is
                // raised for those messages.
                processTypeToSendMessageThreadInfoMap.Clear();
                // A later Connect starts with no data connection and no client connected to.
                processTypeToBinaryAndStringConnectionMap.Clear();
                clientInfoConnectedTo = null;
                
                #region Prevent concurrency issue on disconnect from channel (for a clean teardown of timers)
                try
                {
                    // Timers are disposed and removed, so frames after a reconnect start new ones;
                    // a timer callback that already started can still remove its own entry.
                    foreach (var pair in monitorIndexToTimerForTargetBitrateCalculation)
                    {
                        pair.Value.Dispose();
                    }
                    monitorIndexToTimerForTargetBitrateCalculation.Clear();
                } catch {}
                #endregion
                
                if (localChannelWrapper != null)
                {
                    // The channel is left asynchronously. The success value passed to onFinished
                    // is not checked, so WebRtcDisconnected is reported as Success in every case,
                    // carrying the failure info given to this call (null for manual disconnects).
                    LiveSwitchManager.LeaveChannelWithAutomaticGatewayUnregistration(
                        localChannelWrapper,
                        onFinished: success =>
                        {
                            // The disconnect result is always reported with request id 0; the
                            // caller's request id is only echoed through WebRtcDisconnectAPI, and
                            // only for manual disconnects.
                            InvokeEventCallback(EErrorCode.Success,
                                ENotificationType.WebRtcDisconnected,
                                connectionFailureInfo,
                                callbackRequestId: 0);
                            if (!wasAutomatic)
                            {
                                InvokeEventCallback(EErrorCode.Success,
                                    ENotificationType.WebRtcDisconnectAPI,
                                    null,
                                    callbackRequestId: requestId);
                            }

                            VsLogger.LogDebug(kLogTag, "Disconnected successfully");
                        });
                    return EErrorCode.RequestQueued;
                }
                else
                {
                    VsLogger.LogDebug(kLogTag, "Cannot disconnect if clientServerConnection is null");
                    return EErrorCode.NotConnected;
                }
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(kLogTag, "Disconnect failed", e);
                return EErrorCode.WebRtcInternalError;
            }
        }

        /// <summary>
        /// Sends a message to the remote/client. This will invoke MessageReceivedDelegate on the recepient & return 
        /// a Success on the caller. The int is the request_id that the Caller wants to return with when this message 
        /// is delivered.  This will get sent back on a WebRtcMessageSentAPI
        /// </summary>
        /// <returns>[RequestQueued] if the message was queued, [NotConnected] before joining, [WebRtcInternalError] otherwise</returns>
        EErrorCode IWebRtcAPI.SendMessage(
            ELiveSwitchClientProcessType processToSendTo,
            Messages.EMessageType messageType,
            int requestIdToDeliver,
            string jsonString, 
            ArraySegment<byte> binaryData,
            bool fLogMessage,
            string logString,
            int requestId,
            EMessagePriority priority)
        {
            // Frequent message types are left out of this log even when fLogMessage is set.
            // fLogMessage still controls the success log written by the send thread.
            if (fLogMessage &&
                messageType != Messages.EMessageType.SendActionRequest &&
                messageType != Messages.EMessageType.StreamAgreementResponse &&
                messageType != Messages.EMessageType.ClientMetrics &&
                messageType != Messages.EMessageType.StreamAssetDownloadProgressSegment &&
                messageType != Messages.EMessageType.StreamAssetDownloadProgressOverall &&
                messageType != Messages.EMessageType.FoundActionableObject)
            {
                VsLogger.LogDebug(kLogTag, $"Sending message: messageType: {messageType} {logString ?? ""}");
                System.Console.WriteLine($"Sending message: messageType: {messageType.ToString()} {logString ?? ""}");
            }

            EErrorCode errorCode;

            // Checked before serializing, so no writer is taken from the pool and nothing is
            // queued when no channel is joined.
            if (channelWrapper == null)
            {
                return EErrorCode.NotConnected;
            }
            else
            {
                try
                {
                    // Writers are pooled and reused; the pooled stream keeps its old capacity and
                    // contents, so only bytes up to Position are meaningful and the send uses
                    // Position as the length rather than the stream length.
                    if (!sendMessageBinaryWriterPool.TryDequeue(out var binaryWriter))
                    {
                        // 10000 bytes is only the starting capacity. The MemoryStream grows for
                        // larger messages, and a pooled writer keeps its grown buffer for later
                        // reuse.
                        binaryWriter = new BinaryWriter(new MemoryStream(10000));
                    }

                    var memoryStream = (MemoryStream)binaryWriter.BaseStream;
                    // Resetting Position rather than the length is enough because the send reads
                    // exactly Position bytes from GetBuffer().
                    memoryStream.Position = 0;

                    // messageType
                    binaryWriter.Write((int)messageType);

                    // requestId
                    binaryWriter.Write(requestIdToDeliver);

                    // string length (unused)
                    binaryWriter.Write(0);

                    // jsonBytes
                    var jsonBytes = !String.IsNullOrEmpty(jsonString) ? Encoding.UTF8.GetBytes(jsonString) : null;
                    // Wire format, as little-endian int32 fields: messageType, requestId, an
                    // unused string length written as 0, the json length, the UTF-8 json bytes,
                    // the binary length, and the binary bytes. Example: no json and 3 binary bytes
                    // give 5*4 + 3 = 23 bytes. An empty or null jsonString writes length 0.
                    // OnDataChannelMessageReceived reads this same layout.
                    binaryWriter.Write(jsonBytes != null ? jsonBytes.Length : 0);
                    if (jsonBytes != null)
                    {
                        binaryWriter.Write(jsonBytes);
                    }

                    // binaryData.Count
                    binaryWriter.Write(binaryData.Count);
                    // A default ArraySegment has a null Array and Count 0, so the count written
                    // above is 0 and nothing follows it.
                    if (binaryData.Array != null)
                    {
                        binaryWriter.Write(binaryData.Array, binaryData.Offset, binaryData.Count);
                    }

                    // One send thread per destination process, created lazily on the first
                    // message; Disconnect joins and clears them all, so the next message after
                    // reconnecting starts a fresh thread.
                    var threadInfo = processTypeToSendMessageThreadInfoMap.GetOrAdd(
                        processToSendTo,
                        (ELiveSwitchClientProcessType processType) =>
                        {
                            return CreateSendMessageThread(processType);
                        });

                    ConcurrentQueue<SendMessageThread.EnqueuedMessageInfo> queue;
                    switch (priority)
                    {
                        case EMessagePriority.Low: queue = threadInfo.lowPriorityQueue; break;
                        case EMessagePriority.Medium: queue = threadInfo.mediumPriorityQueue; break;
                        case EMessagePriority.High: queue = threadInfo.highPriorityQueue; break;
                        default: 
                            queue = threadInfo.highPriorityQueue;
                            VsLogger.LogError(kLogTag, $"Unhandled priority: {priority}");
                            break;
                    }
                    queue.Enqueue(new SendMessageThread.EnqueuedMessageInfo(
                        binaryWriter,
                        requestId,
                        fLogMessage,
                        logString));
                    // Wakes the send thread; the thread resets the event before draining, so a Set
                    // that arrives during draining is not lost.
                    threadInfo.resetEvent.Set();

                    // RequestQueued means only that the bytes are queued. The delivery result is
                    // reported later, per requestId, through WebRtcMessageSentAPI.
                    errorCode = EErrorCode.RequestQueued;

                    // Counts attempts only when the data connection already exists; messages
                    // queued before it opens are still sent later but not counted here.
                    if (processTypeToBinaryAndStringConnectionMap.TryGetValue(processToSendTo, out var connectionWrapper))
                    {
                        var connectionBytesAndFramesCounter = GetByteAndFrameCounterForConnection(connectionWrapper);
                        connectionBytesAndFramesCounter.data.txFramesAttempted++;
                    }
                }
                catch (Exception e)
                {
                    // Any exception while serializing or queuing ends the whole session, not just
                    // this message.
                    errorCode = EErrorCode.WebRtcInternalError;
                    VsLogger.LogErrorException(kLogTag, "Could not write data to message", e);
                    if (channelWrapper != null)
                    {
                        Disconnect(requestId: 0, wasAutomatic: true, new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.ErrorSendingMessage));
                    }
                }
            }

            return errorCode;
        }

        /// <summary>
        /// Try to run data sending on a thread, so that a slow send won't prevent the main Unity thread from continuing.
        /// </summary>
        private SendMessageThread CreateSendMessageThread(ELiveSwitchClientProcessType processType)
        {
            // Caps how many sends may be in flight at once on the data channel: 1000 on the
            // client, 30 on the remote. When the cap is reached the thread stops dequeuing until
            // completion callbacks decrement the count and set the event again.
            var maxMessagesToWaitForCompletion = CurrentProcessType == ELiveSwitchClientProcessType.Client ? 1000 : 30;
            // Captured by the thread's closure and used only to throttle the backlog log below.
            DateTimeOffset timeLastLoggedWaitingAndQueuedCount = DateTimeOffset.UtcNow;

            SendMessageThread threadInfo = new SendMessageThread();
            // Created without setting IsBackground, so it is a foreground thread. It keeps running
            // until it sees channelWrapper cleared.
            threadInfo.thread = new Thread(
                start: () =>
                {
                    // The thread exits once channelWrapper is cleared by Disconnect; Disconnect
                    // sets the event so a thread blocked in WaitOne can observe this.
                    while (channelWrapper != null)
                    {
                        ConnectionWrapper connectionWrapper = null;
                        // Polls every 100 ms until a data connection with this process type is
                        // registered by OnDataStreamWithProcessOpened; messages keep accumulating
                        // in the queues meanwhile.
                        while (channelWrapper != null && 
                            !processTypeToBinaryAndStringConnectionMap.TryGetValue(processType, out connectionWrapper))
                        {
                            // Logged on every 100 ms poll for as long as the connection is
                            // missing.
                            VsLogger.LogDebug(kLogTag, $"waiting for binary connection with process {processType}");
                            // Wait a long enough time for the connection to potentially open, without making this thread
                            // sort of a busy loop
                            Thread.Sleep(TimeSpan.FromMilliseconds(100));
                        }

                        // Wait until some messages are in the queue
                        threadInfo.resetEvent.WaitOne();
                        // Reset happens before draining so any Set from an enqueue or completion
                        // during the drain causes another pass.
                        threadInfo.resetEvent.Reset();

                        // Example on a remote process: with 30 sends unconfirmed, the loop stops
                        // even while the queues still hold messages. The outer loop then blocks on
                        // the event until a completion decrements the count and sets the event
                        // again.
                        while (channelWrapper != null &&
                            Interlocked.Read(ref threadInfo.messagesWaitingToFinishSending) < maxMessagesToWaitForCompletion)
                        {
                            SendMessageThread.EnqueuedMessageInfo messageToSend;
                            // Strict priority: all high messages go before any medium, and medium
                            // before low, so a steady stream of high-priority traffic can hold
                            // back lower queues indefinitely.
                            if (!threadInfo.highPriorityQueue.TryDequeue(out messageToSend) &&
                                !threadInfo.mediumPriorityQueue.TryDequeue(out messageToSend) &&
                                !threadInfo.lowPriorityQueue.TryDequeue(out messageToSend))
                            {
                                break;
                            }

                            // Incremented before the send and decremented in its completion
                            // callback, so the value counts sends started but not yet confirmed.
                            Interlocked.Increment(ref threadInfo.messagesWaitingToFinishSending);
                            try
                            {
                                var memoryStream = messageToSend.binaryWriter.BaseStream as MemoryStream;
                                // The buffer is wrapped, not copied, so the writer must not be
                                // returned to the pool until the completion callback below runs.
                                connectionWrapper.SendBytesToDataChannel(
                                    "D", 
                                    DataBuffer.Wrap(memoryStream.GetBuffer(), index: 0, length: (int)memoryStream.Position), 
                                    (bool success) =>
                                    {
                                        // Reports the result as WebRtcMessageSentAPI with the
                                        // message's own requestId. A failed send also ends the
                                        // session, and its error is reported before the disconnect
                                        // starts.
                                        if (success)
                                        {
                                            if (messageToSend.fLogMessage)
                                            {
                                                VsLogger.LogDebug(kLogTag, "Data message sent:  " + (messageToSend.logString ?? ""));
                                            }
                                            InvokeEventCallback(
                                                EErrorCode.Success,
                                                ENotificationType.WebRtcMessageSentAPI,
                                                eventObject: null,
                                                callbackRequestId: messageToSend.requestId);
                                        }
                                        else
                                        {
                                            VsLogger.LogError(kLogTag, "Error sending data message - closing connection");
                                            InvokeEventCallback(
                                                EErrorCode.WebRtcInternalError,
                                                ENotificationType.WebRtcMessageSentAPI,
                                                eventObject: null,
                                                callbackRequestId: messageToSend.requestId);
                                            if (channelWrapper != null)
                                            {
                                                Disconnect(requestId: 0, wasAutomatic: true, new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.ErrorSendingMessage));
                                            }
                                        }

                                        // Reuse the writer to prevent garbage collection
                                        if (sendMessageBinaryWriterPool.Count < 10)
                                        {
                                            sendMessageBinaryWriterPool.Enqueue(messageToSend.binaryWriter);
                                        }
                                        else
                                        {
                                            messageToSend.binaryWriter.Close();
                                        }
                                        // Decremented only after the writer is pooled or closed,
                                        // so the freed slot is reused only once the buffer is no
                                        // longer referenced by this message.
                                        Interlocked.Decrement(ref threadInfo.messagesWaitingToFinishSending);
                                        // Sets the event so the thread resumes dequeuing after
                                        // being stopped at the in-flight cap.
                                        threadInfo.resetEvent.Set();
                                    });
                            }
                            catch (Exception exception)
                            {
                                // An exception thrown by the send call itself ends the session.
                                // The inner loop then stops, because Disconnect clears
                                // channelWrapper.
                                VsLogger.LogErrorException(kLogTag, "connection.SendBytesToDataChannel failed", exception);
                                if (channelWrapper != null)
                                {
                                    Disconnect(requestId: 0, wasAutomatic: true, new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.ErrorSendingMessage));
                                }
                            }
                        }

                        // This log line is useful to check for stalls in the thread (can indicate a problem with LiveSwitch)
                        var totalMessagesQueued = 
                            threadInfo.highPriorityQueue.Count +
                            threadInfo.mediumPriorityQueue.Count +
                            threadInfo.lowPriorityQueue.Count;
                        // Logs at most once every 3 seconds, and only when the backlog exceeds the
                        // in-flight cap.
                        if (totalMessagesQueued > maxMessagesToWaitForCompletion)
                        {
                            // Example: a steady backlog of 1500 messages on the client, where the
                            // cap is 1000, logs once and then again only after more than 3 seconds
                            // have passed.
                            if ((DateTimeOffset.UtcNow - timeLastLoggedWaitingAndQueuedCount).TotalSeconds > 3)
                            {
                                timeLastLoggedWaitingAndQueuedCount = DateTimeOffset.UtcNow;
                                VsLogger.LogDebug(kLogTag, $"Send thread is waiting for {maxMessagesToWaitForCompletion} messages to send, with {totalMessagesQueued} messages in the queue");
                            }
                        }
                    }
                });

            // Started at once. If the data connection does not exist yet, the thread polls until
            // it appears or until disconnect, while messages collect in the queues.
            threadInfo.thread.Start();
            return threadInfo;
        }

        /// <summary>
        /// Specifies the Format for Local VideoSource.
        /// </summary>
        EErrorCode IWebRtcAPI.SetVideoFormat(int channel, int width, int height, EImageEncoding imageEncoding, EPixelFormat pixelFormat, int pixelSize, int requestId)
        {
            return EErrorCode.NotImplemented; // unused
        }

        /// <summary>
        /// Counts a video frame that was not ready to be sent.
        /// </summary>
        void IWebRtcAPI.VideoDataEmptyFrame(uint displayIndex, bool isPrimaryMonitor)
        {
            try
            {
                if (channelWrapper != null)
                {
                    // Only counts a frame; nothing is sent. The primary monitor's count goes to
                    // the client data connection. Other monitors count on the peer connection
                    // whose enabled RemoteServerLocalMedia has this MonitorId. If nothing matches,
                    // the frame is not counted anywhere.
                    if (kPrototypeCombinedVideoAudioDataStream &&
                        isPrimaryMonitor)
                    {
                        if (processTypeToBinaryAndStringConnectionMap.TryGetValue(ELiveSwitchClientProcessType.Client, out var connection))
                        {
                            var byteAndFrameCounter = GetByteAndFrameCounterForConnection(connection);
                            byteAndFrameCounter.videoRaw.txFramesNotReady++;
                        }
                    }
                    else
                    {
                        var peerConnectionToSendVideoFrame = channelWrapper.PeerToPeerConnections.Keys.FirstOrDefault(
                            (ConnectionWrapper connection) =>
                            {
                                if (connection.FMConnection.VideoStream != null)
                                {
                                    if (connection.FMConnection.VideoStream.LocalMedia is RemoteServerLocalMedia remoteServerLocalMedia)
                                    {
                                        if (!remoteServerLocalMedia.VideoDisabled)
                                        {
                                            return remoteServerLocalMedia.MonitorId == displayIndex;
                                        }
                                    }
                                }
                                return false;
                            });

                        if (peerConnectionToSendVideoFrame != null)
                        {
                            var byteAndFrameCounter = GetByteAndFrameCounterForConnection(peerConnectionToSendVideoFrame);
                            byteAndFrameCounter.videoRaw.txFramesNotReady++;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "VideoDataEmptyFrame failed", exception);
            }
        }

        /// <summary>
        /// Entry point for one captured or pre-encoded frame of one monitor. The primary monitor
        /// goes to the combined connection's video source. Other monitors go to their own
        /// connection, to media still awaiting its connection, or to new media whose offer goes to
        /// clientInfoConnectedTo. Unless an exception occurs first, every frame received while
        /// connected also restarts that monitor's 2-second timer.
        /// </summary>
        void IWebRtcAPI.VideoData(uint displayIndex, IntPtr dataPtr, int dataLength, int width, int height, bool isPrimaryMonitor)
        {
            try
            {
                if (channelWrapper != null)
                {
                    // Uses dataPtr, dataLength, width and height from the enclosing call. Passing
                    // a null connectionWrapper skips the metrics, as happens for media still
                    // waiting for its connection.
                    void FrameGenerated(RemoteServerLocalMedia remoteServerLocalMedia, ConnectionWrapper connectionWrapper)
                    {
                        if (videoAlreadyEncoded)
                        {
                            EncodedVideoPassthroughVideoSource encodedVideoFormatVideoSource =
                                remoteServerLocalMedia.VideoSource as EncodedVideoPassthroughVideoSource;
                            encodedVideoFormatVideoSource.HandleFrame(dataPtr, dataLength, width, height);
                        }
                        else
                        {
                            FrameVideoSource frameVideoSource = remoteServerLocalMedia.VideoSource as FrameVideoSource;
                            frameVideoSource.HandleFrame(dataPtr, dataLength, width, height);
                        }
                        if (connectionWrapper != null)
                        {
                            var connectionBytesAndFramesCounter = GetByteAndFrameCounterForConnection(connectionWrapper);
                            connectionBytesAndFramesCounter.videoRaw.txFramesAttempted++;
                            connectionBytesAndFramesCounter.videoRaw.txFrames++;
                            // With passthrough the raw size is estimated as width*height*4 bytes,
                            // e.g. 1920x1080 gives 8,294,400, not the encoded dataLength.
                            connectionBytesAndFramesCounter.videoRaw.txBytes += (ulong)(videoAlreadyEncoded ? width * height * 4 : dataLength);
                        }
                    }

                    if (kPrototypeCombinedVideoAudioDataStream &&
                        isPrimaryMonitor)
                    {
                        // Primary frames need the client data connection. Before it opens they are
                        // dropped with an error log, and no new connection is started for them.
                        if (processTypeToBinaryAndStringConnectionMap.TryGetValue(ELiveSwitchClientProcessType.Client, out var connection))
                        {
                            FrameGenerated((RemoteServerLocalMedia)connection.FMConnection.VideoStream.LocalMedia, connection);
                        }
                        else
                        {
                            VsLogger.LogError(kLogTag, $"VideoData() failed with no combined video/audio/binary connection.");
                        }
                    }
                    else
                    {
                        // The first connection whose enabled RemoteServerLocalMedia carries this
                        // monitor index is used. Media with video disabled, and
                        // non-RemoteServerLocalMedia media, are skipped.
                        var peerConnectionToSendVideoFrame = channelWrapper.PeerToPeerConnections.Keys.FirstOrDefault((ConnectionWrapper connection) =>
                        {
                            if (connection.FMConnection.VideoStream != null)
                            {
                                if (connection.FMConnection.VideoStream.LocalMedia is RemoteServerLocalMedia remoteServerLocalMedia)
                                {
                                    if (!remoteServerLocalMedia.VideoDisabled)
                                    {
                                        return remoteServerLocalMedia.MonitorId == displayIndex;
                                    }
                                }
                            }
                            return false;
                        });

                        if (peerConnectionToSendVideoFrame != null)
                        {
                            FrameGenerated((RemoteServerLocalMedia)peerConnectionToSendVideoFrame.FMConnection.VideoStream.LocalMedia, peerConnectionToSendVideoFrame);
                        }
                        else if (monitorIndicesWaitingForConnection.TryGetValue(displayIndex, out var remoteServerLocalMedia))
                        {
                            FrameGenerated(remoteServerLocalMedia, null);
                        }
                        else if (clientInfoConnectedTo != null)
                        {
                            // New per-monitor media are created with
                            // kMaximumVideoBitrateWithAdaptiveBitrate as their bitrate argument,
                            // and with a key-frame callback that reports this monitor's index and
                            // primary flag.
                            var newRemoteServerLocalMedia = new RemoteServerLocalMedia(
                                dataType: ELiveSwitchConnectionDataType.Video,
                                preferredVideoCodec,
                                this.videoAlreadyEncoded,
                                onKeyFrameRequested: () => { RequestKeyFrame(isPrimaryMonitor, displayIndex); },
                                audioSampleFrequency: 0, audioChannelCount: 0, audioUseMusicSignal: false, audioTargetBitrateKbps: null,
                                displayIndex,
                                kMaximumVideoBitrateWithAdaptiveBitrate,
                                vpxEncoderMinQuantizer,
                                null);
                            // Registered before the offer is sent so later frames for this monitor
                            // reuse this media instead of sending another offer; the entry is
                            // removed when the offer finishes, whether it succeeded or not.
                            monitorIndicesWaitingForConnection[displayIndex] = newRemoteServerLocalMedia;
                            this.SendPeerConnectionOfferForLocalMedia(
                                clientInfo: clientInfoConnectedTo, 
                                localMedia: newRemoteServerLocalMedia,
                                onFinished: (success, newConnection) =>
                                {
                                    // Removed first, so that a later frame either finds the new
                                    // connection or, after a failure, creates fresh media and
                                    // sends a new offer.
                                    monitorIndicesWaitingForConnection.TryRemove(displayIndex, out RemoteServerLocalMedia removedMedia);
                                    if (success)
                                    {
                                        // Updates the target bitrates of all active video encoders now, since another new active one was just created
                                        UpdateTargetBitrateOfVideoEncoders();
                                    }
                                },
                                isPrimaryMonitor: isPrimaryMonitor,
                                videoCodec: newRemoteServerLocalMedia.VideoCodec);

                            // The first frame is fed into the media before the connection exists,
                            // and the byte/frame counters are skipped because no connection is
                            // passed.
                            FrameGenerated(newRemoteServerLocalMedia, null);
                        }
                        else
                        {
                            VsLogger.LogError(kLogTag, $"VideoData() failed with no client process to send to");
                        }
                    }

                    // Restart timer for this monitor - when it elapses the target bitrates will be recalculated
                    bool newTimerAdded = false;
                    // A timer per monitor, restarted on every frame to fire 2 seconds after the
                    // last one. When it fires it removes itself, shrinking the active monitor
                    // count, and recomputes bitrates; a new monitor adding a timer also triggers a
                    // recompute.
                    var timer = monitorIndexToTimerForTargetBitrateCalculation.GetOrAdd(displayIndex, index =>
                    {
                        // Constructed with only a callback, so its due time is infinite and it
                        // does not fire until Change arms it below.
                        var addedTimer = new Timer(
                            delegate (object state) 
                            {
                                // Only the callback that actually removes the entry recomputes the
                                // bitrates. A timer that Disconnect already cleared and disposed
                                // finds nothing to remove and does nothing.
                                if(monitorIndexToTimerForTargetBitrateCalculation.TryRemove(displayIndex, out Timer removedTimer))
                                {
                                    removedTimer.Dispose();
                                    if (this.channelWrapper != null)
                                    {
                                        VsLogger.LogDebug(kLogTag,
                                            $"Went 2 seconds without receiving a frame for monitor {displayIndex}, recalculating target bitrates for video");
                                        this.UpdateTargetBitrateOfVideoEncoders();
                                    }
                                }
                            });
                        newTimerAdded = true;
                        return addedTimer;
                    });
                    // Note: Target bitrates always changed the first time a frame isn't received
                    timer.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
                    if (newTimerAdded)
                    {
                        // Runs after the timer is stored, so the recompute counts the new monitor.
                        // Example: a second monitor starts, the count becomes 2, and each stream
                        // gets half the total, capped per encoder.
                        this.UpdateTargetBitrateOfVideoEncoders();
                    }
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "Could not send video data", exception);
            }
        }

        /// <summary>
        /// Uses the same lookup as VideoData but never creates media or sends offers. It returns
        /// false, with Unknown, when not connected, when no matching connection exists, or when an
        /// exception is caught.
        /// </summary>
        bool IWebRtcAPI.TryGetVideoCodecForDisplay(uint displayIndex, bool isPrimaryMonitor, out EVideoCodec videoCodec)
        {
            videoCodec = EVideoCodec.Unknown;
            try
            {
                if (channelWrapper != null)
                {
                    if (kPrototypeCombinedVideoAudioDataStream &&
                        isPrimaryMonitor)
                    {
                        if (processTypeToBinaryAndStringConnectionMap.TryGetValue(ELiveSwitchClientProcessType.Client, out var connection))
                        {
                            videoCodec = (connection.FMConnection.VideoStream.LocalMedia as RemoteServerLocalMedia).VideoCodec;
                            return true;
                        }
                    }
                    else
                    {
                        var peerConnectionToSendVideoFrame = channelWrapper.PeerToPeerConnections.Keys.FirstOrDefault((ConnectionWrapper connection) =>
                        {
                            if (connection.FMConnection.VideoStream != null)
                            {
                                if (connection.FMConnection.VideoStream.LocalMedia is RemoteServerLocalMedia remoteServerLocalMedia)
                                {
                                    if (!remoteServerLocalMedia.VideoDisabled)
                                    {
                                        return remoteServerLocalMedia.MonitorId == displayIndex;
                                    }
                                }
                            }
                            return false;
                        });

                        if (peerConnectionToSendVideoFrame != null)
                        {
                            videoCodec = (peerConnectionToSendVideoFrame.FMConnection.VideoStream.LocalMedia as RemoteServerLocalMedia).VideoCodec;
                            return true;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "TryGetVideoCodecForDisplay failed", exception);
            }
            return false;
        }

        void IWebRtcAPI.EncodeAndSendAudioData(IntPtr dataPtr, int dataLength, int sampleFrequency, int channels)
        {
            try
            {
                if (channelWrapper != null)
                {
                    // With the combined stream, audio goes only to the client data connection's
                    // audio source and is dropped until that connection exists. The separate audio
                    // connection below is used only when the combined flag is false.
                    if (kPrototypeCombinedVideoAudioDataStream)
                    {
                        if (processTypeToBinaryAndStringConnectionMap.TryGetValue(ELiveSwitchClientProcessType.Client, out var connection))
                        {
                            var deviceOutputAudioSource = connection.FMConnection.AudioStream.LocalMedia.AudioSource as DeviceOutputAudioSource;
                            deviceOutputAudioSource.HandleFrame(dataPtr, dataLength);

                            var connectionBytesAndFramesCounter = GetByteAndFrameCounterForConnection(connection);
                            connectionBytesAndFramesCounter.audioRaw.txFramesAttempted++;
                            connectionBytesAndFramesCounter.audioRaw.txFrames++;
                            connectionBytesAndFramesCounter.audioRaw.txBytes += (ulong)dataLength;
                        }
                    }
                    else
                    {

                        var peerConnectionToSendVideoFrame = channelWrapper.PeerToPeerConnections.Keys.FirstOrDefault((ConnectionWrapper connection) =>
                        {
                            if (connection.FMConnection.AudioStream != null)
                            {
                                if (connection.FMConnection.AudioStream.LocalMedia is RemoteServerLocalMedia remoteServerLocalMedia)
                                {
                                    return !remoteServerLocalMedia.AudioDisabled;
                                }
                            }
                            return false;
                        });

                        if (peerConnectionToSendVideoFrame != null)
                        {
                            var deviceOutputAudioSource = peerConnectionToSendVideoFrame.FMConnection.AudioStream.LocalMedia.AudioSource as DeviceOutputAudioSource;
                            deviceOutputAudioSource.HandleFrame(dataPtr, dataLength);

                            var connectionBytesAndFramesCounter = GetByteAndFrameCounterForConnection(peerConnectionToSendVideoFrame);
                            connectionBytesAndFramesCounter.audioRaw.txFramesAttempted++;
                            connectionBytesAndFramesCounter.audioRaw.txFrames++;
                            connectionBytesAndFramesCounter.audioRaw.txBytes += (ulong)dataLength;
                        }
                        else if (waitingForAudioConnection == false &&
                            clientInfoConnectedTo != null)
                        {
                            waitingForAudioConnection = true;

                            // Audio-only media takes the opus settings current at creation. It
                            // gets no monitor index, bitrate cap, quantizer or key-frame callback.
                            var newRemoteServerLocalMedia = new RemoteServerLocalMedia(
                                ELiveSwitchConnectionDataType.Audio,
                                EVideoCodec.Vp8,
                                false,
                                null,
                                sampleFrequency,
                                channels,
                                opusEncoderUseMusicSignal,
                                opusEncoderTargetBitrateKbps,
                                0,
                                null,
                                null,
                                null);
                            this.SendPeerConnectionOfferForLocalMedia(clientInfo: clientInfoConnectedTo, localMedia: newRemoteServerLocalMedia,
                                onFinished: (success, newConnection) =>
                                {
                                    // Cleared on success too. The connection lookup above then
                                    // finds the new connection for later frames.
                                    waitingForAudioConnection = false;
                                });
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "Could not send audio data", exception);
            }
        }

        /// <summary>
        /// Returns the local media used to send the avatar webcam to the remote. This is normally
        /// the combined connection's video, otherwise a dedicated AvatarWebcam connection opened on
        /// demand with VP8. It returns null when not connected, while that connection is pending,
        /// or when no user-mode remote is in the channel, so callers poll it.
        /// </summary>
        public AlbebexLocalMediaBase GetWebcamLocalMedia()
        {
            try
            {
                if (channelWrapper != null)
                {
                    bool skipSeparateWebcamConnection = true;
                    if (kPrototypeCombinedVideoAudioDataStream &&
                        processTypeToBinaryAndStringConnectionMap.TryGetValue(ELiveSwitchClientProcessType.RemoteServerWindowsUserMode, out var connection))
                    {
                        // The combined connection's video is reused for the webcam unless it uses
                        // H.264/HEVC and the far side reported it could not create its decoders;
                        // then a separate VP8 webcam connection is opened.
                        if (connection.Tag != null &&
                            ((connection.Tag.VideoCodec != EVideoCodec.H264 && connection.Tag.VideoCodec != EVideoCodec.H265) ||
                                connection.Tag.CouldNotCreateNvidiaDecodersForVirtualWebcam == false))
                        {
                            // Examples: a Vp8 tag reuses this media, and an H264 tag with decoders
                            // created reuses it too. H264 with
                            // CouldNotCreateNvidiaDecodersForVirtualWebcam set to true falls
                            // through to a separate connection, and so does a null Tag.
                            return connection.FMConnection.VideoStream.LocalMedia as AlbebexLocalMediaBase;
                        }

                        // The remote needs a new video stream for the webcam if it could not create nvidia decoders
                        skipSeparateWebcamConnection = false;
                    }

                    if (!kPrototypeCombinedVideoAudioDataStream ||
                        !skipSeparateWebcamConnection)
                    {
                        var existingPeerConnectionForVideo = channelWrapper.PeerToPeerConnections.Keys.FirstOrDefault((ConnectionWrapper peerConnection) =>
                        {
                            if (peerConnection.FMConnection.VideoStream != null)
                            {
                                if (peerConnection.FMConnection.VideoStream.LocalMedia is AlbebexLocalMediaBase albebexConnectionMedia)
                                {
                                    return albebexConnectionMedia.DataType == ELiveSwitchConnectionDataType.AvatarWebcam;
                                }
                            }
                            return false;
                        });

                        if (existingPeerConnectionForVideo != null)
                        {
                            return existingPeerConnectionForVideo.FMConnection.VideoStream.LocalMedia as AlbebexLocalMediaBase;
                        }
                        else if (waitingForWebcamConnection == false)
                        {
                            // The webcam offer goes to the first user-mode remote found in the
                            // channel, not to clientInfoConnectedTo.
                            var clientForWebcam = channelWrapper.RemoteClientInfos.Keys.FirstOrDefault(
                                (ClientInfoWrapper clientAlreadyInChannel) =>
                                {
                                    return clientAlreadyInChannel.Tag.ProcessType == ELiveSwitchClientProcessType.RemoteServerWindowsUserMode;
                                });
                            if (clientForWebcam != null)
                            {
                                waitingForWebcamConnection = true;
                                var newRemoteClientLocalMedia = localMediaCreator.Invoke(
                                    ELiveSwitchConnectionDataType.AvatarWebcam,
                                    EVideoCodec.Vp8);

                                this.SendPeerConnectionOfferForLocalMedia(
                                    clientInfo: clientForWebcam,
                                    localMedia: newRemoteClientLocalMedia,
                                    onFinished: (success, newConnection) =>
                                    {
                                        waitingForWebcamConnection = false;
                                    });
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "Could not send video data", exception);
            }

            // Returns null while a separate webcam connection is still being negotiated, so
            // callers must retry.
            return null;
        }

        void IWebRtcAPI.ConfigureVideoEncoders(int targetTotalBitrateKbps)
        {
            // Accepted values take effect at once through UpdateTargetBitrateOfVideoEncoders,
            // which still caps them by candidate type and per-encoder limit. For example, 20000 on
            // a relay yields at most 3500 kbps in total.
            VsLogger.LogInformation(kLogTag, $"ConfigureVp8Encoder().  Target Bitrate Kbps: {targetTotalBitrateKbps}");

            // Values outside 1000..20000 kbps are ignored and the previous total is kept.
            if (1000 <= targetTotalBitrateKbps &&
                targetTotalBitrateKbps <= 20000)
            {
                videoEncodersTargetTotalBitrateKbps = targetTotalBitrateKbps;
                UpdateTargetBitrateOfVideoEncoders();
            }
            else
            {
                VsLogger.LogWarning(kLogTag, $"ConfigureVp8Encoder passed bitrate of {targetTotalBitrateKbps} kbps");
            }
        }

        void IWebRtcAPI.ConfigureOpusEncoder(bool useMusicSignal, int? targetBitrateKbps)
        {
            // A null bitrate keeps the current value. Neither setting is pushed to existing
            // encoders here; they apply to audio media created afterwards.
            VsLogger.LogInformation(kLogTag, $"ConfigureOpusEncoder().  useMusicSignal: {useMusicSignal}, target Kbps: {targetBitrateKbps}");
            opusEncoderUseMusicSignal = useMusicSignal;
            if (targetBitrateKbps != null)
            {
                opusEncoderTargetBitrateKbps = targetBitrateKbps.Value;
            }
        }

        /// <summary>
        /// Without a channel it returns NotConnected, with only the summary fields filled and empty
        /// totals. Otherwise it sums per-connection snapshots: raw counts come from this class's
        /// counters, and encoded and data counts come from LiveSwitch stats. The caller is blocked
        /// while the stats are gathered.
        /// </summary>
        EErrorCode IWebRtcAPI.GetMetrics(out WebRtcMetrics metrics)
        {
            metrics = new WebRtcMetrics();
            metrics.collectTime = DateTimeOffset.Now;
            metrics.activeCandidateType = this.connectionActiveCandidateType;
            metrics.connectionStartTime = this.connectionStartTime;
            metrics.clientIPAddress = this.clientIPAddress;
            metrics.remoteIPAddress = this.remoteIPAddress;
            metrics.videoTargetBitrateKbps = this.videoEncodersTargetTotalBitrateKbps;
            metrics.audioTargetBitrateKbps = opusEncoderTargetBitrateKbps;
            var connectionsInfoList = new List<WebRtcMetrics.ConnectionInfo>();
            metrics.connectionsInfoList = connectionsInfoList;

            if (channelWrapper == null)
            {
                return EErrorCode.NotConnected;
            }

            try
            {
                // Only the current channel's peer-to-peer connections are counted. Counters kept
                // for connections from earlier sessions are not included in the totals.
                foreach (var connection in channelWrapper.PeerToPeerConnections.Keys)
                {
                    // Stats arrive asynchronously via Then; each connection's are waited for
                    // before the next, so the summing loop below sees them. A wait that fails or
                    // times out ends the loop, leaving the connections not yet read out of the
                    // totals.
                    connection.FMConnection.GetStats().Then(
                        (ConnectionStats stats) =>
                        {
                            try
                            {
                                var metricsConnectionInfo = GetByteAndFrameCounterForConnection(connection).ToMetricsConnectionInfo();
                                if (stats.VideoStream != null)
                                {
                                    if (stats.VideoStream.Receiver != null)
                                    {
                                        metricsConnectionInfo.videoEnc.rxBytes = (ulong)stats.VideoStream.Receiver.BytesReceived;
                                    }
                                    if (stats.VideoStream.Sender != null)
                                    {
                                        metricsConnectionInfo.videoEnc.txBytes = (ulong)stats.VideoStream.Sender.BytesSent;
                                    }
                                }
                                if (stats.AudioStream != null)
                                {
                                    if (stats.AudioStream.Receiver != null)
                                    {
                                        metricsConnectionInfo.audioEnc.rxBytes = (ulong)stats.AudioStream.Receiver.BytesReceived;
                                    }
                                    if (stats.AudioStream.Sender != null)
                                    {
                                        metricsConnectionInfo.audioEnc.txBytes = (ulong)stats.AudioStream.Sender.BytesSent;
                                    }
                                }
                                if (stats.DataStream != null)
                                {
                                    metricsConnectionInfo.data.rxBytes = (ulong)stats.DataStream.BytesReceived;
                                    metricsConnectionInfo.data.txBytes = (ulong)stats.DataStream.BytesSent;
                                    metricsConnectionInfo.data.rxFrames = (ulong)stats.DataStream.MessagesReceived;
                                    metricsConnectionInfo.data.txFrames = (ulong)stats.DataStream.MessagesSent;
                                }

                                // The Then callback may run on another thread, so additions to the
                                // list and the summing below share this lock.
                                lock (connectionsInfoList)
                                {
                                    connectionsInfoList.Add(metricsConnectionInfo);
                                }
                            }
                            catch (Exception exception)
                            {
                                VsLogger.LogErrorException(kLogTag, "Error reading stats", exception);
                            }
                        },
                        (Exception exception) =>
                        {
                            VsLogger.LogErrorException(kLogTag, "Could not get stats for connection", exception);
                        }).WaitForResult(kGetStatsTimeoutMilliseconds);
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "GetServerMetrics failed", exception);
            }

            // Add to the sums total
            lock (connectionsInfoList)
            {
                foreach (var item in connectionsInfoList)
                {
                    // Add returns the combined value, which is assigned back. Totals start from
                    // each field's initial value in a new WebRtcMetrics.
                    metrics.data = metrics.data.Add(item.data);
                    metrics.videoEnc = metrics.videoEnc.Add(item.videoEnc);
                    metrics.videoRaw = metrics.videoRaw.Add(item.videoRaw);
                    metrics.audioEnc = metrics.audioEnc.Add(item.audioEnc);
                    metrics.audioRaw = metrics.audioRaw.Add(item.audioRaw);
                }
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Parses the layout written by SendMessage and hands the segments to
        /// messageReceivedCallback on the calling thread. Any read failure or empty buffer raises
        /// WebRtcDataStreamReadError with SocketReadError; the session is not disconnected.
        /// </summary>
        private void OnDataChannelMessageReceived(LiveSwitch.ConnectionWrapper.DataChannelMessageReceivedArgsWrapper message)
        {
            if (message != null &&
                message.DataBuffer != null &&
                message.DataBuffer.Length > 0)
            {
                try
                {
                    // new MemoryStream(byte[]) exposes the whole array, so the positions below are
                    // absolute indices into Data. That is why each segment uses
                    // memoryStream.Position directly as its offset.
                    using (var memoryStream = new MemoryStream(message.DataBuffer.Data))
                    {
                        using (BinaryReader binaryReader = new BinaryReader(memoryStream))
                        {
                            // The DataBuffer may be a window into a larger array, so reading
                            // starts at its Index rather than 0; the ArraySegments below point
                            // into that same array and are only valid for the duration of the
                            // callback.
                            memoryStream.Position = message.DataBuffer.Index;
                            Messages.EMessageType messageType = (Messages.EMessageType)binaryReader.ReadInt32();
                            int requestId = binaryReader.ReadInt32();
                            {
                                int jsonStringLength = binaryReader.ReadInt32();
                                // Skips the unused string field by its length; senders always
                                // write 0 here.
                                memoryStream.Position += jsonStringLength;
                            }

                            ArraySegment<byte> jsonData = default;
                            {
                                int jsonDataLength = binaryReader.ReadInt32();
                                // A length that runs past the end of the underlying array makes
                                // the ArraySegment constructor throw, and this is reported as a
                                // read error.
                                if (jsonDataLength > 0)
                                {
                                    jsonData = new ArraySegment<byte>(message.DataBuffer.Data, (int)memoryStream.Position, jsonDataLength);
                                    memoryStream.Position += jsonDataLength;
                                }
                            }

                            ArraySegment<byte> binaryData = default;
                            {
                                int binaryDataLength = binaryReader.ReadInt32();
                                if (binaryDataLength > 0)
                                {
                                    binaryData = new ArraySegment<byte>(message.DataBuffer.Data, (int)memoryStream.Position, binaryDataLength);
                                    memoryStream.Position += binaryDataLength;
                                }
                            }

                            // jsonData and binaryData are default (null array) when their length
                            // is 0, so the receiver must check Array before use.
                            messageReceivedCallback.Invoke(callerCallbackId, messageType, requestId, jsonData, binaryData);
                        }
                    }
                }
                catch (Exception exception)
                {
                    VsLogger.LogErrorException(kLogTag, "Could not read data from message", exception);
                    eventCallback.Invoke(
                        EErrorCode.SocketReadError,
                        ENotificationType.WebRtcDataStreamReadError,
                        null,
                        callerCallbackId,
                        0);
                }
            }
            else
            {
                VsLogger.LogError(kLogTag,
                    $"Received empty message - message: {(message == null ? "null" : "valid")}, dataBuffer: {(message == null || message.DataBuffer == null ? "null" : "valid")}, dataBuffer.Length: {(message != null && message.DataBuffer != null ? message.DataBuffer.Length : 0)}");
                eventCallback.Invoke(
                    EErrorCode.SocketReadError,
                    ENotificationType.WebRtcDataStreamReadError,
                    null,
                    callerCallbackId,
                    0);
            }
        }

        // Remote client returns client registration and join channel token
        // 1) Local client and remote client sends a LS channel join
        // 2) Remote or Local client invokes LiveSwitchChannelStatus.SendPeerToPeerConnectionOffer.
        // 3) Remote client invokes AcceptPeerToPeerConnection if accepting connection from local client.
        // 4) Repeat process if needing to create more channels which is required for adaptive networking
        private void SendPeerConnectionOfferForLocalMedia(
            ClientInfoWrapper clientInfo, 
            AlbebexLocalMediaBase localMedia, 
            Action<bool, ConnectionWrapper> onFinished,
            bool isPrimaryMonitor = false,
            EVideoCodec videoCodec = EVideoCodec.Vp8)
        {
            // Used for per-monitor video, separate audio and webcam connections. These carry no
            // data channel and no remote media. If sending throws, onFinished gets (false, null);
            // otherwise it gets the channel's own result after any local start.
            try
            {
                // Captured once so a Disconnect that clears the field mid-call cannot change which
                // channel receives the offer; if the field is already null this throws and
                // onFinished reports failure.
                var capturedChannel = channelWrapper;
                capturedChannel.SendPeerToPeerConnectionOffer(
                    clientInfo,
                    new ChannelWrapper.CreateConnectionMediaArgs(
                        localMedia,
                        remoteMedia: null,
                        dataChannelLabels: null,
                        dataChannelMessageReceivedCallback: null,
                        new LiveSwitchConnectionTagData
                        {
                            DataType = localMedia.DataType,
                            MonitorDisplayIndex = (localMedia is RemoteServerLocalMedia media && !media.VideoDisabled) ? media.MonitorId : 0,
                            IsPrimaryMonitor = isPrimaryMonitor,
                            VideoCodec = videoCodec
                        },
            
                        // Audio is played as it arrives, without a jitter buffer.
                        disableAudioStreamJitterBuffering: true,
                        videoStreamNackConfigBufferSize: videoStreamNackConfigBufferLength,
                        destroyLocalMediaOnConnectionClose: true,
                        true),
                    onFinished: (bool connectionSuccess, ConnectionWrapper connectionWrapper) =>
                    {
                        if (connectionSuccess)
                        {
                            // Media start only on success. On success the connection's candidate
                            // type is also checked, which may trigger a bitrate recompute.
                            localMedia.Start();
                            CheckConnectionActiveCandidatePair(connectionWrapper);
                        }
                        onFinished?.Invoke(connectionSuccess, connectionWrapper);
                    });
            }
            catch (Exception exception)
            {
                onFinished?.Invoke(false, null);
                VsLogger.LogErrorException(kLogTag, "SendPeerConnectionOfferForLocalMedia failed", exception);
            }
        }

        /// <summary>
        /// Called on a remote process when a client joins, to open the data connection to it. In
        /// combined mode the same connection also carries 48 kHz stereo audio and video to the
        /// client and receives the client's media; otherwise it is data only.
        /// </summary>
        private void SendPeerConnectionOfferForBinaryData(ClientInfoWrapper clientInfo)
        {
            try
            {
                if (kPrototypeCombinedVideoAudioDataStream)
                {
                    // uint.MaxValue marks the combined stream's monitor id and key-frame request
                    // target, distinguishing it from real display indices.
                    var localMedia = new RemoteServerLocalMedia(
                        dataType: ELiveSwitchConnectionDataType.CombinedVideoAudioBinary,
                        preferredVideoCodec,
                        this.videoAlreadyEncoded,
                        onKeyFrameRequested: () => { RequestKeyFrame(isPrimary: true, uint.MaxValue); },
                        audioSampleFrequency: 48000, audioChannelCount: 2, audioUseMusicSignal: opusEncoderUseMusicSignal,
                        opusEncoderTargetBitrateKbps,
                        uint.MaxValue,
                        kMaximumVideoBitrateWithAdaptiveBitrate,
                        vpxEncoderMinQuantizer,
                        null);

                    MinoNixMediaBase remoteMedia;
                    if (remoteMediaCreator != null)
                    {
                        VsLogger.LogWarning(kLogTag, "remoteMediaCreator was set for remotesecuremode");
                        remoteMedia = remoteMediaCreator.Invoke(
                            new LiveSwitchClientTagData
                            {
                                ProcessType = ELiveSwitchClientProcessType.Client
                            },
                            new LiveSwitchConnectionTagData
                            {
                                DataType = ELiveSwitchConnectionDataType.CombinedVideoAudioBinary,
                                VideoCodec = localMedia.VideoCodec,
                            });
                    }
                    else
                    {
                        remoteMedia = new RemoteServerRemoteMedia(
                            ELiveSwitchConnectionDataType.CombinedVideoAudioBinary,
                            localMedia.VideoCodec,
                            OnMicrophoneDataReceivedFromClient,
                            OnWebcamDataReceivedFromClient);
                    }

                    channelWrapper.SendPeerToPeerConnectionOffer(
                        clientInfo,
                        new ChannelWrapper.CreateConnectionMediaArgs(
                            localMedia,
                            remoteMedia,
                            dataChannelLabels: kDataChannelLabels,
                            dataChannelMessageReceivedCallback: OnDataChannelMessageReceived,
                            new LiveSwitchConnectionTagData
                            {
                                DataType = ELiveSwitchConnectionDataType.CombinedVideoAudioBinary,
                                MonitorDisplayIndex = uint.MaxValue,
                                IsPrimaryMonitor = true,
                                VideoCodec = localMedia.VideoCodec,
                                CouldNotCreateNvidiaDecodersForVirtualWebcam = (remoteMedia as RemoteServerRemoteMedia)?.CouldNotCreateNvidiaDecodersForVirtualWebcam == true,
                            },

                            // Audio is played as it arrives, without a jitter buffer.
                            disableAudioStreamJitterBuffering: true,
                            videoStreamNackConfigBufferSize: videoStreamNackConfigBufferLength,
                            destroyLocalMediaOnConnectionClose: true,
                            true),
                        onFinished: (bool connectionSuccess, ConnectionWrapper connectionWrapper) =>
                        {
                            // The data connection is registered first, which unblocks the send
                            // threads polling for it, and only then does local media start
                            // producing frames.
                            if (connectionSuccess)
                            {
                                CheckConnectionActiveCandidatePair(connectionWrapper);
                                OnDataStreamWithProcessOpened(clientInfo, connectionWrapper);
                                localMedia.Start();
                            }
                        });
                }
                else
                {
                    channelWrapper.SendPeerToPeerConnectionOffer(
                        clientInfo,
                        new ChannelWrapper.CreateConnectionMediaArgs(
                            null,
                            null,
                            dataChannelLabels: kDataChannelLabels,
                            dataChannelMessageReceivedCallback: OnDataChannelMessageReceived,
                            new LiveSwitchConnectionTagData
                            {
                                DataType = ELiveSwitchConnectionDataType.Binary,
                            },
                            disableAudioStreamJitterBuffering: false,
                            videoStreamNackConfigBufferSize: null,
                            destroyLocalMediaOnConnectionClose: true,
                            true),
                        onFinished: (bool connectionSuccess, ConnectionWrapper connectionWrapper) =>
                        {
                            // Data-only connections have no media to start, so only the candidate
                            // check and registration run.
                            if (connectionSuccess)
                            {
                                CheckConnectionActiveCandidatePair(connectionWrapper);
                                OnDataStreamWithProcessOpened(clientInfo, connectionWrapper);
                            }
                        });                    
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "SendPeerConnectionOfferForBinaryAndStringData failed", exception);
            }
        }

        /// <summary>
        /// Called for each client already present at Connect and for each later join. Only a remote
        /// process reacts, and only to a client-type process. The client side instead waits for the
        /// remote's offer.
        /// </summary>
        private void OnRemoteClientJoin(ClientInfoWrapper clientInfo)
        {
            if (clientInfo != null &&
                clientInfo.Tag != null)
            {
                // Only clients logged in with the same user id (case-insensitive) are accepted.
                if (!RemoteClientEmailMatchesLocalClient(clientInfo))
                {
                    VsLogger.LogError(kLogTag, $"Remote client's UserId does not match local client's.");
                    return;
                }

                if (clientInfo.Tag.ProcessType == ELiveSwitchClientProcessType.Client)
                {
                    bool shouldSendOfferForBinaryAndStringData = false;

                    switch (CurrentProcessType)
                    {
                        case ELiveSwitchClientProcessType.RemoteServerWindowsUserMode:
                        case ELiveSwitchClientProcessType.RemoteServerWindowsSecureMode:
                            // Only the first client gets a data connection; later client joins are
                            // ignored while one is registered.
                            shouldSendOfferForBinaryAndStringData = !processTypeToBinaryAndStringConnectionMap.ContainsKey(ELiveSwitchClientProcessType.Client);
                            if (!shouldSendOfferForBinaryAndStringData)
                            {
                                VsLogger.LogWarning(kLogTag, "New client joined channel after connection already established. Not going to send offer.");
                            }
                            break;
                        default:
                            VsLogger.LogError(kLogTag, $"Unexpected process type {CurrentProcessType} in same channel as EAlbeBexProcessType.Client");
                            break;
                    }

                    if (shouldSendOfferForBinaryAndStringData)
                    {
                        SendPeerConnectionOfferForBinaryData(clientInfo);
                    }
                }
            }
            else
            {
                VsLogger.LogError(kLogTag, "Invalid clientInfo");
            }
        }

        /// <summary>
        /// Disconnects only when the leaving client is the peer on the registered data connection
        /// for its process type and is this process's counterpart. Other leaves, including those of
        /// unrelated processes, are ignored.
        /// </summary>
        private void OnRemoteClientLeave(ClientInfoWrapper clientInfo)
        {
            if (clientInfo != null &&
                clientInfo.Tag != null)
            {
                if (processTypeToBinaryAndStringConnectionMap.TryGetValue(clientInfo.Tag.ProcessType, out var connection))
                {
                    if (connection.FMConnection is PeerConnection peerConnection &&
                        peerConnection.RemoteClientInfo != null &&
                        peerConnection.RemoteClientInfo.Id == clientInfo.Id)
                    {
                        bool shouldDisconnect;
                        switch (CurrentProcessType)
                        {
                            case ELiveSwitchClientProcessType.Client:
                                shouldDisconnect = clientInfo.Tag.ProcessType == ELiveSwitchClientProcessType.RemoteServerWindowsUserMode;
                                break;
                            case ELiveSwitchClientProcessType.RemoteServerWindowsUserMode:
                            case ELiveSwitchClientProcessType.RemoteServerWindowsSecureMode:
                                shouldDisconnect = clientInfo.Tag.ProcessType == ELiveSwitchClientProcessType.Client;
                                break;
                            default:
                                shouldDisconnect = false;
                                VsLogger.LogWarning(kLogTag, $"Unhandled process type {CurrentProcessType}");
                                break;
                        }

                        if (shouldDisconnect &&
                            channelWrapper != null)
                        {
                            this.Disconnect(
                                requestId: 0, 
                                wasAutomatic: true, 
                                new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.OtherEndOfConnectionLeftChannel));
                            VsLogger.LogDebug(kLogTag, $"{clientInfo.Tag.ProcessType} left channel. Going to automatically disconnect");
                        }
                    }
                }
            }
            else
            {
                VsLogger.LogError(kLogTag, "Invalid clientInfo");
            }
        }

        /// <summary>
        /// Accepts offers from the opposite process type after the user-id check. A Binary offer
        /// gets no media. A combined offer gets local media from localMediaCreator plus remote
        /// media. Other media offers get remote media only. Binary and combined connections become
        /// the data connection on success.
        /// </summary>
        private void HandlePeerConnectionOffer(PeerConnectionOffer offer)
        {
            if (offer != null && 
                offer.RemoteClientInfo != null)
            {
                // The connection tag arrives as JSON in the offer; an unparseable tag rejects the
                // offer.
                if (JsonToObject<LiveSwitchConnectionTagData>(offer.ConnectionTag, out LiveSwitchConnectionTagData connectionTag))
                {
                    var clientInfo = channelWrapper.RemoteClientInfos.Keys.FirstOrDefault(
                        (ClientInfoWrapper info) =>
                        {
                            return info.Id == offer.RemoteClientInfo.Id;
                        });

                    if (clientInfo == null)
                    {
                        VsLogger.LogError(kLogTag, "Offer id does not match any clientinfos in channelWrapper");
                        // A sender not found in the channel is still processed using the offer's
                        // own client info, subject to the user-id check below.
                        clientInfo = new ClientInfoWrapper(offer.RemoteClientInfo);
                    }

                    if (!RemoteClientEmailMatchesLocalClient(clientInfo))
                    {
                        VsLogger.LogError(kLogTag, $"Remote client's UserId does not match local client's.");
                        return;
                    }

                    // Offers are only accepted from the opposite process type.
                    if (CurrentProcessType != clientInfo.Tag.ProcessType)
                    {
                        AlbebexLocalMediaBase localMedia = null;
                        if (connectionTag.DataType == ELiveSwitchConnectionDataType.CombinedVideoAudioBinary)
                        {
                            localMedia = localMediaCreator.Invoke(
                                ELiveSwitchConnectionDataType.CombinedVideoAudioBinary,
                                connectionTag.VideoCodec);
                        }

                        channelWrapper.AcceptPeerToPeerConnectionOffer(
                            offer,
                            new ChannelWrapper.CreateConnectionMediaArgs(
                                localMedia,
                                connectionTag.DataType != ELiveSwitchConnectionDataType.Binary ? 
                                    remoteMediaCreator != null
                                        ? remoteMediaCreator.Invoke(
                                            clientInfo.Tag, 
                                            connectionTag)
                                        : new RemoteServerRemoteMedia(
                                            connectionTag.DataType,
                                            connectionTag.VideoCodec,
                                            OnMicrophoneDataReceivedFromClient,
                                            OnWebcamDataReceivedFromClient) : null,
                                connectionTag.DataType == ELiveSwitchConnectionDataType.Binary || 
                                connectionTag.DataType == ELiveSwitchConnectionDataType.CombinedVideoAudioBinary 
                                    ? kDataChannelLabels
                                    : null,
                                OnDataChannelMessageReceived,
                                connectionTag,

                                // Audio is played as it arrives, without a jitter buffer.
                                disableAudioStreamJitterBuffering: true,
                                videoStreamNackConfigBufferSize: videoStreamNackConfigBufferLength,
                                destroyLocalMediaOnConnectionClose: true,
                                true),
                            onFinished: (bool success, ConnectionWrapper connectionWrapper) =>
                            {
                                if (success)
                                {
                                    CheckConnectionActiveCandidatePair(connectionWrapper);
                                    if (connectionTag.DataType == ELiveSwitchConnectionDataType.Binary || connectionTag.DataType == ELiveSwitchConnectionDataType.CombinedVideoAudioBinary)
                                    {
                                        OnDataStreamWithProcessOpened(clientInfo, connectionWrapper);

                                        // The remote must create a new connection for the virtual webcam
                                        if ((connectionTag.VideoCodec == EVideoCodec.H264 || connectionTag.VideoCodec == EVideoCodec.H265) &&
                                            connectionTag.CouldNotCreateNvidiaDecodersForVirtualWebcam == true)
                                        {
                                            VsLogger.LogNotice(kLogTag, "Remote could not create nvidia decoders. Going to open new connection for virtual webcam");
                                            // Called here to start the separate VP8 webcam offer
                                            // right away; the returned media is discarded.
                                            GetWebcamLocalMedia();
                                        }
                                    }
                                    if (localMedia != null)
                                    {
                                        localMedia.Start();
                                    }
                                }
                            });
                    }
                    else
                    {
                        VsLogger.LogError(kLogTag, "Process received peer connection offer that it should not have");
                    }
                }
                else
                {
                    VsLogger.LogError(kLogTag, $"Received invalid peer connection offer");
                }
            }
            else
            {
                VsLogger.LogError(kLogTag, $"Received invalid peer connection offer");
            }
        }

        /// <summary>
        /// Makes a connection the data path. It records the peer, registers the connection for send
        /// threads and media routing, ties the session to the connection's state, and raises
        /// WebRtcDataStreamOpen with the peer's process type.
        /// </summary>
        private void OnDataStreamWithProcessOpened(ClientInfoWrapper clientInfoWrapper, ConnectionWrapper connectionWrapper)
        {
            if (clientInfoWrapper != null &&
                connectionWrapper != null)
            {
                // The last opened data connection decides where per-monitor video and audio offers
                // are sent.
                clientInfoConnectedTo = clientInfoWrapper;
                // Replaces any earlier entry for this process type; the send thread and media
                // paths look the connection up here each time.
                processTypeToBinaryAndStringConnectionMap[clientInfoWrapper.Tag.ProcessType] = connectionWrapper;

                // Any close or failure of the data connection tears down the whole session.
                connectionWrapper.onStateChange += (ConnectionState state) =>
                {
                    if (state == ConnectionState.Closed ||
                        state == ConnectionState.Failed)
                    {
                        if (this.channelWrapper != null) {
                            this.Disconnect(
                                requestId: 0,
                                wasAutomatic: true, 
                                new ConnectionFailureInfo(ConnectionFailureInfo.EFailureReason.DataStreamFailed));
                            VsLogger.LogError(kLogTag, $"Datastream with process {clientInfoWrapper.Tag.ProcessType} failed.  Going to automatically disconnect");
                        }
                    }
                };
                InvokeEventCallback(
                    EErrorCode.Success,
                    ENotificationType.WebRtcDataStreamOpen,
                    eventObject: clientInfoWrapper.Tag.ProcessType,
                    callbackRequestId: 0);
            }
            else
            {
                VsLogger.LogError(kLogTag, "OnDataStreamWithProcessOpened passed null connection");
            }
        }

        private void OnMicrophoneDataReceivedFromClient(ArraySegment<byte> data, int sampleRate, int channelCount, long sequenceNumber)
        {
            // Invoked without a null check, so this path needs a microphone delegate from
            // Initialize. Counting happens only when a client data connection is registered, and
            // counts the segment length.
            microphoneDataReceivedFromClientDelegate.Invoke(data, sampleRate, channelCount, sequenceNumber);

            if (processTypeToBinaryAndStringConnectionMap.TryGetValue(ELiveSwitchClientProcessType.Client, out var connection))
            {
                var connectionBytesAndFramesCounter = GetByteAndFrameCounterForConnection(connection);
                connectionBytesAndFramesCounter.audioRaw.rxBytes += (uint)data.Count;
                connectionBytesAndFramesCounter.audioRaw.rxFrames++;
            }
        }

        private void OnWebcamDataReceivedFromClient(VideoBuffer videoBuffer)
        {
            webcamDataReceivedFromClientDelegate.Invoke(videoBuffer);

            if (processTypeToBinaryAndStringConnectionMap.TryGetValue(ELiveSwitchClientProcessType.Client, out var connection))
            {
                var connectionBytesAndFramesCounter = GetByteAndFrameCounterForConnection(connection);
                // Received bytes are estimated as width*height*4. For example, a 1280x720 frame
                // counts 3,686,400.
                connectionBytesAndFramesCounter.videoRaw.rxBytes += (uint)(videoBuffer.Width * videoBuffer.Height * 4);
                connectionBytesAndFramesCounter.videoRaw.rxFrames++;
            }
        }

        /// <summary>
        /// Spreads the total video budget over the monitors that sent frames recently, and sets the
        /// resulting rate on each enabled RemoteServerLocalMedia. All four codec encoders are set,
        /// and null ones are skipped.
        /// </summary>
        private void UpdateTargetBitrateOfVideoEncoders()
        {
            try
            {
                lock (updateTargetBitrateLock)
                {
                    // The number of monitors that produced a frame within the last 2 seconds is
                    // used as the stream count.
                    var numActiveVideoConnections = monitorIndexToTimerForTargetBitrateCalculation.Count;

                    // Skipped while any monitor's connection is pending or the candidate type is
                    // not yet known; those events call this again once resolved.
                    if (numActiveVideoConnections > 0 &&
                        monitorIndicesWaitingForConnection.Count == 0 &&
                        connectionActiveCandidateType != EWebRtcConnectionCandidateType.Unknown)
                    {
                        var videoEncodersTargetTotalBitrateKbpsCaptured = videoEncodersTargetTotalBitrateKbps;
                        switch (connectionActiveCandidateType)
                        {
                            case EWebRtcConnectionCandidateType.Reflexive:
                                // Reflexive connections cap the total at 10000 kbps and relayed
                                // ones at 3500. Host connections keep the configured total, which
                                // can be up to 20000.
                                videoEncodersTargetTotalBitrateKbpsCaptured = Math.Min(videoEncodersTargetTotalBitrateKbpsCaptured,
                                    10000);
                                break;
                            case EWebRtcConnectionCandidateType.Relayed:
                                videoEncodersTargetTotalBitrateKbpsCaptured = Math.Min(videoEncodersTargetTotalBitrateKbpsCaptured,
                                    3500);
                                break;
                            case EWebRtcConnectionCandidateType.Host:
                                break;
                            default:
                                VsLogger.LogError(kLogTag, $"UpdateTargetBitrateOfVideoEncoders failed with unexpected candidate type: {connectionActiveCandidateType}");
                                break;
                        }

                        // Per-stream bitrate = min(per-encoder cap, total / streams). E.g. total
                        // 10000 over a relay clamps to 3500; with 2 monitors that is 1750 each. On
                        // host with 10000 and 1 monitor it is min(6000, 10000) = 6000.
                        var targetBitrateKbpsPerVideoStream = (int)Math.Min(individualVideoEncoderMaxTargetBitrateKbps,
                            (float)videoEncodersTargetTotalBitrateKbpsCaptured / numActiveVideoConnections);
                        VsLogger.LogDebug(kLogTag, $"{numActiveVideoConnections} active video streams detected. Setting target bitrate for each to {targetBitrateKbpsPerVideoStream} kbps");

                        // Above 3072 kbps per stream, encoders use a static output bitrate instead
                        // of adaptive, except on relay connections which always stay adaptive.
                        var staticBitrate = connectionActiveCandidateType != EWebRtcConnectionCandidateType.Relayed &&
                            targetBitrateKbpsPerVideoStream > kMaximumVideoBitrateWithAdaptiveBitrate;

                        // Applied to every connection whose local media is enabled
                        // RemoteServerLocalMedia video, whichever monitor it serves.
                        var peerConnectionsWithStreams = channelWrapper.PeerToPeerConnections.Keys.Where(
                            (ConnectionWrapper connection) =>
                            {
                                if (connection.FMConnection.VideoStream != null)
                                {
                                    if (connection.FMConnection.VideoStream.LocalMedia is RemoteServerLocalMedia remoteServerLocalMedia)
                                    {
                                        return !remoteServerLocalMedia.VideoDisabled;
                                    }
                                }
                                return false;
                            }).ToList();

                        void SetEncoderBitrate(VideoEncoder encoder)
                        {
                            if (encoder != null)
                            {
                                encoder.TargetBitrate = targetBitrateKbpsPerVideoStream;
                                // Example: a host connection with a 6000 kbps total and 1 monitor
                                // gives 6000, which is above 3072, so the output is static. With 2
                                // monitors it gives 3000, so the output stays adaptive.
                                encoder.StaticOutputBitrate = staticBitrate;
                            }
                        }

                        foreach (var connection in peerConnectionsWithStreams)
                        {
                            var remoteServerLocalMedia = (connection.FMConnection.VideoStream.LocalMedia as RemoteServerLocalMedia);
                            SetEncoderBitrate(remoteServerLocalMedia.Vp8Encoder);
                            SetEncoderBitrate(remoteServerLocalMedia.Vp9Encoder);
                            SetEncoderBitrate(remoteServerLocalMedia.H264Encoder);
                            SetEncoderBitrate(remoteServerLocalMedia.H265Encoder);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "UpdateTargetBitrateOfVideoStreams failed", exception);
            }
        }

        /// <summary>
        /// Rejects clients and offers from other users. If the default client is missing or has an
        /// empty user id, every remote is rejected.
        /// </summary>
        private bool RemoteClientEmailMatchesLocalClient(ClientInfoWrapper remoteClientInfo)
        {
            if (LiveSwitchManager.DefaultClient != null && 
                !string.IsNullOrEmpty(LiveSwitchManager.DefaultClient.UserId))
            {
                // Comparison is case-insensitive; a null remote user id never matches.
                return LiveSwitchManager.DefaultClient.UserId.ToLowerInvariant() == remoteClientInfo?.UserId?.ToLowerInvariant();
            }
            else
            {
                VsLogger.LogError(kLogTag, "RemoteClientEmailMatchesLocalClient() called with invalid LiveSwitchManager.DefaultClient.");
                return false;
            }
        }

        /// <summary>
        /// Called after each successful connection. It reads stats asynchronously and classifies
        /// the path, testing relayed, then reflexive, then host. Failures are only logged.
        /// </summary>
        private void CheckConnectionActiveCandidatePair(ConnectionWrapper connectionWrapper)
        {
            try
            {
                connectionWrapper.FMConnection.GetStats().Then(
                    (ConnectionStats stats) =>
                    {
                        if (stats != null)
                        {
                            EWebRtcConnectionCandidateType currentCandidateType;
                            if (stats.IsRelayed)
                            {
                                currentCandidateType = EWebRtcConnectionCandidateType.Relayed;
                                VsLogger.LogDebug(kLogTag, "Connection using relayed candidate");
                            }
                            else if (stats.IsReflexive)
                            {
                                currentCandidateType = EWebRtcConnectionCandidateType.Reflexive;
                                VsLogger.LogDebug(kLogTag, "Connection using reflexive candidate");
                            }
                            else if (stats.IsHost)
                            {
                                currentCandidateType = EWebRtcConnectionCandidateType.Host;
                                VsLogger.LogDebug(kLogTag, "Connection using host candidate");
                            }
                            else
                            {
                                currentCandidateType = EWebRtcConnectionCandidateType.Unknown;
                                VsLogger.LogError(kLogTag, "Unknown candidate type");
                            }

                            // Only the first connection's candidate type and IP addresses are
                            // recorded; later connections are only checked for agreement. Setting
                            // it triggers the bitrate recompute that was waiting on a known type.
                            if (connectionActiveCandidateType == EWebRtcConnectionCandidateType.Unknown)
                            {
                                connectionActiveCandidateType = currentCandidateType;
                                // Updates the target bitrates of all active video encoders immediately
                                UpdateTargetBitrateOfVideoEncoders();

                                // Addresses come from the data stream's transport. A connection
                                // without a data stream still records its candidate type, but logs
                                // an error instead of recording addresses.
                                if (stats.DataStream != null &&
                                    stats.DataStream.Transport != null &&
                                    stats.DataStream.Transport.ActiveCandidatePair != null)
                                {
                                    var foundLocalIPAddress = FindIpAddressFromId(
                                        stats.DataStream.Transport.ActiveCandidatePair.LocalCandidateId,
                                        stats.DataStream.Transport.LocalCandidates,
                                        out var localIPAddress);
                                    var foundRemoteIPAddress = FindIpAddressFromId(
                                        stats.DataStream.Transport.ActiveCandidatePair.RemoteCandidateId,
                                        stats.DataStream.Transport.RemoteCandidates,
                                        out var remoteIPAddress);

                                    if (foundLocalIPAddress &&
                                        foundRemoteIPAddress)
                                    {
                                        // Addresses are stored as client/remote rather than
                                        // local/peer, so the remote process swaps them.
                                        switch (CurrentProcessType)
                                        {
                                            case ELiveSwitchClientProcessType.Client:
                                                this.clientIPAddress = localIPAddress;
                                                this.remoteIPAddress = remoteIPAddress;
                                                break;
                                            case ELiveSwitchClientProcessType.RemoteServerWindowsUserMode:
                                            case ELiveSwitchClientProcessType.RemoteServerWindowsSecureMode:
                                                this.clientIPAddress = remoteIPAddress;
                                                this.remoteIPAddress = localIPAddress;
                                                break;
                                            default:
                                                VsLogger.LogError(kLogTag, $"Unhandled process type: {CurrentProcessType}");
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        VsLogger.LogError(kLogTag, "Could not get ip address from candidate id");
                                    }
                                }
                                else
                                {
                                    VsLogger.LogError(kLogTag, "Could not get active candidate pair");
                                }
                            }
                            else
                            {
                                // Connection can only change once from unknown to either host, reflexive, or relay
                                if (this.connectionActiveCandidateType != currentCandidateType)
                                {
                                    VsLogger.LogError(kLogTag, $"Candidate type was {currentCandidateType} when {this.connectionActiveCandidateType} was expected");
                                }
                            }
                        }
                        else
                        {
                            VsLogger.LogError(kLogTag, "connection stats were null");
                        }
                    },
                    (Exception exception) =>
                    {
                        VsLogger.LogErrorException(kLogTag, "Could not get connection stats", exception);
                    });
            }
            catch (Exception exception)
            {
                VsLogger.LogErrorException(kLogTag, "OnConnectionEstablished failed", exception);
            }
        }

        /// <summary>
        /// Gets an instance of ConnectionBytesAndFramesCounter for the provided connection, adding it if one doesn't
        /// already exist in the dictionary.
        /// </summary>
        private ConnectionBytesAndFramesCounter GetByteAndFrameCounterForConnection(
            ConnectionWrapper connectionWrapper)
        {
            // Counters are keyed by connection object and never removed, so they persist across
            // reconnects for as long as this instance lives.
            return connectionIdToByteAndFrameCounter.GetOrAdd(
                connectionWrapper,
                valueFactory: (ConnectionWrapper x) => { return new ConnectionBytesAndFramesCounter(); });
        }

        /// <summary>
        /// Payload of a successful WebRtcGetTokensApi event; both fields are non-empty at that
        /// point.
        /// </summary>
        public struct SLiveSwitchTokens
        {
            public string clientRegistrationToken;
            public string joinChannelToken;
        }

        /// <summary>
        /// Payload of WebRtcKeyFrameRequest. For the combined stream, displayIndex is uint.MaxValue
        /// and isPrimary is true.
        /// </summary>
        public struct SKeyFrameRequest
        {
            public bool isPrimary;
            public uint displayIndex;
        }

        /// <summary>
        /// Invoked through the key-frame callbacks of media created here. It raises
        /// WebRtcKeyFrameRequest with request id 0.
        /// </summary>
        private void RequestKeyFrame(bool isPrimary, uint displayIndex)
        {
            // Key-frame requests are still forwarded when video is not pre-encoded; only an error
            // is logged.
            if (this.videoAlreadyEncoded == false)
            {
                VsLogger.LogError(kLogTag, "RequestKeyFrame() called even though ConfigureForAlreadyEncodedVideo() was never called");
            }
            InvokeEventCallback(EErrorCode.Success, ENotificationType.WebRtcKeyFrameRequest,
                new SKeyFrameRequest
                {
                    isPrimary = isPrimary,
                    displayIndex = displayIndex,
                },
                callbackRequestId: 0);
        }

        /// <summary>
        /// Every event carries callerCallbackId. eventCallback is checked for null only in
        /// Initialize, so events need a successful Initialize first.
        /// </summary>
        private void InvokeEventCallback(EErrorCode errorCode, ENotificationType notificationType, 
            object eventObject, int callbackRequestId)
        {
            eventCallback.Invoke(errorCode, notificationType, eventObject, callerCallbackId, callbackRequestId);
        }
    }
}
