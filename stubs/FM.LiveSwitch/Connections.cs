// Stand-in for the LiveSwitch SDK (FM.LiveSwitch), which can't be had here: connections, streams,
// data channels and stats. Peer connections are offered/answered through the gateway stand-in and
// carry data, video and audio frames over it; SFU/MCU connections exist as names only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using FM.LiveSwitch.StandIn;

namespace FM.LiveSwitch
{
    public enum ConnectionState { New, Initializing, Connecting, Connected, Failing, Failed, Closing, Closed }

    public enum TrickleIcePolicy { FullTrickle, HalfTrickle, NotSupported }

    public class IceServer
    {
        public IceServer(string url) { Url = url; }
        internal string Url { get; }
    }

    public class IceServerCollection
    {
        internal IceServerCollection() { }
        internal List<IceServer> Servers { get; } = new List<IceServer>();
        public void Add(IceServer iceServer) { Servers.Add(iceServer); }
    }

    public abstract class ManagedConnection
    {
        private readonly object gate = new object();
        private Future<object> opening;
        internal long DataBytesSent, DataBytesReceived, DataMessagesSent, DataMessagesReceived;
        internal long AudioBytesSent, AudioBytesReceived, VideoBytesSent, VideoBytesReceived;

        internal ManagedConnection(Channel channel, string id, AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            Channel = channel; Id = id; AudioStream = audioStream; VideoStream = videoStream; DataStream = dataStream;
            foreach (var dataChannel in dataStream?.Channels ?? new DataChannel[0])
            {
                if (dataChannel != null) dataChannel.Connection = this;
            }
        }

        internal Channel Channel { get; }
        public string Id { get; }
        public string Tag { get; set; }
        public ConnectionState State { get; private set; } = ConnectionState.New;
        public TrickleIcePolicy TrickleIcePolicy { get; set; } = TrickleIcePolicy.FullTrickle;
        public AudioStream AudioStream { get; }
        public VideoStream VideoStream { get; }
        public DataStream DataStream { get; }

        public event Action<ManagedConnection> OnStateChange;
        public event Action<ManagedConnection, IceServerCollection> OnAutomaticIceServers;

        /// <summary>Resolves once Connected (OnStateChange has been raised by then); rejects on Failed or Closed.</summary>
        public Future<object> Open()
        {
            Future<object> result;
            lock (gate)
            {
                if (State != ConnectionState.New) return Future<object>.Rejected(new InvalidOperationException("Open() called in state " + State + "."));
                result = opening = new Future<object>();
            }
            Move(ConnectionState.Initializing);
            var iceServers = new IceServerCollection();
            Log.Guard("ManagedConnection.OnAutomaticIceServers", () => OnAutomaticIceServers?.Invoke(this, iceServers));
            Move(ConnectionState.Connecting);
            Begin();
            return result;
        }

        public Future<object> Close()
        {
            ConnectionState was;
            lock (gate) was = State;
            if (was != ConnectionState.Closed && was != ConnectionState.Failed)
            {
                Move(ConnectionState.Closing);
                if (was == ConnectionState.Connecting || was == ConnectionState.Connected) Post(new Message { Type = "close" });
                Finish(ConnectionState.Closed, new Exception("The connection was closed."));
            }
            return Future<object>.Resolved(null);
        }

        public Future<ConnectionStats> GetStats()
        {
            return Future<ConnectionStats>.Resolved(new ConnectionStats(this));
        }

        internal virtual void Begin()
        {
            Fail(new NotSupportedException("The LiveSwitch stand-in has no media server: only peer connections are supported."));
        }

        /// <summary>Sends a message about this connection to the remote side.</summary>
        internal virtual void Post(Message message, Future<object> written = null)
        {
            written?.Reject(new NotSupportedException("Not a peer connection."));
        }

