/*
 * Resolves a workspace domain to its service endpoints, discovers the OpenID Connect issuer, and
 * requests or refreshes OAuth tokens, plus helpers that build and parse sign-in URLs.
 * AccessTokenRequest drives the chain: GetDomainProviders calls the domain's https proxy and
 * stores the REST, SignalR and media settings; DiscoverOpenIdConnectProvider then fills the shared
 * discovery document and provider URLs; only after that does AccessTokenRequestInternal send the
 * email grant. All state is static and shared, and each discovery overwrites it, so token requests
 * and BuildIdentityServerUrl depend on an earlier successful discovery. The callback overloads run
 * the async work on the thread pool and queue results to the main thread when
 * albeBexHttp.WebRequest exists.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using albeBex.Net.Http;
using albeBex.MeetingNetworking.Mappers;
using IdentityModel.Client;
using Newtonsoft.Json.Linq;
using albeBex.MeetingNetworking.Models;
using HttpMethod = albeBex.Net.Http.HttpMethod;

namespace albeBex.MeetingNetworking.Clients
{
    public static class IdentityClientApi
    {
        public static readonly string DefaultDomain = "meetings.example:2443";

        public static int kDomainExpectedPortNumber = 2443;

        public static string CloudSignInProxyUrl
        {
            get
            {
                return GetSignInProxyUrlFromDomain(DefaultDomain);
            }
        }

        /// <summary>
        /// Set only by a successful discovery, to the discovery document's issuer rather than to
        /// the URL that was passed in.
        /// </summary>
        public static string OpenIdConnectProviderUrl { get; private set; } = null;

        public static string IdentityProviderUrl
        {
            get
            {
                return OpenIdConnectProviderUrl;
            }
        }

        public static string ResourceProviderUrl { get; private set; } = null;

        public static bool HasOpenIdConnectProvider
        {
            get
            {
                // A failed rediscovery replaces _oidcDiscovery with an error response but leaves
                // this URL at the old issuer, so the property then reads false even though the URL
                // is still set.
                return OpenIdConnectProviderUrl != null && _oidcDiscovery != null && !_oidcDiscovery.IsError;
            }
        }

        /// <summary>
        /// Format for the email sign in callback
        /// </summary>
        public const string SignInCallbackEmailSearchString = "/signin/?email=";

        /// <summary>
        /// Has no leading or trailing slash, which suits the path argument of
        /// BuildIdentityServerUrl because that method adds both.
        /// </summary>
        public const string MfaEmailPath = "mfa/email";

        /// <summary>
        /// Format for the confirmed MFA email callback
        /// </summary>
        public const string SignInCallbackConformedMfaEmailSearchString = "/signincallback/confirmedmfaemail/?email=";

        /// <summary>
        /// Format for the resend MFA email callback
        /// </summary>
        public const string SignInCallbackResendMfaEmailSearchString = "/signincallback/resendmfaemail/?email=";

        /// <summary>
        /// Custom grant type sent by AccessTokenRequestInternal in place of a standard OAuth grant.
        /// </summary>
        public static readonly string EMAIL_AND_CLIENT_CREDENTIALS = "email_and_client_credentials";

        public static readonly string PERSISTENT_TOKEN_CREDENTIALS = "persistent_token_and_client_credentials";

        public static readonly string REFRESH_TOKEN = "refresh_token";

        public const string kOverriddenDefaultDomainQueryParameterKey = "domainName";

        /// <summary>
        /// Supplies the random 4000–8999 ms wait between discovery retries.
        /// </summary>
        private static Random _random = new Random();
        /// <summary>
        /// Shared by discovery, token and refresh calls. A request that runs past the 40 s timeout
        /// throws, and the catch blocks below turn that into a false or "got exception" result.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient()
        {
            Timeout = TimeSpan.FromMilliseconds(40000),
        };
        /// <summary>
        /// Holds the last discovery response, whether it succeeded or failed; the token endpoint is
        /// read from it.
        /// </summary>
        private static DiscoveryDocumentResponse _oidcDiscovery;

        private const string kLogTag = "IdentityClientApi";

        /// <summary>
        /// Matched against whole error strings, ignoring case, by
        /// ErrorIndicatesEmailConfirmationRequired.
        /// </summary>
        private static readonly List<string> kEmailConfirmationRequiredErrorMessages = new List<string>
        { "email confirmation required",
            "device confirmation required",
            "no mfa email confirmation being sent" };

        public static string BuildIdentityServerUrl(string path, string email, string authProtocol, string state)
        {
            if (!HasOpenIdConnectProvider)
            {
                return string.Empty;
            }

            var qscollection = new Dictionary<string, string>
            {
                { "email", email },
                { "authenticationprotocol", authProtocol },
                { "state", state }
            };
            // Keys and values are URL-encoded separately, then the pairs are joined with "&".
            string qs = String.Join("&", qscollection.Select(kvp =>
            WebUtility.UrlEncode(kvp.Key) + "=" + WebUtility.UrlEncode(kvp.Value)));
            StringBuilder signInUrl = new StringBuilder();
            signInUrl.Append(OpenIdConnectProviderUrl).Append("/").Append(path).Append("/?").Append(qs);
            return signInUrl.ToString();
        }

        public static bool TryGetMfaEmailParametersFromUrl(string url, out string identityProviderUrl, out string email, out string authProtocol, out string state)
        {
            identityProviderUrl = null;
            email = null;
            authProtocol = null;
            state = null;

            Uri tempUri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out tempUri))
            {
                return false;
            }

            // The provider URL is set before the query is checked, so it can be filled in even
            // when the method returns false.
            identityProviderUrl = tempUri.Scheme + "://" + tempUri.Host;
            if (!tempUri.IsDefaultPort)
            {
                identityProviderUrl += ":" + tempUri.Port.ToString();
            }

            var parameters = albeBexWebRequest.GetQueryParametersFromUrl(url, true, true);
            // && short-circuits, so the outputs after the first missing key stay null.
            return parameters.TryGetValue("email", out email) &&
                parameters.TryGetValue("authenticationprotocol", out authProtocol) &&
                parameters.TryGetValue("state", out state);
        }

        /// <summary>
        /// Unlike the MFA variant, the URL is not checked for being absolute. All six keys must be
        /// present; the outputs after the first missing key remain null.
        /// </summary>
        public static bool TryGetSignInParametersFromUrl(string url, out string domainName, out string identityProviderUrl, out string resourceProviderUrl, out string email, out string authProtocol, out string state)
        {
            identityProviderUrl = null;
            resourceProviderUrl = null;
            email = null;
            authProtocol = null;
            state = null;
            domainName = null;

            var parameters = albeBexWebRequest.GetQueryParametersFromUrl(url, true, true);
            return parameters.TryGetValue("email", out email) &&
                parameters.TryGetValue("domainname", out domainName) &&
                parameters.TryGetValue("identityproviderurl", out identityProviderUrl) &&
                parameters.TryGetValue("resourceproviderurl", out resourceProviderUrl) &&
                parameters.TryGetValue("authenticationprotocol", out authProtocol) &&
                parameters.TryGetValue("state", out state);
        }


        /// <summary>
        /// Returns at once. The result reaches the callback later, on the main-thread queue when
        /// albeBexHttp.WebRequest exists and on a thread-pool thread otherwise.
        /// </summary>
        public static void DiscoverOpenIdConnectProvider(string identityProviderUrl, string resourceProviderUrl, Action<bool> callback, int retryAttempt = 1, CancellationToken cancellationToken = default(CancellationToken))
        {
            Task.Run(async () =>
            {
                bool result = await DiscoverOpenIdConnectProvider(identityProviderUrl, resourceProviderUrl, retryAttempt, cancellationToken);
                if (callback != null)
                {
                    if (albeBexHttp.WebRequest != null)
                    {
                        // Forces callback to be executed on the main thread where we can safely use Unity API.
                        albeBexHttp.WebRequest.QueueActionForMainThread(() =>
                        {
                            callback.Invoke(result);
                        });
                    }
                    else
                    {
                        callback.Invoke(result);
                    }
                }
            });
        }

        /// <summary>
        /// OIDC discovery request that grabs the middleware server's root URL so we can use it to build subsequent requests
        /// </summary>
        public static async Task<bool> DiscoverOpenIdConnectProvider(string identityProviderUrl, string resourceProviderUrl, int retryAttempt = 1, CancellationToken cancellationToken = default(CancellationToken))
        {
            // An empty resource URL falls back to the identity URL, so ResourceProviderUrl is
            // never set to an empty string on success.
            if (string.IsNullOrEmpty(resourceProviderUrl))
            {
                resourceProviderUrl = identityProviderUrl;
            }

            // Values below 1, including 0 and negatives, still allow one attempt.
            if (retryAttempt < 1)
            {
                retryAttempt = 1;
            }

            try
            {
                for (int i = 0; i < retryAttempt; ++i)
                {
                    // Each attempt overwrites the shared document, so a failed attempt also
                    // changes HasOpenIdConnectProvider.
                    _oidcDiscovery = await _httpClient.GetDiscoveryDocumentAsync(identityProviderUrl);
                    if (!_oidcDiscovery.IsError)
                    {
                        // The issuer reported by the server becomes the base URL for
                        // BuildIdentityServerUrl, which may differ from identityProviderUrl.
                        OpenIdConnectProviderUrl = _oidcDiscovery.Issuer;
                        ResourceProviderUrl = resourceProviderUrl;
                        return true;
                    }

                    VsLogger.LogErrorUnity(kLogTag, $"{_oidcDiscovery.Error} {_oidcDiscovery.ErrorType}");

                    // The token is checked only after a failed attempt and is not passed to the
                    // request or to Task.Delay, so a request or wait already in progress runs to
                    // its end.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        return false;
                    }

                    // There is no wait after the last attempt. With retryAttempt 3, this makes up
                    // to three requests with two waits of 4000–8999 ms between them.
                    if (i + 1 < retryAttempt)
                    {
                        int retryIntervalMs = _random.Next(4000, 9000);
                        await Task.Delay(retryIntervalMs);
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends every remaining retry and yields false.
                VsLogger.LogErrorException(kLogTag, "DiscoverOpenIdConnectProvider() failed", e);
            }

            return false;
        }

        /// <summary>
        /// Same dispatch pattern as the callback overload of DiscoverOpenIdConnectProvider.
        /// </summary>
        private static void AccessTokenRequestInternal(GrantTokenRequest model, Action<AccessTokenResult> callback, bool startSignalRConnection)
        {
            Task.Run(async () =>
            {
                AccessTokenResult result = await AccessTokenRequestInternal(model, startSignalRConnection);
                if (callback != null)
                {
                    if (albeBexHttp.WebRequest != null)
                    {
						// Forces callback to be executed on the main thread where we can safely use Unity API.
                        albeBexHttp.WebRequest.QueueActionForMainThread(() =>
                        {
                            callback.Invoke(result);
                        });
                    }
                    else
                    {
                        callback.Invoke(result);
                    }
                }
            });
        }

        /// <summary>
        /// Requires a successful discovery, since the token endpoint comes from _oidcDiscovery.
        /// </summary>
        private static async Task<AccessTokenResult> AccessTokenRequestInternal(GrantTokenRequest model, bool startSignalRConnection)
        {
            if (model == null)
            {
                VsLogger.LogError(kLogTag, "AccessTokenRequest() called with null GrantTokenRequest.");
                return new AccessTokenResult { ok = false, error = "GrantTokenRequest is null" };
            }

            if (!HasOpenIdConnectProvider)
            {
                VsLogger.LogError(kLogTag, "AccessTokenRequest() called while HasOpenIdConnectProvider set to false.");
                return new AccessTokenResult { ok = false, error = "OpenId Connect Provider Url not set" };
            }

            try
            {
                var request = new TokenRequest()
                {
                    Address = _oidcDiscovery.TokenEndpoint,
                    GrantType = EMAIL_AND_CLIENT_CREDENTIALS,
                    ClientId = MeetingSettings.ClientId,
                    ClientSecret = MeetingSettings.ClientSecret
                };
                request.Parameters.Add("email", model.email);
                request.Parameters.Add("device_guid", model.device_guid);
                request.Parameters.Add("domain", model.domainName);
                request.Parameters.Add("headset_type", model.headset_type.ToString());
                request.Parameters.Add("release_channel", model.release_channel.ToString());
                // The flag is inverted and lower-cased, so send_mfa_email true is sent as
                // dont_send_mfa_email "false" rather than "False".
                request.Parameters.Add("dont_send_mfa_email", (!model.send_mfa_email).ToString().ToLowerInvariant());
                // offline_access is the standard scope that asks the server for a refresh token as
                // well.
                request.Parameters.Add("scope", "workspaceapi.full_access offline_access");
                TokenResponse oidcTokenResponse = await _httpClient.RequestTokenAsync(request);

                // The response is mapped even when it is an error, so the caller receives the
                // server's error details in the result.
                var tokenResult = TokenResponseMapper.ToOAuth2Token(oidcTokenResponse, false);
                if (!oidcTokenResponse.IsError)
                {
                    // Only a successful token is stored in the OauthToken singleton, and it is
                    // stored before SignalR starts.
                    OauthToken.Instance.UpdateAccessToken(tokenResult, true);
                    if (startSignalRConnection)
                    {
                        albeBexHttp.SignalR.Start();
                    }
                }

                return tokenResult;
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(kLogTag, "AccessTokenRequest() failed", e);
                return new AccessTokenResult { ok = false, error = "got exception" };
            }
        }

        /// <summary>
        /// model must not be null, because its domainName is read here before any null check. The
        /// steps run in order: domain providers, then discovery with a single attempt, then the
        /// token request.
        /// </summary>
        public static void AccessTokenRequest(GrantTokenRequest model, Action<AccessTokenResult> callback, bool startSignalRConnection = true)
        {
            GetDomainProviders(new DomainProvidersRequest()
            {
                domainName = model.domainName
            }, (Models.DomainProvidersResult domainProvidersResult) =>
            {
                // Missing URLs are only logged; the flow continues to discovery anyway.
                if (domainProvidersResult.ok)
                {
                    if (!string.IsNullOrEmpty(domainProvidersResult.resourceProviderUrl))
                    {
                        MeetingSettings.SetRestApiRootUrl(domainProvidersResult.resourceProviderUrl);
                    }
                    else
                    {
                        VsLogger.LogError(kLogTag, "DomainProvidersResult.resourceProviderUrl missing. Apis will be broken");
                    }

                    if (!string.IsNullOrEmpty(domainProvidersResult.messageUrl))
                    {
                        MeetingSettings.SetSignalrRootUrl(domainProvidersResult.messageUrl);
                    }
                    else
                    {
                        VsLogger.LogError(kLogTag, "DomainProvidersResult.messageUrl missing. Signalr will be broken");
                    }

                    if (!string.IsNullOrEmpty(domainProvidersResult.mediaApplicationId) && !string.IsNullOrEmpty(domainProvidersResult.mediaGatewayUrl))
                    {
                        ClientDataTypes.SetLiveSwitchServer(domainProvidersResult.mediaApplicationId, domainProvidersResult.mediaGatewayUrl);
                    }
                    else
                    {
                        VsLogger.LogError(kLogTag, "DomainProvidersResult.mediaApplicationId and mediaGatewayUrl missing. LiveSwitch will be broken");
                    }

                    DiscoverOpenIdConnectProvider(domainProvidersResult.identityProviderUrl, domainProvidersResult.resourceProviderUrl, (bool discoverProviderSuccess) =>
                    {
                        if (discoverProviderSuccess)
                        {
                            AccessTokenRequestInternal(model, callback, startSignalRConnection);
                        }
                        else
                        {
                            // errno 500 is set here because the discovery callback carries only a
                            // bool.
                            callback?.Invoke(new AccessTokenResult { ok = false, error = "DiscoverOpenIdConnectProvider() failed", errno = 500 });
                        }
                    });
                }
                else
                {
                    VsLogger.LogError(kLogTag, "GetDomainProviders() failed: " + domainProvidersResult.error);
                    // Passes the provider error and errno through unchanged.
                    callback?.Invoke(new AccessTokenResult { ok = false, error = domainProvidersResult.error, errno = domainProvidersResult.errno });
                }
            });
        }

        /// <summary>
        /// Grant a new access token using the given refresh token
        /// </summary>
        public static void RefreshTokenRequest(GrantRefreshTokenRequest model, Action<AccessTokenResult> callback)
        {
            // Same dispatch pattern as the other callback overloads.
            Task.Run(async () =>
            {
                AccessTokenResult result = await RefreshTokenRequest(model);
                if (callback != null)
                {
                    if (albeBexHttp.WebRequest != null)
                    {
                        // Forces callback to be executed on the main thread where we can safely use Unity API.
                        albeBexHttp.WebRequest.QueueActionForMainThread(() =>
                        {
                            callback.Invoke(result);
                        });
                    }
                    else
                    {
                        callback.Invoke(result);
                    }
                }
            });
        }

        /// <summary>
        /// Does not check HasOpenIdConnectProvider; if discovery never ran, reading TokenEndpoint
        /// throws and the catch returns "got exception". Unlike the access-token path, this neither
        /// stores the token in OauthToken nor starts SignalR.
        /// </summary>
        private static async Task<AccessTokenResult> RefreshTokenRequest(GrantRefreshTokenRequest model)
        {
            if (model == null)
            {
                VsLogger.LogError(kLogTag, "RefreshTokenRequest() called with null GrantRefreshTokenRequest.");
                return new AccessTokenResult { ok = false, error = "GrantRefreshTokenRequest is null" };
            }

            try
            {
                var request = new RefreshTokenRequest()
                {
                    Address = _oidcDiscovery.TokenEndpoint,
                    GrantType = REFRESH_TOKEN,
                    ClientId = MeetingSettings.ClientId,
                    ClientSecret = MeetingSettings.ClientSecret,
                    RefreshToken = model.refresh_token
                };
                TokenResponse oidcTokenResponse = await _httpClient.RequestRefreshTokenAsync(request);

                var result = TokenResponseMapper.ToOAuth2Token(oidcTokenResponse, true);
                return result;
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(kLogTag, "AccessTokenRequest() failed", e);
                return new AccessTokenResult { ok = false, error = "got exception" };
            }
        }

        public static void GetDomainProviders(DomainProvidersRequest model, Action<Models.DomainProvidersResult> callback, object customData = null)
        {
            var qscollection = new Dictionary<string, string>
            {
                { "domainname", model.domainName },
            };
            string qs = RequestApiModel.ToFormUrlEncoded(qscollection);
            albeBexHttp.RequestApiCall(GetSignInProxyUrlFromDomain(model.domainName), "api/v1.3/identity/getdomainproviders?" + qs, HttpMethod.GET, HttpContextType.NONE, HttpAuthType.NONE, model, callback, customData);
        }

        /// <summary>
        /// Convert a workspace domain (eg. domain1.example) to its proxy URL to reach the oauth endpoints (eg. https://domain1.example)
        /// </summary>
        /// <param name="domain">Workspace domain</param>
        /// <returns>Proxy Domain</returns>
        public static string GetSignInProxyUrlFromDomain(string domain)
        {
            // A null or empty domain gives "", whereas GetDownloadPathFromDomain returns null for
            // the same input.
            if (string.IsNullOrEmpty(domain))
            {
                VsLogger.LogError(kLogTag, "GetSignInProxyUrlFromDomain() failed with invalid domain.");
                return "";
            }
            // Any port in the domain is kept.
            return "https://" + domain;
        }

        public static string GetDownloadPathFromDomain(string domain)
        {
            if (string.IsNullOrEmpty(domain))
            {
                VsLogger.LogError(kLogTag, "GetDownloadPathFromDomain() failed with invalid domain.");
                return null;
            }

            // Strip off any port number
            int portIndex = domain.LastIndexOf(":");
            if (portIndex >= 0)
            {
                domain = domain.Substring(0, portIndex);
            }

            return "https://" + domain + "/downloads/";
        }


        /// <remarks>
        /// Returns true if the passed-in error string indicates that we tried
        /// to log in with a email that has no been confirmed yet.
        /// </remarks>
        public static bool ErrorIndicatesEmailConfirmationRequired(string error)
        {
            // A null or empty error is logged and treated as not requiring confirmation.
            if (string.IsNullOrEmpty(error))
            {
                VsLogger.LogError(kLogTag, "ErrorIndicatesEmailConfirmationRequired() failed with missing error.");
                return false;
            }

            // The whole string must match, ignoring case: "Email Confirmation Required" is true,
            // but "error: email confirmation required" is false.
            return kEmailConfirmationRequiredErrorMessages.Contains(error, StringComparer.OrdinalIgnoreCase);
        }
    }
}
