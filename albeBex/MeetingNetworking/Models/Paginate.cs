/*
 * Holds the cursor a paged result returns for requesting the following page.
 */
namespace albeBex.MeetingNetworking.Models
{
    public class Paginate
    {
        public string next_cursor { get; set; }
    }
}
