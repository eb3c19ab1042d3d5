using System.Collections.Generic;

namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Member state model.
  /// </summary>
  public class MemberStateModel
  {
    public string email;
    public int headsetState;
    public List<string> teams;

    /// <summary>
    /// A plain list item, not event args, so base() here calls object. It travels only inside
    /// TeamMembersStateModel.members.
    /// </summary>
    public MemberStateModel() : base()
    { }
  }

  /// <summary>
  /// Team members state model.
  /// </summary>
  public class TeamMembersStateModel : ServiceBusEventArgs
  {
    public List<MemberStateModel> members;

    public TeamMembersStateModel() : base()
    { }
  }

  /// <summary>
  /// Team members state notify.
  /// </summary>
  [Preserve]
  public class TeamMembersStateNotify : ServiceBusNotify<TeamMembersStateNotify>
  {
    protected TeamMembersStateNotify() : base()
    { }

    /// <summary>
    /// A single event carries the whole member list, not one event for each member.
    /// </summary>
    public void Raise(TeamMembersStateModel model)
    {
      base.Raise(model);
    }
  }
}
