/*
 * Builds the local media for a remote server connection. Audio is captured from device output and
 * Opus-encoded, with an optional bitrate and music signal. Video comes either from raw BGRA frames
 * or from frames that are already encoded. The constructor settles the video codec first, probing
 * NVENC and creating an NVIDIA H.265 or H.264 encoder when raw video asks for one, and only then
 * calls Initialize, which invokes the Create overrides. Each video factory answers only for the
 * settled codec, and for pre-encoded video it returns a DummyVideoEncoder tied to the key frame
 * action.
 */
using System;
using FM.LiveSwitch;
using FM.LiveSwitch.Nvidia;
using FM.LiveSwitch.Opus;
using FM.LiveSwitch.Vp8;
using FM.LiveSwitch.Vp9;
using FM.LiveSwitch.Vpx;
using FM.LiveSwitch.Pcm;
using static albeBex.ClientDataTypes;

namespace albeBex.LiveSwitch
{
    /// <summary>
    /// Local media for the remote server side: device output audio plus screen video, either raw
    /// frames encoded here or already encoded frames passed through.
    /// </summary>
    public class RemoteServerLocalMedia : AlbebexLocalMediaBase
    {
        /// <summary>
        /// When true, the video source is a passthrough and all four video factories return a
        /// DummyVideoEncoder instead of a real encoder.
        /// </summary>
        private readonly bool videoAlreadyEncoded;
        /// <summary>
        /// Used only when building a DummyVideoEncoder, so it has no effect when video is encoded
        /// here.
        /// </summary>
        private readonly Action onKeyFrameRequested;
        /// <summary>
        /// Passed straight to DeviceOutputAudioSource, together with the channel count below.
        /// </summary>
        private readonly int audioSampleFrequency;
        private readonly int audioChannelCount;
        private readonly bool audioUseMusicSignal;
        /// <summary>
        /// When null, TargetBitrate on the Opus encoder is never assigned.
        /// </summary>
        private readonly int? audioTargetBitrateKbps;
        /// <summary>
        /// Created in the constructor only for raw H.265 or H.264 video, then returned by the
        /// matching factory. It stays null for VP8, VP9 and pre-encoded video.
        /// </summary>
        private readonly BaseEncoder nvidiaEncoder;
        /// <summary>
        /// Applies to the VP8 and VP9 encoders only; the NVIDIA encoders never read it.
        /// </summary>
        private readonly int? vpxMinQuantizer;
        /// <summary>
        /// Passed to FrameVideoSource, so it matters only for raw video.
        /// </summary>
        private float? timeWithoutNewVideoFrameToResendLast;
        /// <summary>
        /// Applied to whichever real encoder is chosen; pre-encoded video ignores it.
        /// </summary>
        private readonly int? videoTargetBitrateKbps;
            
        private const string kLogTag = "RemoteServerLocalMedia";

        /// <summary>
        /// Assigned once in the constructor; the private setter keeps outside code from changing
        /// it.
        /// </summary>
        public uint MonitorId { get; private set; } = 0u;

