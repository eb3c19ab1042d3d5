/*
 * Delivers each decoded audio frame from the LiveSwitch pipeline to a caller-supplied delegate.
 * DoProcessFrame checks the delegate, buffer, segment bounds, frame and format, and quietly drops
 * anything that is not 48000 Hz stereo. Under a lock it skips frames whose sequence number is not
 * above the last one delivered, and then calls the delegate with a segment over the buffer's own
 * array.
 */
using System;
using FM.LiveSwitch;
using static albeBex.WebRtcInterface;

namespace albeBex.LiveSwitch
{
    public class VirtualMicrophoneAudioSink : FM.LiveSwitch.AudioSink
    {
        private readonly MicrophoneDataDelegate onMicrophoneDataReceived;

        public override string Label => default;

        /// <summary>
        /// Starts at long.MinValue so that any first frame with a higher sequence number passes the
        /// check.
        /// </summary>
        private long lastSequenceNumber = long.MinValue;

        /// <summary>
        /// Serializes the sequence-number check and the callback, so two threads cannot deliver
        /// frames out of order or deliver the same frame twice.
        /// </summary>
        private object callbackLock = new object();

        private const string kLogTag = "VirtualMicrophoneAudioSink";

        public VirtualMicrophoneAudioSink(MicrophoneDataDelegate onMicrophoneDataReceived)
        {
            this.onMicrophoneDataReceived = onMicrophoneDataReceived;
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            if (onMicrophoneDataReceived == null)
            {
                VsLogger.LogWarning(kLogTag, "onMicrophoneDataReceived is null");
                return;
            }
            
            if (inputBuffer == null)
            {
                VsLogger.LogError(kLogTag, "inputBuffer is null");
                return;
            }
            
            if (inputBuffer.DataBuffer == default)
            {
                VsLogger.LogError(kLogTag, "inputBuffer.DataBuffer is null");
                return;
            }
            
            if (inputBuffer.DataBuffer.Data == default)
            {
                VsLogger.LogError(kLogTag, "inputBuffer.DataBuffer.Data is null");
                return;
            }

            // Rejects ranges that the ArraySegment constructor below would throw on. For example,
            // Index 10 with Length 100 over a 100-byte array fails because 110 > 100.
            if (inputBuffer.DataBuffer.Index < 0 || inputBuffer.DataBuffer.Length < 0 ||
                inputBuffer.DataBuffer.Index + inputBuffer.DataBuffer.Length > inputBuffer.DataBuffer.Data.Length)
            {
                VsLogger.LogError(kLogTag,
                    $"inputBuffer.DataBuffer has invalid array segment. Index = {inputBuffer.DataBuffer.Index}, Length = {inputBuffer.DataBuffer.Length}, array length = {inputBuffer.DataBuffer.Data.Length}");
                return;
            }

            if (frame == default)
            {
                VsLogger.LogError(kLogTag, "frame is null");
                return;
            }

            if (inputBuffer.Format == null)
            {
                VsLogger.LogError(kLogTag, "inputBuffer.Format is null");
                return;
            }
            
            if (inputBuffer.Format.ClockRate != 48000 || inputBuffer.Format.ChannelCount != 2)
            {
                VsLogger.LogError(kLogTag,
                    $"Unexpected audio format. ClockRate = {inputBuffer.Format.ClockRate}, ChannelCount = {inputBuffer.Format.ChannelCount}");
                return;
            }

            lock (callbackLock)
            {
                // Duplicate and older frames are dropped. For the sequence 5, 6, 6, 4, only 5 and
                // 6 reach the delegate.
                if (frame.SequenceNumber <= lastSequenceNumber)
                {
                    return;
                }

                lastSequenceNumber = frame.SequenceNumber;
                
                // The segment wraps the pipeline's array without copying it. The delegate runs
                // while the lock is held, so a slow callback holds up other frames.
                onMicrophoneDataReceived(
                    new ArraySegment<byte>(inputBuffer.DataBuffer.Data, inputBuffer.DataBuffer.Index,
                        inputBuffer.DataBuffer.Length), inputBuffer.Format.ClockRate, inputBuffer.Format.ChannelCount, lastSequenceNumber);
            }
        }

        protected override void DoDestroy()
        {
        }
    }
}
