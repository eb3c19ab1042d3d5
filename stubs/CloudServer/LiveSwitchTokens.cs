// Stand-in for the product's cloud service, which can't be had: the LiveSwitch token issuer behind
// api/v1.3/liveswitch/generateclientregistertoken and generateclientjointoken. The gateway stand-in checks these tokens.
//
// Token format (shared with the gateway stand-in):
//   token   = B64(payloadJson) + "." + B64(HMACSHA256(key = UTF-8 bytes of env LIVESWITCH_SHARED_SECRET,
//                                                      data = UTF-8 bytes of B64(payloadJson)))
//   B64     = base64url without padding
//   payload = {"type":"register"|"join","applicationId":..,"userId":<email of the bearer token>,
//              "deviceId":<sid of the bearer token, as a string>,"clientId":..,"channelId":<join only>,
//              "channelIds":[..]|null,"exp":<unix seconds, now + 1 h>}
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class LiveSwitchTokens
{
    public static readonly string ApplicationId = Environment.GetEnvironmentVariable("LIVESWITCH_APPLICATION_ID") is { Length: > 0 } a ? a : "albeBex";
    static readonly string secret = Environment.GetEnvironmentVariable("LIVESWITCH_SHARED_SECRET");

    // The reply {ok, token} (or {ok:false, error}) for a request body from a signed-in session.
    public static Dictionary<string, object> Issue(string type, Session s, JsonElement request)
    {
        string Field(string name) => request.ValueKind == JsonValueKind.Object && request.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var appId = Field("applicationId");
        var channelId = Field("channelId");
        string error =
            string.IsNullOrEmpty(secret) ? "no LIVESWITCH_SHARED_SECRET set" :
            appId != ApplicationId ? $"unknown applicationId '{appId}'" :
            type == "join" && string.IsNullOrEmpty(channelId) ? "channelId missing" : null;
        if (error != null) return new() { ["ok"] = false, ["error"] = error, ["errno"] = 400 };

        var payload = new JsonObject
        {
            ["type"] = type,
            ["applicationId"] = appId,
            ["userId"] = s.Email,
            ["deviceId"] = s.Sid.ToString(),
            ["clientId"] = Field("clientId"),
        };
        if (type == "join") payload["channelId"] = channelId;
        payload["channelIds"] = request.ValueKind == JsonValueKind.Object && request.TryGetProperty("channelIds", out var ids) && ids.ValueKind == JsonValueKind.Array
            ? JsonNode.Parse(ids.GetRawText()) : null;
        payload["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();

        var body = Tokens.B64Url(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(body));
        Console.WriteLine($"liveswitch {type} token {payload.ToJsonString()}");
        return new() { ["ok"] = true, ["token"] = body + "." + Tokens.B64Url(mac) };
    }
}
