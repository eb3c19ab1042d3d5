/*
 * Raises a received text message to the singleton's subscribers. The model pairs a MessageHeader
 * with the message string and inherits from ServiceBusEventArgs, so it fits the shared handler
 * signature.
 */
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Receive message model.
  /// </summary>
  public class ReceiveMessageModel : ServiceBusEventArgs
  {
    public MessageHeader header;
    public string message;

    public ReceiveMessageModel() : base()
    { }
  }

  /// <summary>
  /// Receive message notify.
  /// </summary>
  [Preserve]
  public class ReceiveMessageNotify : ServiceBusNotify<ReceiveMessageNotify>
  {
    protected ReceiveMessageNotify() : base()
    { }

    public void Raise(ReceiveMessageModel model)
    {
      base.Raise(model);
    }
  }
}
