/*
 * A view sink with no view object; rendering a buffer only logs a warning and draws nothing, and
 * scale defaults to Contain.
 */
using FM.LiveSwitch;
using FM.LiveSwitch.Yuv;

namespace albeBex.LiveSwitch
{
    public class DummyViewSink : ViewSink<object>
    {
        public override object View { get { return null; } }
        public override bool ViewMirror { get; set; }
        public override LayoutScale ViewScale { get; set; } = LayoutScale.Contain;
        public override string Label { get { return "Label"; } }

        protected override void RenderBuffer(VideoBuffer inputBuffer)
        {
            VsLogger.LogWarning(nameof(DummyViewSink), $"{nameof(RenderBuffer)}() called unexpectedly");
        }
    }
}
