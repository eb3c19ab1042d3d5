// Stand-in for the LiveSwitch SDK (FM.LiveSwitch), which can't be had here: clients, channels and
// peer offers, signalled through the gateway stand-in (stubs/LiveSwitchGateway).
using System;
using System.Collections.Generic;
using System.Linq;
using FM.LiveSwitch.StandIn;

namespace FM.LiveSwitch
{
    public enum ClientState { New, Registering, Registered, Unregistering, Unregistered }

    public class ClientInfo
    {
        internal ClientInfo(Peer peer) { Id = peer.Id; UserId = peer.UserId; DeviceId = peer.DeviceId; Tag = peer.Tag; }

        public string Id { get; }
        public string UserId { get; }
        public string Tag { get; }
        internal string DeviceId { get; }
    }

    /// <summary>Describes an SFU upstream connection; the stand-in has no media server, so none are announced.</summary>
    public class ConnectionInfo
    {
        internal ConnectionInfo() { }

        public string Id { get; internal set; }
        public string Tag { get; internal set; }
        public bool HasAudio { get; internal set; }
        public bool HasVideo { get; internal set; }
        public bool HasData { get; internal set; }
    }

    public class PeerConnectionOffer
    {
        internal PeerConnectionOffer(ClientInfo remote, string connectionTag, string connectionId)
        {
            RemoteClientInfo = remote; ConnectionTag = connectionTag; ConnectionId = connectionId;
        }

        public ClientInfo RemoteClientInfo { get; }
        public string ConnectionTag { get; }
        internal string ConnectionId { get; }
    }

    /// <summary>A client of the gateway named by gatewayUrl (host and port are used; the path is not).</summary>
    public class Client
    {
        private readonly object gate = new object();
        private readonly Dictionary<string, Channel> channels = new Dictionary<string, Channel>();
        private Link link;

        public Client(string gatewayUrl, string applicationId, string userId, string deviceId)
        {
            GatewayUrl = gatewayUrl; ApplicationId = applicationId; UserId = userId; DeviceId = deviceId;
            Id = Guid.NewGuid().ToString("N");
        }

        public string GatewayUrl { get; }
        public string ApplicationId { get; }
        public string UserId { get; }
        public string DeviceId { get; }
        public string Id { get; }
        public string Tag { get; set; }
        public ClientState State { get; private set; } = ClientState.New;

        public event Action<Client> OnStateChange;

        internal Peer Self => new Peer { Id = Id, UserId = UserId, DeviceId = DeviceId, Tag = Tag };

        private void SetState(ClientState state)
        {
            lock (gate)
            {
                if (State == state) return;
                State = state;
            }
            Log.Write(LogLevel.Debug, "Client " + Id + " is " + state + ".");
            Log.Guard("Client.OnStateChange", () => OnStateChange?.Invoke(this));
        }

