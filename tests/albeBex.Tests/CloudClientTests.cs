using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using albeBex.MeetingNetworking.Clients;
using albeBex.MeetingNetworking.Models;
using albeBex.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static albeBex.ClientDataTypes;

namespace albeBex.Tests
{
    /// <summary>The headset app's client classes (AccountApi, DirectoryApi, MeetMeApi, MeetingApi, FileApi) against the cloud stand-in.</summary>
    public partial class CloudTests
    {
        /// <summary>Starts a call and waits for the result its callback gets.</summary>
        static T Call<T>(Action<Action<T>> call) where T : ResultApiModel
        {
            var result = new TaskCompletionSource<T>();
            call(r => result.TrySetResult(r));
            Assert.True(result.Task.Wait(30000), "no result");
            return result.Task.Result;
        }

        /// <summary>Registers a new user named first (last name Tester) with that password; gives the email.</summary>
        static string Register(string first, string password = "secret")
        {
            string email = first.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N") + "@example.com";
            var registered = Call<RegisterUserResult>(cb => AccountApi.RegisterUser(new RegisterUserRequest { email = email, password = password, confirm_password = password, first_name = first, last_name = "Tester" }, cb));
            Assert.Equal((true, first + " Tester"), (registered.ok, registered.display_name));
            return email;
        }

        /// <summary>The mail the cloud sent to an email (its stand-in's outbox), newest last.</summary>
        static JArray MailTo(string email) => JArray.Parse(SignedInCloud.Hook("/_test/mail?email=" + Uri.EscapeDataString(email)));

        [Fact]
        public void AccountDataPrivacyAndPinOfTheSignedInUser()
        {
            // public and private data: add, modify, delete, get
            var kinds = new (Action<AddOrModifyUserDataRequest, Action<AddOrModifyUserDataResult>, object> add, Action<DeleteUserDataRequest, Action<DeleteUserDataResult>, object> delete, Action<GetUserDataRequest, Action<GetUserDataResult>, object> get)[]
            {
                (AccountApi.AddOrModifyUserPublicData, AccountApi.DeleteUserPublicData, AccountApi.GetUserPublicData),
                (AccountApi.AddOrModifyUserPrivateData, AccountApi.DeleteUserPrivateData, AccountApi.GetUserPrivateData),
            };
            foreach (var (add, delete, get) in kinds)
            {
                var first = Call<AddOrModifyUserDataResult>(cb => add(new AddOrModifyUserDataRequest { group_name = "game", key_value = new Dictionary<string, string> { ["level"] = "3", ["color"] = "red" } }, cb, null));
                var second = Call<AddOrModifyUserDataResult>(cb => add(new AddOrModifyUserDataRequest { group_name = "game", key_value = new Dictionary<string, string> { ["level"] = "4" } }, cb, null));
                Assert.Equal((2, 0, 0, 1), (first.added_count, first.modified_count, second.added_count, second.modified_count));
                Assert.Equal(1, Call<DeleteUserDataResult>(cb => delete(new DeleteUserDataRequest { group_name = "game", keys = new List<string> { "color", "size" } }, cb, null)).deleted_count);
                var got = Call<GetUserDataResult>(cb => get(new GetUserDataRequest { email = signedIn.Email, group_name = "game" }, cb, null));
                Assert.Equal((true, signedIn.Email), (got.ok, got.email));
                Assert.Equal(new Dictionary<string, string> { ["level"] = "4" }, got.key_value);
            }

            string key = "motd-" + Guid.NewGuid().ToString("N");
            Assert.Equal(1, Call<AddOrModifyGlobalDataResult>(cb => AccountApi.AddOrModifyGlobalData(new AddOrModifyGlobalDataRequest { key_value = new Dictionary<string, string> { [key] = "hello" } }, cb)).added_count);
            Assert.Equal("hello", Call<GetGlobalDataResult>(cb => AccountApi.GetGlobalData(new GetGlobalDataRequest { keys = new List<string> { key } }, cb)).key_value[key]);
            Assert.Equal(1, Call<DeleteGlobalDataResult>(cb => AccountApi.DeleteGlobalData(new DeleteGlobalDataRequest { keys = new List<string> { key } }, cb)).deleted_count);
            Assert.Empty(Call<GetGlobalDataResult>(cb => AccountApi.GetGlobalData(new GetGlobalDataRequest { keys = new List<string> { key } }, cb)).key_value);

            Assert.True(Call<SearchabilityPrivacyResult>(cb => AccountApi.SetSearchabilityPrivacy(new SearchabilityPrivacyRequest { searchability_privacy = 1 }, cb)).ok);
            Assert.True(Call<PresencePrivacyResult>(cb => AccountApi.SetPresencePrivacy(new PresencePrivacyRequest { presence_privacy = 2 }, cb)).ok);
            var info = Call<RegisterUserInfoResult>(cb => AccountApi.GetUserInfo(cb));
            Assert.Equal((true, signedIn.Email, 1, 2), (info.ok, info.email, info.searchability_privacy, info.presence_privacy));

            // a PIN is set, then changing it needs the current one
            Func<int> pinState = () => Call<GetLoginPinStateResult>(cb => AccountApi.GetLoginPinState(new GetLoginPinStateRequest(), cb)).pin_state;
            Assert.Equal(0, pinState());
            Assert.True(Call<ChangeLoginPinOptionResult>(cb => AccountApi.ChangeLoginPinOption(new ChangeLoginPinOptionRequest { pin_action = 1, new_pin = "1234" }, cb)).ok);
            Assert.Equal(1, pinState());
            Assert.False(Call<ChangeLoginPinOptionResult>(cb => AccountApi.ChangeLoginPinOption(new ChangeLoginPinOptionRequest { pin_action = 2, current_pin = "9999" }, cb)).ok);
            Assert.True(Call<ChangeLoginPinOptionResult>(cb => AccountApi.ChangeLoginPinOption(new ChangeLoginPinOptionRequest { pin_action = 2, current_pin = "1234" }, cb)).ok);
            Assert.Equal(0, pinState());
        }