        /// <summary>
        /// The chosen codec may be downgraded here before Initialize runs, since the encoder
        /// factories below read VideoCodec.
        /// </summary>
        public RemoteServerLocalMedia(ELiveSwitchConnectionDataType dataType, EVideoCodec preferredVideoCodec, 
            bool videoAlreadyEncoded, Action onKeyFrameRequested, int audioSampleFrequency, int audioChannelCount, bool audioUseMusicSignal, int? audioTargetBitrateKbps, 
            uint monitorId, int? videoTargetBitrateKbps, int? vpxMinQuantizer, float? timeWithoutNewVideoFrameToResendLast = null) : base(dataType, preferredVideoCodec, false)
        {
            this.videoAlreadyEncoded = videoAlreadyEncoded;
            this.onKeyFrameRequested = onKeyFrameRequested;
            this.audioSampleFrequency = audioSampleFrequency;
            this.audioChannelCount = audioChannelCount;
            this.audioUseMusicSignal = audioUseMusicSignal;
            this.audioTargetBitrateKbps = audioTargetBitrateKbps;
            this.MonitorId = monitorId;
            this.videoTargetBitrateKbps = videoTargetBitrateKbps;
            this.vpxMinQuantizer = vpxMinQuantizer;
            this.timeWithoutNewVideoFrameToResendLast = timeWithoutNewVideoFrameToResendLast;

            // Audio-only connection types skip codec selection and keep the codec the base class
            // set.
            if (LiveSwitchManager.IsConnectionTypeUsingVideo(dataType))
            {
                // Pre-encoded video keeps the preferred codec as given, because no local encoder
                // is built for it.
                if (!videoAlreadyEncoded)
                {
                    // VP8 and VP9 need no probe; only H.264 and H.265 depend on NVIDIA hardware
                    // here.
                    if (VideoCodec == EVideoCodec.H264 || 
                        VideoCodec == EVideoCodec.H265)
                    {
                        // A probe that throws is handled like a missing NVENC, so the codec still
                        // falls back to VP8.
                        try 
                        {
                            // Without NVENC, H.264 and H.265 fall back to VP8.
                            if (FM.LiveSwitch.Nvidia.Utility.NvencSupported == false)
                            {
                                VideoCodec = EVideoCodec.Vp8;
                                VsLogger.LogNotice(kLogTag, "Nvenc not supported. Going to use Vp8");
                            }
                        }
                        catch (Exception e)
                        {
                            VideoCodec = EVideoCodec.Vp8;
                            VsLogger.LogErrorException(kLogTag, "Checking NvencSupported failed. Going to use Vp8", e);
                        }

                        // Fallback order is H.265 to H.264 to VP8; each failed creation moves to
                        // the next step.
                        if (VideoCodec == EVideoCodec.H265)
                        {
                            try 
                            {
                                nvidiaEncoder = new FM.LiveSwitch.Nvidia.H265.Encoder();
                            }
                            catch
                            {
                                // Example: H.265 is preferred, its creation throws, and H.264 then
                                // succeeds. VideoCodec ends as H264, and nvidiaEncoder holds the
                                // H.264 encoder.
                                VideoCodec = EVideoCodec.H264;
                                VsLogger.LogError(kLogTag, "Creating H.265 encoder failed. Going to try H.264");
                            }
                        }

                        // This block runs when H.264 was preferred and also when H.265 creation
                        // failed just above.
                        if (VideoCodec == EVideoCodec.H264)
                        {
                            try 
                            {
                                nvidiaEncoder = new FM.LiveSwitch.Nvidia.H264.Encoder();
                            }
                            catch
                            {
                                // nvidiaEncoder stays null here. With VP8 selected,
                                // CreateH264Encoder returns null and never hands it out.
                                VideoCodec = EVideoCodec.Vp8;
                                VsLogger.LogError(kLogTag, "Creating H.264 encoder failed. Going to use Vp8");
                            }
                        }
                    }
                }
            }
            
            // Must run after the codec and NVIDIA encoder are settled, because it calls the Create
            // methods.
            this.Initialize();
        }

        protected override AudioSource CreateAudioSource(AudioConfig config)
        {
           // The AudioConfig argument is not used; the rate and channel count come from the
           // constructor.
           return new DeviceOutputAudioSource(audioSampleFrequency, audioChannelCount);
        }
        
        protected override AudioEncoder CreateOpusEncoder(AudioConfig config)
        {
            var encoder = new FM.LiveSwitch.Opus.Encoder(config);
            // Without a configured bitrate, the encoder keeps whatever TargetBitrate it starts
            // with.
            if (audioTargetBitrateKbps != null)
            {
                encoder.TargetBitrate = audioTargetBitrateKbps.Value;
            }
            // Music signal is optional; the application type is always set to general audio.
            if (encoder.CodecConfig != null) {
                var encCfg = encoder.CodecConfig;
                if (audioUseMusicSignal) {
                    encCfg.Signal = Signal.Music;
                }
                encCfg.Application = ApplicationType.Audio;
                encoder.SetCodecConfig(encCfg);
            }
            return encoder;
        }
        
        protected override VideoSource CreateVideoSource()
        {
            if (videoAlreadyEncoded)
            {
                // Already encoded video bypasses the frame source and the real encoders.
                return new EncodedVideoPassthroughVideoSource();
            }
            
            // Raw frames are expected in BGRA. The resend timeout is passed through and may be
            // null.
            return new FrameVideoSource(FM.LiveSwitch.VideoFormat.Bgra, 1, timeWithoutNewVideoFrameToResendLast);
        }

