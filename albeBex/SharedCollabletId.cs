/*
 * Defines serializable identifiers for three kinds of shared item. A shared collablet is keyed by
 * the sharing login session and a numeric id. A shared file is keyed by that collablet, its file
 * type and url. A shared audio source is keyed by login session and client id. JSON keys are
 * single letters, and each hash combines a subset of the fields its Equals compares.
 */
using System;
using Newtonsoft.Json;

namespace albeBex
{
    public class SharedCollabletId : IEquatable<SharedCollabletId>
    {
        [JsonProperty("a")]
        public SerializableAlbebexUserLoginSession userWhoShared;

        [JsonProperty("b")]
        public uint collabletId;

        /// <summary>
        /// With DefaultValueHandling.Ignore, null strings and false bools are omitted when
        /// serializing; for hasAssociatedSfuDownstream that means only a true value is written.
        /// </summary>
        [JsonProperty("c", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string collabletMenuNameToOpenWith;

        [JsonProperty("d", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string collabletMenuNameWithIconToShow;

        [JsonProperty("e", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool hasAssociatedSfuDownstream;

        [JsonProperty("f", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public SharedDeviceAudioId sharedAudioInfo;
        
        [JsonProperty("g", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool sharedTeamSpaceRemote;

        public SharedCollabletId(SerializableAlbebexUserLoginSession userWhoShared,
                                 uint collabletId,
                                 string collabletMenuNameToOpenWith,
                                 string collabletMenuNameWithIconToShow,
                                 bool hasAssociatedSfuDownstream = true,
                                 bool sharedTeamSpaceRemote = false,
                                 SharedDeviceAudioId sharedAudioInfo = null)
        {
            this.userWhoShared = userWhoShared;
            this.collabletId = collabletId;
            this.collabletMenuNameToOpenWith = collabletMenuNameToOpenWith;
            this.collabletMenuNameWithIconToShow = collabletMenuNameWithIconToShow;
            this.hasAssociatedSfuDownstream = hasAssociatedSfuDownstream;
            this.sharedTeamSpaceRemote = sharedTeamSpaceRemote;
            this.sharedAudioInfo = sharedAudioInfo;
        }

        #region IEquatable

        /// <summary>
        /// Equality depends only on the sharer's login session and collabletId; menu names, flags
        /// and audio info are ignored. An instance whose userWhoShared is null equals nothing, not
        /// even a copy of itself.
        /// </summary>
        public bool Equals(SharedCollabletId other)
        {
            return other != null && userWhoShared != null && userWhoShared.Equals(other.userWhoShared) && collabletId == other.collabletId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SharedCollabletId);
        }

        public override int GetHashCode()
        {
            // XOR of the session hash and collabletId's hash; with a null session the result is
            // just collabletId's hash, e.g. id 5 gives 5 because a uint hashes to its own value.
            int result = 0;
            if (userWhoShared != null)
            {
                result ^= userWhoShared.GetHashCode();
            }
            result ^= collabletId.GetHashCode();
            return result;
        }

        #endregion
    }

    /// <summary>
    /// Identifies a file sent for a shared collablet; the constructor does not set url, so it stays
    /// null until assigned.
    /// </summary>
    public class SharedFileInfo : IEquatable<SharedFileInfo>
    {
        public enum EFileType
        {
            /// <summary>
            /// Unknown is -1, so the named kinds start at 0 with Image; default(EFileType) is
            /// therefore Image, not Unknown.
            /// </summary>
            Unknown = -1,
            Image,
            Icon,
            CustomCollabletFileStream
        }

        [JsonProperty("a")]
        public SharedCollabletId sharedCollabletInfo;

        [JsonProperty("b")]
        public EFileType fileType;

        [JsonProperty("c")]
        public DateTimeOffset sentDateTimeOffset;

        [JsonProperty("d")]
        public string url;

        [JsonProperty("e")]
        public bool isFlippedImage;

        public SharedFileInfo(SharedCollabletId sharedCollabletInfo, EFileType fileType, DateTimeOffset sentDateTimeOffset, bool isFlippedImage = false)
        {
            this.sharedCollabletInfo = sharedCollabletInfo;
            this.fileType = fileType;
            this.sentDateTimeOffset = sentDateTimeOffset;
            this.isFlippedImage = isFlippedImage;
        }

        #region IEquatable

        public bool Equals(SharedFileInfo other)
        {
            // Calls Equals on sharedCollabletInfo directly, so this instance's sharedCollabletInfo
            // must be non-null; two files match when collablet, file type and url all agree, while
            // sent time and flip flag are ignored.
            return other != null && sharedCollabletInfo.Equals(other.sharedCollabletInfo) && fileType == other.fileType && url == other.url;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SharedFileInfo);
        }

        public override int GetHashCode()
        {
            int result = 0;
            if (sharedCollabletInfo != null)
            {
                result ^= sharedCollabletInfo.GetHashCode();
            }
            // url takes no part in the hash; files differing only in url share a hash, which
            // Equals still tells apart.
            result ^= fileType.GetHashCode();
            return result;
        }

        #endregion
    }

    public class SharedDeviceAudioId : IEquatable<SharedDeviceAudioId>
    {
        [JsonProperty("a")]
        public SerializableAlbebexUserLoginSession albebexUserLoginSession;

        [JsonProperty("b")]
        public int clientId;

        public SharedDeviceAudioId(SerializableAlbebexUserLoginSession albebexUserLoginSession, int clientId)
        {
            this.albebexUserLoginSession = albebexUserLoginSession;
            this.clientId = clientId;
        }

        #region IEquatable

        public bool Equals(SharedDeviceAudioId other)
        {
            // albebexUserLoginSession must be non-null on this instance before Equals is called.
            return other != null && albebexUserLoginSession.Equals(other.albebexUserLoginSession) && clientId == other.clientId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SharedDeviceAudioId);
        }

        public override int GetHashCode()
        {
            // Starts from clientId, since an int hashes to itself, then XORs in the session hash
            // when one is set.
            int result = clientId.GetHashCode();
            if (albebexUserLoginSession != null)
            {
                result ^= albebexUserLoginSession.GetHashCode();
            }
            return result;
        }

        #endregion
    }
}
