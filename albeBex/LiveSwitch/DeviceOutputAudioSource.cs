/*
 * Feeds raw PCM audio from native memory into the LiveSwitch pipeline as an audio source.
 * HandleFrame copies each block into a managed buffer, works out the frame's duration from the
 * output format, and raises it as an AudioFrame. Start and stop finish at once, because the caller
 * pushes frames by calling HandleFrame.
 */
using System;
using System.Runtime.InteropServices;
using FM.LiveSwitch;
using FM.LiveSwitch.Pcm;

namespace albeBex.LiveSwitch
{
    public class DeviceOutputAudioSource : FM.LiveSwitch.AudioSource
    {
        public override string Label => default;

        public DeviceOutputAudioSource(int sampleFrequency, int channelCount) : 
            base(new FM.LiveSwitch.Pcm.Format(sampleFrequency, channelCount))
        {
        }

        /// <summary>
        /// Reused between calls and reallocated only when the incoming block length changes.
        /// </summary>
        private byte[] audioBuffer;
        public void HandleFrame(IntPtr dataPtr, int dataLength)
        {
            if (audioBuffer == null || audioBuffer.Length != dataLength)
            {
                audioBuffer = new byte[dataLength];
            }
            Marshal.Copy(dataPtr, audioBuffer, 0, dataLength);
            
            var sixteenBitsPerSample = 2;
            // The code assumes two bytes per sample. The sample count per channel is truncated by
            // integer division before the float cast, so 3840 bytes of 48000 Hz stereo gives 3840
            // / 2 / 2 = 960 samples, and 960 / 48000 * 1000 = 20 ms.
            var frameDurationMs =
                (int)((float)(audioBuffer.Length / sixteenBitsPerSample / OutputFormat.ChannelCount) / OutputFormat.ClockRate * 1000);
            RaiseFrame(new AudioFrame(frameDurationMs, new AudioBuffer(DataBuffer.Wrap(audioBuffer, 0, audioBuffer.Length, true),OutputFormat)));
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
