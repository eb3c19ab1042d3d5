// Stand-in for the product's cloud service, which can't be had: the REST calls of the headset app's client classes
// (AccountApi, DirectoryApi, MeetMeApi, MeetingApi, FileApi), doing their work on state kept in memory: users with their
// data groups, privacy, PIN, persona, profile image, recent meetings and directory lists; global data; meet-me rooms;
// meetings and their participants (login sessions); uploaded files; the mail the cloud would send (an outbox, printed and
// readable through a test hook); and the SignalR notifications the meeting calls cause (MeetingStateChanged,
// MeetingSharedFileStateChanged, UpdateSharedFile) to the other participants' hub connections.
// Replies are HTTP 200 with {ok:true, ...}, or {ok:false, error, errno} when a rule refuses the call.
// Mail: a confirmation on request, a password reset code, and a new meet-me room's link to its owner
// (api/v1.3/meetme/j?id=..&token=..). A deleted account's email can't sign in again until it registers again.
// meetingname2displayname takes a user's email or a meet-me room's id (a room's meeting is named by its id) and gives
// the user's display name or the room's name.
// Meanings the code leaves to the server, fixed here: searchability_privacy 0 = found by searchforemail, other = not;
// presence_privacy 0 = shown as connected, other = not; pin_action 1 = set or change the PIN, 2 = remove it (current_pin
// must match a PIN that is set); pin_state 0 = no PIN, 1 = a PIN is set.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR;

public sealed class User
{
    public int Id;
    public string Email, Password, FirstName, LastName, Gender, BirthYear, Language, Pin, Persona, ImageUrl, ResetCode;
    public int Searchability, Presence;
    public bool AcceptedTos;
    public DateTimeOffset Created = DateTimeOffset.Now;
    public DateTimeOffset? Updated, LastLogin;
    public readonly Dictionary<string, Dictionary<string, string>> Public = new(), Private = new(); // group -> keys
    public readonly Dictionary<string, List<string>> Directory = new(); // tag ("" for none) -> emails
    public readonly List<string> Recent = new(); // ids of the meetings joined, newest first
}

public sealed record Participant(string Email, long Sid, string State, DateTimeOffset Joined);
public sealed class Meeting { public string Id, Name, TeamSpace; public readonly List<Participant> Participants = new(); }
public sealed class Room { public long Id; public string Owner, Name, SessionId, Token; }

// Request bodies (JSON, property names as the client's models declare them).
public record Registration(string email, string password, string confirm_password, string first_name, string last_name,
    string gender, string birth_year, string language, string persona_id, int searchability_privacy, int presence_privacy, bool accepted_tos);
public record AccountRequest(string email, string device_guid, string new_password, string confirm_password, string code,
    string persona_id, string meeting_name, int count, Dictionary<string, string> key_value);
public record DataRequest(string email, string group_name, Dictionary<string, string> key_value, List<string> keys);
public record PrivacyRequest(int searchability_privacy, int presence_privacy);
public record PinRequest(int pin_action, string current_pin, string new_pin);
public record RolesRequest(string email, List<string> roles);
public record DirectoryRequest(List<string> emails, string tag, string email);
public record RoomRequest(long id, string name, string token);
public record MeetingRequest(string meeting_name, string session_id, string guid, string state, string team_name, string channel_name);

public static class ClientApi
{
    public static readonly string[] AvailableRoles = { "User", "betateam", "Staff" };
    static readonly object gate = new(); // one lock over all the state below
    static readonly Dictionary<string, User> users = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, string> globalData = new();
    static readonly Dictionary<long, Room> rooms = new();
    static readonly Dictionary<string, Meeting> meetings = new();
    static readonly Dictionary<string, (string Type, byte[] Bytes)> files = new();
    static readonly List<(string To, string Subject, string Body)> outbox = new();
    static readonly HashSet<string> deleted = new(StringComparer.OrdinalIgnoreCase);
    static long lastId;

