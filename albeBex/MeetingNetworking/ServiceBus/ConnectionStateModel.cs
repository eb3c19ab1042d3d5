using System.Collections.Generic;

namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Connection state model.
  /// </summary>
  public class ConnectionStateModel : ServiceBusEventArgs
  {
    /// <summary>
    /// Presence of the user named by email; connected holds the reported state.
    /// </summary>
    public string email;
    public bool connected;

    public ConnectionStateModel() : base()
    { }
  }

  /// <summary>
  /// Connection state model.
  /// </summary>
  public class MemberConnectionStateModel : ConnectionStateModel
  {
    /// <summary>
    /// The member's teams; ConnectionStateNotify.Raise takes only this subtype.
    /// </summary>
    public List<string> teams;

    public MemberConnectionStateModel() : base()
    { }
  }
}
