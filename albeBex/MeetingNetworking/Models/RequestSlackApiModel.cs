/*
 * Request models for Slack calls. Each one holds a single string field and inherits JSON and form
 * encoding from RequestApiModel.
 */
using System;

namespace albeBex.MeetingNetworking.Models
{
    public class RequestSlackApiModel : RequestApiModel
    {
    }

    /// <summary>
    /// Carries the code that is exchanged for an OAuth access token.
    /// </summary>
    [Serializable]
    public class SlackOauthAccessTokenRequest : RequestSlackApiModel
    {
        public string code { get; set; }
    }

    [Serializable]
    public class SlackConversationsListRequest : RequestSlackApiModel
    {
        public string conversations_list { get; set; }
    }

    [Serializable]
    public class SlackUsersListRequest : RequestSlackApiModel
    {
        public string users_list { get; set; }
    }

}