        internal Future<object> SendData(string label, bool isString, byte[] bytes)
        {
            if (State != ConnectionState.Connected)
                return Future<object>.Rejected(new InvalidOperationException("Cannot send on a connection in state " + State + "."));
            Interlocked.Add(ref DataBytesSent, bytes.Length);
            Interlocked.Increment(ref DataMessagesSent);
            var written = new Future<object>();
            Post(new Message { Type = "data", Label = label, IsString = isString, Body = bytes }, written);
            return written;
        }

        internal bool Move(ConnectionState to)
        {
            lock (gate)
            {
                if (State == to || State == ConnectionState.Closed || State == ConnectionState.Failed) return false;
                State = to;
            }
            if (to == ConnectionState.Connected)
            {
                AudioStream?.LocalMedia?.Attach(this);
                VideoStream?.LocalMedia?.Attach(this);
            }
            else if (to == ConnectionState.Closed || to == ConnectionState.Failed)
            {
                AudioStream?.LocalMedia?.Detach(this);
                VideoStream?.LocalMedia?.Detach(this);
                Channel?.Forget(this);
            }
            Log.Write(LogLevel.Debug, "Connection " + Id + " is " + to + ".");
            Log.Guard("ManagedConnection.OnStateChange", () => OnStateChange?.Invoke(this));
            return true;
        }

        internal void Connected()
        {
            if (Move(ConnectionState.Connected)) opening?.Resolve(null);
        }

        internal void Finish(ConnectionState end, Exception exception)
        {
            if (Move(end)) opening?.Reject(exception);
        }

        internal void Fail(Exception exception)
        {
            Finish(ConnectionState.Failed, exception);
        }
    }

    /// <summary>A connection to one other client of the channel, offered by one side and answered by the other.</summary>
    public class PeerConnection : ManagedConnection
    {
        private const int AnswerTimeoutMilliseconds = 15000;
        private readonly bool offerer;
        private Timer answerTimer;

        internal PeerConnection(Channel channel, string id, ClientInfo remote, bool offerer, AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
            : base(channel, id, audioStream, videoStream, dataStream)
        {
            RemoteClientInfo = remote;
            this.offerer = offerer;
        }

        public ClientInfo RemoteClientInfo { get; }

        internal override void Begin()
        {
            if (offerer)
            {
                answerTimer = new Timer(_ =>
                {
                    if (State != ConnectionState.Connecting) return;
                    Post(new Message { Type = "close" }); // in case an answer is still on its way
                    Fail(new TimeoutException("No answer to the connection offer."));
                }, null, AnswerTimeoutMilliseconds, Timeout.Infinite);
                Post(new Message { Type = "offer", Tag = Tag });
            }
            else
            {
                Post(new Message { Type = "answer" });
                Connected();
            }
        }

        internal override void Post(Message message, Future<object> written = null)
        {
            message.To = RemoteClientInfo.Id;
            message.ChannelId = Channel.Id;
            message.ConnectionId = Id;
            Channel.Client.Send(message, written);
        }

        /// <summary>A message from the remote side of this connection (on the link's reader thread).</summary>
        internal void Handle(Message message)
        {
            switch (message.Type)
            {
                case "answer":
                    answerTimer?.Dispose();
                    if (offerer) Connected();
                    break;
                case "reject":
                    answerTimer?.Dispose();
                    Fail(new Exception("The remote client rejected the connection offer."));
                    break;
                case "undeliverable":
                    Fail(new Exception("The remote client is no longer in the channel."));
                    break;
                case "close":
                    Move(ConnectionState.Closing);
                    Finish(ConnectionState.Closed, new Exception("The remote client closed the connection."));
                    break;
                case "data":
                    if (State != ConnectionState.Connected) return;
                    Interlocked.Add(ref DataBytesReceived, message.Body.Length);
                    Interlocked.Increment(ref DataMessagesReceived);
                    DataStream?.Channels?.FirstOrDefault(c => c != null && c.Label == message.Label)?.Receive(message.IsString, message.Body);
                    break;
                case "video":
                    if (State != ConnectionState.Connected) return;
                    Interlocked.Add(ref VideoBytesReceived, message.Body.Length);
                    VideoStream?.RemoteMedia?.ReceiveVideo(message);
                    break;
                case "audio":
                    if (State != ConnectionState.Connected) return;
                    Interlocked.Add(ref AudioBytesReceived, message.Body.Length);
                    AudioStream?.RemoteMedia?.ReceiveAudio(message);
                    break;
            }
        }
    }

