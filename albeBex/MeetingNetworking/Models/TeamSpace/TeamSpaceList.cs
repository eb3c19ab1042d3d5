/*
 * One entry of the team space list, giving its guid, name and role.
 */
namespace albeBex.MeetingNetworking.Models.TeamSpace
{
    public class TeamSpaceList
    {
        public string guid { get; set; }
        public string name { get; set; }
        public UserTeamSpaceRole role { get; set; }
    }
}
