/*
 * Raises a meeting-state model, made of email, session id and an int state, to the singleton's
 * subscribers. JOIN (1) and EXIT (2) are the named codes declared beside it.
 */
namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Meeting state model.
  /// </summary>
  public class MeetingStateModel : ServiceBusEventArgs
  {
    public string email;
    public string sessionId;
    public int state;

    public MeetingStateModel() : base()
    { }
  }

  /// <summary>
  /// Meeting state notify.
  /// </summary>
  [Preserve]
  public class MeetingStateNotify : ServiceBusNotify<MeetingStateNotify>
  {
    public static readonly int JOIN = 1;
    public static readonly int EXIT = 2;

    protected MeetingStateNotify() : base()
    { }

    public void Raise(MeetingStateModel model)
    {
      base.Raise(model);
    }
  }
}
