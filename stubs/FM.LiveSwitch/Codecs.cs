// Stand-in for the LiveSwitch SDK (FM.LiveSwitch), which can't be had here: its codec namespaces.
// The "codecs" carry frames as they are (pass-through); the Opus decoder turns what it gets into
// 48 kHz stereo PCM, and the image converter turns BGRA into I420. There is no NVIDIA hardware.
using System;

namespace FM.LiveSwitch.Pcm
{
    public class Format : AudioFormat
    {
        public Format(int clockRate, int channelCount) : base("pcm", clockRate, channelCount) { }
    }
}

namespace FM.LiveSwitch.Opus
{
    public class Format : AudioFormat
    {
        public Format(int clockRate, int channelCount) : base("opus", clockRate, channelCount) { }
    }

    public enum Signal { Auto, Voice, Music }

    public enum ApplicationType { Voip, Audio, RestrictedLowDelay }

    public class EncoderConfig
    {
        internal EncoderConfig() { }
        public Signal Signal { get; set; }
        public ApplicationType Application { get; set; } = ApplicationType.Voip;
    }

    /// <summary>Labels 16-bit PCM as Opus and leaves the samples (and their rate and channels) as they are.</summary>
    public class Encoder : AudioEncoder
    {
        private EncoderConfig config = new EncoderConfig();

        public Encoder(AudioConfig config)
            : base(new Pcm.Format(config?.ClockRate ?? 48000, config?.ChannelCount ?? 2), new Format(config?.ClockRate ?? 48000, config?.ChannelCount ?? 2)) { }

        public override string Label => "Opus Encoder (stand-in)";
        public int TargetBitrate { get; set; }
        public EncoderConfig CodecConfig => config;

        public int SetCodecConfig(EncoderConfig config)
        {
            if (config == null) return -1;
            this.config = config;
            return 0;
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            var format = inputBuffer.Format ?? InputFormat;
            frame.AddBuffer(new AudioBuffer(inputBuffer.DataBuffer, new Format(format.ClockRate, format.ChannelCount)));
            RaiseFrame(frame);
        }
    }

    /// <summary>Turns received 16-bit PCM of any rate and channel count into the configured rate and channels (48 kHz stereo).</summary>
    public class Decoder : AudioDecoder
    {
        private readonly int clockRate, channelCount;

        public Decoder(AudioConfig config)
        {
            clockRate = config?.ClockRate ?? 48000;
            channelCount = config?.ChannelCount ?? 2;
        }

        public override string Label => "Opus Decoder (stand-in)";

        internal override AudioBuffer Decode(AudioBuffer input)
        {
            var from = input.Format;
            var data = input.DataBuffer;
            if (from.ClockRate == clockRate && from.ChannelCount == channelCount)
                return new AudioBuffer(data, new Pcm.Format(clockRate, channelCount));

            int inFrames = data.Length / (2 * from.ChannelCount);
            int outFrames = (int)((long)inFrames * clockRate / from.ClockRate);
            var output = new byte[outFrames * channelCount * 2];
            for (int i = 0; i < outFrames; i++)
            {
                double position = (double)i * from.ClockRate / clockRate;
                int i0 = (int)position, i1 = Math.Min(i0 + 1, inFrames - 1);
                double t = position - i0;
                for (int c = 0; c < channelCount; c++)
                {
                    int source = Math.Min(c, from.ChannelCount - 1);
                    var sample = (short)Math.Round(Sample(data, i0, source, from.ChannelCount) * (1 - t) + Sample(data, i1, source, from.ChannelCount) * t);
                    int o = (i * channelCount + c) * 2;
                    output[o] = (byte)sample;
                    output[o + 1] = (byte)(sample >> 8);
                }
            }
            return new AudioBuffer(DataBuffer.Wrap(output, 0, output.Length, true), new Pcm.Format(clockRate, channelCount));
        }

        private static short Sample(DataBuffer data, int frame, int channel, int channels)
        {
            int o = data.Index + (frame * channels + channel) * 2;
            return (short)(data.Data[o] | data.Data[o + 1] << 8);
        }
    }
}

namespace FM.LiveSwitch.Vpx
{
    public class EncoderConfig
    {
        internal EncoderConfig() { }
        public int MinQuantizer { get; set; }
        public int MaxQuantizer { get; set; } = 63;
        public int BufferInitialSize { get; set; } = 4000;
        public int BufferOptimalSize { get; set; } = 5000;
        public int BufferSize { get; set; } = 6000;
    }

    /// <summary>Takes I420 and passes its planes on labelled with the VP8/VP9 format.</summary>
    public abstract class Encoder : VideoEncoder
    {
        private EncoderConfig config = new EncoderConfig();

        internal Encoder(VideoFormat outputFormat) : base(VideoFormat.I420, outputFormat) { }

        public EncoderConfig CodecConfig => config;