        /// <summary>Connects to the gateway and registers with the token. Resolves with no channels (join with Join).</summary>
        public Future<Channel[]> Register(string token)
        {
            lock (gate)
            {
                if (State != ClientState.New && State != ClientState.Unregistered)
                    return Future<Channel[]>.Rejected(new InvalidOperationException("Cannot register in state " + State + "."));
                State = ClientState.Registering;
            }
            Log.Guard("Client.OnStateChange", () => OnStateChange?.Invoke(this));

            var promise = new Future<Channel[]>();
            Action<Exception> fail = exception =>
            {
                SetState(ClientState.Unregistered);
                promise.Reject(exception);
            };
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                Link connected;
                try { connected = new Link(GatewayUrl, Dispatch, LinkLost); }
                catch (Exception exception) { fail(new Exception("Could not reach the LiveSwitch gateway at " + GatewayUrl + ".", exception)); return; }
                lock (gate) link = connected;
                var request = new Message { Type = "register", Token = token, ApplicationId = ApplicationId, Client = Self };
                connected.Request(request).Then(reply =>
                {
                    SetState(ClientState.Registered);
                    promise.Resolve(new Channel[0]);
                }, exception =>
                {
                    lock (gate) { if (link == connected) link = null; }
                    connected.Close();
                    fail(exception);
                });
            });
            return promise;
        }

        public Future<object> Unregister()
        {
            Link current;
            lock (gate)
            {
                if (State == ClientState.New || State == ClientState.Unregistered) return Future<object>.Resolved(null);
                if (State != ClientState.Registered) return Future<object>.Rejected(new InvalidOperationException("Cannot unregister in state " + State + "."));
                current = link;
            }
            SetState(ClientState.Unregistering);
            foreach (var channel in TakeChannels()) channel.CloseAll();

            var promise = new Future<object>();
            Action<object> finish = _ =>
            {
                lock (gate) { if (link == current) link = null; }
                current?.Close();
                SetState(ClientState.Unregistered);
                promise.Resolve(null);
            };
            if (current == null) finish(null);
            else current.Request(new Message { Type = "unregister" }).Then(finish, exception => finish(null));
            return promise;
        }

        /// <summary>Joins the channel that the join token names.</summary>
        public Future<Channel> Join(string token)
        {
            var current = RegisteredLink();
            if (current == null) return Future<Channel>.Rejected(new InvalidOperationException("Cannot join in state " + State + "."));
            var promise = new Future<Channel>();
            current.Request(new Message { Type = "join", Token = token }).Then(reply =>
            {
                Channel channel;
                lock (gate)
                {
                    if (!channels.TryGetValue(reply.ChannelId, out channel))
                    {
                        channel = new Channel(this, reply.ChannelId, (reply.Clients ?? new Peer[0]).Select(p => new ClientInfo(p)));
                        channels[channel.Id] = channel;
                    }
                }
                promise.Resolve(channel);
            }, exception => promise.Reject(exception));
            return promise;
        }

        public Future<Channel> Leave(string channelId)
        {
            var current = RegisteredLink();
            Channel channel;
            lock (gate) channels.TryGetValue(channelId ?? "", out channel);
            if (current == null || channel == null)
                return Future<Channel>.Rejected(new InvalidOperationException("Not in channel " + channelId + "."));
            channel.CloseAll();
            var promise = new Future<Channel>();
            current.Request(new Message { Type = "leave", ChannelId = channelId }).Then(reply =>
            {
                lock (gate) channels.Remove(channelId);
                promise.Resolve(channel);
            }, exception => promise.Reject(exception));
            return promise;
        }

        private Link RegisteredLink()
        {
            lock (gate) return State == ClientState.Registered ? link : null;
        }

        private List<Channel> TakeChannels()
        {
            lock (gate)
            {
                var all = channels.Values.ToList();
                channels.Clear();
                return all;
            }
        }

        internal void Send(Message message, Future<object> written = null)
        {
            Link current;
            lock (gate) current = link;
            if (current != null) current.Send(message, written);
            else written?.Reject(new InvalidOperationException("The client is not registered."));
        }

        private void LinkLost(Link lost, Exception exception)
        {
            lock (gate)
            {
                if (link != lost) return;
                link = null;
            }
            foreach (var channel in TakeChannels()) channel.FailAll(exception);
            SetState(ClientState.Unregistered);
        }

        /// <summary>Runs on the link's reader thread, so events arrive in order and after the Join callbacks.</summary>
        private void Dispatch(Message message)
        {
            Channel channel;
            lock (gate) channels.TryGetValue(message.ChannelId ?? "", out channel);
            if (channel == null) return;
            switch (message.Type)
            {
                case "client-joined": channel.RemoteJoined(new ClientInfo(message.Client)); break;
                case "client-left": channel.RemoteLeft(message.From); break;
                case "offer": channel.Offered(message); break;
                default: channel.Find(message.ConnectionId, message.From)?.Handle(message); break;
            }
        }
    }

    public class Channel
    {
        private readonly List<ClientInfo> remotes;
        private readonly Dictionary<string, ManagedConnection> connections = new Dictionary<string, ManagedConnection>();

        internal Channel(Client client, string id, IEnumerable<ClientInfo> remoteClients)
        {
            Client = client; Id = id; remotes = remoteClients.ToList();
        }

        internal Client Client { get; }
        public string Id { get; }

        public ClientInfo[] RemoteClientInfos { get { lock (remotes) return remotes.ToArray(); } }

        /// <summary>Always empty: the stand-in has no SFU.</summary>
        public ConnectionInfo[] RemoteUpstreamConnectionInfos => new ConnectionInfo[0];

        public event Action<ClientInfo> OnRemoteClientJoin;
        public event Action<ClientInfo> OnRemoteClientLeave;
        public event Action<PeerConnectionOffer> OnPeerConnectionOffer;
        public event Action<ConnectionInfo> OnRemoteUpstreamConnectionOpen;
        public event Action<ConnectionInfo> OnRemoteUpstreamConnectionClose;

        public PeerConnection CreatePeerConnection(ClientInfo remoteClientInfo, AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            if (remoteClientInfo == null) throw new ArgumentNullException(nameof(remoteClientInfo));
            return Track(new PeerConnection(this, Guid.NewGuid().ToString("N"), remoteClientInfo, true, audioStream, videoStream, dataStream));
        }

        public PeerConnection CreatePeerConnection(PeerConnectionOffer offer, AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            if (offer == null) throw new ArgumentNullException(nameof(offer));
            return Track(new PeerConnection(this, offer.ConnectionId, offer.RemoteClientInfo, false, audioStream, videoStream, dataStream));
        }

        public Future<object> RejectPeerConnection(PeerConnectionOffer offer)
        {
            if (offer == null) return Future<object>.Rejected(new ArgumentNullException(nameof(offer)));
            var written = new Future<object>();
            Client.Send(new Message { Type = "reject", ChannelId = Id, To = offer.RemoteClientInfo.Id, ConnectionId = offer.ConnectionId }, written);
            return written;
        }

        public SfuUpstreamConnection CreateSfuUpstreamConnection(AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            return new SfuUpstreamConnection(this, audioStream, videoStream, dataStream);
        }

        public SfuDownstreamConnection CreateSfuDownstreamConnection(ConnectionInfo remoteConnectionInfo, AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            return new SfuDownstreamConnection(this, audioStream, videoStream, dataStream);
        }

        public McuConnection CreateMcuConnection(AudioStream audioStream, VideoStream videoStream, DataStream dataStream)
        {
            return new McuConnection(this, audioStream, videoStream, dataStream);
        }

        private PeerConnection Track(PeerConnection connection)
        {
            lock (connections) connections[connection.Id] = connection;
            return connection;
        }

        internal void Forget(ManagedConnection connection)
        {
            lock (connections)
            {
                if (connections.TryGetValue(connection.Id, out var known) && known == connection) connections.Remove(connection.Id);
            }
        }

        internal PeerConnection Find(string connectionId, string remoteClientId)
        {
            lock (connections)
            {
                connections.TryGetValue(connectionId ?? "", out var connection);
                var peer = connection as PeerConnection;
                return peer != null && peer.RemoteClientInfo.Id == remoteClientId ? peer : null;
            }
        }

        private List<ManagedConnection> Connections()
        {
            lock (connections) return connections.Values.ToList();
        }

        internal void CloseAll()
        {
            foreach (var connection in Connections()) connection.Close();
        }

        internal void FailAll(Exception exception)
        {
            foreach (var connection in Connections()) connection.Fail(exception);
        }

        internal void RemoteJoined(ClientInfo info)
        {
            lock (remotes)
            {
                remotes.RemoveAll(r => r.Id == info.Id);
                remotes.Add(info);
            }
            Log.Guard("Channel.OnRemoteClientJoin", () => OnRemoteClientJoin?.Invoke(info));
        }

        internal void RemoteLeft(string clientId)
        {
            ClientInfo info;
            lock (remotes)
            {
                info = remotes.FirstOrDefault(r => r.Id == clientId);
                if (info != null) remotes.Remove(info);
            }
            if (info != null) Log.Guard("Channel.OnRemoteClientLeave", () => OnRemoteClientLeave?.Invoke(info));
            foreach (var connection in Connections().OfType<PeerConnection>().Where(c => c.RemoteClientInfo.Id == clientId))
            {
                connection.Fail(new Exception("The remote client left the channel."));
            }
        }

        internal void Offered(Message message)
        {
            ClientInfo info;
            lock (remotes) info = remotes.FirstOrDefault(r => r.Id == message.From);
            var offer = new PeerConnectionOffer(info ?? new ClientInfo(message.Client), message.Tag, message.ConnectionId);
            Log.Guard("Channel.OnPeerConnectionOffer", () => OnPeerConnectionOffer?.Invoke(offer));
        }
    }
}
