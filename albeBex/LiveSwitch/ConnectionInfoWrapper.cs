/*
 * Wraps a LiveSwitch ConnectionInfo, passing through its id and media flags. It parses the JSON
 * Tag string into LiveSwitchConnectionTagData once, at construction.
 */
using static albeBex.ClientDataTypes;
using albeBex.BaseLibrary;

namespace albeBex.LiveSwitch
{
    public class ConnectionInfoWrapper
    {
        private readonly LiveSwitchConnectionTagData tag;

        public FM.LiveSwitch.ConnectionInfo FMConnectionInfo { get; private set; }
        public string Id { get { return FMConnectionInfo.Id; } }
        public bool HasAudio { get { return FMConnectionInfo.HasAudio; } }
        public bool HasVideo { get { return FMConnectionInfo.HasVideo; } }
        public bool HasData { get { return FMConnectionInfo.HasData; } }
        public LiveSwitchConnectionTagData Tag { get { return tag; } }

        private const string kLogTag = "ConnectionInfoWrapper";

        public ConnectionInfoWrapper(FM.LiveSwitch.ConnectionInfo connectionInfo)
        {
            FMConnectionInfo = connectionInfo;

            // An empty tag skips parsing and leaves tag null. A parse failure is only logged, so
            // Tag holds whatever JsonToObject wrote, and callers must handle a missing value.
            if (string.IsNullOrEmpty(connectionInfo.Tag) || !Helpers.JsonToObject<LiveSwitchConnectionTagData>(connectionInfo.Tag, out tag))
            {
                VsLogger.LogError(kLogTag, $"Invalid tag: {connectionInfo.Tag}");
            }

        }
    }
}