        public int SetCodecConfig(EncoderConfig config)
        {
            if (config == null || config.MinQuantizer < 0 || config.MaxQuantizer > 63 || config.MinQuantizer > config.MaxQuantizer) return -1;
            this.config = config;
            return 0;
        }
    }
}

namespace FM.LiveSwitch.Vp8
{
    public class Encoder : Vpx.Encoder
    {
        public Encoder() : base(VideoFormat.Vp8) { }
        public override string Label => "VP8 Encoder (stand-in)";
    }

    public class Decoder : VideoDecoder
    {
        public Decoder() : base(VideoFormat.Vp8, VideoFormat.I420) { }
        public override string Label => "VP8 Decoder (stand-in)";
    }
}

namespace FM.LiveSwitch.Vp9
{
    public class Encoder : Vpx.Encoder
    {
        public Encoder() : base(VideoFormat.Vp9) { }
        public override string Label => "VP9 Encoder (stand-in)";
    }

    public class Decoder : VideoDecoder
    {
        public Decoder() : base(VideoFormat.Vp9, VideoFormat.I420) { }
        public override string Label => "VP9 Decoder (stand-in)";
    }
}

namespace FM.LiveSwitch.Nvidia
{
    public static class Utility
    {
        public static bool NvencSupported => false;
        public static bool NvdecSupported => false;
    }

    public abstract class BaseEncoder : VideoEncoder
    {
        internal BaseEncoder(VideoFormat outputFormat) : base(VideoFormat.I420, outputFormat)
        {
            throw new NotSupportedException("The LiveSwitch stand-in has no NVIDIA encoder.");
        }
    }

    public abstract class BaseDecoder : VideoDecoder
    {
        internal BaseDecoder(VideoFormat inputFormat) : base(inputFormat, VideoFormat.I420)
        {
            throw new NotSupportedException("The LiveSwitch stand-in has no NVIDIA decoder.");
        }
    }
}

namespace FM.LiveSwitch.Nvidia.H264
{
    public class Encoder : BaseEncoder
    {
        public Encoder() : base(VideoFormat.H264) { }
        public override string Label => "NVENC H.264";
    }

    public class Decoder : BaseDecoder
    {
        public Decoder() : base(VideoFormat.H264) { }
        public override string Label => "NVDEC H.264";
    }
}

namespace FM.LiveSwitch.Nvidia.H265
{
    public class Encoder : BaseEncoder
    {
        public Encoder() : base(VideoFormat.H265) { }
        public override string Label => "NVENC H.265";
    }

    public class Decoder : BaseDecoder
    {
        public Decoder() : base(VideoFormat.H265) { }
        public override string Label => "NVDEC H.265";
    }
}

namespace FM.LiveSwitch.Yuv
{
    /// <summary>Converts BGRA to I420 (BT.601, chroma taken from each 2x2 block's top-left pixel); other formats pass when they already match.</summary>
    public class ImageConverter : VideoPipe
    {
        public ImageConverter(VideoFormat outputFormat) : base(null, outputFormat) { }

        public override string Label => "Image Converter (stand-in)";

        internal override VideoBuffer Convert(VideoBuffer input)
        {
            if (input.Format == OutputFormat) return input;
            if (input.Format != VideoFormat.Bgra || OutputFormat != VideoFormat.I420)
                throw new NotSupportedException("The stand-in converts BGRA to I420 only, not " + input.Format + " to " + OutputFormat + ".");

            int w = input.Width, h = input.Height, cw = (w + 1) / 2, ch = (h + 1) / 2;
            var source = input.DataBuffer;
            int stride = input.Strides != null && input.Strides.Length > 0 && input.Strides[0] > 0 ? input.Strides[0] : w * 4;
            if (source.Length < stride * (h - 1) + w * 4) throw new ArgumentException("The BGRA buffer is smaller than " + w + "x" + h + ".");
            byte[] y = new byte[w * h], u = new byte[cw * ch], v = new byte[cw * ch], d = source.Data;
            for (int row = 0; row < h; row++)
            {
                for (int col = 0; col < w; col++)
                {
                    int o = source.Index + row * stride + col * 4;
                    int b = d[o], g = d[o + 1], r = d[o + 2];
                    y[row * w + col] = Clamp(((66 * r + 129 * g + 25 * b + 128) >> 8) + 16);
                    if ((row & 1) == 0 && (col & 1) == 0)
                    {
                        int c = (row / 2) * cw + col / 2;
                        u[c] = Clamp(((-38 * r - 74 * g + 112 * b + 128) >> 8) + 128);
                        v[c] = Clamp(((112 * r - 94 * g - 18 * b + 128) >> 8) + 128);
                    }
                }
            }
            return new VideoBuffer(w, h, new[] { DataBuffer.Wrap(y), DataBuffer.Wrap(u), DataBuffer.Wrap(v) }, VideoFormat.I420);
        }

        private static byte Clamp(int value) { return (byte)(value < 0 ? 0 : value > 255 ? 255 : value); }
    }
}
