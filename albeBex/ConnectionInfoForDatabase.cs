using System.Collections.Generic;
using Newtonsoft.Json;

namespace albeBex
{
    public class ConnectionInfoForDatabase
    {
        /// <summary>
        /// The field is serialized under "hostName", not under its own name; changing the key
        /// breaks stored data.
        /// </summary>
        [JsonProperty("hostName")]
        public string friendlyName;      // friendly name for this remote
        public string deviceGuid;  // uniquely identifies this remote process, even between reinstalls
        public ClientDataTypes.ERemoteOS os;        // for OS validation

        [JsonProperty("c")]
        public bool virtualMicrophoneEnabled;

        [JsonProperty("d")]
        public bool virtualWebcamEnabled;

        public HashSet<string> devicesToAutomaticallyConnectOn = new HashSet<string>();
        /// <summary>
        /// Null-tolerant and case-insensitive ordinal sort by friendly name, suitable for
        /// List.Sort.
        /// </summary>
        public static int SortByName(ConnectionInfoForDatabase x, ConnectionInfoForDatabase y)
        {
            return string.Compare(x?.friendlyName, y?.friendlyName, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
