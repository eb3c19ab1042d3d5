/*
 * Exposes account, token, user-data and role endpoints as static methods. Nearly all of them
 * choose a relative path, an HTTP verb, a body encoding and an auth mode. They pass these, with
 * the request model and the caller's callback, to albeBexHttp.RequestApiCall, which delivers the
 * typed result later. The token methods wrap the callback so a successful result is stored in the
 * shared OauthToken singleton before the caller runs, and the BEARER calls rely on that stored
 * token. Delete, DeviceLogout and QuitApp add a step after the caller's callback that clears the
 * token and stops SignalR. GetAllUsers skips RequestApiCall and streams a JSON array itself with
 * HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Net;

using albeBex.MeetingNetworking.Models;
using albeBex.Net.Http;
using HttpMethod = albeBex.Net.Http.HttpMethod;

namespace albeBex.MeetingNetworking.Clients
{
    public static class AccountApi
    {
        public const string kSingleSignOnUrl = "https://sso.example/saml/IdentityProvider";
        public const string kSingleSignOnSuccessRedirectSearchString = "/oauth2/authorizecallback";
        
        /// <summary>
        /// Sends the model as a JSON body with HttpAuthType.NONE, so it works before any access
        /// token is held.
        /// </summary>
        public static void RegisterUser(
            RegisterUserRequest model, 
            Action<RegisterUserResult> callback, 
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/register", HttpMethod.POST, httpContextType, HttpAuthType.NONE, model, callback, customData);
        }
        
        /// <summary>
        /// Forwards to the password-grant overload with startSignalRConnection left at its default
        /// of true.
        /// </summary>
        public static void PasswordLogin(GrantPasswordTokenRequest model, Action<AccessTokenResult> callback, object customData = null)
        {
            AccessTokenRequest(model, callback, customData);
        }

        public static void AccessTokenRequest(GrantPasswordTokenRequest model, Action<AccessTokenResult> callback, object customData = null, bool startSignalRConnection = true)
        {
            // Overwrites grant_type on the caller's model, so whatever value the caller set is
            // replaced.
            model.grant_type = "password";
            OAuthAccessTokenRequest(model, callback, customData, startSignalRConnection);
        }
        public static void AccessTokenRequest(GrantAuthorizationCodeTokenRequest model, Action<AccessTokenResult> callback, object customData = null, bool startSignalRConnection = true)
        {
            // Sets grant_type and a fixed redirect_uri. In the OAuth 2.0 authorization-code grant,
            // the redirect_uri sent here has to match the one used when the code was issued.
            model.grant_type = "authorization_code";
            model.redirect_uri = "https://sso.example/api/v1.3/oauth2/AuthorizeCallback";
            OAuthAccessTokenRequest(model, callback, customData, startSignalRConnection);
        }
        
        /// <summary>
        /// Shared by both grant types. It resets the server roots, fills in the client credentials,
        /// and wraps the callback so the token is stored before the caller sees the result.
        /// </summary>
        static void OAuthAccessTokenRequest(AccessTokenRequest model, Action<AccessTokenResult> callback, object customData, bool startSignalRConnection)
        {
            // These setters run on every token request, so any previously configured REST, SignalR
            // or LiveSwitch endpoint is replaced by these fixed values before the request is
            // built.
            MeetingSettings.SetRestApiRootUrl("https://meeting.example");
            MeetingSettings.SetSignalrRootUrl("https://message.example");
            ClientDataTypes.SetLiveSwitchServer("LIVESWITCH_APPLICATION_ID", "https://liveswitch.example:8443/sync");

            // This wrapper is invoked before the caller's callback (see the += below). The caller
            // can therefore read the new token from OauthToken inside its own callback.
            Action<AccessTokenResult> cb = result =>
            {
                if (result.ok)
                {
                    // Only a successful result touches the token store. A failed login leaves any
                    // earlier token in place.
                    OauthToken.Instance.UpdateAccessToken(result, true);

                    if (startSignalRConnection)
                    {
                        // When the flag is true, the code only logs an error here. No SignalR
                        // connection is opened by this method.
                        VsLogger.LogError("AccountApi", "Signalr for old public cloud no longer supported.", null, "OAuthAccessTokenRequest", 136);
                    }
                }
            };
            // Delegate combination keeps invocation order, so cb runs first and then callback. If
            // cb throws, the caller's callback is not invoked.
            cb += callback;

            // Client credentials always come from MeetingSettings, overwriting anything the caller
            // put on the model.
            model.client_id = MeetingSettings.ClientId;
            model.client_secret = MeetingSettings.ClientSecret;
            
            // Token requests are sent form-urlencoded, the format the OAuth 2.0 token endpoint
            // uses, unlike the JSON bodies of the account calls.
            var httpContextType = HttpContextType.APP_X_WWW_FORM_URLENCODED;
            albeBexHttp.RequestApiCall("api/v1.3/oauth2/token", HttpMethod.POST, httpContextType, HttpAuthType.NONE, model, cb, customData);
        }

        /// <summary>
        /// Refreshes over the same token endpoint. Unlike OAuthAccessTokenRequest, this method does
        /// not wrap the callback or reset the server roots. The returned token is therefore not
        /// written to OauthToken here; only the callback receives it.
        /// </summary>
        public static void RefreshTokenRequest(
            GrantRefreshTokenRequest model, 
            Action<AccessTokenResult> callback, 
            object customData = null)
        {
            model.grant_type = "refresh_token";
            model.client_id = MeetingSettings.ClientId;
            model.client_secret = MeetingSettings.ClientSecret;

            var httpContextType = HttpContextType.APP_X_WWW_FORM_URLENCODED;
            albeBexHttp.RequestApiCall("api/v1.3/oauth2/token", HttpMethod.POST, httpContextType, HttpAuthType.NONE, model, callback, customData);
        }
        
        /// <summary>
        /// GET with no body and no content type. It depends on a bearer token already stored by a
        /// successful token request.
        /// </summary>
        public static void GetUserInfo(
            Action<RegisterUserInfoResult> callback,
            object customData = null)
        {
            HttpContextType httpContextType = HttpContextType.NONE;
            albeBexHttp.RequestApiCall("api/v1.3/account/userinfo", HttpMethod.GET, httpContextType, HttpAuthType.BEARER, null, callback, customData);
        }
        
        /// <summary>
        /// POSTs the model as JSON with the bearer token. Most of the methods below follow this
        /// same shape and differ only in path and types.
        /// </summary>
        public static void GetRecentMeetingList(
            RecentMeetingListRequest model, 
            Action<RecentMeetingListResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/recentmeetinglist", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        /// <summary>
        /// Same JSON-plus-bearer pattern. The persona fields are whatever UpdateUserPersonaRequest
        /// serializes to.
        /// </summary>
        public static void UpdateUserPersona(
            UpdateUserPersonaRequest model, 
            Action<UpdateUserPersonaResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/updatepersona", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        public static void MeetingName2DisplayName(
            MeetingNameRequest model,
            Action<MeetingName2DisplayNameResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/meetingname2displayname", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        /// <summary>
        /// The public and private user-data methods share request and result types; only the
        /// endpoint path decides which store is changed.
        /// </summary>
        public static void AddOrModifyUserPublicData(
            AddOrModifyUserDataRequest model,
            Action<AddOrModifyUserDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/addormodifyuserpublicdata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        public static void DeleteUserPublicData(
            DeleteUserDataRequest model, 
            Action<DeleteUserDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/deleteuserpublicdata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        public static void GetUserPublicData(
            GetUserDataRequest model, 
            Action<GetUserDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/getuserpublicdata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        /// <summary>
        /// The private counterpart of AddOrModifyUserPublicData, using identical model and result
        /// types.
        /// </summary>
        public static void AddOrModifyUserPrivateData(
            AddOrModifyUserDataRequest model, 
            Action<AddOrModifyUserDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/addormodifyuserprivatedata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        public static void DeleteUserPrivateData(
            DeleteUserDataRequest model, 
            Action<DeleteUserDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/deleteuserprivatedata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        public static void GetUserPrivateData(
            GetUserDataRequest model, 
            Action<GetUserDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/getuserprivatedata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        /// <summary>
        /// The global-data methods use their own request and result types but the same
        /// JSON-plus-bearer call shape.
        /// </summary>
        public static void AddOrModifyGlobalData(
            AddOrModifyGlobalDataRequest model, 
            Action<AddOrModifyGlobalDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/addormodifyglobaldata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        public static void DeleteGlobalData(
            DeleteGlobalDataRequest model, 
            Action<DeleteGlobalDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/deleteglobaldata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        public static void GetGlobalData(
            GetGlobalDataRequest model, 
            Action<GetGlobalDataResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/getglobaldata", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        /// <summary>
        /// Deletes the account, then clears the local token and stops SignalR. By default this
        /// cleanup also runs after a failed call.
        /// </summary>
        public static void Delete(
            DeleteAccountRequest model, 
            Action<DeleteAccountResult> callback, 
            object customData = null, 
            bool cleanUpDataOnFailure = true)
        {
            var httpContextType = HttpContextType.APP_JSON;

            // Trace: with ok true, cleanup runs. With ok false and the default flag true, cleanup
            // still runs. Only ok false with the flag set to false keeps the token and connection.
            Action<DeleteAccountResult> cb = result => {
                if (result.ok || cleanUpDataOnFailure)
                {
                    OauthToken.Instance.CleanUpAccessToken();
                    albeBexHttp.SignalR.Stop();
                }
            };
            // Appending puts the cleanup after the caller's callback, the reverse of the token
            // path, so the caller still sees the token while handling the result. A null callback
            // still yields a delegate that runs cleanup.
            callback += cb;

            albeBexHttp.RequestApiCall("api/v1.3/account/delete", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        /// <summary>
        /// Same cleanup pattern as Delete, applied to a device logout.
        /// </summary>
        public static void DeviceLogout(
            DeviceLogoutRequest model, 
            Action<DeviceLogoutResult> callback, 
            object customData = null, 
            bool cleanUpDataOnFailure = true)
        {
            var httpContextType = HttpContextType.APP_JSON;

            Action<DeviceLogoutResult> cb = result => {
                if (result.ok || cleanUpDataOnFailure)
                {
                    OauthToken.Instance.CleanUpAccessToken();
                    albeBexHttp.SignalR.Stop();
                }
            };
            // Cleanup runs after the caller's callback, as in Delete.
            callback += cb;

            albeBexHttp.RequestApiCall("api/v1.3/account/devicelogout", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        /// <summary>
        /// Same cleanup pattern as Delete, applied when quitting the app.
        /// </summary>
        public static void QuitApp(
            QuitAppRequest model, 
            Action<QuitAppResult> callback, 
            object customData = null, 
            bool cleanUpDataOnFailure = true)
        {
            var httpContextType = HttpContextType.APP_JSON;

            Action<QuitAppResult> cb = result => {
                if (result.ok || cleanUpDataOnFailure)
                {
                    OauthToken.Instance.CleanUpAccessToken();
                    albeBexHttp.SignalR.Stop();
                }
            };
            callback += cb;

            albeBexHttp.RequestApiCall("api/v1.3/account/quitapp", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        
        /// <summary>
        /// Changes the signed-in user's info. It needs a stored bearer token, unlike the recovery
        /// calls that follow.
        /// </summary>
        public static void UpdateUserInfo(
            UpdateUserInfoRequest model, 
            Action<UpdateUserInfoResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/updateuserinfo", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        
        /// <summary>
        /// The confirmation and password-recovery calls use HttpAuthType.NONE, so they can be made
        /// without a stored token.
        /// </summary>
        public static void ResendEmailForAccountConfirmation(
            ResendEmailForAccountConfirmationRequest model, 
            Action<ResendEmailForAccountConfirmationResult> callback, 
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/resendemailforaccountconfirmation", HttpMethod.POST, httpContextType, HttpAuthType.NONE, model, callback, customData);
        }
        
        public static void EmailForgotPasswordResetCode(
            EmailForgotPasswordResetCodeRequest model, 
            Action<EmailForgotPasswordResetCodeResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/emailforgotpasswordresetcode", HttpMethod.POST, httpContextType, HttpAuthType.NONE, model, callback, customData);
        }
        
        /// <summary>
        /// Completes the reset flow started by EmailForgotPasswordResetCode. This method does not
        /// change the stored token.
        /// </summary>
        public static void ForgotPasswordReset(
            ForgotPasswordResetRequest model, 
            Action<ForgotPasswordResetResult> callback,
            object customData = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/forgotpasswordreset", HttpMethod.POST, httpContextType, HttpAuthType.NONE, model, callback, customData);
        }
        
        /// <summary>
        /// The parameter named state is passed through in the customData position of
        /// RequestApiCall.
        /// </summary>
        public static void SetSearchabilityPrivacy(
            SearchabilityPrivacyRequest model, 
            Action<SearchabilityPrivacyResult> callback, 
            object state = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/setsearchabilityprivacy", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, state);
        }
        public static void SetPresencePrivacy(
            PresencePrivacyRequest model, 
            Action<PresencePrivacyResult> callback, 
            object state = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/setpresenceprivacy", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, state);
        }
        public static void ChangeLoginPinOption(
            ChangeLoginPinOptionRequest model, 
            Action<ChangeLoginPinOptionResult> callback, 
            object state = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/changeloginpinoption", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, state);
        }

        /// <summary>
        /// Uses POST with a JSON body even though it reads state, matching the other bearer calls
        /// here.
        /// </summary>
        public static void GetLoginPinState(
            GetLoginPinStateRequest model, 
            Action<GetLoginPinStateResult> callback, 
            object state = null)
        {
            var httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/getloginpinstate", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, state);
        }
        
        /// <summary>
        /// GET with no body. Roles are read with the current bearer token.
        /// </summary>
        public static void GetUserRoles(
            Action<GetUserRolesResult> callback,
            object customData = null)
        {
            HttpContextType httpContextType = HttpContextType.NONE;
            albeBexHttp.RequestApiCall("api/v1.3/account/getuserroles", HttpMethod.GET, httpContextType, HttpAuthType.BEARER, null, callback, customData);
        }

        /// <summary>
        /// Returns true only when the parsed query of url contains both code and state. When it
        /// returns true, both out values come from those entries.
        /// </summary>
        public static bool TryGetSingleSignOnCodeAndStateFromUrl(string url, out string code, out string state)
        {
            // An out parameter must be assigned on every path, and the && below skips the state
            // lookup when code is missing. Setting state first avoids that gap.
            state = null;
            var queryParameters = albeBexWebRequest.GetQueryParametersFromUrl(url, true, false);
            return queryParameters.TryGetValue("code", out code) && queryParameters.TryGetValue("state", out state);
        }

        /// <summary>
        /// Streams every user as an async sequence instead of a single callback result. Items
        /// arrive as the response body is parsed, and enumeration stops early on cancellation.
        /// </summary>
        public static async IAsyncEnumerable<RegisterUserInfoResult> GetAllUsers(
            RegisterUserInfoRequest model = null, 
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // An invalid token produces exactly one item with ok false rather than an exception,
            // so consumers have to check ok on each item.
            if (!OauthToken.Instance.HasValidAccessToken())
            {
                var result = new RegisterUserInfoResult
                {
                    ok = false,
                    error = "Expired access token"
                };
                yield return result;
                yield break;
            }
            
            // 40 * 1000 ms gives a 40-second timeout. A fresh HttpClient is created for each
            // enumeration.
            var httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromMilliseconds(40 * 1000),
            };

            // Disposed when enumeration completes or the consumer disposes the enumerator early.
            using var httpClientInstance = httpClient;

            string requestUrl = "api/v1.3/account/allusers";
            // The query string is added only when order_by is present. sort is sent only together
            // with order_by and is ignored on its own.
            if (model != null && model.order_by != null)
            {
                var dictionary = new Dictionary<string, string>();
 
                dictionary.Add("order_by", model.order_by);
                if (model.sort != null)
                {
                    dictionary.Add("sort", model.sort);
                }
 
                var queryString = RequestApiModel.ToFormUrlEncoded(dictionary);
                // Construct full URL with query string
                requestUrl += $"?{queryString}";
            }
            
            // The base comes from MeetingSettings.ServerUrl, so this request follows whatever
            // server that setting currently holds.
            var url = albeBexWebRequest.HttpUri(MeetingSettings.ServerUrl, requestUrl);
            // GET request
            var requestMessage = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, url);
            // The header value comes from GetBearerToken and is added without header-format
            // parsing.
            requestMessage.Headers.TryAddWithoutValidation("Authorization", OauthToken.Instance.GetBearerToken());

            // Looks for a loaded Blazor WebAssembly assembly by name. SingleOrDefault returns null
            // when none is loaded and throws if two share that name.
            var blazorAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(assembly => assembly.GetName().Name == "Microsoft.AspNetCore.Components.WebAssembly");
            if (blazorAssembly != null)
            {
                // We're running in a Blazor app
                var webAssemblyExtensionsType = blazorAssembly.GetType("Microsoft.AspNetCore.Components.WebAssembly.Http.WebAssemblyHttpRequestMessageExtensions");
                // In the browser, response bodies are buffered unless streaming is enabled on the
                // request. Without this call, no user would be yielded until the whole array had
                // downloaded.
                var method = webAssemblyExtensionsType.GetMethod("SetBrowserResponseStreamingEnabled", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                if (method != null)
                {
                    method.Invoke(null, new object[] { requestMessage, true });
                }
            }

            // ResponseHeadersRead returns as soon as headers arrive, leaving the body unread so it
            // can be parsed incrementally.
            using var responseMessage = await httpClientInstance.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead);
            // A non-success status throws HttpRequestException into the consumer's await foreach.
            // Only the expired-token case above becomes an ok false item.
            responseMessage.EnsureSuccessStatusCode();
            using var responseStream = await responseMessage.Content.ReadAsStreamAsync();

            // Expects a top-level JSON array and yields each element once parsed. The 128-byte
            // buffer reads small chunks so early elements surface soon, and property names match
            // case-insensitively.
            var allUsers = JsonSerializer.DeserializeAsyncEnumerable<RegisterUserInfoResult>(responseStream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                DefaultBufferSize = 128
            });

            if (allUsers is null)
                yield break;
            
            await foreach (var user in allUsers.WithCancellation(cancellationToken))
            {
                // Checked again between items, so cancellation ends the sequence after the current
                // element without yielding further users.
                if (cancellationToken.IsCancellationRequested)
                    yield break;

                yield return user;
            }
        }
        
        /// <summary>
        /// GET with no body. It lists the roles that AddRoles and RemoveRoles can work with.
        /// </summary>
        public static void GetAvailableRoles(
            Action<RolesResult> callback,
            object customData = null)
        {
            HttpContextType httpContextType = HttpContextType.NONE;
            albeBexHttp.RequestApiCall("api/v1.3/account/availableroles", HttpMethod.GET, httpContextType, HttpAuthType.BEARER, null, callback, customData);
        }
        
        /// <summary>
        /// AddRoles and RemoveRoles take the same RolesRequest and differ only in path and result
        /// type.
        /// </summary>
        public static void AddRoles(
            RolesRequest model, 
            Action<AddRolesResult> callback,
            object customData = null)
        {
            HttpContextType httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/addroles", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }
        public static void RemoveRoles(
            RolesRequest model, 
            Action<RemoveRolesResult> callback,
            object customData = null)
        {
            HttpContextType httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall("api/v1.3/account/removeroles", HttpMethod.POST, httpContextType, HttpAuthType.BEARER, model, callback, customData);
        }

        /// <summary>
        /// Sends a DELETE with no body, and the email forms the final path segment. Unlike Delete,
        /// this method adds no cleanup, so the local token and SignalR are left untouched.
        /// </summary>
        public static void DeleteUser(string email,Action<DeleteAccountResult> callback,
            object customData = null)
        {
            HttpContextType httpContextType = HttpContextType.APP_JSON;
            albeBexHttp.RequestApiCall($"api/v1.3/account/delete/{email}", HttpMethod.DELETE, httpContextType, HttpAuthType.BEARER, null, callback, customData);
        }
    }
}
