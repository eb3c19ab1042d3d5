/*
 * Converts mono float samples into 16-bit little-endian PCM and raises each batch as one audio
 * frame whose duration is derived from the sample count.
 */
using FM.LiveSwitch;
using Pcm = FM.LiveSwitch.Pcm;

namespace albeBex.LiveSwitch
{
    public class MicrophoneAudioSource : AudioSource
    {
        public override string Label { get { return null; } } // Only for use in MediaUI implementations
        /// <summary>
        /// Reused across calls and reallocated only when the sample count changes; each raised
        /// frame wraps this same array.
        /// </summary>
        byte[] shortDataBuffer;

        public MicrophoneAudioSource(int sampleFrequency) : base(new Pcm.Format(sampleFrequency, 1))
        {
        }

        public void HandleFrame(System.ArraySegment<float> data)
        {
            // Milliseconds, truncated toward zero; 24000 samples at 48000 Hz give 500.
            var duration = (int)((float)data.Count / OutputFormat.ClockRate * 1000);
            var shortDataLength = data.Count * 2;
            if (shortDataBuffer == null || shortDataBuffer.Length != shortDataLength)
            {
                shortDataBuffer = new byte[shortDataLength];
            }

            int shortIndex = 0;
            for (int i = data.Offset; i < data.Offset + data.Count; i++)
            {
                // Scales samples in -1..1 to the 16-bit range and writes the low byte first; 0.5
                // becomes 16383, stored as 0xFF then 0x3F.
                short sample = (short)(data.Array[i] * 32767.0f);
                shortDataBuffer[shortIndex] = (byte)sample;
                shortDataBuffer[shortIndex + 1] = (byte)(sample >> 8);
                shortIndex += 2;
            }
            RaiseFrame(new AudioFrame(duration, new AudioBuffer(DataBuffer.Wrap(shortDataBuffer, 0, shortDataBuffer.Length, true), OutputFormat)));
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