        /// <summary>
        /// Each factory returns an encoder only for the selected codec, null otherwise.
        /// </summary>
        protected override VideoEncoder CreateVp8Encoder()
        {
            if (VideoCodec == EVideoCodec.Vp8)
            {
                if (videoAlreadyEncoded)
                {
                    // Pass-through encoder; key frame requests go to onKeyFrameRequested.
                    return new DummyVideoEncoder(EVideoCodec.Vp8, onKeyFrameRequested);
                }

                // The bitrate is set here, apart from ConfigureVpxEncoder, which changes only
                // quantizer and buffer settings.
                var vp8Encoder = new FM.LiveSwitch.Vp8.Encoder();
                if (videoTargetBitrateKbps != null)
                {
                    vp8Encoder.TargetBitrate = videoTargetBitrateKbps.Value;
                }

                ConfigureVpxEncoder(vp8Encoder, vpxMinQuantizer);
                return vp8Encoder;
            }

            return null;
        }

        protected override VideoEncoder CreateVp9Encoder()
        {
            if (VideoCodec == EVideoCodec.Vp9)
            {
                if (videoAlreadyEncoded)
                {
                    return new DummyVideoEncoder(EVideoCodec.Vp9, onKeyFrameRequested);
                }

                // Same setup as the VP8 path, using the VP9 encoder type.
                var vp9Encoder = new FM.LiveSwitch.Vp9.Encoder();
                if (videoTargetBitrateKbps != null)
                {
                    vp9Encoder.TargetBitrate = videoTargetBitrateKbps.Value;
                }

                ConfigureVpxEncoder(vp9Encoder, vpxMinQuantizer);
                return vp9Encoder;
            }

            return null;
        }

        protected override VideoEncoder CreateH264Encoder()
        {
            if (VideoCodec == EVideoCodec.H264)
            {
                if (videoAlreadyEncoded)
                {
                    return new DummyVideoEncoder(EVideoCodec.H264, onKeyFrameRequested);
                }
                
                // nvidiaEncoder is non-null here for raw video, since the constructor leaves H.264
                // selected only after creating it.
                if (videoTargetBitrateKbps != null)
                {
                    // The bitrate is written onto the encoder made in the constructor, and that
                    // same instance is returned.
                    nvidiaEncoder.TargetBitrate = videoTargetBitrateKbps.Value;
                }
            
                return nvidiaEncoder;
            }

            return null;
        }

        protected override VideoEncoder CreateH265Encoder()
        {
            if (VideoCodec == EVideoCodec.H265)
            {
                if (videoAlreadyEncoded)
                {
                    return new DummyVideoEncoder(EVideoCodec.H265, onKeyFrameRequested);
                }
                
                // nvidiaEncoder holds the H.265 encoder only if its creation succeeded; otherwise
                // the constructor lowered the codec, and this branch is not reached.
                if (videoTargetBitrateKbps != null)
                {
                    nvidiaEncoder.TargetBitrate = videoTargetBitrateKbps.Value;
                }
            
                return nvidiaEncoder;
            }

            return null;
        }
        
        /// <summary>
        /// Quantizer range is the minimum given (0 when absent) to 63; buffer sizes are fixed.
        /// </summary>
        private static void ConfigureVpxEncoder(FM.LiveSwitch.Vpx.Encoder encoder, int? minQuantizer)
        {
            var config = encoder.CodecConfig;
            // If the encoder exposes no CodecConfig, nothing is changed and only a warning is
            // logged.
            if (config != null)
            {
                // Example: vpxMinQuantizer 10 gives a quantizer range of 10 to 63, and null gives
                // 0 to 63.
                config.MinQuantizer = minQuantizer.HasValue ? minQuantizer.Value : 0;
                config.MaxQuantizer = 63;
                config.BufferInitialSize = 4000;
                config.BufferOptimalSize = 5000;
                config.BufferSize = 6000;
                // A nonzero result counts as failure and is only logged; the caller still returns
                // the encoder.
                if (encoder.SetCodecConfig(config) != 0)
                {
                    VsLogger.LogError(kLogTag, "Could not set vp8 encoder config");
                }
            }
            else
            {
                VsLogger.LogWarning(kLogTag, "Encoder missing configuration");
            }
        }
    }
}
