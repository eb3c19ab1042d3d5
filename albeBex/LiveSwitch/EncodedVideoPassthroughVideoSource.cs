using System;
using System.Runtime.InteropServices;
using FM.LiveSwitch;

namespace albeBex.LiveSwitch
{
    /// <summary>
    /// Forwards already-encoded video bytes; OutputFormat has to be set to the encoded format
    /// before frames arrive.
    /// </summary>
    public class EncodedVideoPassthroughVideoSource : VideoSource
    {
        public override string Label { get { return null; } } // Only for use in MediaUI implementations
        const string kLogTag = nameof(EncodedVideoPassthroughVideoSource);

        public EncodedVideoPassthroughVideoSource() : base(VideoFormat.I420) { } // Value is ignored. OutputFormat is set later.

        public void HandleFrame(IntPtr ptr, int length, int width, int height)
        {
            // Only buffers taken from the pool are freed afterwards; buffers from
            // DataBuffer.Allocate() are left to the garbage collector.
            bool takenFromPool = true;
            var dataBuffer = DataBufferPool.Instance?.Take(length);
            if (dataBuffer == null)
            {
                VsLogger.LogWarning(kLogTag, "DataBufferPool.Instance.Take() failed. Going to allocated new buffer");
                dataBuffer = DataBuffer.Allocate(length);
                takenFromPool = false;
            }

            // Copies right away so the caller's pointer need only stay valid during this call.
            Marshal.Copy(ptr, dataBuffer.Data, dataBuffer.Index, length);

            var frame = new VideoFrame(new VideoBuffer(width, height, dataBuffer, OutputFormat));
            RaiseFrame(frame);
            if (takenFromPool)
            {
                dataBuffer.Free(); // HACK or will never be returned to pool, but is dangerous with decoding? Need to reuse frame since it logs err if done quicker.
            }
        }

        protected override Future<object> DoStart()
        {
            return PromiseBase<object>.ResolveNow();
        }

        protected override Future<object> DoStop()
        {
            return PromiseBase<object>.ResolveNow();
        }
    }
}
