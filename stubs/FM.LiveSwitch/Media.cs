// Stand-in for the LiveSwitch SDK (FM.LiveSwitch), which can't be had here: media sources, sinks,
// pipes and the local/remote media that tie them to connections. A local media's source frames go
// through its image converter and encoder to every Connected connection whose stream uses it; the
// remote side runs them through its decoder into its sink. The codecs are pass-through.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FM.LiveSwitch.StandIn;

namespace FM.LiveSwitch
{
    public abstract class AudioSource
    {
        protected AudioSource(AudioFormat outputFormat) { OutputFormat = outputFormat; }

        public abstract string Label { get; }
        public AudioFormat OutputFormat { get; }
        internal MediaSourceState State { get; set; }
        internal LocalMedia Media { get; set; }

        protected abstract Future<object> DoStart();
        protected abstract Future<object> DoStop();
        protected virtual void DoDestroy() { }

        /// <summary>Sends the frame (when started) before returning, so the caller may reuse its buffers.</summary>
        protected void RaiseFrame(AudioFrame frame)
        {
            if (State == MediaSourceState.Started && frame != null) Media?.SendAudio(frame);
        }

        internal Future<object> Start() { return LocalMedia.Step(DoStart, s => State = s, MediaSourceState.Starting, MediaSourceState.Started); }
        internal Future<object> Stop() { return LocalMedia.Step(DoStop, s => State = s, MediaSourceState.Stopping, MediaSourceState.Stopped); }
        internal void Destroy() { DoDestroy(); State = MediaSourceState.Destroyed; }
    }

    public abstract class VideoSource
    {
        protected VideoSource(VideoFormat outputFormat) { OutputFormat = outputFormat; }

        public abstract string Label { get; }
        public VideoFormat OutputFormat { get; }
        public MediaSourceState State { get; internal set; }
        internal LocalMedia Media { get; set; }

        protected abstract Future<object> DoStart();
        protected abstract Future<object> DoStop();
        protected virtual void DoDestroy() { }

        /// <summary>Sends the frame (when started) before returning, so the caller may reuse its buffers.</summary>
        protected void RaiseFrame(VideoFrame frame)
        {
            if (State == MediaSourceState.Started && frame != null) Media?.SendVideo(frame);
        }

        internal Future<object> Start() { return LocalMedia.Step(DoStart, s => State = s, MediaSourceState.Starting, MediaSourceState.Started); }
        internal Future<object> Stop() { return LocalMedia.Step(DoStop, s => State = s, MediaSourceState.Stopping, MediaSourceState.Stopped); }
        internal void Destroy() { DoDestroy(); State = MediaSourceState.Destroyed; }
    }

    public abstract class AudioSink
    {
        protected AudioSink() { }

        public abstract string Label { get; }
        protected abstract void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer);
        protected virtual void DoDestroy() { }

