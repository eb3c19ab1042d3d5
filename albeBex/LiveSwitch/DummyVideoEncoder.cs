/*
 * Passes I420 video buffers on without encoding them, relabelled with the format mapped from the
 * chosen codec. A key-frame request becomes a call to the supplied callback, and any exception
 * from that callback is logged rather than propagated.
 */
using System;
using static albeBex.ClientDataTypes;
using FM.LiveSwitch;

namespace albeBex.LiveSwitch
{
    public class DummyVideoEncoder : VideoEncoder
    {
        readonly Action onKeyFrameRequested;
        const string kLogTag = nameof(DummyVideoEncoder);

        public override bool ForceKeyFrame
        {
            // The getter always reports false; setting true only forwards the request to the
            // callback and stores nothing.
            get => false;
            set 
            { 
                if (value)
                {
                    try
                    {
                        onKeyFrameRequested?.Invoke(); // Hope to time this right so that the next DecodeFail is actually an OnKeyFrameRequested
                    }
                    catch (Exception e)
                    {
                        VsLogger.LogErrorException(kLogTag, "onKeyFrameRequested failed", e);
                    }
                }
            }
        }

        public override string Label { get { return "Label"; } }

        public DummyVideoEncoder(EVideoCodec codec, Action onKeyFrameRequested): base(VideoFormat.I420, LiveSwitchManager.GetFormatForVideoCodec(codec)) // No ObjC framework needed, no physical hardware encoding necessary.
        {
            this.onKeyFrameRequested = onKeyFrameRequested;
            // A null callback is accepted and only logged; ForceKeyFrame requests then do nothing
            // because of the null-conditional invoke.
            if (this.onKeyFrameRequested == null)
            {
                VsLogger.LogWarning(kLogTag, $"{nameof(onKeyFrameRequested)} set to null");
            }
        }

        protected override void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            // Based on FM.LiveSwitch.ImageConverter
            var forward = new VideoBuffer(inputBuffer.Width, inputBuffer.Height, inputBuffer.DataBuffer, OutputFormat);
            // The buffer added here wraps the same DataBuffer without copying it, keeps the input
            // width and height, and changes only the format label to the encoder's output format.
            frame.AddBuffer(forward);
            RaiseFrame(frame);
        }

        protected override void DoDestroy()
        {
        }
    }
}
