/*
 * Each Update call fetches performance metrics from AlbeBexDLL and sends them to the client
 * through the request manager as a metrics event.
 */
using System.Security.Principal;

namespace albeBex.Platform
{
    public class PerformanceMetrics
    {
        LocalRequestManager requestManager;
        ClientDataTypes.PerformanceMetrics currentMetrics;

        public PerformanceMetrics(LocalRequestManager requestManager_)
        {
            requestManager = requestManager_;
        }

        public void Initialize()
        {

        }

        public void Update()
        {
            // currentMetrics is overwritten on every call, so the event carries the latest
            // reading.
            AlbeBexDLL.GetPerformanceMetrics(out currentMetrics);
            requestManager.SendEventToClient(ClientDataTypes.ENotificationType.MetricsEvent, ClientDataTypes.EErrorCode.Success, new ClientDataTypes.MetricsEvent(currentMetrics),0,true);
        }
    }
}