    // The user record of an email, made on first use (a sign-in with the email grant needs no registration).
    public static User UserOf(string email)
    {
        lock (gate)
        {
            if (!users.TryGetValue(email, out var u)) users[email] = u = new User { Id = (int)++lastId, Email = email };
            return u;
        }
    }

    // An account deleted and not registered again.
    public static bool Deleted(string email) { lock (gate) return deleted.Contains(email); }

    // The mail sent to an email, oldest first.
    public static object[] MailTo(string email)
    {
        lock (gate) return outbox.Where(m => Same(m.To, email)).Select(m => (object)new { subject = m.Subject, body = m.Body }).ToArray();
    }
    static void Mail(string to, string subject, string body)
    {
        outbox.Add((to, subject, body));
        Console.WriteLine($"mail to {to}: {subject}: {body}");
    }

    // The legacy password grant: a registered email and its password.
    public static bool CheckPassword(string email, string password)
    {
        lock (gate) return !string.IsNullOrEmpty(email) && users.TryGetValue(email, out var u) && u.Password != null && u.Password == password;
    }

    static IResult Ok(object body = null) => Results.Json(body ?? new { ok = true });
    static IResult Fail(int errno, string error) => Results.Json(new { ok = false, error, errno });
    static Session Caller(HttpContext c) => (Session)c.Items["session"];
    static User Me(HttpContext c) => UserOf(Caller(c).Email);
    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    static T Group<T>(Dictionary<string, T> groups, string name) where T : new() =>
        groups.TryGetValue(name ?? "", out var g) ? g : groups[name ?? ""] = new T();
    static string DisplayName(User u) => $"{u.FirstName} {u.LastName}".Trim() is { Length: > 0 } n ? n : u.Email;

    // Adds or overwrites keys: (added, modified).
    static (int, int) Put(Dictionary<string, string> d, Dictionary<string, string> kv)
    {
        int added = 0, modified = 0;
        foreach (var (k, v) in kv ?? new()) { if (d.ContainsKey(k)) modified++; else added++; d[k] = v; }
        return (added, modified);
    }
    static int Delete(Dictionary<string, string> d, List<string> keys) => (keys ?? new()).Count(d.Remove);
    // The listed keys that are present; all keys when none are listed.
    static Dictionary<string, string> Pick(Dictionary<string, string> d, List<string> keys) =>
        d.Where(kv => keys == null || keys.Count == 0 || keys.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);

    static object Contact(User u) => new
    {
        email = u.Email, first_name = u.FirstName, last_name = u.LastName, image_original_url = u.ImageUrl,
        searchability_privacy = u.Searchability, presence_privacy = u.Presence,
        connected = u.Presence == 0 && CloudHub.Connections.Values.Any(c => Same(c.Email, u.Email)), headsetState = 0, team_space_role = 0,
    };

    // The fields of user info that UpdateUserInfo sets, by their names there.
    static readonly Dictionary<string, (Func<User, string> Get, Action<User, string> Set)> infoFields = new()
    {
        ["first_name"] = (u => u.FirstName, (u, v) => u.FirstName = v), ["last_name"] = (u => u.LastName, (u, v) => u.LastName = v),
        ["gender"] = (u => u.Gender, (u, v) => u.Gender = v), ["birth_year"] = (u => u.BirthYear, (u, v) => u.BirthYear = v),
        ["language"] = (u => u.Language, (u, v) => u.Language = v),
    };

