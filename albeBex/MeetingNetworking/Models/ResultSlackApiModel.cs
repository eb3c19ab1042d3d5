/*
 * Result models for Slack calls, each extending the shared ok and error fields. The token result
 * returns the access token and scope. The list results report how many channels, users and teams
 * were created.
 */
using System;

namespace albeBex.MeetingNetworking.Models
{
    public class ResultSlackApiModel : ResultApiModel
    {
    }

    [Serializable]
    public class SlackOauthAccessTokenResult : ResultSlackApiModel
    {
        public string access_token { get; set; }
        public string scope { get; set; }
    }

    [Serializable]
    public class SlackConversationsListResult : ResultSlackApiModel
    {
        public int created_channel_count { get; set; }
    }

    [Serializable]
    public class SlackUsersListResult : ResultSlackApiModel
    {
        public int created_user_count { get; set; }
        public int created_team_count { get; set; }
    }
}
