/*
 * Result of stopping metrics; it adds nothing to the shared result fields.
 */
namespace albeBex.MeetingNetworking.Models
{
    public class RemoteConnectionMetricsStopResult : ResultRemoteConnectionApiModel
    {
    }
}