    public class SfuUpstreamConnection : ManagedConnection
    {
        internal SfuUpstreamConnection(Channel channel, AudioStream a, VideoStream v, DataStream d) : base(channel, Guid.NewGuid().ToString("N"), a, v, d) { }
    }

    public class SfuDownstreamConnection : ManagedConnection
    {
        internal SfuDownstreamConnection(Channel channel, AudioStream a, VideoStream v, DataStream d) : base(channel, Guid.NewGuid().ToString("N"), a, v, d) { }
    }

    public class McuConnection : ManagedConnection
    {
        internal McuConnection(Channel channel, AudioStream a, VideoStream v, DataStream d) : base(channel, Guid.NewGuid().ToString("N"), a, v, d) { }
    }

    public class JitterConfig
    {
        internal JitterConfig() { }
        public bool DisableBuffering { get; set; }
    }

    public class NackConfig
    {
        internal NackConfig() { }
        public int SendBufferLength { get; set; } = 1000;
        public int ReceiveBufferLength { get; set; } = 1000;
    }

    /// <summary>Sends the local media's audio and/or plays the remote side's audio into the remote media.</summary>
    public class AudioStream
    {
        public AudioStream(LocalMedia localMedia) : this(localMedia, null) { }
        public AudioStream(RemoteMedia remoteMedia) : this(null, remoteMedia) { }
        public AudioStream(LocalMedia localMedia, RemoteMedia remoteMedia) { LocalMedia = localMedia; RemoteMedia = remoteMedia; }

        public JitterConfig JitterConfig { get; } = new JitterConfig();
        public LocalMedia LocalMedia { get; }
        internal RemoteMedia RemoteMedia { get; }
    }

    public class VideoStream
    {
        public VideoStream(LocalMedia localMedia) : this(localMedia, null) { }
        public VideoStream(RemoteMedia remoteMedia) : this(null, remoteMedia) { }
        public VideoStream(LocalMedia localMedia, RemoteMedia remoteMedia) { LocalMedia = localMedia; RemoteMedia = remoteMedia; }

        public NackConfig NackConfig { get; } = new NackConfig();
        public LocalMedia LocalMedia { get; }
        internal RemoteMedia RemoteMedia { get; }
    }

    public class DataChannelReceiveArgs
    {
        internal DataChannelReceiveArgs(string dataString, DataBuffer dataBytes) { DataString = dataString; DataBytes = dataBytes; }

        public string DataString { get; }
        public DataBuffer DataBytes { get; }
    }

    /// <summary>An ordered, reliable channel of strings and byte messages over a connection.</summary>
    public class DataChannel
    {
        public DataChannel(string label) { Label = label; }

        public string Label { get; }
        internal ManagedConnection Connection { get; set; }

        public event Action<DataChannelReceiveArgs> OnReceive;

        public Future<object> SendDataString(string dataString)
        {
            return Send(true, Encoding.UTF8.GetBytes(dataString ?? ""));
        }

        /// <summary>Copies the buffer's bytes at once; the future resolves when they have been written to the gateway.</summary>
        public Future<object> SendDataBytes(DataBuffer dataBytes)
        {
            if (dataBytes == null) return Future<object>.Rejected(new ArgumentNullException(nameof(dataBytes)));
            return Send(false, dataBytes.ToArray());
        }

        private Future<object> Send(bool isString, byte[] bytes)
        {
            var connection = Connection;
            if (connection == null) return Future<object>.Rejected(new InvalidOperationException("The data channel belongs to no connection."));
            return connection.SendData(Label, isString, bytes);
        }

        internal void Receive(bool isString, byte[] body)
        {
            var args = isString
                ? new DataChannelReceiveArgs(Encoding.UTF8.GetString(body), null)
                : new DataChannelReceiveArgs(null, DataBuffer.Wrap(body));
            Log.Guard("DataChannel.OnReceive", () => OnReceive?.Invoke(args));
        }
    }

