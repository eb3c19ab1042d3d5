/*
 * Wraps a user's email address as a JSON-serializable identity under the short key "e", with
 * equality by exact, case-sensitive email match.
 */
using System;
using Newtonsoft.Json;

namespace albeBex
{
    public class SerializableAlbebexUser : IEquatable<SerializableAlbebexUser>
    {
        [JsonProperty("e")]
        public string EmailAddress { get; private set; }

        public SerializableAlbebexUser(string emailAddress)
        {
            EmailAddress = emailAddress;
        }

        #region IEquatable

        public override bool Equals(object obj)
        {
            return Equals(obj as SerializableAlbebexUser);
        }

        public bool Equals(SerializableAlbebexUser other)
        {
            return other != null && EmailAddress == other.EmailAddress;
        }

        public override int GetHashCode()
        {
            // Null and empty emails both hash to 0; two users with empty emails compare equal and
            // so share that hash.
            return string.IsNullOrEmpty(EmailAddress) ? 0 : EmailAddress.GetHashCode();
        }

        #endregion
    }
}
