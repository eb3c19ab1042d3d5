namespace albeBex.Net.Http
{
    using System.Web;

    /// <summary>
    /// Request methods; the order matches albeBexWebRequest.HttpMethodString.
    /// </summary>
    public enum HttpMethod
    {
        POST,
        GET,
        GET_ASYNC,
        PUT,
        DELETE
    }

    /// <summary>
    /// How a request's body is written.
    /// </summary>
    public enum HttpContextType
    {
        NONE,
        APP_JSON,
        APP_X_WWW_FORM_URLENCODED,
        MULTIPART_FORM_DATA
    }

    public enum HttpAuthType
    {
        NONE,
        BEARER
    }

    /// <summary>
    /// Life cycle of a WebRequestContainer.
    /// </summary>
    public enum HttpRequestState
    {
        IDLE,
        SENT,
        READ_ASYNC,
        RECEIVED,
        ERROR
    }

    /// <summary>
    /// Who the SignalR server delivers a message to (MessageHeader.send_type, JSON key "k").
    /// </summary>
    public enum SendType
    {
        SEND_TO,
        SEND_TO_TEAM_MEMBER,
        BROADCAST_TO_ALL,
        BROADCAST_TO_MY_TEAM,
        BROADCAST_TO_ALL_MY_TEAMS,
        SEND_TO_EMAIL_LIST,
        SEND_TO_MEETING_PARTICIPANTS,
        BROADCAST_TO_DIRECTORY_CONTACTS,
        BROADCAST_TO_DIRECTORY_OWNERS,
        SEND_TO_SIGNALR_CONNECTION_ID,
        SEND_TO_MEETING_AUDIO,
        SEND_TO_MEETING_DATA
    }

    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    /// <summary>
    /// Carries the caller's callback and state through Task.ContinueWith.
    /// </summary>
    public struct SSignalRCallbackInfo
    {
        public albeBexSignalR.Callback callback;
        public object state;
    }

    public static class MimeType
    {
        public static string GetMimeType(string fileName)
        {
            return MimeMapping.GetMimeMapping(fileName);
        }
    }
}
