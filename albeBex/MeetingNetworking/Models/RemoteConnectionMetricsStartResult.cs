/*
 * Result of starting metrics, carrying the identifier of the remote connection.
 */
namespace albeBex.MeetingNetworking.Models
{
    public class RemoteConnectionMetricsStartResult : ResultRemoteConnectionApiModel
    {
        public long remoteConnectionId { get; set; }
    }
}
