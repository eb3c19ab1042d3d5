// Stand-in for the LiveSwitch gateway, which can't be had here. Listens on 127.0.0.1:$GATEWAY_PORT
// (default 44380) for the FM.LiveSwitch stand-in's clients. Protocol: each frame is
// [int32 LE n][int32 LE h][h bytes UTF-8 JSON header][n-4-h bytes body]. Clients "register" and
// "join" with tokens signed by the cloud stand-in (checked here with LIVESWITCH_SHARED_SECRET),
// "leave" and "unregister"; requests carry "req", answered by a reply with the same "req" or by
// {"type":"error"}. Members of a channel get "client-joined"/"client-left". Messages of the types
// in Relayed are passed to their "to" client in the same channel, stamped with "from".
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

var port = int.TryParse(Environment.GetEnvironmentVariable("GATEWAY_PORT"), out var p) ? p : 44380;
var gateway = new Gateway(Environment.GetEnvironmentVariable("LIVESWITCH_SHARED_SECRET"));
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Gateway.Log($"LiveSwitch gateway stand-in listening on 127.0.0.1:{port}");
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("LIVESWITCH_SHARED_SECRET")))
    Gateway.Log("LIVESWITCH_SHARED_SECRET is not set: every token will be refused");
while (true)
{
    var tcp = await listener.AcceptTcpClientAsync();
    _ = new Session(gateway, tcp).RunAsync();
}

sealed class Session(Gateway gateway, TcpClient tcp)
{
    private readonly Channel<byte[]> outbox = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly NetworkStream stream = tcp.GetStream();

    public string Id, ApplicationId, UserId, DeviceId, Tag;
    public string[] AllowedChannels;            // null: any channel
    public readonly HashSet<string> Channels = new();

    public JsonObject Info() => new() { ["id"] = Id, ["userId"] = UserId, ["deviceId"] = DeviceId, ["tag"] = Tag };

    public async Task RunAsync()
    {
        tcp.NoDelay = true;
        var writer = WriteAsync();
        try
        {
            var prefix = new byte[4];
            while (true)
            {
                await stream.ReadExactlyAsync(prefix);
                int n = BitConverter.ToInt32(prefix);
                if (n < 4 || n > 512 * 1024 * 1024) throw new IOException($"bad frame length {n}");
                var frame = new byte[n];
                await stream.ReadExactlyAsync(frame);
                int h = BitConverter.ToInt32(frame);
                if (h < 0 || h > n - 4) throw new IOException("bad header length");
                var header = JsonNode.Parse(new ReadOnlySpan<byte>(frame, 4, h)) as JsonObject ?? throw new IOException("header is not an object");
                if (!gateway.Handle(this, header, new ArraySegment<byte>(frame, 4 + h, n - 4 - h))) break;
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or SocketException or System.Text.Json.JsonException) { }
        gateway.Drop(this);
        outbox.Writer.TryComplete();
        await writer;
        tcp.Dispose();
    }

    public void Send(JsonObject header, ArraySegment<byte> body = default)
    {
        var json = Encoding.UTF8.GetBytes(header.ToJsonString());
        var frame = new byte[8 + json.Length + body.Count];
        BitConverter.TryWriteBytes(frame.AsSpan(0), 4 + json.Length + body.Count);
        BitConverter.TryWriteBytes(frame.AsSpan(4), json.Length);
        json.CopyTo(frame, 8);
        body.AsSpan().CopyTo(frame.AsSpan(8 + json.Length));
        outbox.Writer.TryWrite(frame);
    }

    public void Finish() => outbox.Writer.TryComplete();

    private async Task WriteAsync()
    {
        try
        {
            await foreach (var frame in outbox.Reader.ReadAllAsync()) await stream.WriteAsync(frame);
            tcp.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception) { tcp.Close(); }
    }
}

sealed class Gateway(string secret)
{
    static readonly HashSet<string> Relayed = ["offer", "answer", "reject", "close", "data", "video", "audio"];

    private readonly object gate = new();
    private readonly Dictionary<string, Session> clients = new();
    private readonly Dictionary<string, HashSet<Session>> channels = new();

    public static void Log(string line) => Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");

    static string Text(JsonNode node, string name) => node?[name] is JsonValue v && v.TryGetValue(out string s) ? s : null;

