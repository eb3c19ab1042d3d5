using System.Collections.Generic;

namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Headset state model.
  /// </summary>
  public class HeadsetStateModel : ServiceBusEventArgs
  {
    public string email;
    /// <summary>
    /// An integer code for the headset state of the user named by email.
    /// </summary>
    public int state;

    public HeadsetStateModel() : base()
    { }
  }

  /// <summary>
  /// Headset state model.
  /// </summary>
  public class MemberHeadsetStateModel : HeadsetStateModel
  {
    public List<string> teams;

    public MemberHeadsetStateModel() : base()
    { }
  }

  /// <summary>
  /// Headset state notify.
  /// </summary>
  [Preserve]
  public class HeadsetStateNotify : ServiceBusNotify<HeadsetStateNotify>
  {
    protected HeadsetStateNotify() : base()
    { }

    /// <summary>
    /// Takes only the member subtype, whose teams list comes along with the state.
    /// </summary>
    public void Raise(MemberHeadsetStateModel model)
    {
      base.Raise(model);
    }
  }
}