        [Fact]
        public void ARegisteredUserLogsInWithItsPasswordChangesItsRolesAndLogsOutAfterWhichCallsAreRefused()
        {
            string email = Register("Robin", "s3cret");
            try
            {
                // the legacy password login goes to the fixed host https://meeting.example
                Assert.False(Call<AccessTokenResult>(cb => AccountApi.PasswordLogin(new GrantPasswordTokenRequest { username = email, password = "wrong" }, cb)).ok);
                var login = Call<AccessTokenResult>(cb => AccountApi.PasswordLogin(new GrantPasswordTokenRequest { username = email, password = "s3cret", device_guid = Guid.NewGuid().ToString() }, cb));
                Assert.Equal((true, email), (login.ok, login.username));
                var info = Call<RegisterUserInfoResult>(cb => AccountApi.GetUserInfo(cb));
                Assert.Equal((email, "Robin Tester"), (info.email, info.display_name));
                Assert.Equal(new[] { "User" }, info.roles);
                // another user's private data stays private
                var other = Call<GetUserDataResult>(cb => AccountApi.GetUserPrivateData(new GetUserDataRequest { email = signedIn.Email, group_name = "game" }, cb));
                Assert.Equal((false, 403), (other.ok, other.errno));

                Assert.Equal(new[] { "User", "betateam", "Staff" }, Call<RolesResult>(cb => AccountApi.GetAvailableRoles(cb)).roles);
                var added = Call<AddRolesResult>(cb => AccountApi.AddRoles(new RolesRequest { email = email, roles = new List<string> { "betateam", "Staff" } }, cb));
                Assert.Equal(new[] { "betateam", "Staff" }, added.roles_added);
                Assert.Equal(new[] { "User", "betateam", "Staff" }, added.roles);
                Assert.False(Call<AddRolesResult>(cb => AccountApi.AddRoles(new RolesRequest { email = email, roles = new List<string> { "Owner" } }, cb)).ok);
                var removed = Call<RemoveRolesResult>(cb => AccountApi.RemoveRoles(new RolesRequest { email = email, roles = new List<string> { "Staff" } }, cb));
                Assert.Equal(new[] { "Staff" }, removed.roles_removed);
                Assert.Equal(new[] { "User", "betateam" }, removed.roles);

                Assert.True(Call<DeviceLogoutResult>(cb => AccountApi.DeviceLogout(new DeviceLogoutRequest(), cb)).ok);
                // signed out: a call that needs a sign-in is refused as unauthorized (here, or by the cloud if it was already on its way)
                var refused = Call<RegisterUserInfoResult>(cb => AccountApi.GetUserInfo(cb));
                Assert.Equal((false, 401, "unauthorized"), (refused.ok, refused.errno, refused.error?.ToLowerInvariant()));
            }
            finally
            {
                // the other tests' sign-in back
                Assert.Equal(EErrorCode.RequestQueued, Cloud.QuitApp());
                signedIn.Next(ENotificationType.CloudQuitAppAPI);
                signedIn.SignIn();
            }
        }

