/*
 * Declares the contract a caller uses to run a LiveSwitch media session: set up process type,
 * headset, channel and callback delegates, get token parameters and tokens, connect and
 * disconnect, then push video, audio and messages and read metrics. Most calls return an
 * EErrorCode, and several also take a requestId. The per-frame video and audio pushes and the
 * encoder tuning calls return nothing.
 */
using System;
using static albeBex.ClientDataTypes;
using albeBex.LiveSwitch;
using static albeBex.Messaging.Messages;
using static albeBex.WebRtcInterface;

namespace albeBex
{
    /// <summary>
    /// Entry points for setting up, connecting, and streaming media and messages over LiveSwitch.
    /// </summary>
    public interface IWebRtcAPI
    {
        void SetDebugParameters(string jsonParameters);
        
        /// <summary>
        /// When no codec is given, VP8 is preferred. The delegates receive app events, incoming
        /// messages, and microphone and webcam data from the client.
        /// </summary>
        EErrorCode Initialize(ELiveSwitchClientProcessType localProcessType, EHeadsetType clientHeadsetType, 
            string channelId, string emailAddress, string loginSessionId, LiveSwitchManager.LocalMediaCreatorDelegate localMediaCreator,
            LiveSwitchManager.RemoteMediaCreatorDelegate remoteMediaCreator,
            AppEventDelegate eventCallbackDelegate,
            MessageReceivedDelegate messageReceivedDelegate, MicrophoneDataDelegate microphoneDataReceivedFromClientDelegate,
            WebcamDataDelegate webcamDataReceivedFromClientDelegate, int callerCallbackId, int requestId, 
            EVideoCodec preferredVideoCodec = EVideoCodec.Vp8);
        
        EErrorCode ConfigureForAlreadyEncodedVideo(EVideoCodec codec);
        
        /// <summary>
        /// Fills an args value of the same type that GetTokens takes.
        /// </summary>
        EErrorCode GetTokenParameters(out LiveSwitchManager.SLiveSwitchTokenGenerationArgs args);
        
        EErrorCode GetTokens(LiveSwitchManager.SLiveSwitchTokenGenerationArgs args, int requestId);
        
        /// <summary>
        /// Takes two tokens: one for client registration and one for joining the channel.
        /// </summary>
        EErrorCode Connect(string clientRegistrationToken, string joinChannelToken, int requestId);
        
        EErrorCode Disconnect(int requestId);

        /// <summary>
        /// requestIdToDeliver is separate from this call's own requestId. binaryData is an
        /// ArraySegment, so a slice of a larger buffer can be sent. Priority defaults to High.
        /// </summary>
        EErrorCode SendMessage(ELiveSwitchClientProcessType processToSendTo, EMessageType messageType,
            int requestIdToDeliver, string jsonString, ArraySegment<byte> binaryData,
            bool fLogMessage, string logString, int requestId, EMessagePriority priority = EMessagePriority.High);
        
        EErrorCode SetVideoFormat(int channel, int width, int height, EImageEncoding imageEncoding, 
            EPixelFormat pixelFormat, int pixelSize, int requestId);
        
        /// <summary>
        /// Raw video for one display or the combined channel, pushed as a pointer and byte length.
        /// </summary>
        void VideoData(uint displayIndex, IntPtr dataPtr, int dataLength, int width, int height, bool isCombinedChannel);

        /// <summary>
        /// Returns false when no codec is known for that display and channel.
        /// </summary>
        bool TryGetVideoCodecForDisplay(uint displayIndex, bool isCombinedChannel, out EVideoCodec videoCodec);
        
        void VideoDataEmptyFrame(uint displayIndex, bool isCombinedChannel);

        EErrorCode GetMetrics(out WebRtcMetrics metricsWebRtc);

        /// <summary>
        /// Raw audio arrives as a pointer and byte length, together with its sample rate and
        /// channel count.
        /// </summary>
        void EncodeAndSendAudioData(IntPtr dataPtr, int dataLength, int sampleFrequency,
            int channels);

        AlbebexLocalMediaBase GetWebcamLocalMedia();
        
        void ConfigureVideoEncoders(int targetBitrateKbps);
        
        /// <summary>
        /// The Opus bitrate is nullable, unlike the video bitrate in ConfigureVideoEncoders.
        /// </summary>
        void ConfigureOpusEncoder(bool useMusicSignal, int? targetBitrateInKbps);
    }
}
