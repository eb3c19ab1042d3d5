// Stand-in for the product's cloud service, which can't be had: the sign-in service's token store.
// Opaque random tokens, kept in memory only: access token / refresh token -> session {email, sid, device id, expiry}.
using System.Collections.Concurrent;
using System.Security.Cryptography;

public sealed class Session
{
    public string Email, DeviceId, Scope, AccessToken, RefreshToken;
    public long Sid; // the login session id, a number the client parses as long
    public DateTime AccessExpires, RefreshExpires;
}

public static class Tokens
{
    public static readonly int Lifetime = int.TryParse(Environment.GetEnvironmentVariable("CLOUD_TOKEN_SECONDS"), out var s) && s > 0 ? s : 3600;
    static readonly TimeSpan RefreshLifetime = TimeSpan.FromDays(30);
    static readonly ConcurrentDictionary<string, Session> byAccess = new(), byRefresh = new();
    static long lastSid = 1000;

    public static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // A new login session for an email and device.
    public static Session SignIn(string email, string deviceId, string scope) =>
        Issue(new Session { Email = email, DeviceId = deviceId, Scope = scope, Sid = Interlocked.Increment(ref lastSid) });

    // Same login session, new tokens. The used refresh token is spent; earlier access tokens live until they expire.
    public static Session Refresh(string refreshToken)
    {
        if (string.IsNullOrEmpty(refreshToken) || !byRefresh.TryRemove(refreshToken, out var old) || old.RefreshExpires < DateTime.UtcNow)
            return null;
        return Issue(new Session { Email = old.Email, DeviceId = old.DeviceId, Scope = old.Scope, Sid = old.Sid });
    }

    static Session Issue(Session s)
    {
        s.AccessToken = B64Url(RandomNumberGenerator.GetBytes(32));
        s.RefreshToken = B64Url(RandomNumberGenerator.GetBytes(32));
        s.AccessExpires = DateTime.UtcNow.AddSeconds(Lifetime);
        s.RefreshExpires = DateTime.UtcNow + RefreshLifetime;
        byAccess[s.AccessToken] = s;
        byRefresh[s.RefreshToken] = s;
        return s;
    }

    // The session of a valid access token, or null.
    public static Session Find(string accessToken)
    {
        if (string.IsNullOrEmpty(accessToken) || !byAccess.TryGetValue(accessToken, out var s)) return null;
        if (s.AccessExpires > DateTime.UtcNow) return s;
        byAccess.TryRemove(accessToken, out _);
        return null;
    }

    // Ends a login session: every access and refresh token of its sid stops working.
    public static void Revoke(long sid) => Revoke(s => s.Sid == sid);
    // Ends every login session of an email.
    public static void Revoke(string email) => Revoke(s => string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase));
    static void Revoke(Func<Session, bool> which)
    {
        foreach (var kv in byAccess) if (which(kv.Value)) byAccess.TryRemove(kv.Key, out _);
        foreach (var kv in byRefresh) if (which(kv.Value)) byRefresh.TryRemove(kv.Key, out _);
    }
}
