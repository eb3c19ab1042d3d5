/*
 * Fields shared by every API result: success flag, error text and number, and retry delay.
 */
namespace albeBex.MeetingNetworking.Models
{

    public class ResultApiModel
    {
        public bool ok { get; set; }
        public string error { get; set; }
        public int errno { get; set; }
        public int retry_after { get; set; }
    }
}