    /// <summary>Handles one message; false closes the session.</summary>
    public bool Handle(Session s, JsonObject m, ArraySegment<byte> body)
    {
        var type = Text(m, "type");
        var req = m["req"]?.GetValue<int>() ?? 0;
        void Reply(JsonObject r) { r["req"] = req; s.Send(r); }
        void Refuse(string why) { Log($"refused {type} from {s.Id ?? "?"}: {why}"); Reply(new JsonObject { ["type"] = "error", ["error"] = why }); }

        lock (gate)
        {
            if (type == "register")
            {
                var client = m["client"];
                var id = Text(client, "id");
                if (s.Id != null) { Refuse("already registered"); return true; }
                if (!Verify(Text(m, "token"), "register", out var claims, out var why)
                    || !Matches(claims, Text(m, "applicationId"), id, Text(client, "userId"), Text(client, "deviceId"), out why))
                { Refuse(why); return false; }
                if (string.IsNullOrEmpty(id) || clients.ContainsKey(id)) { Refuse("client id is empty or already registered"); return false; }
                (s.Id, s.ApplicationId, s.UserId, s.DeviceId, s.Tag) = (id, Text(m, "applicationId"), Text(client, "userId"), Text(client, "deviceId"), Text(client, "tag"));
                s.AllowedChannels = claims["channelIds"] is JsonArray a ? a.Select(x => x?.ToString()).ToArray() : null;
                clients[id] = s;
                Log($"registered {id} (user {s.UserId}, device {s.DeviceId})");
                Reply(new JsonObject { ["type"] = "registered" });
                return true;
            }
            if (s.Id == null) { Refuse("not registered"); return false; }
            switch (type)
            {
                case "unregister":
                    LeaveAll(s);
                    clients.Remove(s.Id);
                    Log($"unregistered {s.Id}");
                    Reply(new JsonObject { ["type"] = "unregistered" });
                    s.Finish();
                    return false;
                case "join":
                {
                    if (!Verify(Text(m, "token"), "join", out var claims, out var why)
                        || !Matches(claims, s.ApplicationId, s.Id, s.UserId, s.DeviceId, out why)) { Refuse(why); return true; }
                    var channelId = Text(claims, "channelId");
                    if (string.IsNullOrEmpty(channelId)) { Refuse("join token names no channel"); return true; }
                    if (s.AllowedChannels != null && !s.AllowedChannels.Contains(channelId)) { Refuse($"registration does not allow channel {channelId}"); return true; }
                    if (!channels.TryGetValue(channelId, out var members)) channels[channelId] = members = new();
                    var others = new JsonArray(members.Where(o => o != s).Select(o => (JsonNode)o.Info()).ToArray());
                    if (members.Add(s))
                    {
                        s.Channels.Add(channelId);
                        foreach (var o in members.Where(o => o != s)) o.Send(new JsonObject { ["type"] = "client-joined", ["channelId"] = channelId, ["client"] = s.Info() });
                        Log($"{s.Id} joined {channelId} ({members.Count} members)");
                    }
                    Reply(new JsonObject { ["type"] = "joined", ["channelId"] = channelId, ["clients"] = others });
                    return true;
                }
                case "leave":
                {
                    var channelId = Text(m, "channelId");
                    if (channelId == null || !s.Channels.Contains(channelId)) { Refuse($"not in channel {channelId}"); return true; }
                    Leave(s, channelId);
                    Reply(new JsonObject { ["type"] = "left", ["channelId"] = channelId });
                    return true;
                }
            }
            if (type != null && Relayed.Contains(type))
            {
                var channelId = Text(m, "channelId");
                var to = Text(m, "to");
                m["from"] = s.Id;
                if (type == "offer") m["client"] = s.Info();
                if (channelId != null && s.Channels.Contains(channelId) && to != null && clients.TryGetValue(to, out var target) && target.Channels.Contains(channelId))
                    target.Send(m, body);
                else if (type != "close" && type != "reject")
                    s.Send(new JsonObject { ["type"] = "undeliverable", ["channelId"] = channelId, ["connectionId"] = Text(m, "connectionId"), ["from"] = to });
                return true;
            }
            Refuse($"unknown message type {type}");
            return true;
        }
    }

    /// <summary>The session's connection ended (or it unregistered): it leaves every channel.</summary>
    public void Drop(Session s)
    {
        lock (gate)
        {
            if (s.Id == null || !clients.TryGetValue(s.Id, out var known) || known != s) return;
            LeaveAll(s);
            clients.Remove(s.Id);
            Log($"lost {s.Id}");
        }
    }

    private void LeaveAll(Session s)
    {
        foreach (var channelId in s.Channels.ToList()) Leave(s, channelId);
    }

    private void Leave(Session s, string channelId)
    {
        s.Channels.Remove(channelId);
        if (!channels.TryGetValue(channelId, out var members)) return;
        members.Remove(s);
        if (members.Count == 0) channels.Remove(channelId);
        foreach (var o in members) o.Send(new JsonObject { ["type"] = "client-left", ["channelId"] = channelId, ["from"] = s.Id, ["client"] = s.Info() });
        Log($"{s.Id} left {channelId}");
    }

    /// <summary>token = B64(payloadJson) + "." + B64(HMACSHA256(secret, B64(payloadJson))), B64 = base64url without padding.</summary>
    private bool Verify(string token, string type, out JsonObject claims, out string why)
    {
        claims = null;
        why = null;
        if (string.IsNullOrEmpty(secret)) { why = "the gateway has no shared secret"; return false; }
        var parts = token?.Split('.');
        if (parts == null || parts.Length != 2) { why = "malformed token"; return false; }
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(parts[0]));
        if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(B64(mac)), Encoding.ASCII.GetBytes(parts[1]))) { why = "bad token signature"; return false; }
        try { claims = JsonNode.Parse(FromB64(parts[0])) as JsonObject; }
        catch (Exception) { }
        if (claims == null) { why = "unreadable token payload"; return false; }
        if (Text(claims, "type") != type) { why = $"not a {type} token"; return false; }
        long exp = claims["exp"] is JsonValue e && e.TryGetValue(out long x) ? x : 0;
        if (exp <= DateTimeOffset.UtcNow.ToUnixTimeSeconds()) { why = "token expired"; return false; }
        return true;
    }

    /// <summary>The token must be for this application, client, user (case aside) and device.</summary>
    private static bool Matches(JsonObject claims, string applicationId, string clientId, string userId, string deviceId, out string why)
    {
        why = Text(claims, "applicationId") != applicationId ? "token is for another application"
            : Text(claims, "clientId") != clientId ? "token is for another client"
            : !string.Equals(Text(claims, "userId"), userId, StringComparison.OrdinalIgnoreCase) ? "token is for another user"
            : Text(claims, "deviceId") != deviceId ? "token is for another device"
            : null;
        return why == null;
    }

    private static string B64(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }
}
