// Stand-in for the product's cloud service, which can't be had: sign-in (domain providers, OIDC discovery, token
// endpoint), the REST calls the programs make, the SignalR hub and a downloads folder, all on
// https://127.0.0.1:$CLOUD_PORT (default 44300) with the certificate that stubs/standins.sh makes, and on 127.0.0.1:443 for
// the legacy hosts the code names without a port (https://meeting.example, which stubs/standins.sh points here).
// The client classes' calls are in ClientApi.cs.
// Environment: CLOUD_PORT, CLOUD_CERT / CLOUD_KEY (PEM files), GATEWAY_PORT (default 44380), LIVESWITCH_APPLICATION_ID,
// LIVESWITCH_SHARED_SECRET, DOWNLOADS_DIR, CLOUD_TOKEN_SECONDS (access token lifetime, default 3600),
// CLOUD_CLIENT_ID / CLOUD_CLIENT_SECRET (the OAuth client, default the code's YOUR_CLIENT_ID / YOUR_CLIENT_SECRET).
using System.Collections.Concurrent;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.Extensions.FileProviders;

static string Env(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } v ? v : fallback;

var port = int.Parse(Env("CLOUD_PORT", "44300"));
var runDir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
var cert = X509Certificate2.CreateFromPemFile(Env("CLOUD_CERT", Path.Combine(runDir, "cloud.crt")), Env("CLOUD_KEY", Path.Combine(runDir, "cloud.key")));
var downloads = Directory.CreateDirectory(Env("DOWNLOADS_DIR", Path.Combine(runDir, "downloads"))).FullName;
var clientId = Env("CLOUD_CLIENT_ID", "YOUR_CLIENT_ID");
var clientSecret = Env("CLOUD_CLIENT_SECRET", "YOUR_CLIENT_SECRET");
var root = $"https://localhost:{port}"; // REST root, SignalR root and OIDC issuer alike
var gateway = $"http://127.0.0.1:{Env("GATEWAY_PORT", "44380")}/sync";
var signingKey = RSA.Create(2048); // published in the key set; the tokens themselves are opaque
var roles = new ConcurrentDictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); // email -> roles
var metrics = new ConcurrentDictionary<long, (string Email, string Start, string Stop)>(); // remoteConnectionId -> figures
long lastMetricsId = 0;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert));
    k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(cert));
});
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
builder.Services.AddSignalR(o =>
{
    o.ClientTimeoutInterval = TimeSpan.FromMinutes(5); // the client pings every 2 min only
    o.KeepAliveInterval = TimeSpan.FromSeconds(15);
    o.MaximumReceiveMessageSize = 2 * 1024 * 1024; // file chunks of 127 KiB arrive base64-encoded
    o.EnableDetailedErrors = true;
}).AddJsonProtocol(o => o.PayloadSerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

IResult Json(object body, int status = 200) => Results.Json(body, statusCode: status);
IResult OAuthError(int status, string error, string description) => Json(new { error, error_description = description }, status);
Session Caller(HttpContext c) => (Session)c.Items["session"];

// The updater's files, served as they are: {serverUrl}/{Product}_update[_channel].txt and the installer it names.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(downloads), RequestPath = "/downloads",
    ServeUnknownFileTypes = true, DefaultContentType = "application/octet-stream",
});

// Bearer check for the REST API and the hub (header, or access_token in the query); identity calls, the legacy token
// endpoint, registration, the calls of a user who can't sign in and the urls of uploaded files are open.
var open = new[] { "/api/v1.3/identity/", "/api/v1.3/oauth2/token", "/api/v1.3/account/register", "/api/v1.3/account/resendemailforaccountconfirmation",
    "/api/v1.3/account/emailforgotpasswordresetcode", "/api/v1.3/account/forgotpasswordreset", "/api/v1.3/file/download/" };
app.Use(async (c, next) =>
{
    var path = c.Request.Path.Value ?? "";
    if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) && !open.Any(o => path.StartsWith(o, StringComparison.OrdinalIgnoreCase)))
    {
        var auth = c.Request.Headers.Authorization.ToString();
        var token = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : c.Request.Query["access_token"].ToString();
        var s = Tokens.Find(token);
        if (s == null)
        {
            Console.WriteLine($"401 {c.Request.Method} {path}");
            c.Response.StatusCode = 401;
            return;
        }
        c.Items["session"] = s;
        c.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Email, s.Email), new Claim("sid", s.Sid.ToString()) }, "Bearer"));
    }
    await next();
});

// Sign-in step 1: where everything else lives.
app.MapGet("/api/v1.3/identity/getdomainproviders", (string domainname) =>
{
    Console.WriteLine($"getdomainproviders {domainname}");
    if (string.IsNullOrEmpty(domainname)) return Json(new { ok = false, error = "Domain not found", errno = 404 }, 404);
    return Json(new
    {
        ok = true, domainName = domainname, authenticationProtocol = "oidc",
        identityProviderUrl = root, resourceProviderUrl = root, messageUrl = root, frontEndUrl = root,
        mediaGatewayUrl = gateway, mediaApplicationId = LiveSwitchTokens.ApplicationId, iamProviderUrl = "",
    });
});

// Sign-in step 2: OIDC discovery and its key set.
app.MapGet("/.well-known/openid-configuration", () => Json(new
{
    issuer = root,
    jwks_uri = root + "/.well-known/openid-configuration/jwks",
    token_endpoint = root + "/connect/token",
    grant_types_supported = new[] { "email_and_client_credentials", "refresh_token" },
    scopes_supported = new[] { "workspaceapi.full_access", "offline_access" },
    token_endpoint_auth_methods_supported = new[] { "client_secret_basic", "client_secret_post" },
}));
app.MapGet("/.well-known/openid-configuration/jwks", () =>
{
    var p = signingKey.ExportParameters(false);
    var kid = Tokens.B64Url(SHA256.HashData(p.Modulus))[..16];
    return Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid, e = Tokens.B64Url(p.Exponent), n = Tokens.B64Url(p.Modulus) } } });
});

