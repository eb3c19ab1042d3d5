// Stand-in for the LiveSwitch SDK (FM.LiveSwitch), which can't be had here: the link to the gateway
// stand-in (stubs/LiveSwitchGateway). One TCP connection per Client; each frame is
// [int32 LE n][int32 LE h][h bytes UTF-8 JSON header][n-4-h bytes body].
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace FM.LiveSwitch.StandIn
{
    [DataContract]
    internal sealed class Peer
    {
        [DataMember(Name = "id", EmitDefaultValue = false)] public string Id;
        [DataMember(Name = "userId", EmitDefaultValue = false)] public string UserId;
        [DataMember(Name = "deviceId", EmitDefaultValue = false)] public string DeviceId;
        [DataMember(Name = "tag", EmitDefaultValue = false)] public string Tag;
    }

    /// <summary>The JSON header of a frame. Replies carry the request's req.</summary>
    [DataContract]
    internal sealed class Message
    {
        [DataMember(Name = "type", EmitDefaultValue = false)] public string Type;
        [DataMember(Name = "req", EmitDefaultValue = false)] public int Req;
        [DataMember(Name = "error", EmitDefaultValue = false)] public string Error;
        [DataMember(Name = "token", EmitDefaultValue = false)] public string Token;
        [DataMember(Name = "applicationId", EmitDefaultValue = false)] public string ApplicationId;
        [DataMember(Name = "client", EmitDefaultValue = false)] public Peer Client;
        [DataMember(Name = "clients", EmitDefaultValue = false)] public Peer[] Clients;
        [DataMember(Name = "channelId", EmitDefaultValue = false)] public string ChannelId;
        [DataMember(Name = "to", EmitDefaultValue = false)] public string To;
        [DataMember(Name = "from", EmitDefaultValue = false)] public string From;
        [DataMember(Name = "connectionId", EmitDefaultValue = false)] public string ConnectionId;
        [DataMember(Name = "tag", EmitDefaultValue = false)] public string Tag;
        [DataMember(Name = "label", EmitDefaultValue = false)] public string Label;
        [DataMember(Name = "isString", EmitDefaultValue = false)] public bool IsString;
        [DataMember(Name = "format", EmitDefaultValue = false)] public string Format;
        [DataMember(Name = "width", EmitDefaultValue = false)] public int Width;
        [DataMember(Name = "height", EmitDefaultValue = false)] public int Height;
        [DataMember(Name = "strides", EmitDefaultValue = false)] public int[] Strides;
        [DataMember(Name = "lengths", EmitDefaultValue = false)] public int[] Lengths;
        [DataMember(Name = "clockRate", EmitDefaultValue = false)] public int ClockRate;
        [DataMember(Name = "channelCount", EmitDefaultValue = false)] public int ChannelCount;
        [DataMember(Name = "duration", EmitDefaultValue = false)] public int Duration;

        public byte[] Body; // not part of the header
    }

    internal sealed class Link
    {
        private static readonly DataContractJsonSerializer json = new DataContractJsonSerializer(typeof(Message));
        private const int MaxFrame = 512 * 1024 * 1024;

        private sealed class Outgoing { public byte[] Frame; public Future<object> Written; }

        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly BlockingCollection<Outgoing> queue = new BlockingCollection<Outgoing>();
        private readonly ConcurrentDictionary<int, Future<Message>> pending = new ConcurrentDictionary<int, Future<Message>>();
        private readonly Action<Message> onMessage;
        private readonly Action<Link, Exception> onLost;
        private int nextReq, shut;

        /// <summary>Connects to host:port of the gateway URL (e.g. http://127.0.0.1:44380/sync).</summary>
        public Link(string gatewayUrl, Action<Message> onMessage, Action<Link, Exception> onLost)
        {
            var uri = new Uri(gatewayUrl);
            this.onMessage = onMessage;
            this.onLost = onLost;
            tcp = new TcpClient { NoDelay = true };
            tcp.Connect(uri.Host, uri.Port);
            stream = tcp.GetStream();
            new Thread(ReadLoop) { IsBackground = true, Name = "LiveSwitch link reader" }.Start();
            new Thread(WriteLoop) { IsBackground = true, Name = "LiveSwitch link writer" }.Start();
        }

        /// <summary>Queues a frame; written (if given) resolves once it is on the wire.</summary>
        public void Send(Message message, Future<object> written = null)
        {
            var item = new Outgoing { Frame = Encode(message), Written = written };
            try { queue.Add(item); }
            catch (InvalidOperationException) { written?.Reject(new IOException("The gateway link is closed.")); }
        }

        /// <summary>Sends a request; the future gets the reply, or is rejected by an "error" reply.</summary>
        public Future<Message> Request(Message message)
        {
            var reply = new Future<Message>();
            message.Req = Interlocked.Increment(ref nextReq);
            pending[message.Req] = reply;
            if (Volatile.Read(ref shut) != 0) { pending.TryRemove(message.Req, out _); reply.Reject(new IOException("The gateway link is closed.")); }
            else Send(message);
            return reply;
        }

        /// <summary>Closes the link without reporting it as lost.</summary>
        public void Close() { Shutdown(null, false); }

        private static byte[] Encode(Message message)
        {
            var header = new MemoryStream();
            json.WriteObject(header, message);
            int h = (int)header.Length, b = message.Body?.Length ?? 0;
            var frame = new byte[8 + h + b];
            BitConverter.GetBytes(4 + h + b).CopyTo(frame, 0);
            BitConverter.GetBytes(h).CopyTo(frame, 4);
            Buffer.BlockCopy(header.GetBuffer(), 0, frame, 8, h);
            if (b > 0) Buffer.BlockCopy(message.Body, 0, frame, 8 + h, b);
            return frame;
        }

        private void ReadExactly(byte[] buffer, int count)
        {
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new IOException("The gateway closed the connection.");
                read += n;
            }
        }

        private void ReadLoop()
        {
            try
            {
                var prefix = new byte[4];
                while (true)
                {
                    ReadExactly(prefix, 4);
                    int n = BitConverter.ToInt32(prefix, 0);
                    if (n < 4 || n > MaxFrame) throw new IOException("Bad frame length " + n + " from the gateway.");
                    var frame = new byte[n];
                    ReadExactly(frame, n);
                    int h = BitConverter.ToInt32(frame, 0);
                    if (h < 0 || h > n - 4) throw new IOException("Bad header length from the gateway.");
                    var message = (Message)json.ReadObject(new MemoryStream(frame, 4, h));
                    message.Body = new byte[n - 4 - h];
                    Buffer.BlockCopy(frame, 4 + h, message.Body, 0, message.Body.Length);

                    if (message.Req != 0 && pending.TryRemove(message.Req, out var reply))
                    {
                        if (message.Type == "error") reply.Reject(new Exception("LiveSwitch gateway: " + message.Error));
                        else reply.Resolve(message);
                    }
                    else
                    {
                        Log.Guard("Gateway message '" + message.Type + "'", () => onMessage(message));
                    }
                }
            }
            catch (Exception exception) { Shutdown(exception, true); }
        }

        private void WriteLoop()
        {
            try
            {
                foreach (var item in queue.GetConsumingEnumerable())
                {
                    stream.Write(item.Frame, 0, item.Frame.Length);
                    item.Written?.Resolve(null);
                }
            }
            catch (Exception exception) { Shutdown(exception, true); }
        }

        private void Shutdown(Exception exception, bool report)
        {
            if (Interlocked.Exchange(ref shut, 1) != 0) return;
            queue.CompleteAdding();
            try { tcp.Close(); } catch { }
            var closed = exception ?? new IOException("The gateway link was closed.");
            foreach (var req in pending.Keys)
            {
                if (pending.TryRemove(req, out var reply)) reply.Reject(closed);
            }
            while (queue.TryTake(out var item)) item.Written?.Reject(closed);
            // a link whose process exits (its threads aborted, a read's abort wrapped in an IOException) was not lost
            if (report && !(exception is ThreadAbortException || exception?.InnerException is ThreadAbortException))
            {
                Log.Write(LogLevel.Warn, "Lost the link to the LiveSwitch gateway.", exception);
                Log.Guard("Link lost", () => onLost(this, closed));
            }
        }
    }
}
