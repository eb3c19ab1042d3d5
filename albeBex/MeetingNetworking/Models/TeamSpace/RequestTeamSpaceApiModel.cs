/*
 * Request models for team space operations: create, delete, rename, fetch contacts, list, and add,
 * change or remove users by email with a UserTeamSpaceRole. Models that carry email or guid lists
 * can only be sent with ToJson, because ToFormUrlEncoded cannot read list values as strings.
 */
using System.Collections.Generic;

namespace albeBex.MeetingNetworking.Models.TeamSpace
{
    public class RequestTeamSpaceApiModel : RequestApiModel
    {
    }

    public class CreateRequest : RequestTeamSpaceApiModel
    {
        public string name { get; set; }
    }

    public class DeleteRequest : RequestTeamSpaceApiModel
    {
        public string guid { get; set; }
    }

    /// <summary>
    /// Selects team spaces by guid. next_cursor has the same name and type as Paginate.next_cursor
    /// in GetTeamSpaceResult.metadata.
    /// </summary>
    public class GetTeamSpaceRequest : RequestTeamSpaceApiModel
    {
        public List<string> guids { get; set; }
        public string next_cursor { get; set; }
    }

    public class GetTeamSpaceListRequest : RequestTeamSpaceApiModel  { }
    

    public class RenameRequest : RequestTeamSpaceApiModel
    {
        public string guid { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Applies one role to every email in the list.
    /// </summary>
    public class AddUserRequest : RequestTeamSpaceApiModel
    {
        public string guid { get; set; }
        public List<string> emails { get; set; }
        public UserTeamSpaceRole role { get; set; }
    }

    public class ChangeUserRoleRequest : RequestTeamSpaceApiModel
    {
        public string guid { get; set; }
        public List<string> emails { get; set; }
        public UserTeamSpaceRole role { get; set; }
    }

    public class RemoveUserRequest : RequestTeamSpaceApiModel
    {
        public string guid { get; set; }
        public List<string> emails { get; set; }
    }
}
