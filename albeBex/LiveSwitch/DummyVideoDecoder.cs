/*
 * Declares a video decoder from the given input format to I420 that adds no decoding logic of its
 * own.
 */
using FM.LiveSwitch;

namespace albeBex.LiveSwitch
{
    public class DummyVideoDecoder : VideoDecoder
    {
        public override string Label { get { return "Label"; } }

        public DummyVideoDecoder(VideoFormat inputFormat) : base(inputFormat, VideoFormat.I420) { } // No ObjC framework needed, no physical hardware decoding necessary.

        protected override void DoDestroy()
        {
        }

        /// <summary>
        /// Reports no buffer as a key frame, whatever its contents.
        /// </summary>
        protected override bool IsKeyFrame(DataBuffer dataBuffer)
        {
            return false;
        }
    }
}
