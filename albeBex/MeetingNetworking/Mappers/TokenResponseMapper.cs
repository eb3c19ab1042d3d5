/*
 * Maps an IdentityModel token response onto AccessTokenResult, stamping issue and expiry times
 * and, on success, copying extra values from the raw response.
 */
using IdentityModel.Client;
using System;
using albeBex.MeetingNetworking.Models;

namespace albeBex.MeetingNetworking.Mappers
{
    public static class TokenResponseMapper
    {
        private const string kLogTag = nameof(TokenResponseMapper);

        public static AccessTokenResult ToOAuth2Token(this TokenResponse identity, bool isRefreshTokenResponse = false)
        {
            var oauth2Token = new AccessTokenResult();
            oauth2Token.ok = !identity.IsError;
            oauth2Token.error = identity.ErrorDescription;
            // The HTTP status is stored as a number, so errno holds a value such as 400 even when
            // the token call failed.
            oauth2Token.errno = (int)identity.HttpStatusCode;
            oauth2Token.token_type = identity.TokenType;
            oauth2Token.access_token = identity.AccessToken;
            oauth2Token.refresh_token = identity.RefreshToken;
            oauth2Token.expires_in = identity.ExpiresIn;
            oauth2Token.issued = DateTimeOffset.UtcNow;
            // Expiry is counted from the local clock: ExpiresIn of 3600 gives expires about one
            // hour after issued.
            oauth2Token.expires = DateTimeOffset.UtcNow.AddSeconds(identity.ExpiresIn);
            if (oauth2Token.ok)
            {
                oauth2Token.username = identity.TryGet("username");
                // When isRefreshTokenResponse is true, a missing username or sid is not logged.
                // Either way the field keeps what TryGet returned, possibly null.
                if (string.IsNullOrEmpty(oauth2Token.username) && !isRefreshTokenResponse)
                    VsLogger.LogError(kLogTag, "Token response did not include username");

                oauth2Token.login_session_id = identity.TryGet("sid");
                if (string.IsNullOrEmpty(oauth2Token.login_session_id) && !isRefreshTokenResponse)
                    VsLogger.LogError(kLogTag, "Token response did not include login session id");

                oauth2Token.persistent_token = identity.TryGet("persistent_token");
            }
            return oauth2Token;
        }
    }
}