        [Fact]
        public void AForgottenPasswordIsResetWithTheMailedCodeAndADeletedAccountIsGone()
        {
            string email = Register("Alex", "old-pw");
            Func<string, AccessTokenResult> login = password => Call<AccessTokenResult>(cb => AccountApi.PasswordLogin(new GrantPasswordTokenRequest { username = email, password = password, device_guid = Guid.NewGuid().ToString() }, cb));
            try
            {
                Assert.True(Call<ResendEmailForAccountConfirmationResult>(cb => AccountApi.ResendEmailForAccountConfirmation(new ResendEmailForAccountConfirmationRequest { email = email }, cb)).ok);
                Assert.Equal("account confirmation", (string)MailTo(email).Last()["subject"]);
                var unknown = Call<EmailForgotPasswordResetCodeResult>(cb => AccountApi.EmailForgotPasswordResetCode(new EmailForgotPasswordResetCodeRequest { email = "nobody-" + email }, cb));
                Assert.Equal((false, 404), (unknown.ok, unknown.errno));
                Assert.True(Call<EmailForgotPasswordResetCodeResult>(cb => AccountApi.EmailForgotPasswordResetCode(new EmailForgotPasswordResetCodeRequest { email = email }, cb)).ok);
                string code = (string)MailTo(email).Last()["body"];
                Func<string, ForgotPasswordResetResult> reset = withCode => Call<ForgotPasswordResetResult>(cb => AccountApi.ForgotPasswordReset(new ForgotPasswordResetRequest { email = email, new_password = "new-pw", confirm_password = "new-pw", code = withCode }, cb));
                var wrong = reset("x" + code);
                Assert.Equal((false, 403), (wrong.ok, wrong.errno));
                Assert.True(reset(code).ok);
                Assert.False(login("old-pw").ok);
                Assert.True(login("new-pw").ok);

                var users = AllUsers(new RegisterUserInfoRequest { order_by = "email", sort = "desc" });
                Assert.Equal(users.Select(u => u.email).OrderByDescending(e => e, StringComparer.OrdinalIgnoreCase), users.Select(u => u.email));
                Assert.Equal("Alex", users.Single(u => u.email == email).first_name);
                Assert.True(Call<DeleteAccountResult>(cb => AccountApi.Delete(new DeleteAccountRequest(), cb)).ok);
                Assert.False(login("new-pw").ok);
            }
            finally
            {
                Assert.Equal(EErrorCode.RequestQueued, Cloud.QuitApp());
                signedIn.Next(ENotificationType.CloudQuitAppAPI);
                signedIn.SignIn();
            }
            Assert.DoesNotContain(AllUsers(null), u => u.email == email);
            Assert.Equal(404, Call<GetUserDataResult>(cb => AccountApi.GetUserPublicData(new GetUserDataRequest { email = email }, cb)).errno);
        }

        /// <summary>AccountApi.GetAllUsers, read to its end.</summary>
        static List<RegisterUserInfoResult> AllUsers(RegisterUserInfoRequest model) => Task.Run(async () =>
        {
            var users = new List<RegisterUserInfoResult>();
            await foreach (var user in AccountApi.GetAllUsers(model)) users.Add(user);
            return users;
        }).Result;

