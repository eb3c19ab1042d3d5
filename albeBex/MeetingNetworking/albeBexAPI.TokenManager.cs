/*
 * Keeps the current token set in a single process-wide OauthToken and refreshes it in the
 * background. UpdateAccessToken stores a server result, computes the expiry from the local clock
 * and arms a one-shot timer. Each timer tick either handles expiry (it clears the tokens, stops
 * SignalR and fires the expired event) or re-arms itself; within 25 minutes of expiry, a tick
 * calls RefreshAccessToken at most once per request-timeout window. RefreshAccessToken sends the
 * refresh token to the OIDC or OAuth2 client and applies the answer only if the access token did
 * not change meanwhile. Callers learn of updates and expiry through two Action events.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using albeBex.MeetingNetworking;
using albeBex.MeetingNetworking.Clients;
using albeBex.MeetingNetworking.Models;
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking
{
public class OauthToken
{
  #region Properties
  /// <summary>
  /// Created once when the type initialises. The constructor is protected, so other code obtains
  /// the object only through this property.
  /// </summary>
  public static OauthToken Instance { get; private set; } = new OauthToken();

  public string AccessToken { get { return _accessToken; } }
  public string TokenType { get { return _tokenType; } }
  public string RefreshToken { get { return _refreshToken; } }
  public long LoginSessionId { get { return _loginSessionId; } }

  /// <summary>
  /// These are volatile because the timer callback runs on a thread-pool thread while other threads
  /// read the token strings.
  /// </summary>
  protected volatile string _accessToken = string.Empty;
  protected volatile string _tokenType = string.Empty;
  protected volatile string _refreshToken = string.Empty;
  /// <summary>
  /// Starts at construction time, so a new instance counts as already expired until
  /// UpdateAccessToken runs.
  /// </summary>
  protected DateTime _expiresUtc = DateTime.UtcNow;
  protected long _loginSessionId;
  #endregion // Properties

  #region Events
  protected event Action _onAccessTokenUpdate;
  protected event Action _onAccessTokenExpired;

  protected Timer _refreshTokenTimer;
  /// <summary>
  /// Starts at construction time, so a refresh check in the first HTTP_REQUEST_TIMEOUT + 1 seconds
  /// after construction sends no request.
  /// </summary>
  protected DateTime _timeLastSentRefreshTokenRequest = DateTime.UtcNow;
  #endregion // Events

  private const string kLogTag = "OauthToken";
  protected string _buildVersion = string.Empty;

  /// <summary>
  /// 25 * 60 = 1500 seconds. Once fewer than this remain before expiry, a timer tick may send a
  /// refresh.
  /// </summary>
  private static readonly int SECONDS_BEFORE_TOKEN_EXPIRATION_TO_START_REFRESH = 25 * 60;
  private static readonly int SECONDS_BETWEEN_CHECKING_FOR_TOKEN_EXPIRATION = 15;

  protected OauthToken()
  {
    // The timer is created disarmed, with infinite due time and period; UpdateAccessToken arms it.
    _refreshTokenTimer = new Timer(RefreshAccessTokenCallback, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
  }

  /*
   * Pass along build version to put in download query string.
   */
  public void SetBuildVersion(string buildVersion) {
      _buildVersion = buildVersion;
  }

	public void OnAccessTokenUpdateSubscribe(Action notify)
  {
    _onAccessTokenUpdate += notify;
  }

  public void OnAccessTokenUpdateUnsubscribe(Action notify)
  {
    _onAccessTokenUpdate -= notify;
  }

  public void OnAccessTokenExpiredSubscribe(Action notify)
  {
    _onAccessTokenExpired += notify;
  }

  public void OnAccessTokenExpiredUnsubscribe(Action notify)
  {
    _onAccessTokenExpired -= notify;
  }

  #region Validations
  /// <summary>
  /// Clamped at 0 and truncated, so an expiry 10.7 s ahead gives 10, and one 0.5 s ahead gives 0,
  /// which the timer callback treats as expired.
  /// </summary>
  public int ExpiresInSeconds()
  {
    var diff = (_expiresUtc - DateTime.UtcNow).TotalSeconds;
    return (int)(diff > 0 ? diff : 0);
  }

  /// <summary>
  /// Type T and token X give "Authorization: T X". With no token stored, the result is
  /// "Authorization: " followed by a lone space.
  /// </summary>
  public string BuildAuthorizationHeader()
  {
    var sb = new StringBuilder();

    sb.Append("Authorization: ");
    sb.Append(GetBearerToken());

    return sb.ToString();
  }
  public string GetBearerToken()
  {
    var sb = new StringBuilder();

    sb.Append(_tokenType);
    sb.Append(" ");
    sb.Append(_accessToken);

    return sb.ToString();
  }

  /// <summary>
  /// Returns null after logging when the token type, the access token or the build version is
  /// empty. Otherwise the token type becomes the query key, the access token its value, and the
  /// escaped build version is added under Version.
  /// </summary>
  public string GetBearerTokenQueryString()
  {
    if (String.IsNullOrEmpty(_tokenType) || String.IsNullOrEmpty(_accessToken)) {
        VsLogger.LogError(kLogTag, "GetBearerTokenQueryString() failed without token");
        return null;
    }
    if (String.IsNullOrEmpty(_buildVersion)) {
        VsLogger.LogError(kLogTag, "GetBearerTokenQueryString() failed without build version");
        return null;
    }
    var qs = albeBexWebRequest.CreateQueryString(new Dictionary<string, string>() {
        { _tokenType, _accessToken },
        { "Version", Uri.EscapeDataString(_buildVersion) }
    }, true);

    return qs;
  }

  public bool HasAccessToken()
  {
    // True only when both the access and refresh tokens are non-empty; expiry is not checked here.
    return !String.IsNullOrEmpty(_accessToken) && !String.IsNullOrEmpty(_refreshToken);
  }

  public bool IsTokenExpired()
  {
    // The comparison is inclusive, so an expiry exactly equal to now counts as expired.
    return _expiresUtc <= DateTime.UtcNow;
  }

  public bool HasRefreshToken()
  {
    return !String.IsNullOrEmpty(_refreshToken);
  }

  public bool HasValidAccessToken()
  {
    return HasAccessToken() && !IsTokenExpired();
  }
  #endregion // Validations

  /// <summary>
  /// Resets the token strings and the expiry and disarms the refresh timer; _loginSessionId keeps
  /// its last value.
  /// </summary>
  public void CleanUpAccessToken()
  {
    VsLogger.LogDebug(kLogTag, "CleanUpAccessToken() called");
    _accessToken = string.Empty;
    _tokenType = string.Empty;
    _expiresUtc = DateTime.UtcNow;
    _refreshToken = string.Empty;
    _refreshTokenTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
  }

  public void UpdateAccessToken(AccessTokenResult result, bool automaticallyRefresh = true)
  {
    _accessToken = result.access_token;
    _tokenType = result.token_type;
    _refreshToken = result.refresh_token;
    // Expiry comes from the local clock plus expires_in: expires_in 3600 sets it one hour from
    // now.
    _expiresUtc = DateTime.UtcNow.AddSeconds(result.expires_in);

    VsLogger.LogDebug(kLogTag, $"[{DateTime.UtcNow}] Access token updated. Expires in {result.expires_in} seconds at {_expiresUtc}");

    // An empty login_session_id leaves the previous id unchanged; an unparsable one leaves it 0.
    if (!String.IsNullOrEmpty(result.login_session_id) && !long.TryParse(result.login_session_id, out _loginSessionId)) {
        VsLogger.LogError(kLogTag, "Could not parse login session id.");
        _loginSessionId = 0;
    }

    if (automaticallyRefresh)
    {
      // Arms the timer for a single tick 15 s ahead, and the callback re-arms it. Passing false
      // leaves the timer in whatever state it had.
      _refreshTokenTimer.Change(TimeSpan.FromSeconds(SECONDS_BETWEEN_CHECKING_FOR_TOKEN_EXPIRATION), Timeout.InfiniteTimeSpan);
    }
    // A zero or negative value is only logged. The stored expiry is then now or earlier, so the
    // next tick of an armed timer handles it as expired.
    if (result.expires_in <= 0)
      VsLogger.LogError(kLogTag, $"[{DateTime.UtcNow}] UpdateAccessToken: expires in {result.expires_in} seconds too short");

    // A subscriber's exception is logged and swallowed so it does not escape UpdateAccessToken,
    // which also runs inside the refresh success callback.
    try
    {
      _onAccessTokenUpdate?.Invoke();
    }
    catch (Exception e)
    {
      VsLogger.LogErrorException(kLogTag, "_onAccessTokenUpdate failed", e);
    }
  }

  protected void RefreshAccessTokenCallback(object state)
  {
    // Returning here leaves the timer disarmed, because the tick was one-shot and
    // CleanUpAccessToken sets it to infinite.
    if (ExpiresInSeconds() == 0)
    {
      VsLogger.LogWarning(kLogTag, $"[{DateTime.UtcNow}] Access token expired");
      HandleAccessTokenExpiration();

      return;
    }

    // The timer is re-armed before the refresh check, so ticks continue whether or not a request
    // is sent.
    _refreshTokenTimer.Change(TimeSpan.FromSeconds(SECONDS_BETWEEN_CHECKING_FOR_TOKEN_EXPIRATION), Timeout.InfiniteTimeSpan);

    // If 25 minutes have elapsed on the client's watch, start reporting access refresh
    // This *should* support client clock changes mid-session in either direction so client doesn't refresh token too soon or expire the token
    if (ExpiresInSeconds() < SECONDS_BEFORE_TOKEN_EXPIRATION_TO_START_REFRESH)
    {
      // Check to see if we sent a refresh token request already within the last HTTP_REQUEST_TIMEOUT seconds
      if ((DateTime.UtcNow - _timeLastSentRefreshTokenRequest).TotalSeconds > albeBexWebRequest.HTTP_REQUEST_TIMEOUT + 1)
      {
        // The stamp is taken before sending, so later ticks skip sending until
        // HTTP_REQUEST_TIMEOUT + 1 seconds pass. With a value of 30, at most one request goes out
        // per 31 s.
        _timeLastSentRefreshTokenRequest = DateTime.UtcNow;
        RefreshAccessToken();
      }
    }
  }

  public void RefreshAccessToken()
  {
    // Captured so the callback can tell whether another UpdateAccessToken replaced the token while
    // this request was in flight.
    var accessTokenBeforeRequest = _accessToken;

    var request = new GrantRefreshTokenRequest
    {
      refresh_token = _refreshToken
    };

    var onSuccessCallback = new Action<AccessTokenResult>((result) =>
    {
      if (result.ok)
      {
        VsLogger.LogDebug(kLogTag, $"Token refresh succeeded");

        // This is false when the tokens were cleared during the request, for example by expiry or
        // ForceAccessTokenExpiration, so the result is dropped.
        if (HasAccessToken())
        {
          if (accessTokenBeforeRequest == this._accessToken)
            UpdateAccessToken(result);
          else
            VsLogger.LogNotice(kLogTag, "Access token changed while refreshing. Not going to update.");
        }
        else
        {
          VsLogger.LogNotice(kLogTag, "Access token expired while refreshing. Not going to update.");
        }
      }
      else
        VsLogger.LogWarning(kLogTag, $"[{DateTime.UtcNow}] Error({result.errno} - {result.error}): failed to get refresh token");
    });

    // Uses the OIDC identity client when a provider is present and the OAuth2 account API
    // otherwise; both take the same request and callback.
    if (IdentityClientApi.HasOpenIdConnectProvider) {
        VsLogger.LogDebug(kLogTag, $"[{DateTime.UtcNow}] Refreshing OIDC access token");
        IdentityClientApi.RefreshTokenRequest(request, onSuccessCallback);
    }
    else { // OAuth 2
        VsLogger.LogDebug(kLogTag, $"[{DateTime.UtcNow}] Refreshing OAuth2 access token");
        AccountApi.RefreshTokenRequest(request, onSuccessCallback);
    }
  }

  private void HandleAccessTokenExpiration()
  {
    // Clearing comes first, so the token is already empty when SignalR stops and when expired
    // subscribers run; their exceptions are logged, not thrown.
    CleanUpAccessToken();
    albeBexHttp.SignalR.Stop();

    try
    {
      _onAccessTokenExpired?.Invoke();
    }
    catch (System.Exception e)
    {
      VsLogger.LogErrorException(kLogTag, "_onAccessTokenExpired failed", e);
    }
  }

  public void ForceAccessTokenExpiration()
  {
    // Once tokens are cleared this check fails, so repeated calls do not notify expired
    // subscribers again.
    if (!HasValidAccessToken()) {
        VsLogger.LogDebug(kLogTag, "ForceAccessTokenExpiration() ignored since no valid access token.");
        return;
    }
    
    VsLogger.LogNotice(kLogTag, "ForceAccessTokenExpiration() called.");
    HandleAccessTokenExpiration();
  }
}
}
