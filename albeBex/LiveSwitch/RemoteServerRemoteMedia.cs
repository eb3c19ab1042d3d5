/*
 * Sets up remote media for one LiveSwitch connection that turns received audio and video into
 * callbacks instead of playing them. Decoded audio goes to a VirtualMicrophoneAudioSink and
 * decoded video goes to a VirtualWebcamViewSink, each wrapping a delegate passed to the
 * constructor. Only the factory for the configured VideoCodec returns a decoder, and the others
 * return null. For H.264 and H.265 it uses an Nvidia hardware decoder, which is created in the
 * constructor before Initialize runs.
 */
using System;
using FM.LiveSwitch;
using static albeBex.ClientDataTypes;
using static albeBex.WebRtcInterface;

namespace albeBex.LiveSwitch
{
    public class RemoteServerRemoteMedia : MinoNixMediaBase
    {
        private readonly MicrophoneDataDelegate onMicrophoneDataReceived;
        private readonly WebcamDataDelegate onWebcamDataReceived;
        /// <summary>
        /// Created only for H264 or H265 when NVDEC support is reported. It stays null when support
        /// is missing or creation throws, and then the H.264/H.265 factories fall back to
        /// DummyVideoDecoder.
        /// </summary>
        private readonly FM.LiveSwitch.Nvidia.BaseDecoder nvidiaDecoder;
        
        /// <summary>
        /// Set to true in two cases: NVDEC support is reported false, or decoder creation throws.
        /// It stays false for VP8 and VP9.
        /// </summary>
        public bool CouldNotCreateNvidiaDecodersForVirtualWebcam { get; private set; }

        private const string kLogTag = "RemoteServerRemoteMedia";
        
        public RemoteServerRemoteMedia(ELiveSwitchConnectionDataType dataType, EVideoCodec videoCodec, MicrophoneDataDelegate onMicrophoneDataReceived, WebcamDataDelegate onWebcamDataReceived) : base(dataType, videoCodec)
        {
            this.onMicrophoneDataReceived = onMicrophoneDataReceived;
            this.onWebcamDataReceived = onWebcamDataReceived;

            if (VideoCodec == EVideoCodec.H264 || 
                VideoCodec == EVideoCodec.H265)
            {
                // Both the support query and the decoder constructors are inside the try, so a
                // failure in either one is logged and recorded in the flag instead of escaping the
                // constructor.
                try
                {
                    bool nvDecSupported = FM.LiveSwitch.Nvidia.Utility.NvdecSupported;
                    if (nvDecSupported)
                    {
                        if (VideoCodec == EVideoCodec.H264)
                        {
                            nvidiaDecoder = new FM.LiveSwitch.Nvidia.H264.Decoder();
                        }
                        else
                        {
                            nvidiaDecoder = new FM.LiveSwitch.Nvidia.H265.Decoder();
                        }
                    }
                    else
                    {
                        VsLogger.LogError(kLogTag, "NvdecSupported returned false even though NvencSupported was true and encoder was successfully created");
                        CouldNotCreateNvidiaDecodersForVirtualWebcam = true;
                    }
                }
                catch (Exception e)
                {
                    VsLogger.LogErrorException(kLogTag, "Failed to create nvidia decoders", e);
                    CouldNotCreateNvidiaDecodersForVirtualWebcam = true;
                }
            }
            
            // Called last, after the delegates and nvidiaDecoder are assigned, because the
            // overrides below read those fields.
            Initialize();
        }
        
        protected override AudioSink CreateAudioSink(AudioConfig config)
        {
            return new VirtualMicrophoneAudioSink(onMicrophoneDataReceived);
        }
        
        protected override AudioDecoder CreateOpusDecoder(AudioConfig config)
        {
            return new FM.LiveSwitch.Opus.Decoder(config);
        }
        
        protected override ViewSink<object> CreateViewSink()
        {
            return new VirtualWebcamViewSink(onWebcamDataReceived);
        }
        
        protected override VideoDecoder CreateVp8Decoder()
        {
            if (VideoCodec == EVideoCodec.Vp8)
            {
                return new FM.LiveSwitch.Vp8.Decoder();
            }

            return null;
        }

        protected override VideoDecoder CreateVp9Decoder()
        {
            if (VideoCodec == EVideoCodec.Vp9)
            {
                return new FM.LiveSwitch.Vp9.Decoder();
            }

            return null;
        }

        protected override VideoDecoder CreateH264Decoder()
        {
            if (VideoCodec == EVideoCodec.H264)
            {
                // The instance made in the constructor is returned as is, so each call to this
                // factory hands back the same decoder object.
                if (nvidiaDecoder != null)
                {
                    return nvidiaDecoder;
                }

                // Used when the Nvidia decoder could not be created, in place of a hardware
                // decoder.
                return new DummyVideoDecoder(VideoFormat.H264);
            }
            
            return null;
        }

        protected override VideoDecoder CreateH265Decoder()
        {
            if (VideoCodec == EVideoCodec.H265)
            {
                if (nvidiaDecoder != null)
                {
                    return nvidiaDecoder;
                }
                
                return new DummyVideoDecoder(VideoFormat.H265);
            }
            
            return null;
        }
    }
}