    public static void Map(WebApplication app, ConcurrentDictionary<string, List<string>> roles)
    {
        var hub = app.Services.GetRequiredService<IHubContext<CloudHub>>();
        Dictionary<string, object> Info(User u) => new()
        {
            ["ok"] = true, ["display_name"] = DisplayName(u), ["first_name"] = u.FirstName, ["last_name"] = u.LastName, ["gender"] = u.Gender,
            ["birth_year"] = u.BirthYear, ["language"] = u.Language, ["persona_id"] = u.Persona, ["image_original_url"] = u.ImageUrl,
            ["searchability_privacy"] = u.Searchability, ["presence_privacy"] = u.Presence, ["roles"] = roles.GetValueOrDefault(u.Email) ?? new List<string>(),
            ["accepted_tos"] = u.AcceptedTos, ["email"] = u.Email, ["created"] = u.Created, ["updated"] = u.Updated, ["last_login"] = u.LastLogin,
        };

        // ACCOUNT
        app.MapPost("/api/v1.3/account/register", (Registration r) =>
        {
            if (string.IsNullOrWhiteSpace(r.email) || string.IsNullOrEmpty(r.password)) return Fail(400, "email and password required");
            if (r.password != r.confirm_password) return Fail(400, "passwords differ");
            lock (gate)
            {
                var u = UserOf(r.email.Trim());
                if (u.Password != null) return Fail(409, "email already registered");
                (u.Password, u.FirstName, u.LastName, u.Gender, u.BirthYear, u.Language) = (r.password, r.first_name, r.last_name, r.gender, r.birth_year, r.language);
                (u.Searchability, u.Presence, u.AcceptedTos, u.Updated, u.Persona) = (r.searchability_privacy, r.presence_privacy, r.accepted_tos, DateTimeOffset.Now, r.persona_id);
                deleted.Remove(u.Email);
                Console.WriteLine($"register {u.Email}");
                return Ok(new { ok = true, customer_id = u.Id.ToString(), display_name = DisplayName(u) });
            }
        });
        app.MapGet("/api/v1.3/account/userinfo", (HttpContext c) =>
        {
            lock (gate) return Ok(Info(Me(c)));
        });
        // The registered users, ordered by a user info field (default: as they registered), asc or desc. A refusal is an
        // error status: the client reads the body as a plain array.
        app.MapGet("/api/v1.3/account/allusers", (string order_by, string sort) =>
        {
            if (order_by != null && !Info(new User { Email = "" }).ContainsKey(order_by)) return Results.Json(new { ok = false, error = $"unknown order_by '{order_by}'", errno = 400 }, statusCode: 400);
            if (sort != null && sort != "asc" && sort != "desc") return Results.Json(new { ok = false, error = $"sort is asc or desc, not '{sort}'", errno = 400 }, statusCode: 400);
            lock (gate)
            {
                var all = users.Values.Where(u => u.Password != null).OrderBy(u => u.Id).Select(Info).ToList();
                var by = Comparer<object>.Create((a, b) => a is string x && b is string y ? string.Compare(x, y, StringComparison.OrdinalIgnoreCase) : Comparer<object>.Default.Compare(a as IComparable, b as IComparable));
                if (order_by != null) all = all.OrderBy(i => i[order_by], by).ToList();
                if (sort == "desc") all.Reverse();
                return Results.Json(all);
            }
        });
        app.MapPost("/api/v1.3/account/updatepersona", (HttpContext c, AccountRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.persona_id)) return Fail(400, "persona_id required");
            lock (gate) { var u = Me(c); (u.Persona, u.Updated) = (r.persona_id, DateTimeOffset.Now); return Ok(new { ok = true, persona_id = u.Persona }); }
        });
        // Sets the listed user info fields; counts those whose value changed.
        app.MapPost("/api/v1.3/account/updateuserinfo", (HttpContext c, AccountRequest r) =>
        {
            if (r.key_value == null || r.key_value.Count == 0) return Fail(400, "key_value required");
            var unknown = r.key_value.Keys.FirstOrDefault(k => !infoFields.ContainsKey(k));
            if (unknown != null) return Fail(400, $"unknown user info field '{unknown}'");
            lock (gate)
            {
                var u = Me(c);
                int updated = 0;
                foreach (var (k, v) in r.key_value.Where(kv => infoFields[kv.Key].Get(u) != kv.Value)) { infoFields[k].Set(u, v); updated++; }
                if (updated > 0) u.Updated = DateTimeOffset.Now;
                return Ok(new { ok = true, updated_count = updated });
            }
        });
        app.MapPost("/api/v1.3/account/meetingname2displayname", (AccountRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.meeting_name)) return Fail(400, "meeting_name required");
            lock (gate)
            {
                if (users.TryGetValue(r.meeting_name, out var u)) return Ok(new { ok = true, display_name = DisplayName(u) });
                if (long.TryParse(r.meeting_name, out var id) && rooms.TryGetValue(id, out var room)) return Ok(new { ok = true, display_name = room.Name });
                return Fail(404, "no user or room of this meeting name");
            }
        });
        app.MapPost("/api/v1.3/account/recentmeetinglist", (HttpContext c, AccountRequest r) =>
        {
            if (r.count < 1) return Fail(400, "count required");
            lock (gate)
                return Ok(new { ok = true, meeting_names = Me(c).Recent.Where(meetings.ContainsKey).Take(r.count).Select(id => meetings[id].Name ?? id).ToList() });
        });

        // Open calls (no sign-in): an unknown email is refused.
        User Registered(string email) => users.TryGetValue(email ?? "", out var u) && u.Password != null ? u : null;
        app.MapPost("/api/v1.3/account/resendemailforaccountconfirmation", (AccountRequest r) =>
        {
            lock (gate)
            {
                if (Registered(r.email) is not { } u) return Fail(404, "email not registered");
                Mail(u.Email, "account confirmation", $"confirm your account{(string.IsNullOrEmpty(r.device_guid) ? "" : " and device " + r.device_guid)}");
                return Ok();
            }
        });
        app.MapPost("/api/v1.3/account/emailforgotpasswordresetcode", (AccountRequest r) =>
        {
            lock (gate)
            {
                if (Registered(r.email) is not { } u) return Fail(404, "email not registered");
                u.ResetCode = System.Security.Cryptography.RandomNumberGenerator.GetInt32(1000000).ToString("D6");
                Mail(u.Email, "password reset code", u.ResetCode);
                return Ok();
            }
        });
        // With the code mailed last, once.
        app.MapPost("/api/v1.3/account/forgotpasswordreset", (AccountRequest r) =>
        {
            if (string.IsNullOrEmpty(r.new_password) || string.IsNullOrEmpty(r.code)) return Fail(400, "new_password and code required");
            if (r.new_password != r.confirm_password) return Fail(400, "passwords differ");
            lock (gate)
            {
                if (Registered(r.email) is not { } u) return Fail(404, "email not registered");
                if (u.ResetCode == null || u.ResetCode != r.code) return Fail(403, "wrong code");
                (u.Password, u.ResetCode, u.Updated) = (r.new_password, null, DateTimeOffset.Now);
                Console.WriteLine($"password reset {u.Email}");
                return Ok();
            }
        });
        // The caller's account and what is its own: its sign-ins end, it leaves directory lists, its rooms go.
        app.MapPost("/api/v1.3/account/delete", (HttpContext c) =>
        {
            var email = Caller(c).Email;
            lock (gate)
            {
                users.Remove(email);
                deleted.Add(email);
                roles.TryRemove(email, out _);
                foreach (var list in users.Values.SelectMany(u => u.Directory.Values)) list.RemoveAll(e => Same(e, email));
                foreach (var room in rooms.Values.Where(r => Same(r.Owner, email)).ToList()) rooms.Remove(room.Id);
            }
            Tokens.Revoke(email);
            Console.WriteLine($"delete {email}");
            return Ok();
        });

        // Public data can be read by any user, private data only by its owner.
        foreach (var (kind, of) in new (string, Func<User, Dictionary<string, Dictionary<string, string>>>)[] { ("public", u => u.Public), ("private", u => u.Private) })
        {
            app.MapPost($"/api/v1.3/account/addormodifyuser{kind}data", (HttpContext c, DataRequest r) =>
            {
                lock (gate) { var (added, modified) = Put(Group(of(Me(c)), r.group_name), r.key_value); return Ok(new { ok = true, added_count = added, modified_count = modified }); }
            });
            app.MapPost($"/api/v1.3/account/deleteuser{kind}data", (HttpContext c, DataRequest r) =>
            {
                lock (gate) return Ok(new { ok = true, deleted_count = Delete(Group(of(Me(c)), r.group_name), r.keys) });
            });
            app.MapPost($"/api/v1.3/account/getuser{kind}data", (HttpContext c, DataRequest r) =>
            {
                lock (gate)
                {
                    var me = Me(c);
                    var u = string.IsNullOrEmpty(r.email) ? me : users.GetValueOrDefault(r.email);
                    if (u == null) return Fail(404, "user not found");
                    if (kind == "private" && u != me) return Fail(403, "private data of another user");
                    return Ok(new { ok = true, user_id = u.Id, email = u.Email, group_name = r.group_name, key_value = Pick(Group(of(u), r.group_name), r.keys) });
                }
            });
        }
        app.MapPost("/api/v1.3/account/addormodifyglobaldata", (DataRequest r) =>
        {
            lock (gate) { var (added, modified) = Put(globalData, r.key_value); return Ok(new { ok = true, added_count = added, modified_count = modified }); }
        });
        app.MapPost("/api/v1.3/account/deleteglobaldata", (DataRequest r) => { lock (gate) return Ok(new { ok = true, deleted_count = Delete(globalData, r.keys) }); });
        app.MapPost("/api/v1.3/account/getglobaldata", (DataRequest r) => { lock (gate) return Ok(new { ok = true, key_value = Pick(globalData, r.keys) }); });

        app.MapPost("/api/v1.3/account/setsearchabilityprivacy", (HttpContext c, PrivacyRequest r) => { lock (gate) Me(c).Searchability = r.searchability_privacy; return Ok(); });
        app.MapPost("/api/v1.3/account/setpresenceprivacy", (HttpContext c, PrivacyRequest r) => { lock (gate) Me(c).Presence = r.presence_privacy; return Ok(); });
        app.MapPost("/api/v1.3/account/changeloginpinoption", (HttpContext c, PinRequest r) =>
        {
            lock (gate)
            {
                var u = Me(c);
                if (u.Pin != null && r.current_pin != u.Pin) return Fail(403, "wrong current PIN");
                if (r.pin_action == 1 && !string.IsNullOrEmpty(r.new_pin)) u.Pin = r.new_pin;
                else if (r.pin_action == 2) u.Pin = null;
                else return Fail(400, "unknown pin_action or no new_pin");
                return Ok();
            }
        });
        app.MapPost("/api/v1.3/account/getloginpinstate", (HttpContext c) => { lock (gate) return Ok(new { ok = true, pin_state = Me(c).Pin == null ? 0 : 1 }); });

        // Roles: the caller's own, of those available.
        app.MapGet("/api/v1.3/account/availableroles", () => Ok(new { ok = true, roles = AvailableRoles }));
        IResult ChangeRoles(HttpContext c, RolesRequest r, bool add)
        {
            var me = Caller(c).Email;
            if (!string.IsNullOrEmpty(r.email) && !Same(r.email, me)) return Fail(403, "roles of another user");
            var unknown = r.roles?.FirstOrDefault(x => !AvailableRoles.Contains(x));
            if (r.roles == null || unknown != null) return Fail(400, $"unknown role '{unknown}'");
            lock (gate)
            {
                var held = roles.GetOrAdd(me, _ => new List<string>());
                var changed = r.roles.Where(x => held.Contains(x) != add).Distinct().ToList();
                if (add) held.AddRange(changed); else held.RemoveAll(changed.Contains);
                return add ? Ok(new { ok = true, roles_added = changed, roles = held }) : Ok(new { ok = true, roles_removed = changed, roles = held });
            }
        }
        app.MapPost("/api/v1.3/account/addroles", (HttpContext c, RolesRequest r) => ChangeRoles(c, r, true));
        app.MapPost("/api/v1.3/account/removeroles", (HttpContext c, RolesRequest r) => ChangeRoles(c, r, false));

        app.MapPost("/api/v1.3/account/devicelogout", (HttpContext c) =>
        {
            var s = Caller(c);
            Tokens.Revoke(s.Sid);
            Console.WriteLine($"devicelogout {s.Email} sid={s.Sid}");
            return Ok();
        });

        // DIRECTORY: lists of known users' emails by tag; no tag on get or delete means every list.
        app.MapPost("/api/v1.3/directory/addemails", (HttpContext c, DirectoryRequest r) =>
        {
            lock (gate)
            {
                var me = Me(c);
                var list = Group(me.Directory, r.tag);
                var added = (r.emails ?? new()).Where(e => users.ContainsKey(e) && !Same(e, me.Email) && !list.Contains(e, StringComparer.OrdinalIgnoreCase))
                    .Select(e => users[e].Email).Distinct().ToList();
                list.AddRange(added);
                return Ok(new { ok = true, added_count = added.Count, contacts = added.Select(e => Contact(users[e])).ToList() });
            }
        });
        app.MapPost("/api/v1.3/directory/deleteemails", (HttpContext c, DirectoryRequest r) =>
        {
            lock (gate)
            {
                var lists = Me(c).Directory.Where(l => r.tag == null || l.Key == r.tag).Select(l => l.Value);
                return Ok(new { ok = true, deleted_count = lists.Sum(l => l.RemoveAll(e => (r.emails ?? new()).Contains(e, StringComparer.OrdinalIgnoreCase))) });
            }
        });
        app.MapPost("/api/v1.3/directory/get", (HttpContext c, DirectoryRequest r) =>
        {
            lock (gate)
            {
                var emails = Me(c).Directory.Where(l => r.tag == null || l.Key == r.tag).SelectMany(l => l.Value).Distinct(StringComparer.OrdinalIgnoreCase);
                return Ok(new { ok = true, contacts = emails.Select(e => Contact(users[e])).ToList() });
            }
        });
        app.MapPost("/api/v1.3/directory/searchforemail", (HttpContext c, DirectoryRequest r) =>
        {
            lock (gate)
                return Ok(new { ok = true, contacts = users.Values.Where(u => Same(u.Email, r.email) && u.Searchability == 0).Select(Contact).ToList() });
        });

        // MEETINGS: participants are login sessions; the others hear of each join and exit.
        void Notify(Meeting m, long exceptSid, string method, object payload)
        {
            var ids = CloudHub.Connections.Values.Where(c => c.Sid != exceptSid && m.Participants.Any(p => p.Sid == c.Sid)).Select(c => c.Id).ToList();
            if (ids.Count > 0) hub.Clients.Clients(ids).SendAsync(method, payload);
        }
        Meeting NewMeeting(string name, string teamSpace = null)
        {
            var m = new Meeting { Id = Guid.NewGuid().ToString("N"), Name = name, TeamSpace = teamSpace };
            meetings[m.Id] = m;
            return m;
        }
        Meeting Join(Session s, Meeting m, string state)
        {
            m.Participants.RemoveAll(p => p.Sid == s.Sid);
            m.Participants.Add(new Participant(s.Email, s.Sid, state, DateTimeOffset.Now));
            var recent = UserOf(s.Email).Recent;
            recent.Remove(m.Id);
            recent.Insert(0, m.Id);
            Console.WriteLine($"meeting join {s.Email} {m.Id}");
            Notify(m, s.Sid, "MeetingStateChanged", new { email = s.Email, sessionId = m.Id, state = 1 });
            return m;
        }
        app.MapPost("/api/v1.3/meeting/create", (MeetingRequest r) => { lock (gate) return Ok(new { ok = true, session_id = NewMeeting(r.meeting_name).Id }); });
        // By session id, or by team-space guid (that team space's meeting, made when there is none yet).
        app.MapPost("/api/v1.3/meeting/join", (HttpContext c, MeetingRequest r) =>
        {
            lock (gate)
            {
                var m = !string.IsNullOrEmpty(r.session_id) ? meetings.GetValueOrDefault(r.session_id)
                    : !string.IsNullOrEmpty(r.guid) ? meetings.Values.FirstOrDefault(x => x.TeamSpace == r.guid) ?? NewMeeting(null, r.guid) : null;
                return m == null ? Fail(404, "meeting not found") : Ok(new { ok = true, session_id = Join(Caller(c), m, r.state).Id });
            }
        });
        // A team's channel in a meeting of that name the caller is in (the one joined last).
        app.MapPost("/api/v1.3/meeting/join.channel", (HttpContext c, MeetingRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.team_name) || string.IsNullOrWhiteSpace(r.channel_name) || string.IsNullOrWhiteSpace(r.meeting_name))
                return Fail(400, "team_name, channel_name and meeting_name required");
            var s = Caller(c);
            lock (gate)
            {
                var m = meetings.Values.Where(x => x.Name == r.meeting_name && x.Participants.Any(p => p.Sid == s.Sid))
                    .OrderByDescending(x => x.Participants.First(p => p.Sid == s.Sid).Joined).FirstOrDefault();
                if (m == null) return Fail(403, "not in a meeting of this name");
                Console.WriteLine($"meeting join.channel {s.Email} {r.team_name}/{r.channel_name} {m.Id}");
                return Ok(new { ok = true, session_id = m.Id });
            }
        });
        app.MapPost("/api/v1.3/meeting/exit", (HttpContext c, MeetingRequest r) =>
        {
            var s = Caller(c);
            lock (gate)
            {
                var m = meetings.GetValueOrDefault(r.session_id ?? "");
                if (m == null || m.Participants.RemoveAll(p => p.Sid == s.Sid) == 0) return Fail(404, "not in this meeting");
                Console.WriteLine($"meeting exit {s.Email} {m.Id}");
                Notify(m, s.Sid, "MeetingStateChanged", new { email = s.Email, sessionId = m.Id, state = 2 });
                return Ok(new { ok = true, session_id = m.Id });
            }
        });

        // FILES: kept by a name of their own, downloadable by any signed-in caller.
        async Task<(IFormCollection, IFormFile, byte[])> ReadUpload(HttpContext c)
        {
            var form = await c.Request.ReadFormAsync();
            if (form.Files.Count == 0) return (form, null, null);
            using var bytes = new MemoryStream();
            await form.Files[0].CopyToAsync(bytes);
            return (form, form.Files[0], bytes.ToArray());
        }
        string Store(HttpContext c, IFormFile f, byte[] bytes)
        {
            var name = $"{++lastId}-{Path.GetFileName(f.FileName)}";
            files[name] = (f.ContentType ?? "application/octet-stream", bytes);
            Console.WriteLine($"upload {Caller(c).Email} {name} {bytes.Length} bytes");
            return $"{c.Request.Scheme}://{c.Request.Host}/api/v1.3/file/download/{Uri.EscapeDataString(name)}";
        }
        app.MapPost("/api/v1.3/meeting/upload", async (HttpContext c) =>
        {
            var (_, f, bytes) = await ReadUpload(c);
            if (f == null) return Fail(400, "no file");
            lock (gate) return Ok(new { ok = true, url = Store(c, f, bytes) });
        });
        // The caller's profile image: its url becomes the user's image_original_url.
        app.MapPost("/api/v1.3/file/upload/profile", async (HttpContext c) =>
        {
            var (_, f, bytes) = await ReadUpload(c);
            if (f == null) return Fail(400, "no file");
            lock (gate) return Ok(new { ok = true, url = Me(c).ImageUrl = Store(c, f, bytes) });
        });
        app.MapGet("/api/v1.3/file/download/{name?}", (string name, string filename) =>
        {
            lock (gate) return files.TryGetValue(name ?? filename ?? "", out var f) ? Results.File(f.Bytes, f.Type) : Results.NotFound();
        });
        // A meeting's shared file: the other participants get its url (UpdateSharedFile) and its state.
        app.MapPost("/api/v1.3/meeting/uploadsharedfile", async (HttpContext c) =>
        {
            var s = Caller(c);
            var (form, f, bytes) = await ReadUpload(c);
            lock (gate)
            {
                var m = meetings.GetValueOrDefault(form["session_id"].ToString());
                if (m == null || !m.Participants.Any(p => p.Sid == s.Sid)) return Fail(403, "not in this meeting");
                if (f == null) return Fail(400, "no file");
                var url = Store(c, f, bytes);
                Notify(m, s.Sid, "UpdateSharedFile", new[] { url });
                Notify(m, s.Sid, "MeetingSharedFileStateChanged", new
                {
                    email = s.Email, sessionId = m.Id, url, state = int.TryParse(form["state"], out var state) ? state : 0,
                    sharedData = form.ToDictionary(f => f.Key, f => f.Value.ToString()),
                });
                return Ok(new { ok = true, url });
            }
        });

        // MEET-ME ROOMS: named by their owner; joining one joins its meeting.
        IResult OwnRoom(HttpContext c, long id, out Room room) =>
            !rooms.TryGetValue(id, out room) ? Fail(404, "room not found") : !Same(room.Owner, Caller(c).Email) ? Fail(403, "not your room") : null;
        app.MapGet("/api/v1.3/meetme/getmyrooms", (HttpContext c) =>
        {
            lock (gate) return Ok(new { ok = true, rooms = rooms.Values.Where(r => Same(r.Owner, Caller(c).Email)).Select(r => new { id = r.Id, name = r.Name }).ToList() });
        });
        app.MapPost("/api/v1.3/meetme/createroom", (HttpContext c, RoomRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.name)) return Fail(400, "name required");
            lock (gate)
            {
                var room = new Room { Id = ++lastId, Owner = Caller(c).Email, Name = r.name, Token = Tokens.B64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12)) };
                rooms[room.Id] = room;
                Mail(room.Owner, $"meet-me room {room.Id}", $"{c.Request.Scheme}://{c.Request.Host}/api/v1.3/meetme/j?id={room.Id}&token={room.Token}");
                return Ok(new { ok = true, id = room.Id, name = room.Name });
            }
        });
        app.MapPost("/api/v1.3/meetme/renameroom", (HttpContext c, RoomRequest r) =>
        {
            if (string.IsNullOrWhiteSpace(r.name)) return Fail(400, "name required");
            lock (gate) { if (OwnRoom(c, r.id, out var room) is { } refused) return refused; room.Name = r.name; return Ok(); }
        });
        app.MapPost("/api/v1.3/meetme/deleteroom", (HttpContext c, RoomRequest r) =>
        {
            lock (gate) { if (OwnRoom(c, r.id, out _) is { } refused) return refused; rooms.Remove(r.id); return Ok(); }
        });
        IResult JoinRoom(HttpContext c, long id, string token)
        {
            lock (gate)
            {
                if (!rooms.TryGetValue(id, out var room)) return Fail(404, "room not found");
                if (token != null && token != room.Token) return Fail(403, "wrong token"); // none: by id, as the owner's app joins
                var m = Join(Caller(c), meetings.GetValueOrDefault(room.SessionId ?? "") ?? NewMeeting(room.Id.ToString()), "Joined");
                room.SessionId = m.Id;
                return Ok(new { ok = true, session_id = m.Id, attendees = m.Participants.Select(p => new { date_joined = p.Joined, email = p.Email, state = p.State }).ToList() });
            }
        }
        app.MapPost("/api/v1.3/meetme/joinroom", (HttpContext c, RoomRequest r) => JoinRoom(c, r.id, r.token));
        // The room's link (mailed to its owner when made): its id and token.
        app.MapGet("/api/v1.3/meetme/j", (HttpContext c, long? id, string token) => JoinRoom(c, id ?? 0, token ?? ""));
    }
}
