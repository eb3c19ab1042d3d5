/*
 * Common base for results of the remote connection calls.
 */
namespace albeBex.MeetingNetworking.Models
{
    public class ResultRemoteConnectionApiModel : ResultApiModel
    {
    }
}
