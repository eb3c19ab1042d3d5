/*
 * Has the same shape as the connected-state notifier but is a separate singleton, so reconnection
 * events reach only the handlers subscribed to this class.
 */
namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Connection state model.
  /// </summary>
  public class SignalRReconnectedStateModel : ServiceBusEventArgs
  {
    public bool connected;

    public SignalRReconnectedStateModel() : base()
    { }
  }

  /// <summary>
  /// Connection state notify.
  /// </summary>
  [Preserve]
  public class SignalRReconnectedStateNotify : ServiceBusNotify<SignalRReconnectedStateNotify>
  {
    protected SignalRReconnectedStateNotify() : base()
    { }

    public void Raise(SignalRReconnectedStateModel model)
    {
      base.Raise(model);
    }
  }
}
