/*
 * Request payloads for account API calls, each a flat set of public properties named like the JSON
 * fields they carry. Every class derives from RequestAccountApiModel, which adds nothing to
 * RequestApiModel, and each has a public parameterless constructor, so deserializers and object
 * initializers can create it empty.
 */
using System;
using System.Linq;
using System.Net.Http;

using Newtonsoft.Json;

using albeBex.Net.Http;
using albeBex.Net;

namespace albeBex.MeetingNetworking.Models
{
    // These are used for making the corresponding specific HTTP POST from the JSON format.

    public class RequestAccountApiModel : RequestApiModel
    {
        /// <summary>
        /// Common base for the account requests below; it has no members of its own.
        /// </summary>
        public RequestAccountApiModel()
        {
        }
    }
    [Serializable]
    public class RegisterUserRequest : RequestAccountApiModel
    {
        public string email { get; set; }

        /// <summary>
        /// Both password fields are carried as given; nothing here checks that they match.
        /// </summary>
        public string password { get; set; }
        public string confirm_password { get; set; }

        public string device_guid { get; set; }

        public string first_name { get; set; }
        public string last_name { get; set; }
        public string gender { get; set; }
        public string birth_year { get; set; }

        public string language { get; set; }
        public string persona_id { get; set; }

        public int searchability_privacy { get; set; }
        public int presence_privacy { get; set; }

        public bool accepted_tos { get; set; } // by default this is false

        public RegisterUserRequest()
        {
        }
    }
    [Serializable]
    public class RegisterUserInfoRequest : RequestAccountApiModel
    {
        public string order_by { get; set; }
        public string sort { get; set; }
        public RegisterUserInfoRequest()
        {
        }
    }
    [Serializable]
    public class SearchabilityPrivacyRequest : RequestAccountApiModel
    {
        public int searchability_privacy { get; set; }
        public SearchabilityPrivacyRequest()
        {
        }
    }
    [Serializable]
    public class PresencePrivacyRequest : RequestAccountApiModel
    {
        public int presence_privacy { get; set; }
        public PresencePrivacyRequest()
        {
        }
    }
    [Serializable]
    public class AccessTokenRequest : RequestAccountApiModel
    {
        /// <summary>
        /// These property names match the OAuth 2.0 token request parameters grant_type, client_id
        /// and client_secret.
        /// </summary>
        public string grant_type { get; set; }
        public string client_id { get; set; }
        public string client_secret { get; set; }
        public AccessTokenRequest()
        {
        }
    }
}
