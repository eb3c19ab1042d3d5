namespace albeBex.MeetingNetworking.Models
{
    public static class AuthenticationMethods
    {
        public enum AuthenticationMethod
        {
            Password
        }
    }

    /// <summary>
    /// A user's role in a team space.
    /// </summary>
    public enum UserTeamSpaceRole
    {
        Member,
        Admin,
        Owner
    }
}
