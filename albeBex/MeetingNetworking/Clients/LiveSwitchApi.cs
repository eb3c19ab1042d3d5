/*
 * Two static wrappers over albeBexHttp.RequestApiCall request the register and join tokens. Each
 * sends its model to a fixed v1.3 path and returns the typed result through the callback along
 * with the caller's state.
 */
using Newtonsoft.Json;
using System;
using albeBex.MeetingNetworking.Models;
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.Clients
{
    /// <summary>
    /// Token requests for the media server configured from domain providers. Both need a bearer
    /// token.
    /// </summary>
    public static class LiveSwitchApi
    {
        public static void GenerateClientRegisterToken(GenerateClientRegisterTokenRequest model, Action<GenerateClientRegisterTokenResult> callback, object state = null)
        {
            // Both calls have the same shape; only the path and the model types differ.
            albeBexHttp.RequestApiCall("api/v1.3/liveswitch/generateclientregistertoken", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, state);
        }

        public static void GenerateClientJoinToken(GenerateClientJoinTokenRequest model, Action<GenerateClientJoinTokenResult> callback, object state = null)
        {
            // The optional state defaults to null and is forwarded to RequestApiCall unchanged.
            albeBexHttp.RequestApiCall("api/v1.3/liveswitch/generateclientjointoken", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, state);
        }
    }
}
