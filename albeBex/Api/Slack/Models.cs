/*
 * Plain data classes that hold the JSON objects of the Slack Web API: conversations with their
 * topic, purpose and latest message, teams, and users with their profiles. Every member is a
 * public field whose name is the JSON key itself, so Newtonsoft.Json can read and write them by
 * name without attributes. No class has behaviour, so a field whose name differs from its key is
 * simply left at its default.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace albeBex.Api.Slack
{
    /// <summary>
    /// One shape serves both the topic and the purpose of a conversation: the text, the id of the
    /// user who set it, and last_set as a whole-number timestamp.
    /// </summary>
    public class ChannelValue
    {
        public string value;
        public string creator;
        public int last_set;
    }

    /// <summary>
    /// Last message of a conversation; ts is kept as a string, so its fractional part survives
    /// exactly as received.
    /// </summary>
    public class ChannelLatest
    {
        public string type;
        public string user;
        public string text;
        public string ts;
    }

    /// <summary>
    /// One type covers channels, private groups, direct and multi-person messages, and the is_*
    /// flags tell them apart; the fields from latest onward carry the direct-message view (unread
    /// counts, the other user).
    /// </summary>
    public class Conversation
    {
        public string id;
        public string name;
        public bool is_channel;
        public bool is_group;
        public bool is_im;
        public int created;
        public string creator;
        public bool is_archived;
        public bool is_general;
        public int unlinked;
        public string name_normalized;
        public bool is_shared;
        public bool is_ext_shared;
        public bool is_org_shared;
        public List<string> pending_shared;
        public bool is_pending_ext_shared;
        public bool is_member;
        public bool is_private;
        public bool is_mpim;
        public bool is_read_only;
        public List<string> members;
        public string last_read;
        public ChannelValue topic;
        public ChannelValue purpose;
        public List<string> previous_names;
        public int num_members;

        public ChannelLatest latest;
        public int     unread_count;
        public int     unread_count_display;
        public bool    is_open;
        public string  user;
        public bool    is_user_deleted;

        public double priority;
    }

    public class Team
    {
        public string id;
        public string name;
    }

    public class User
    {
        public string id;
        public string team_id;
        public string name;
        public bool deleted;
        public string color;
        public string real_name;
        public string tz;
        public string tz_label;
        public int tz_offset;
        public Profile profile;
        public bool is_admin;
        public bool is_owner;
        public bool is_primary_owner;
        public bool is_restricted;
        public bool is_ultra_restricted;
        public bool is_bot;
        public int updated;
        public bool is_app_user;
        public bool has_2fa;
    }

    public class Profile
    {
        public string first_name;
        public string last_name;
        public string avator_hash;
        public string image_24;
        public string image_32;
        public string image_48;
        public string image_72;
        public string image_192;
        public string image_512;
        public string image_1024;
        public string image_original;
        public string title;
        public string phone;
        public string skype;
        public string status_text;
        public string status_emoji;
        public string real_name;
        public string display_name;
        public string real_name_normalized;
        public string display_name_normalized;
        public string email;
        public string team;
    }
}
