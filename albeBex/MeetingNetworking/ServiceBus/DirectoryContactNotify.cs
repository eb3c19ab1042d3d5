/*
 * Raise hands a DirectoryContactModel, holding an email and a message, to local subscribers of
 * this singleton. The static Broadcast sends a message out over the SignalR client held by
 * albeBexHttp, passing the callback and state straight on.
 */
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Directory contact model.
  /// </summary>
  public class DirectoryContactModel : ServiceBusEventArgs
  {
    public string email;
    public string message;

    public DirectoryContactModel() : base()
    { }
  }

  /// <summary>
  /// Directory contact notify.
  /// </summary>
  [Preserve]
  public class DirectoryContactNotify : ServiceBusNotify<DirectoryContactNotify>
  {
    protected DirectoryContactNotify() : base()
    { }

    public void Raise(DirectoryContactModel model)
    {
      base.Raise(model);
    }

    public static void Broadcast(string message, albeBexSignalR.Callback callback = null, object state = null)
    {
      albeBexHttp.SignalR.DirectoryContactsNotify(message, callback, state);
    }
  }
}
