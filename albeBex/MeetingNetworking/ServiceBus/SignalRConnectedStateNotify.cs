/*
 * A singleton notifier that raises a model holding only a connected flag to its subscribers, for
 * reporting the SignalR connection's state.
 */
namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Connection state model.
  /// </summary>
  public class SignalRConnectedStateModel : ServiceBusEventArgs
  {
    public bool connected;

    public SignalRConnectedStateModel() : base()
    { }
  }

  /// <summary>
  /// Connection state notify.
  /// </summary>
  [Preserve]
  public class SignalRConnectedStateNotify : ServiceBusNotify<SignalRConnectedStateNotify>
  {
    protected SignalRConnectedStateNotify() : base()
    { }

    public void Raise(SignalRConnectedStateModel model)
    {
      base.Raise(model);
    }
  }
}
