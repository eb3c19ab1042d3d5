/*
 * A singleton notifier that hands a member's connection-state model to the handlers subscribed
 * through its shared base class.
 */
namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Connection state notify.
  /// </summary>
  [Preserve]
  public class ConnectionStateNotify : ServiceBusNotify<ConnectionStateNotify>
  {
    protected ConnectionStateNotify() : base()
    { }

    public void Raise(MemberConnectionStateModel model)
    {
      base.Raise(model);
    }
  }
}
