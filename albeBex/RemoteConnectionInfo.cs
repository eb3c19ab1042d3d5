/*
 * Describes one remote server reached over a SignalR connection: its display name, status, device
 * id, OS and interface versions. Equals and GetHashCode use only signalRConnectionId, while
 * CompareTo sorts by friendlyName. Two entries can therefore sort as equal yet still be unequal.
 */
using System;

namespace albeBex
{
    public class RemoteConnectionInfo : IEquatable<RemoteConnectionInfo>, IComparable<RemoteConnectionInfo>
    {
        public enum ERemoteServerStatus
        {
            STATUS_UNCONFIGURED = 0,
            STATUS_AVAILABLE,
            STATUS_BUSY,
            STATUS_DISABLED           ///< For remotes that this team space has been forbidden from using for security reasons.
        };

        public string friendlyName;
        public string signalRConnectionId;
        public ERemoteServerStatus status;
        public string deviceGuid;
        public ClientDataTypes.ERemoteOS os;
        public int interfaceVersion = 7;
        public int minimumInterfaceVersion = 7;

        public string teamSpaceAutoJoinGuid;

        /// <summary>
        /// Maps each status to a display word; any value outside the four named members, such as a
        /// cast integer 9, yields "Undefined".
        /// </summary>
        static public string RemoteServerStatusToString(ERemoteServerStatus status)
        {
            switch (status)
            {
                case ERemoteServerStatus.STATUS_UNCONFIGURED:   return "Unconfigured";
                case ERemoteServerStatus.STATUS_AVAILABLE:      return "Available";
                case ERemoteServerStatus.STATUS_BUSY:           return "Busy";
                case ERemoteServerStatus.STATUS_DISABLED:       return "Disabled";
                default:                                        return "Undefined";
            }
        }

        public RemoteConnectionInfo()
        {
            // A new entry starts as unconfigured; 0 is also the enum's default value, so this
            // matches an uninitialized field.
            status = ERemoteServerStatus.STATUS_UNCONFIGURED;
        }

        #region IEquatable and IComparable

        public bool Equals(RemoteConnectionInfo other)
        {
            return other != null && signalRConnectionId == other.signalRConnectionId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as RemoteConnectionInfo);
        }

        public override int GetHashCode()
        {
            // Null ids compare equal, so they share one hash.
            return signalRConnectionId == null ? 0 : signalRConnectionId.GetHashCode();
        }

        public static string GetFriendlyStatus(ERemoteServerStatus status)
        {
            return RemoteServerStatusToString(status);
        }

        public int CompareTo(RemoteConnectionInfo other)
        {
            // A null other sorts before this instance, following the usual IComparable rule.
            if(other == null)
            {
                return 1;
            }

            return friendlyName.CompareTo(other.friendlyName);
        }

        #endregion
    }
}