        internal void Process(AudioFrame frame) { DoProcessFrame(frame, frame.LastBuffer); }
        internal void Destroy() { DoDestroy(); }
    }

    public abstract class VideoSink
    {
        protected VideoSink() { }

        public abstract string Label { get; }
        protected virtual void DoDestroy() { }

        internal virtual void Process(VideoFrame frame) { }
        internal void Destroy() { DoDestroy(); }
    }

    public abstract class ViewSink<TView> : VideoSink
    {
        protected ViewSink() { }

        public abstract TView View { get; }
        public abstract bool ViewMirror { get; set; }
        public abstract LayoutScale ViewScale { get; set; }
        protected abstract void RenderBuffer(VideoBuffer inputBuffer);

        internal override void Process(VideoFrame frame) { RenderBuffer(frame.LastBuffer); }
    }

    public abstract class AudioEncoder
    {
        private Action<AudioFrame> output;

        protected AudioEncoder(AudioFormat inputFormat, AudioFormat outputFormat) { InputFormat = inputFormat; OutputFormat = outputFormat; }

        public abstract string Label { get; }
        public AudioFormat OutputFormat { get; }
        internal AudioFormat InputFormat { get; }

        protected abstract void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer);
        protected virtual void DoDestroy() { }
        protected void RaiseFrame(AudioFrame frame) { output?.Invoke(frame); }

        /// <summary>Runs the frame through DoProcessFrame and returns what it raised (null if nothing).</summary>
        internal AudioFrame Run(AudioFrame frame)
        {
            lock (this)
            {
                AudioFrame raised = null;
                output = f => raised = f;
                try { DoProcessFrame(frame, frame.LastBuffer); } finally { output = null; }
                return raised;
            }
        }

        internal void Destroy() { DoDestroy(); }
    }

    public abstract class AudioDecoder
    {
        internal AudioDecoder() { }

        public abstract string Label { get; }
        internal abstract AudioBuffer Decode(AudioBuffer input);
    }

    public abstract class VideoPipe
    {
        private Action<VideoFrame> output;

        protected VideoPipe(VideoFormat inputFormat, VideoFormat outputFormat) { InputFormat = inputFormat; OutputFormat = outputFormat; }

        public abstract string Label { get; }
        public VideoFormat OutputFormat { get; }
        internal VideoFormat InputFormat { get; }

        /// <summary>Adds the converted buffer to the frame and raises it.</summary>
        protected virtual void DoProcessFrame(VideoFrame frame, VideoBuffer inputBuffer)
        {
            frame.AddBuffer(Convert(inputBuffer));
            RaiseFrame(frame);
        }

        /// <summary>Pass-through: the same planes, labelled with the output format.</summary>
        internal virtual VideoBuffer Convert(VideoBuffer input)
        {
            return new VideoBuffer(input.Width, input.Height, input.DataBuffers, OutputFormat) { Strides = input.Strides };
        }

        protected virtual void DoDestroy() { }
        protected void RaiseFrame(VideoFrame frame) { output?.Invoke(frame); }

        internal VideoFrame Run(VideoFrame frame)
        {
            lock (this)
            {
                VideoFrame raised = null;
                output = f => raised = f;
                try { DoProcessFrame(frame, frame.LastBuffer); } finally { output = null; }
                return raised;
            }
        }

        internal void Destroy() { DoDestroy(); }
    }

    public abstract class VideoEncoder : VideoPipe
    {
        protected VideoEncoder(VideoFormat inputFormat, VideoFormat outputFormat) : base(inputFormat, outputFormat) { }

        public virtual bool ForceKeyFrame { get; set; }
        public int TargetBitrate { get; set; }
        public bool StaticOutputBitrate { get; set; }
    }

    public abstract class VideoDecoder : VideoPipe
    {
        protected VideoDecoder(VideoFormat inputFormat, VideoFormat outputFormat) : base(inputFormat, outputFormat) { }

        protected virtual bool IsKeyFrame(DataBuffer dataBuffer) { return true; }
    }

    public abstract class LocalMedia
    {
        private readonly List<ManagedConnection> connections = new List<ManagedConnection>();
        private Yuv.ImageConverter fallbackConverter;
        private bool destroyed;

        internal LocalMedia(bool disableAudio, bool disableVideo) { AudioDisabled = disableAudio; VideoDisabled = disableVideo; }

        public bool AudioDisabled { get; }
        public bool VideoDisabled { get; }
        public AudioSource AudioSource { get; internal set; }
        public VideoSource VideoSource { get; internal set; }
        internal AudioEncoder AudioEncoder { get; set; }
        internal VideoEncoder VideoEncoder { get; set; }
        internal VideoPipe Converter { get; set; }

        /// <summary>Starts the sources (DoStart, then State = Started).</summary>
        public Future<LocalMedia> Start() { return Steps(true); }

        /// <summary>Stops the sources; completes at once when their DoStop does.</summary>
        public Future<LocalMedia> Stop() { return Steps(false); }

        public void Destroy()
        {
            lock (connections)
            {
                if (destroyed) return;
                destroyed = true;
                connections.Clear();
            }
            if (AudioSource != null) Log.Guard("AudioSource.DoDestroy", AudioSource.Destroy);
            if (VideoSource != null) Log.Guard("VideoSource.DoDestroy", VideoSource.Destroy);
            if (AudioEncoder != null) Log.Guard("AudioEncoder.DoDestroy", AudioEncoder.Destroy);
            if (VideoEncoder != null) Log.Guard("VideoEncoder.DoDestroy", VideoEncoder.Destroy);
            if (Converter != null) Log.Guard("ImageConverter.DoDestroy", Converter.Destroy);
        }

        internal static Future<object> Step(Func<Future<object>> action, Action<MediaSourceState> set, MediaSourceState during, MediaSourceState after)
        {
            set(during);
            Future<object> started;
            try { started = action() ?? Future<object>.Resolved(null); }
            catch (Exception exception) { started = Future<object>.Rejected(exception); }
            return started.Then(_ => set(after), _ => set(MediaSourceState.Stopped));
        }

        private Future<LocalMedia> Steps(bool start)
        {
            var steps = new List<Func<Future<object>>>();
            if (AudioSource != null) steps.Add(start ? (Func<Future<object>>)AudioSource.Start : AudioSource.Stop);
            if (VideoSource != null) steps.Add(start ? (Func<Future<object>>)VideoSource.Start : VideoSource.Stop);
            var promise = new Future<LocalMedia>();
            Action<int> next = null;
            next = i =>
            {
                if (i == steps.Count) promise.Resolve(this);
                else steps[i]().Then(_ => next(i + 1), exception => promise.Reject(exception));
            };
            next(0);
            return promise;
        }

        internal void Attach(ManagedConnection connection)
        {
            lock (connections) { if (!destroyed && !connections.Contains(connection)) connections.Add(connection); }
        }

        internal void Detach(ManagedConnection connection)
        {
            lock (connections) connections.Remove(connection);
        }

        private ManagedConnection[] Targets(Func<ManagedConnection, bool> uses)
        {
            lock (connections) return connections.Where(c => c.State == ConnectionState.Connected && uses(c)).ToArray();
        }

        internal void SendVideo(VideoFrame frame)
        {
            var targets = Targets(c => c.VideoStream != null && c.VideoStream.LocalMedia == this);
            if (targets.Length == 0) return;
            try
            {
                var encoder = VideoEncoder;
                if (encoder != null)
                {
                    if (encoder.InputFormat != null && frame.LastBuffer.Format != encoder.InputFormat)
                    {
                        var converter = Converter != null && Converter.OutputFormat == encoder.InputFormat ? Converter
                            : fallbackConverter ?? (fallbackConverter = new Yuv.ImageConverter(encoder.InputFormat));
                        frame = converter.Run(frame);
                    }
                    frame = frame == null ? null : encoder.Run(frame);
                }
                if (frame == null) return;
                var buffer = frame.LastBuffer;
                var planes = buffer.DataBuffers.Where(b => b != null).ToArray();
                var body = new byte[planes.Sum(p => p.Length)];
                int offset = 0;
                foreach (var plane in planes)
                {
                    Buffer.BlockCopy(plane.Data, plane.Index, body, offset, plane.Length);
                    offset += plane.Length;
                }
                foreach (var target in targets)
                {
                    Interlocked.Add(ref target.VideoBytesSent, body.Length);
                    target.Post(new Message
                    {
                        Type = "video", Width = buffer.Width, Height = buffer.Height, Format = buffer.Format.Name,
                        Strides = buffer.Strides, Lengths = planes.Select(p => p.Length).ToArray(), Body = body
                    });
                }
            }
            catch (Exception exception) { Log.Write(LogLevel.Error, "Could not send a video frame.", exception); }
        }

        internal void SendAudio(AudioFrame frame)
        {
            var targets = Targets(c => c.AudioStream != null && c.AudioStream.LocalMedia == this);
            if (targets.Length == 0) return;
            try
            {
                if (AudioEncoder != null) frame = AudioEncoder.Run(frame);
                if (frame == null) return;
                var buffer = frame.LastBuffer;
                var body = buffer.DataBuffer.ToArray();
                foreach (var target in targets)
                {
                    Interlocked.Add(ref target.AudioBytesSent, body.Length);
                    target.Post(new Message
                    {
                        Type = "audio", Format = buffer.Format.Name, ClockRate = buffer.Format.ClockRate,
                        ChannelCount = buffer.Format.ChannelCount, Duration = frame.Duration, Body = body
                    });
                }
            }
            catch (Exception exception) { Log.Write(LogLevel.Error, "Could not send an audio frame.", exception); }
        }
    }

    /// <summary>Local media whose sources and codecs come from the factories, called by Initialize().</summary>
    public abstract class RtcLocalMedia<TView> : LocalMedia
    {
        protected RtcLocalMedia(bool disableAudio, bool disableVideo) : base(disableAudio, disableVideo) { }

        public bool VideoSimulcastDisabled { get; set; }
        public VideoEncoder Vp8Encoder { get; private set; }
        public VideoEncoder Vp9Encoder { get; private set; }
        public VideoEncoder H264Encoder { get; private set; }
        public VideoEncoder H265Encoder { get; private set; }

        /// <summary>Creates the source and codecs of each enabled kind; video is sent with the first encoder of VP8, VP9, H.264, H.265.</summary>
        protected bool Initialize()
        {
            if (!AudioDisabled)
            {
                var config = new AudioConfig(48000, 2);
                AudioSource = CreateAudioSource(config);
                AudioEncoder = CreateOpusEncoder(config);
                if (AudioSource != null) AudioSource.Media = this;
            }
            if (!VideoDisabled)
            {
                VideoSource = CreateVideoSource();
                Vp8Encoder = CreateVp8Encoder();
                Vp9Encoder = CreateVp9Encoder();
                H264Encoder = CreateH264Encoder();
                H265Encoder = CreateH265Encoder();
                VideoEncoder = Vp8Encoder ?? Vp9Encoder ?? H264Encoder ?? H265Encoder;
                Converter = CreateImageConverter(VideoFormat.I420);
                if (VideoSource != null) VideoSource.Media = this;
            }
            return true;
        }

        protected virtual AudioSource CreateAudioSource(AudioConfig config) { return null; }
        protected virtual AudioEncoder CreateOpusEncoder(AudioConfig config) { return new Opus.Encoder(config); }
        protected virtual VideoSource CreateVideoSource() { return null; }
        protected virtual VideoEncoder CreateVp8Encoder() { return new Vp8.Encoder(); }
        protected virtual VideoEncoder CreateVp9Encoder() { return null; }
        protected virtual VideoEncoder CreateH264Encoder() { return null; }
        protected virtual VideoEncoder CreateH265Encoder() { return null; }
        protected virtual VideoPipe CreateImageConverter(VideoFormat outputFormat) { return new Yuv.ImageConverter(outputFormat); }
        protected virtual AudioSink CreateAudioRecorder(AudioFormat inputFormat) { return null; }
        protected virtual VideoSink CreateVideoRecorder(VideoFormat inputFormat) { return null; }
        protected virtual ViewSink<TView> CreateViewSink() { return null; }
    }

    public abstract class RemoteMedia
    {
        private long sequenceNumber;
        private Opus.Decoder fallbackDecoder;
        private Yuv.ImageConverter fallbackConverter;
        private volatile bool destroyed;

        internal RemoteMedia(bool disableAudio, bool disableVideo) { AudioDisabled = disableAudio; VideoDisabled = disableVideo; }

        public bool AudioDisabled { get; }
        public bool VideoDisabled { get; }
        internal AudioSink AudioSink { get; set; }
        internal VideoSink ViewSink { get; set; }
        internal AudioDecoder OpusDecoder { get; set; }
        internal VideoDecoder[] VideoDecoders { get; set; } = new VideoDecoder[0];
        internal VideoPipe Converter { get; set; }

        public void Destroy()
        {
            if (destroyed) return;
            destroyed = true;
            if (AudioSink != null) Log.Guard("AudioSink.DoDestroy", AudioSink.Destroy);
            if (ViewSink != null) Log.Guard("ViewSink.DoDestroy", ViewSink.Destroy);
            foreach (var decoder in VideoDecoders.Distinct()) Log.Guard("VideoDecoder.DoDestroy", decoder.Destroy);
            if (Converter != null) Log.Guard("ImageConverter.DoDestroy", Converter.Destroy);
        }

        /// <summary>Decodes a received frame to I420 and renders it into the view sink.</summary>
        internal void ReceiveVideo(Message message)
        {
            if (destroyed || VideoDisabled || ViewSink == null) return;
            var lengths = message.Lengths ?? new[] { message.Body.Length };
            var planes = new DataBuffer[lengths.Length];
            for (int i = 0, offset = 0; i < lengths.Length; offset += lengths[i], i++) planes[i] = DataBuffer.Wrap(message.Body, offset, lengths[i]);
            var format = VideoFormat.Named(message.Format);
            var frame = new VideoFrame(new VideoBuffer(message.Width, message.Height, planes, format) { Strides = message.Strides });
            if (format.IsEncoded)
            {
                var decoder = VideoDecoders.FirstOrDefault(d => d.InputFormat == format);
                frame = decoder != null ? decoder.Run(frame)
                    : new VideoFrame(new VideoBuffer(message.Width, message.Height, planes, VideoFormat.I420) { Strides = message.Strides });
            }
            if (frame != null && frame.LastBuffer.Format == VideoFormat.Bgra)
            {
                var converter = Converter != null && Converter.OutputFormat == VideoFormat.I420 ? Converter
                    : fallbackConverter ?? (fallbackConverter = new Yuv.ImageConverter(VideoFormat.I420));
                frame = converter.Run(frame);
            }
            if (frame != null) ViewSink.Process(frame);
        }

        /// <summary>Decodes received audio to 48 kHz stereo PCM and passes it to the audio sink with the next sequence number.</summary>
        internal void ReceiveAudio(Message message)
        {
            if (destroyed || AudioDisabled || AudioSink == null) return;
            var buffer = new AudioBuffer(DataBuffer.Wrap(message.Body, 0, message.Body.Length, true), AudioFormat.Named(message.Format, message.ClockRate, message.ChannelCount));
            var decoder = OpusDecoder ?? fallbackDecoder ?? (fallbackDecoder = new Opus.Decoder(new AudioConfig(48000, 2)));
            var frame = new AudioFrame(message.Duration, decoder.Decode(buffer)) { SequenceNumber = Interlocked.Increment(ref sequenceNumber) };
            AudioSink.Process(frame);
        }
    }

    /// <summary>Remote media whose sinks and decoders come from the factories, called by Initialize().</summary>
    public abstract class RtcRemoteMedia<TView> : RemoteMedia
    {
        protected RtcRemoteMedia(bool disableAudio, bool disableVideo) : base(disableAudio, disableVideo) { }

        protected bool Initialize()
        {
            if (!AudioDisabled)
            {
                var config = new AudioConfig(48000, 2);
                AudioSink = CreateAudioSink(config);
                OpusDecoder = CreateOpusDecoder(config);
            }
            if (!VideoDisabled)
            {
                ViewSink = CreateViewSink();
                VideoDecoders = new[] { CreateVp8Decoder(), CreateVp9Decoder(), CreateH264Decoder(), CreateH265Decoder() }.Where(d => d != null).ToArray();
                Converter = CreateImageConverter(VideoFormat.I420);
            }
            return true;
        }

        protected virtual AudioSink CreateAudioSink(AudioConfig config) { return null; }
        protected virtual AudioDecoder CreateOpusDecoder(AudioConfig config) { return new Opus.Decoder(config); }
        protected virtual ViewSink<TView> CreateViewSink() { return null; }
        protected virtual VideoDecoder CreateVp8Decoder() { return new Vp8.Decoder(); }
        protected virtual VideoDecoder CreateVp9Decoder() { return null; }
        protected virtual VideoDecoder CreateH264Decoder() { return null; }
        protected virtual VideoDecoder CreateH265Decoder() { return null; }
        protected virtual VideoPipe CreateImageConverter(VideoFormat outputFormat) { return new Yuv.ImageConverter(outputFormat); }
        protected virtual AudioSink CreateAudioRecorder(AudioFormat inputFormat) { return null; }
        protected virtual VideoSink CreateVideoRecorder(VideoFormat inputFormat) { return null; }
    }
}
