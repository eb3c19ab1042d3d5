/*
 * Result models for the team space requests. Each one pairs with the request of the matching name
 * and extends the shared ok and error fields. Create returns the new guid, and add-user returns
 * the affected contacts.
 */
using System.Collections.Generic;
namespace albeBex.MeetingNetworking.Models.TeamSpace
{
    public class ResultTeamSpaceApiModel : ResultApiModel
    {
    }

    public class CreateResult : ResultTeamSpaceApiModel
    {
        public string guid { get; set; }
    }

    public class DeleteResult : ResultTeamSpaceApiModel
    {
    }

    /// <summary>
    /// Returns the contacts grouped by team space guid, with the paging cursor in metadata.
    /// </summary>
    public class GetTeamSpaceResult : ResultTeamSpaceApiModel
    {
        public List<TeamSpaceContact> team_space_contacts { get; set; }
        public Paginate metadata { get; set; }
    }

    /// <summary>
    /// Each entry gives a team space's guid, name and the caller's role in it.
    /// </summary>
    public class GetTeamSpaceListResult : ResultTeamSpaceApiModel
    {
        public List<TeamSpaceList> team_space_list { get; set; }
    }

    public class RenameResult : ResultTeamSpaceApiModel
    {
    }

    public class AddUserResult : ResultTeamSpaceApiModel
    {
        public List<ContactPrivacy> contacts { get; set; }
    }

    public class ChangeUserRoleResult : ResultTeamSpaceApiModel
    {
    }

    public class RemoveUserResult : ResultTeamSpaceApiModel
    {
    }
}
