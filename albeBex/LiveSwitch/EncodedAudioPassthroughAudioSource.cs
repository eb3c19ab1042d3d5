/*
 * Feeds already-encoded Opus audio into the pipeline by pairing this source with a
 * DummyAudioEncoder. HandleEncodedFrame copies the Opus buffer out of an incoming frame. On a
 * serialized task chain it then queues that copy in the encoder and raises a silent PCM frame of
 * the same duration. DummyAudioEncoder.DoProcessFrame dequeues the copy in place of the PCM.
 * Starting and stopping do nothing.
 */
using System.Threading.Tasks;
using FM.LiveSwitch;
using Pcm = FM.LiveSwitch.Pcm;
using Opus = FM.LiveSwitch.Opus;

namespace albeBex.LiveSwitch
{
    public class EncodedAudioPassthroughAudioSource : AudioSource
    {
        readonly DummyAudioEncoder dummyEncoder;
        /// <summary>
        /// Reused silent PCM buffer, reallocated only when a frame duration needs a different
        /// length.
        /// </summary>
        DataBuffer dummySampleBuffer;
        const string kLogTag = nameof(EncodedAudioPassthroughAudioSource);

        public override string Label { get { return null; } } // Only for use in MediaUI implementations
        readonly object raiseFrameLock = new object();
        /// <summary>
        /// Tail of the task chain, starting as a completed task so the first continuation runs at
        /// once; each call appends a continuation so frames are handled in arrival order, one at a
        /// time.
        /// </summary>
        Task lastRaiseTask = Task.FromResult<object>(null);

        public EncodedAudioPassthroughAudioSource(DummyAudioEncoder dummyEncoder, int sampleFrequency, int channelCount) : base(new Pcm.Format(sampleFrequency, channelCount))
        {
            this.dummyEncoder = dummyEncoder;
        }

        public void HandleEncodedFrame(AudioFrame frame)
        {
            if (frame == null)
            {
                VsLogger.LogError(kLogTag, "HandleEncodedFrame() failed with null frame.");
                return;
            }
            if (frame.Buffers == null)
            {
                VsLogger.LogError(kLogTag, "HandleEncodedFrame() failed with null AudioBuffers.");
                return;
            }
            // At least two buffers are needed because the Opus data is read from the
            // second-to-last one; with three buffers, index 1 is used.
            if (frame.Buffers.Length < 2)
            {
                VsLogger.LogError(kLogTag, $"HandleEncodedFrame() failed with unexpected AudioBuffers length {frame.Buffers.Length}.");
                return;
            }

            var audioBufferToCopy = frame.Buffers[frame.Buffers.Length - 2];
            if (audioBufferToCopy == null)
            {
                VsLogger.LogError(kLogTag, "HandleEncodedFrame() failed with null audioBufferToCopy.");
                return;
            }
            if (audioBufferToCopy.DataBuffer == null)
            {
                VsLogger.LogError(kLogTag, "HandleEncodedFrame() failed with null audioBufferToCopy DataBuffer.");
                return;
            }
            if (!audioBufferToCopy.IsOpus)
            {
                VsLogger.LogError(kLogTag, $"HandleEncodedFrame() failed with audioBufferToCopy having unexpected format {audioBufferToCopy.Format}.");
                return;
            }

            // Copies the Opus bytes because the continuation below runs later, after this method
            // has returned.
            var encodedCopy = audioBufferToCopy.DataBuffer.Copy(true);

            int durationMilliseconds = frame.Duration;
            // Zero or negative durations fall back to 20 ms, so the silent buffer below still gets
            // a non-zero length.
            if (durationMilliseconds <= 0)
            {
                VsLogger.LogError(kLogTag, $"AudioFrame.Duration has invalid value of {durationMilliseconds}. Going to guess 20.");
                durationMilliseconds = 20;
            }

            // Appending under the lock stops two callers from chaining onto the same previous
            // task; ContinueWith runs even if that task faulted, so one failure does not halt
            // later frames.
            lock (raiseFrameLock) lastRaiseTask = lastRaiseTask.ContinueWith(_ =>
            {
                lock (raiseFrameLock)
                {
                    dummyEncoder.QueueEncodedFrame(encodedCopy);
                    encodedCopy.Free(); // QueueEncodedFrame() keeps its own reference
                    // Silent PCM frame of matching duration; the dummy encoder replaces it with the queued encoded data
                    int sampleBufferLength = (int)(durationMilliseconds / 1000f * OutputFormat.ClockRate * OutputFormat.ChannelCount * 2f);
                    // The length is in bytes of 16-bit PCM; 20 ms at 48000 Hz with 2 channels
                    // gives 0.02 × 48000 × 2 × 2 = 3840, and the buffer is reused while that
                    // length holds.
                    if (dummySampleBuffer == null || dummySampleBuffer.Length != sampleBufferLength)
                    {
                        dummySampleBuffer = DataBuffer.Allocate(sampleBufferLength, true);
                    }
                    // Raising this frame is what makes the encoder dequeue the Opus copy queued
                    // just above, so both steps must stay in this order.
                    RaiseFrame(new AudioFrame(durationMilliseconds, new AudioBuffer(dummySampleBuffer, OutputFormat)));
                }
            });
        }

        protected override Future<object> DoStart()
        {
            // Nothing to start, since frames are pushed in through HandleEncodedFrame.
            return PromiseBase<object>.ResolveNow();
        }

        protected override Future<object> DoStop()
        {
            return PromiseBase<object>.ResolveNow();
        }
    }
}