    public class DataStream
    {
        public DataStream(DataChannel[] channels) { Channels = channels; }
        public DataChannel[] Channels { get; }
    }

    /// <summary>Only the buffer sizes are kept: the stand-in sends nothing over UDP, so OnSocketCreated is never raised.</summary>
    public class UdpSocket
    {
        internal UdpSocket() { ReceiveBufferSize = DefaultReceiveBufferSize; SendBufferSize = DefaultSendBufferSize; }

        public static int DefaultReceiveBufferSize { get; set; } = 65536;
        public static int DefaultSendBufferSize { get; set; } = 65536;
        public static event Action<UdpSocket> OnSocketCreated;
        public int ReceiveBufferSize { get; }
        public int SendBufferSize { get; }
    }

    public class CandidateStats
    {
        internal CandidateStats(string id, string ipAddress) { Id = id; IPAddress = ipAddress; }
        public string Id { get; }
        public string IPAddress { get; }
    }

    public class CandidatePairStats
    {
        internal CandidatePairStats(string local, string remote) { LocalCandidateId = local; RemoteCandidateId = remote; }
        public string LocalCandidateId { get; }
        public string RemoteCandidateId { get; }
    }

    public class TransportStats
    {
        internal TransportStats()
        {
            LocalCandidates = new[] { new CandidateStats("local-host", "127.0.0.1") };
            RemoteCandidates = new[] { new CandidateStats("remote-host", "127.0.0.1") };
            ActiveCandidatePair = new CandidatePairStats("local-host", "remote-host");
        }
        public CandidatePairStats ActiveCandidatePair { get; }
        public CandidateStats[] LocalCandidates { get; }
        public CandidateStats[] RemoteCandidates { get; }
    }

    public class MediaSenderStats
    {
        internal MediaSenderStats(long bytesSent) { BytesSent = bytesSent; }
        public long BytesSent { get; }
    }

    public class MediaReceiverStats
    {
        internal MediaReceiverStats(long bytesReceived) { BytesReceived = bytesReceived; }
        public long BytesReceived { get; }
    }

    public class MediaStreamStats
    {
        internal MediaStreamStats(long sent, long received) { Sender = new MediaSenderStats(sent); Receiver = new MediaReceiverStats(received); }
        public MediaSenderStats Sender { get; }
        public MediaReceiverStats Receiver { get; }
    }

    public class DataStreamStats
    {
        internal DataStreamStats(ManagedConnection c)
        {
            BytesSent = Interlocked.Read(ref c.DataBytesSent);
            BytesReceived = Interlocked.Read(ref c.DataBytesReceived);
            MessagesSent = Interlocked.Read(ref c.DataMessagesSent);
            MessagesReceived = Interlocked.Read(ref c.DataMessagesReceived);
        }
        public long BytesSent { get; }
        public long BytesReceived { get; }
        public long MessagesSent { get; }
        public long MessagesReceived { get; }
        public TransportStats Transport { get; } = new TransportStats();
    }

    /// <summary>Counters of what went through the gateway; the path is always a loopback "host" pair.</summary>
    public class ConnectionStats
    {
        internal ConnectionStats(ManagedConnection c)
        {
            if (c.AudioStream != null) AudioStream = new MediaStreamStats(Interlocked.Read(ref c.AudioBytesSent), Interlocked.Read(ref c.AudioBytesReceived));
            if (c.VideoStream != null) VideoStream = new MediaStreamStats(Interlocked.Read(ref c.VideoBytesSent), Interlocked.Read(ref c.VideoBytesReceived));
            if (c.DataStream != null) DataStream = new DataStreamStats(c);
        }
        public MediaStreamStats AudioStream { get; }
        public MediaStreamStats VideoStream { get; }
        public DataStreamStats DataStream { get; }
        public bool IsHost => true;
        public bool IsReflexive => false;
        public bool IsRelayed => false;
    }
}
