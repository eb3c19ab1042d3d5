using System.Collections.Concurrent;
using FM.LiveSwitch;
using Pcm = FM.LiveSwitch.Pcm;
using Opus = FM.LiveSwitch.Opus;

namespace albeBex.LiveSwitch
{
    /// <summary>
    /// Pass-through encoder that swaps each PCM frame it processes for the next queued Opus buffer.
    /// </summary>
    public class DummyAudioEncoder : AudioEncoder
    {
        readonly ConcurrentQueue<DataBuffer> encodedFramesQueue = new ConcurrentQueue<DataBuffer>();
        const string kLogTag = nameof(DummyAudioEncoder);

        public override string Label { get { return null; } } // Only for use in MediaUI implementations

        public DummyAudioEncoder(int sampleFrequency, int channelCount) : base(new Pcm.Format(sampleFrequency, channelCount), new Opus.Format(sampleFrequency, channelCount))
        {
        }

        public void QueueEncodedFrame(DataBuffer buffer)
        {
            // Frames that were never used are dropped, so at most one encoded frame waits and the
            // newest wins.
            while(encodedFramesQueue.TryDequeue(out DataBuffer cachedBuffer))
            {
                cachedBuffer.Free(); // Don't expect any to be cached since we want each encoded frame to actually get raised
            }

            buffer.Keep(); // RaiseFrame() uses AudioBuffer() not Take() so we keep here so that in DoProcessFrame() when we Free() it does not actually get freed (prematurely) and can be used later
            encodedFramesQueue.Enqueue(buffer);
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            // Uses exactly one queued buffer per processed frame; when the queue is empty the
            // frame is logged and dropped, not raised.
            if (encodedFramesQueue.TryDequeue(out DataBuffer buffer))
            {
                var forward = new AudioBuffer(buffer, OutputFormat);
                frame.AddBuffer(forward);
                RaiseFrame(frame);
                // Releases the reference added in QueueEncodedFrame() after the frame has been
                // raised.
                buffer.Free(); // Wasn't freeing this when using AudioBuffer() would cause "RecyclingManager" memory usage that never got released.
            }
            else
            {
                VsLogger.LogError(kLogTag, "Failed to dequeue encoded frame. QueueFrame() should have been called before RaiseFrame() in the AudioSource.");
            }
        }

        protected override void DoDestroy()
        {
            while(encodedFramesQueue.TryDequeue(out DataBuffer buffer))
            {
                buffer.Free(); 
            }
        }
    }
}