        [Fact]
        public void ProfileChangesReadBackAndAMeetingNameGivesItsUsersOrRoomsDisplayName()
        {
            Assert.Equal("explorer", Call<UpdateUserPersonaResult>(cb => AccountApi.UpdateUserPersona(new UpdateUserPersonaRequest { persona_id = "explorer" }, cb)).persona_id);
            var info = Call<UpdateUserInfoResult>(cb => AccountApi.UpdateUserInfo(new UpdateUserInfoRequest { key_value = new Dictionary<string, string> { ["first_name"] = "Sam", ["language"] = "de" } }, cb));
            Assert.Equal((true, 2), (info.ok, info.updated_count));
            Assert.False(Call<UpdateUserInfoResult>(cb => AccountApi.UpdateUserInfo(new UpdateUserInfoRequest { key_value = new Dictionary<string, string> { ["shoe_size"] = "9" } }, cb)).ok);
            byte[] bytes = Guid.NewGuid().ToByteArray();
            string file = Path.Combine(Path.GetTempPath(), "face-" + Guid.NewGuid().ToString("N") + ".png");
            File.WriteAllBytes(file, bytes);
            var image = Call<UploadFileResult>(cb => FileApi.UploadProfileImage(new UploadFile { file_pathname = file }, cb));
            Assert.True(image.ok, image.error);
            var me = Call<RegisterUserInfoResult>(cb => AccountApi.GetUserInfo(cb));
            Assert.Equal(("Sam", "de", "Sam", image.url), (me.first_name, me.language, me.display_name, me.image_original_url));
            Assert.True(Call<DownloadFileResult>(cb => FileApi.DownloadFileByUrl(new DownloadFileByUrlPathRequest { url = image.url }, cb)).ok);
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(FileApi.DownloadPath, Path.GetFileName(image.url))));

