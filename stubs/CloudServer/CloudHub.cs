// Stand-in for the product's cloud service, which can't be had: the SignalR hub at api/v1.3/signalr/server.
// Send(header, data) is routed by the header's send type "k" and delivered as Receive(header, data) with the
// sender's email ("f") and login session ("l") stamped on the header; data is relayed unchanged.
// PingServer(id, time, tag) is answered with PingServerReply(id, time, tag, serverTime).
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.SignalR;

// The wire numbers of MessageHeader.send_type ("k", omitted when 0). The client's albeBex.Net.Http.SendType
// must declare the same members in the same order.
public enum SendType
{
    SEND_TO, SEND_TO_TEAM_MEMBER, BROADCAST_TO_ALL, BROADCAST_TO_MY_TEAM, BROADCAST_TO_ALL_MY_TEAMS, SEND_TO_EMAIL_LIST,
    SEND_TO_MEETING_PARTICIPANTS, BROADCAST_TO_DIRECTORY_CONTACTS, BROADCAST_TO_DIRECTORY_OWNERS,
    SEND_TO_SIGNALR_CONNECTION_ID, SEND_TO_MEETING_AUDIO, SEND_TO_MEETING_DATA
}

public sealed record Connection(string Id, string Email, long Sid);

public class CloudHub : Hub
{
    // Every open connection with its user's email and login session.
    public static readonly ConcurrentDictionary<string, Connection> Connections = new();

    public override Task OnConnectedAsync()
    {
        var user = Context.User;
        var c = new Connection(Context.ConnectionId, user.FindFirstValue(ClaimTypes.Email), long.Parse(user.FindFirstValue("sid")));
        Connections[c.Id] = c;
        Console.WriteLine($"hub connected {c.Id} {c.Email} sid={c.Sid}");
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception e)
    {
        if (Connections.TryRemove(Context.ConnectionId, out var c)) Console.WriteLine($"hub disconnected {c.Id} {c.Email} sid={c.Sid}");
        return Task.CompletedTask;
    }

    public Task Send(JsonElement header, JsonElement data)
    {
        var me = Connections[Context.ConnectionId];
        var h = header.ValueKind == JsonValueKind.Object ? JsonNode.Parse(header.GetRawText()).AsObject() : new JsonObject();
        var to = (h["t"] as JsonArray)?.Select(n => n?.ToString()).Where(n => n != null).ToList() ?? new List<string>();
        var type = SendTypeOf(h["k"]);
        h["f"] = me.Email;
        h["l"] = me.Sid;

        IEnumerable<Connection> targets = type switch
        {
            // There are no teams here, so a team member is addressed like any user.
            SendType.SEND_TO or SendType.SEND_TO_TEAM_MEMBER or SendType.SEND_TO_EMAIL_LIST =>
                Connections.Values.Where(c => to.Contains(c.Email, StringComparer.OrdinalIgnoreCase)),
            SendType.SEND_TO_SIGNALR_CONNECTION_ID => Connections.Values.Where(c => to.Contains(c.Id)),
            SendType.BROADCAST_TO_ALL => Connections.Values,
            // Teams are not kept by this stand-in, and no job sends to a meeting or a directory: nobody to deliver to.
            _ => Enumerable.Empty<Connection>(),
        };
        var ids = targets.Select(c => c.Id).ToList();
        Console.WriteLine($"hub send {me.Email} sid={me.Sid} k={type} t=[{string.Join(",", to)}] s={h["s"]} -> [{string.Join(",", ids)}]");
        return ids.Count == 0 ? Task.CompletedTask : Clients.Clients(ids).SendAsync("Receive", h, data);
    }

    public Task PingServer(long id, string time, string tag) =>
        Clients.Caller.SendAsync("PingServerReply", id, time, tag, DateTimeOffset.Now.ToString("o"));

    // "k" is a number (absent means 0); a member name is accepted too.
    static SendType SendTypeOf(JsonNode k)
    {
        if (k == null) return SendType.SEND_TO;
        if (k.GetValueKind() == JsonValueKind.Number) return (SendType)k.GetValue<int>();
        return Enum.TryParse<SendType>(k.ToString(), true, out var t) ? t : (SendType)(-1);
    }
}