// Sign-in step 3: the token endpoint (email grant for sign-in, refresh grant later); also the legacy endpoint of the
// password login on the REST root.
var token = async (HttpContext c) =>
{
    var form = c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty;
    string id = form["client_id"], secret = form["client_secret"];
    var auth = c.Request.Headers.Authorization.ToString();
    if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
    {
        var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())).Split(':', 2);
        id = WebUtility.UrlDecode(pair[0]);
        secret = pair.Length > 1 ? WebUtility.UrlDecode(pair[1]) : "";
    }
    if (id != clientId || secret != clientSecret) return OAuthError(401, "invalid_client", "unknown client");

    Session s;
    string grant = form["grant_type"];
    if (grant == "email_and_client_credentials")
    {
        string email = form["email"].ToString().Trim(), device = form["device_guid"].ToString().Trim();
        if (email == "") return OAuthError(400, "invalid_request", "email required");
        if (device == "") return OAuthError(400, "invalid_request", "device_guid required");
        if (ClientApi.Deleted(email)) return OAuthError(400, "invalid_grant", "account deleted");
        s = Tokens.SignIn(email, device, form["scope"].ToString());
    }
    else if (grant == "password")
    {
        if (!ClientApi.CheckPassword(form["username"], form["password"])) return OAuthError(400, "invalid_grant", "wrong email or password");
        s = Tokens.SignIn(form["username"], form["device_guid"], "");
    }
    else if (grant == "refresh_token")
    {
        s = Tokens.Refresh(form["refresh_token"]);
        if (s == null) return OAuthError(400, "invalid_grant", "invalid refresh token");
    }
    else return OAuthError(400, "unsupported_grant_type", $"grant_type '{grant}' not supported");

    roles.TryAdd(s.Email, new List<string> { "User" });
    ClientApi.UserOf(s.Email).LastLogin = DateTimeOffset.Now;
    Console.WriteLine($"token {grant} {s.Email} device={s.DeviceId} sid={s.Sid} domain={form["domain"]}");
    c.Response.Headers.CacheControl = "no-store";
    return Json(new
    {
        ok = true, access_token = s.AccessToken, token_type = "Bearer", expires_in = Tokens.Lifetime, refresh_token = s.RefreshToken,
        scope = s.Scope, username = s.Email, sid = s.Sid.ToString(), login_session_id = s.Sid.ToString(),
    });
};
app.MapPost("/connect/token", token);
app.MapPost("/api/v1.3/oauth2/token", token);

// REST calls of the programs (all Bearer-checked above).
app.MapGet("/api/v1.3/account/getuserroles", (HttpContext c) =>
    Json(new { ok = true, roles = roles.GetValueOrDefault(Caller(c).Email) ?? new List<string>() }));

app.MapPost("/api/v1.3/account/quitapp", (HttpContext c) =>
{
    var s = Caller(c);
    Tokens.Revoke(s.Sid);
    Console.WriteLine($"quitapp {s.Email} sid={s.Sid}");
    return Json(new { ok = true });
});

app.MapPost("/api/v1.3/remoteconnection/startmetrics", (HttpContext c, JsonElement body) =>
{
    var s = Caller(c);
    var id = Interlocked.Increment(ref lastMetricsId);
    metrics[id] = (s.Email, body.GetRawText(), null);
    Console.WriteLine($"startmetrics {s.Email} {id} {body.GetRawText()}");
    return Json(new { ok = true, remoteConnectionId = id });
});

app.MapPost("/api/v1.3/remoteconnection/stopmetrics", (HttpContext c, JsonElement body) =>
{
    var s = Caller(c);
    var id = body.TryGetProperty("remoteConnectionId", out var v) && v.TryGetInt64(out var n) ? n : 0;
    Console.WriteLine($"stopmetrics {s.Email} {id} {body.GetRawText()}");
    if (!metrics.TryGetValue(id, out var m) || !string.Equals(m.Email, s.Email, StringComparison.OrdinalIgnoreCase) || m.Stop != null)
        return Json(new { ok = false, error = "unknown remoteConnectionId", errno = 404 });
    metrics[id] = m with { Stop = body.GetRawText() };
    return Json(new { ok = true });
});

app.MapPost("/api/v1.3/liveswitch/generateclientregistertoken", (HttpContext c, JsonElement body) =>
    Json(LiveSwitchTokens.Issue("register", Caller(c), body)));
app.MapPost("/api/v1.3/liveswitch/generateclientjointoken", (HttpContext c, JsonElement body) =>
    Json(LiveSwitchTokens.Issue("join", Caller(c), body)));

ClientApi.Map(app, roles);

app.MapHub<CloudHub>("/api/v1.3/signalr/server", o => o.Transports = HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents);

// Test hooks, no part of the cloud: set the roles of an email; the metrics figures received from an email; the mail sent
// to an email.
app.MapPost("/_test/roles", (string email, List<string> list) => { roles[email] = list; return Json(new { ok = true }); });
app.MapGet("/_test/metrics", (string email) => Json(metrics.Where(m => string.Equals(m.Value.Email, email, StringComparison.OrdinalIgnoreCase))
    .Select(m => new { id = m.Key, start = m.Value.Start, stop = m.Value.Stop })));
app.MapGet("/_test/mail", (string email) => Json(ClientApi.MailTo(email)));

Console.WriteLine($"cloud stand-in on {root} (127.0.0.1), gateway {gateway}, downloads {downloads}");
app.Run();