            Func<string, MeetingName2DisplayNameResult> displayName = name => Call<MeetingName2DisplayNameResult>(cb => AccountApi.MeetingName2DisplayName(new MeetingNameRequest { meeting_name = name }, cb));
            var room = Call<CreateMeetMeRoomResult>(cb => MeetMeApi.CreateRoom(new CreateMeetMeRoomRequest { name = "Lounge" }, cb));
            Assert.Equal(("Sam", "Lounge"), (displayName(signedIn.Email).display_name, displayName(room.id.ToString()).display_name));
            var nobody = displayName("nobody");
            Assert.Equal((false, 404), (nobody.ok, nobody.errno));
            Call<DeleteMeetMeRoomResult>(cb => MeetMeApi.DeleteRoom(new DeleteMeetMeRoomRequest { id = room.id }, cb));
        }

        [Fact]
        public void RecentMeetingsAreTheJoinedOnesNewestFirstAndAChannelJoinIsForAMeetingTheCallerIsIn()
        {
            string[] names = { "first-" + Guid.NewGuid().ToString("N"), "second-" + Guid.NewGuid().ToString("N"), "never-" + Guid.NewGuid().ToString("N") };
            string[] sessions = names.Select(name => Call<MeetingCreateResult>(cb => MeetingApi.Create(new MeetingCreateRequest { meeting_name = name }, cb)).session_id).ToArray();
            foreach (string session in sessions.Take(2))
                Assert.True(Call<MeetingJoinResult>(cb => MeetingApi.Join(new MeetingJoinRequest { session_id = session, state = "HeadsetConnected" }, cb)).ok);
            Func<int, List<string>> recent = count => Call<RecentMeetingListResult>(cb => AccountApi.GetRecentMeetingList(new RecentMeetingListRequest { count = count }, cb)).meeting_names;
            Assert.Equal(new[] { names[1], names[0] }, recent(2));
            Assert.Equal(new[] { names[1] }, recent(1));

            Func<string, MeetingJoinChannelResult> joinChannel = name => Call<MeetingJoinChannelResult>(cb => MeetingApi.JoinChannel(new MeetingJoinChannelRequest { team_name = "crew", channel_name = "voice", meeting_name = name }, cb));
            Assert.Equal(sessions[0], joinChannel(names[0]).session_id);
            var notIn = joinChannel(names[2]);
            Assert.Equal((false, 403), (notIn.ok, notIn.errno));
            foreach (string session in sessions.Take(2)) Call<MeetingExitResult>(cb => MeetingApi.Exit(new MeetingExitRequest { session_id = session }, cb));
        }

        [Fact]
        public void AMeetMeRoomsMailedLinkJoinsItAndAWrongTokenIsRefused()
        {
            var room = Call<CreateMeetMeRoomResult>(cb => MeetMeApi.CreateRoom(new CreateMeetMeRoomRequest { name = "Lobby" }, cb));
            var link = albeBexWebRequest.GetQueryParametersFromUrl((string)MailTo(signedIn.Email).Last(m => (string)m["subject"] == "meet-me room " + room.id)["body"]);
            Func<string, JoinMeetMeRoomResult> join = token => Call<JoinMeetMeRoomResult>(cb => MeetMeApi.UnregisteredUserJoinRoom(new JoinMeetMeRoomRequest { id = long.Parse(link["id"]), token = token }, cb));
            var refused = join("x" + link["token"]);
            Assert.Equal((false, 403), (refused.ok, refused.errno));
            var joined = join(link["token"]);
            Assert.True(joined.ok, joined.error);
            Assert.Equal(signedIn.Email, joined.attendees.Single().email);
            Call<DeleteMeetMeRoomResult>(cb => MeetMeApi.DeleteRoom(new DeleteMeetMeRoomRequest { id = room.id }, cb));
        }

        [Fact]
        public void DirectoryAddsKnownEmailsFindsGetsAndDeletesThem()
        {
            string contact = Register("Kim");
            var added = Call<AddEmailsToDirectoryResult>(cb => DirectoryApi.AddEmailsToDirectory(new AddEmailsToDirectoryRequest { emails = new List<string> { contact, "nobody-" + Guid.NewGuid().ToString("N") + "@example.com" }, tag = "team" }, cb));
            Assert.Equal((1, contact, "Kim"), (added.added_count, added.contacts.Single().email, added.contacts.Single().first_name));
            Assert.Equal(contact, Call<GetDirectoryResult>(cb => DirectoryApi.GetDirectory(new GetDirectoryRequest { tag = "team" }, cb)).contacts.Single().email);
            Assert.Equal(contact, Call<SearchForEmailResult>(cb => DirectoryApi.SearchForEmail(new SearchForEmailRequest { email = contact }, cb)).contacts.Single().email);
            Assert.Equal(1, Call<DeleteEmailsFromDirectoryResult>(cb => DirectoryApi.DeleteEmailsFromDirectory(new DeleteEmailsFromDirectoryRequest { emails = new List<string> { contact }, tag = "team" }, cb)).deleted_count);
            Assert.Empty(Call<GetDirectoryResult>(cb => DirectoryApi.GetDirectory(new GetDirectoryRequest { tag = "team" }, cb)).contacts);
        }

        [Fact]
        public void AMeetMeRoomIsCreatedRenamedListedJoinedAndDeleted()
        {
            var room = Call<CreateMeetMeRoomResult>(cb => MeetMeApi.CreateRoom(new CreateMeetMeRoomRequest { name = "Stand-up" }, cb));
            Assert.True(Call<RenameMeetMeRoomResult>(cb => MeetMeApi.RenameRoom(new RenameMeetMeRoomRequest { id = room.id, name = "Retro" }, cb)).ok);
            Assert.Contains(Call<GetMyMeetMeRoomsResult>(cb => MeetMeApi.GetMyRooms(cb)).rooms, r => r.id == room.id && r.name == "Retro");
            var joined = Call<JoinMeetMeRoomResult>(cb => MeetMeApi.JoinRoom(new JoinMeetMeRoomRequest { id = room.id }, cb));
            Assert.NotEmpty(joined.session_id);
            Assert.Equal(signedIn.Email, joined.attendees.Single().email);
            Assert.True(Call<DeleteMeetMeRoomResult>(cb => MeetMeApi.DeleteRoom(new DeleteMeetMeRoomRequest { id = room.id }, cb)).ok);
            Assert.DoesNotContain(Call<GetMyMeetMeRoomsResult>(cb => MeetMeApi.GetMyRooms(cb)).rooms, r => r.id == room.id);
            Assert.False(Call<JoinMeetMeRoomResult>(cb => MeetMeApi.JoinRoom(new JoinMeetMeRoomRequest { id = room.id }, cb)).ok);
        }

        [Fact]
        public void AMeetingsSharedFileReachesTheOtherParticipantWhoDownloadsIt()
        {
            string peerEmail = "peer-" + Guid.NewGuid().ToString("N") + "@example.com";
            using (var peer = new CloudPeer(peerEmail))
            {
                Assert.StartsWith("CloudSignalRStarted Success", peer.Line("CloudSignalRStarted"));
                string session = Call<MeetingCreateResult>(cb => MeetingApi.Create(new MeetingCreateRequest { meeting_name = "review" }, cb)).session_id;
                Assert.Equal(session, Call<MeetingJoinResult>(cb => MeetingApi.Join(new MeetingJoinRequest { session_id = session, state = "HeadsetConnected" }, cb)).session_id);
                peer.Send("join " + session);
                Assert.Equal("joined True " + session, peer.Line("joined"));

                byte[] bytes = Guid.NewGuid().ToByteArray().Concat(Enumerable.Range(0, 70000).Select(i => (byte)i)).ToArray();
                string file = Path.Combine(Path.GetTempPath(), "shared-" + Guid.NewGuid().ToString("N") + ".bin");
                File.WriteAllBytes(file, bytes);
                var uploaded = Call<UploadFileResult>(cb => MeetingApi.UploadSharedFile(new UploadFile { file_pathname = file, state = 1 }, cb));
                Assert.True(uploaded.ok, uploaded.error);
                Assert.EndsWith("-" + Path.GetFileName(file), uploaded.url); // the file's own name, not that of the copy made to send it
                Assert.Equal($"shared {signedIn.Email} {uploaded.url}", peer.Line("shared"));
                // the peer downloads it into its meeting folder, the same one as here
                string received = Path.Combine(MeetingApi.DownloadPath, session, Path.GetFileName(uploaded.url));
                for (int i = 0; i < 100 && !(File.Exists(received) && File.ReadAllBytes(received).SequenceEqual(bytes)); i++) Thread.Sleep(100);
                Assert.Equal(bytes, File.ReadAllBytes(received));

                Assert.Equal(session, Call<MeetingExitResult>(cb => MeetingApi.Exit(new MeetingExitRequest { session_id = session }, cb)).session_id);
                Assert.Equal($"meeting 2 {signedIn.Email} {session}", peer.Line("meeting 2"));
            }
        }

        [Fact]
        public void AnUploadedFileDownloadsAsTheSameBytes()
        {
            byte[] bytes = Guid.NewGuid().ToByteArray();
            string file = Path.Combine(Path.GetTempPath(), "upload-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllBytes(file, bytes);
            var uploaded = Call<UploadFileResult>(cb => FileApi.UploadFile(new UploadFile { file_pathname = file }, cb));
            Assert.True(uploaded.ok, uploaded.error);
            string name = Path.GetFileName(uploaded.url);
            var downloaded = Call<DownloadFileResult>(cb => FileApi.DownloadFile(new DownloadFileByQueryStringRequest { query_string = new Dictionary<string, string> { [FileApi.FILENAME] = name } }, cb));
            Assert.Equal((true, bytes.Length), (downloaded.ok, (int)downloaded.file_length));
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(FileApi.DownloadPath, name)));
        }

        [Fact]
        public void AFileByUrlFromAHostThatSendsNoLengthDownloadsWholeWithoutTheUsersTokenAlsoInHttpClientMode()
        {
            byte[] bytes = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var host = new HttpListener())
            {
                host.Prefixes.Add($"http://localhost:{port}/");
                host.Start();
                Func<Task<string>> serve = () => Task.Run(() =>
                {
                    var context = host.GetContext();
                    context.Response.SendChunked = true;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                    return context.Request.Headers["Authorization"];
                });
                var served = serve();
                string name = "chunked-" + Guid.NewGuid().ToString("N") + ".bin";
                var downloaded = Call<DownloadFileResult>(cb => FileApi.DownloadFileByUrl(new DownloadFileByUrlPathRequest { url = $"http://localhost:{port}/{name}" }, cb));
                Assert.Equal((true, bytes.Length), (downloaded.ok, (int)downloaded.file_length));
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(FileApi.DownloadPath, name)));
                Assert.Null(served.Result);

                // the same download to a file path in HttpClient mode (Awake's useHttpClient)
                served = serve();
                var httpClientMode = new albeBexWebRequest();
                httpClientMode.Awake("test", true);
                var done = new ManualResetEventSlim();
                var request = new WebRequestContainer { _fullUrl = $"http://localhost:{port}/{name}", _method = HttpMethod.GET_ASYNC, _authType = HttpAuthType.NONE, _contextType = HttpContextType.NONE, _apiResultType = typeof(DownloadFileResult), _downloadFilePath = Path.Combine(FileApi.DownloadPath, "client-" + name), _callback = () => done.Set() };
                httpClientMode.Add(request);
                Assert.True(done.Wait(30000));
                downloaded = request._apiResult as DownloadFileResult;
                Assert.Equal((true, bytes.Length), (downloaded?.ok, (int?)downloaded?.file_length));
                Assert.Equal(bytes, File.ReadAllBytes(request._downloadFilePath));
            }
        }
    }
}
