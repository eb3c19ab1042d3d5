/*
 * Passes decoded video buffers from the LiveSwitch pipeline to a caller-supplied delegate instead
 * of drawing them. RenderBuffer checks the buffer's shape for I420, lets NV12 through without
 * further checks, and then calls the delegate only when no other call is in progress. Frames that
 * arrive during a call are dropped. View, Label, ViewMirror and ViewScale only meet the ViewSink
 * contract, and RenderBuffer never reads them.
 */
using System;
using System.Threading;
using FM.LiveSwitch;
using static albeBex.WebRtcInterface;

namespace albeBex.LiveSwitch
{
    public class VirtualWebcamViewSink : FM.LiveSwitch.ViewSink<object>
    {
        private readonly WebcamDataDelegate onWebcamDataReceived;
        private const string kLogTag = "VirtualWebcamViewSink";

        public override object View
        {
            get
            {
                // Returns a new placeholder object on each get, since this sink has no real view.
                return new object();
            }
        }

        public override bool ViewMirror { get; set; }

        public override string Label
        {
            get
            {
                return "Label";
            }
        }

        public override FM.LiveSwitch.LayoutScale ViewScale { get; set; } = FM.LiveSwitch.LayoutScale.Contain;

        private object callbackLock = new object();
        public VirtualWebcamViewSink(WebcamDataDelegate onWebcamDataReceived)
        {
            this.onWebcamDataReceived = onWebcamDataReceived;
        }

        protected override void RenderBuffer(VideoBuffer inputBuffer)
        {
            if (onWebcamDataReceived == null)
            {
                VsLogger.LogWarning(kLogTag, "onWebcamDataReceived is null");
                return;
            }
            
            if (inputBuffer == null)
            {
                VsLogger.LogError(kLogTag, "inputBuffer is null");
                return;
            }

            if (inputBuffer.DataBuffers == null)
            {
                VsLogger.LogError(kLogTag, "inputBuffer.DataBuffers is invalid");
                return;
            }

            if (inputBuffer.DataBuffers.Length == 0)
            {
                VsLogger.LogError(kLogTag, "inputBuffer.DataBuffers is empty");
                return;
            }

            // I420 data is expected as three plane buffers (Y, U, V) with at least two strides, so
            // the delegate can index them without running past the arrays.
            if (inputBuffer.IsI420)
            {
                if (inputBuffer.DataBuffers.Length < 3)
                {
                    VsLogger.LogError(kLogTag, $"inputBuffer.DataBuffers has unexpected length of {inputBuffer.DataBuffers.Length}");
                    return;
                }

                if (inputBuffer.Strides == null)
                {
                    VsLogger.LogError(kLogTag, "inputBuffer.Strides is null");
                    return;
                }

                if (inputBuffer.Strides.Length < 2)
                {
                    VsLogger.LogError(kLogTag, $"inputBuffer.Strides has unexpected length of {inputBuffer.Strides.Length}");
                    return;
                }
            }
            else if (!inputBuffer.IsNv12)
            {
                VsLogger.LogError(kLogTag, $"Unexpected video format {inputBuffer.Format}");
            }
            
            // if another thread currently holds the lock, we will simply drop this frame
            // we prefer frame dropping over concurrency and duplicate frame output
            if (Monitor.TryEnter(callbackLock))
            {
                // Exceptions from the delegate are caught and logged, so control always reaches
                // Monitor.Exit below and the lock is released for later frames.
                try
                {
                    onWebcamDataReceived(inputBuffer);
                }
                catch (Exception e)
                {
                    VsLogger.LogErrorException(kLogTag, "onWebcamDataReceived failed", e);
                }
                Monitor.Exit(callbackLock);
            }
        }

        /// <summary>
        /// Adds nothing of its own; this sink holds no resources beyond its delegate and lock.
        /// </summary>
        protected override void DoDestroy()
        {
            base.DoDestroy();
        }
    }
}
