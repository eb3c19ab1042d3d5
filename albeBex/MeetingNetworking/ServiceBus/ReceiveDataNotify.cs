/*
 * Raises received binary content to the singleton's subscribers. The model carries a message
 * header, the raw bytes and a file path, which lets content be passed in memory or as a path.
 */
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.ServiceBus
{
  /// <summary>
  /// Receive message model.
  /// </summary>
  public class ReceiveDataModel : ServiceBusEventArgs
  {
    public MessageHeader header;
    public byte[] data;
    public string filePath;

    public ReceiveDataModel() : base()
    { }
  }

  /// <summary>
  /// Receive message notify.
  /// </summary>
  [Preserve]
  public class ReceiveDataNotify : ServiceBusNotify<ReceiveDataNotify>
  {
    protected ReceiveDataNotify() : base()
    { }

    public void Raise(ReceiveDataModel model)
    {
      base.Raise(model);
    }
  }
}
