/*
 * Groups the contacts that belong to one team space, identified by its guid.
 */
using System.Collections.Generic;
namespace albeBex.MeetingNetworking.Models.TeamSpace
{
    public class TeamSpaceContact
    {
        public string guid { get; set; }
        public List<ContactPrivacy> contacts { get; set; }
    }
}
