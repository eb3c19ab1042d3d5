/*
 * Holds process-wide connection settings: the REST and SignalR root URLs start empty and are set
 * at runtime through the two setters, next to fixed client credentials and timeouts.
 */
namespace albeBex.MeetingNetworking
{
  public static class MeetingSettings
  {
    // Allow the host/network environment to make specific setting changes...
    public static void SetRestApiRootUrl(string url) { ServerUrl = url; }
    public static void SetSignalrRootUrl(string url) { SignalrRootUrl = url; }

    public static string ServerUrl { get; private set; } = "";
    public static string SignalrRootUrl { get; private set; } = "";

    public static readonly string ClientId = "YOUR_CLIENT_ID";
    public static readonly string ClientSecret = "YOUR_CLIENT_SECRET";

    /// <summary>
    /// Both timeouts are in milliseconds.
    /// </summary>
    public const int RequestTimeout = 40000;   // 40 s
    public const int ReadWriteTimeout = 40000; // 40 s
  }
}
