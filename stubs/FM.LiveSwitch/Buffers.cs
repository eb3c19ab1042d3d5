// Stand-in for the LiveSwitch SDK (FM.LiveSwitch), which can't be had here: buffers, formats and frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace FM.LiveSwitch
{
    public enum LayoutScale { Contain, Cover, Stretch }

    public enum MediaSourceState { New, Starting, Started, Stopping, Stopped, Destroying, Destroyed }

    /// <summary>A window [Index, Index+Length) on a byte array, reference counted when it comes from a pool.</summary>
    public class DataBuffer
    {
        private readonly DataBufferPool pool;
        private int references = 1;

        internal DataBuffer(byte[] data, int index, int length, bool littleEndian, DataBufferPool pool)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (index < 0 || length < 0 || index + length > data.Length) throw new ArgumentOutOfRangeException(nameof(length));
            Data = data; Index = index; Length = length; LittleEndian = littleEndian; this.pool = pool;
        }

        public byte[] Data { get; }
        public int Index { get; }
        public int Length { get; }
        public bool IsPooled => pool != null;
        internal bool LittleEndian { get; }

        public static DataBuffer Wrap(byte[] data) { return Wrap(data, 0, data?.Length ?? 0); }
        public static DataBuffer Wrap(byte[] data, int index, int length) { return Wrap(data, index, length, false); }
        public static DataBuffer Wrap(byte[] data, int index, int length, bool littleEndian) { return new DataBuffer(data, index, length, littleEndian, null); }
        public static DataBuffer Allocate(int length) { return Allocate(length, false); }
        public static DataBuffer Allocate(int length, bool littleEndian) { return new DataBuffer(new byte[length], 0, length, littleEndian, null); }

        public DataBuffer Keep()
        {
            Interlocked.Increment(ref references);
            return this;
        }

        /// <summary>Drops a reference; a pooled buffer goes back to its pool with the last one.</summary>
        public void Free()
        {
            if (Interlocked.Decrement(ref references) == 0) pool?.Return(Data);
        }

        /// <summary>A deep copy of the window.</summary>
        public DataBuffer Copy(bool littleEndian) { return new DataBuffer(ToArray(), 0, Length, littleEndian, null); }

        internal byte[] ToArray()
        {
            var copy = new byte[Length];
            Buffer.BlockCopy(Data, Index, copy, 0, Length);
            return copy;
        }
    }

    public class DataBufferPool
    {
        private const int KeptPerSize = 8;
        private readonly Dictionary<int, Stack<byte[]>> free = new Dictionary<int, Stack<byte[]>>();

        internal DataBufferPool() { }

        public static DataBufferPool Instance { get; } = new DataBufferPool();

        public DataBuffer Take(int length)
        {
            byte[] data = null;
            lock (free)
            {
                if (free.TryGetValue(length, out var stack) && stack.Count > 0) data = stack.Pop();
            }
            return new DataBuffer(data ?? new byte[length], 0, length, false, this);
        }

        internal void Return(byte[] data)
        {
            lock (free)
            {
                if (!free.TryGetValue(data.Length, out var stack)) free[data.Length] = stack = new Stack<byte[]>();
                if (stack.Count < KeptPerSize) stack.Push(data);
            }
        }
    }

    public class AudioFormat
    {
        internal AudioFormat(string name, int clockRate, int channelCount) { Name = name; ClockRate = clockRate; ChannelCount = channelCount; }

        public int ClockRate { get; }
        public int ChannelCount { get; }
        internal string Name { get; }
        internal bool IsOpus => Name == "opus";

        internal static AudioFormat Named(string name, int clockRate, int channelCount)
        {
            return name == "opus" ? (AudioFormat)new Opus.Format(clockRate, channelCount) : new Pcm.Format(clockRate, channelCount);
        }

        public override string ToString() { return Name + "/" + ClockRate + "/" + ChannelCount; }
    }

    public class VideoFormat
    {
        private static readonly List<VideoFormat> known = new List<VideoFormat>();

        private VideoFormat(string name, bool encoded) { Name = name; IsEncoded = encoded; known.Add(this); }

        public static VideoFormat Vp8 { get; } = new VideoFormat("VP8", true);
        public static VideoFormat Vp9 { get; } = new VideoFormat("VP9", true);
        public static VideoFormat H264 { get; } = new VideoFormat("H264", true);
        public static VideoFormat H265 { get; } = new VideoFormat("H265", true);
        public static VideoFormat I420 { get; } = new VideoFormat("I420", false);
        public static VideoFormat Bgra { get; } = new VideoFormat("BGRA", false);
        internal static VideoFormat Nv12 { get; } = new VideoFormat("NV12", false);

        internal string Name { get; }
        internal bool IsEncoded { get; }
        public bool IsI420 => this == I420;

        internal static VideoFormat Named(string name) { return known.FirstOrDefault(f => f.Name == name) ?? Bgra; }

        public override string ToString() { return Name; }
    }

    /// <summary>The format the media pipeline works in (48 kHz stereo, as WebRTC's Opus).</summary>
    public class AudioConfig
    {
        internal AudioConfig(int clockRate, int channelCount) { ClockRate = clockRate; ChannelCount = channelCount; }

        internal int ClockRate { get; }
        internal int ChannelCount { get; }
    }

    public class AudioBuffer
    {
        public AudioBuffer(DataBuffer dataBuffer, AudioFormat format) { DataBuffer = dataBuffer; Format = format; }

        public DataBuffer DataBuffer { get; }
        public AudioFormat Format { get; }
        public bool IsOpus => Format != null && Format.IsOpus;
    }

    /// <summary>An audio frame; pipes add their output buffer, so the last buffer is the current one.</summary>
    public class AudioFrame
    {
        private readonly List<AudioBuffer> buffers = new List<AudioBuffer>();

        public AudioFrame(int duration, AudioBuffer buffer) { Duration = duration; AddBuffer(buffer); }

        public AudioBuffer[] Buffers { get { lock (buffers) return buffers.ToArray(); } }
        public int Duration { get; }
        public long SequenceNumber { get; internal set; }
        internal AudioBuffer LastBuffer { get { lock (buffers) return buffers.LastOrDefault(); } }

        public void AddBuffer(AudioBuffer buffer) { lock (buffers) buffers.Add(buffer); }
    }

    /// <summary>A picture in one buffer (BGRA, or encoded) or in planes (I420: Y, U, V).</summary>
    public class VideoBuffer
    {
        public VideoBuffer(int width, int height, DataBuffer dataBuffer, VideoFormat format) : this(width, height, new[] { dataBuffer }, format) { }

        public VideoBuffer(int width, int height, DataBuffer[] dataBuffers, VideoFormat format)
        {
            Width = width; Height = height; DataBuffers = dataBuffers; Format = format;
            int half = (width + 1) / 2;
            Strides = format == VideoFormat.Bgra ? new[] { width * 4 }
                : format == VideoFormat.I420 ? new[] { width, half, half }
                : format == VideoFormat.Nv12 ? new[] { width, width }
                : new[] { width };
        }

        public int Width { get; }
        public int Height { get; }
        public DataBuffer DataBuffer => DataBuffers != null && DataBuffers.Length > 0 ? DataBuffers[0] : null;
        public DataBuffer[] DataBuffers { get; }
        public int[] Strides { get; internal set; }
        public VideoFormat Format { get; }
        public bool IsI420 => Format == VideoFormat.I420;
        public bool IsNv12 => Format == VideoFormat.Nv12;
    }

    /// <summary>A video frame; pipes add their output buffer, so the last buffer is the current one.</summary>
    public class VideoFrame
    {
        private readonly List<VideoBuffer> buffers = new List<VideoBuffer>();

        public VideoFrame(VideoBuffer buffer) { AddBuffer(buffer); }

        internal VideoBuffer LastBuffer { get { lock (buffers) return buffers.LastOrDefault(); } }

        public void AddBuffer(VideoBuffer buffer) { lock (buffers) buffers.Add(buffer); }
    }
}
