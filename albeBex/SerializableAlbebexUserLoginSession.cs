using System;
using Newtonsoft.Json;

namespace albeBex
{
    /// <summary>
    /// Represents the User ID of a user that has logged in along with a GUID that represents a particular login session of that user.
    /// <para>
    /// This class is used by instances of albeBex clients for identifying who they are signed in as.
    /// </para>
    /// </summary>
    public class SerializableAlbebexUserLoginSession : IEquatable<SerializableAlbebexUserLoginSession>
    {
        /// <summary>
        /// Identity is the user plus the login session id, so the same user signed in twice counts
        /// as two sessions.
        /// </summary>
        private const string kLogTag = nameof(SerializableAlbebexUserLoginSession);

        [JsonProperty("u")]
        public SerializableAlbebexUser User { get; private set; }

        [JsonProperty("g")]
        public string LoginSessionId { get; private set; }

        public SerializableAlbebexUserLoginSession(SerializableAlbebexUser user, string loginSessionId)
        {
            User = user;
            LoginSessionId = loginSessionId;
        }

        #region IEquatable

        public override bool Equals(object obj)
        {
            return Equals(obj as SerializableAlbebexUserLoginSession);
        }

        public bool Equals(SerializableAlbebexUserLoginSession other)
        {
            // User is dereferenced directly and must be non-null on this instance; the hash below
            // tolerates null, but this method does not.
            return other != null && User.Equals(other.User) && LoginSessionId == other.LoginSessionId;
        }

        public override int GetHashCode()
        {
            int result = 0;
            if (User != null)
            {
                result ^= User.GetHashCode();
            }
            // Null and empty session ids both contribute nothing, so their hashes match; Equals
            // still distinguishes them, which is allowed.
            if (!string.IsNullOrEmpty(LoginSessionId))
            {
                result ^= LoginSessionId.GetHashCode();
            }
            return result;
        }

        #endregion
    }
}
