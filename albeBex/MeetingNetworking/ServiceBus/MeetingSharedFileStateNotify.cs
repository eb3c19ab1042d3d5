/*
 * Raises a shared-file model to subscribers of a singleton notifier. The model carries the
 * sender's email, the session id, the URL, an int state and a string-to-string dictionary of extra
 * data.
 */
using System.Collections.Generic;

namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Meeting shared file state model.
  /// </summary>
  public class MeetingSharedFileStateModel : ServiceBusEventArgs
  {
    public string email;
    public string sessionId;
    public string url;
    public int state;
    public Dictionary<string, string> sharedData;

    public MeetingSharedFileStateModel() : base()
    { }
  }

  /// <summary>
  /// Meeting shared file state notify.
  /// </summary>
  [Preserve]
  public class MeetingSharedFileStateNotify : ServiceBusNotify<MeetingSharedFileStateNotify>
  {
    /// <summary>
    /// These are static readonly rather than const, so their values are read at runtime and cannot
    /// be used as switch case labels.
    /// </summary>
    public static readonly int NEW = 1;
    public static readonly int UPDATE = 2;

    protected MeetingSharedFileStateNotify() : base()
    { }

    public void Raise(MeetingSharedFileStateModel model)
    {
      base.Raise(model);
    }
  }
}
