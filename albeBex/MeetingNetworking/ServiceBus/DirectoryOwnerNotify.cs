/*
 * DirectoryOwnerModel pairs an email with a data string and reaches local subscribers of the
 * singleton through Raise. The static Broadcast sends a data string outward through albeBexHttp's
 * SignalR client with the caller's callback and state.
 */
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Directory Owner model.
  /// </summary>
  public class DirectoryOwnerModel : ServiceBusEventArgs
  {
    public string email;
    public string data;

    public DirectoryOwnerModel() : base()
    { }
  }

  /// <summary>
  /// Directory owner notify.
  /// </summary>
  [Preserve]
  public class DirectoryOwnerNotify : ServiceBusNotify<DirectoryOwnerNotify>
  {
    protected DirectoryOwnerNotify() : base()
    { }

    public void Raise(DirectoryOwnerModel model)
    {
      base.Raise(model);
    }

    public static void Broadcast(string data, albeBexSignalR.Callback callback = null, object state = null)
    {
      albeBexHttp.SignalR.DirectoryOwnersNotify(data, callback, state);
    }
  }
}
