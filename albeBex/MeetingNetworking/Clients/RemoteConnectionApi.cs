/*
 * Records remote-connection metrics by stamping a local start or end time on the request model,
 * then posting it as JSON with bearer authentication through albeBexHttp.
 */
using Newtonsoft.Json;
using System;
using albeBex.MeetingNetworking.Models;
using albeBex.Net.Http;

namespace albeBex.MeetingNetworking.Clients
{
    using RemoteConnectionMetricsStartRequest = Models.RemoteConnectionMetricsStartRequest;
    using RemoteConnectionMetricsStartResult = Models.RemoteConnectionMetricsStartResult;

    using RemoteConnectionMetricsStopRequest = Models.RemoteConnectionMetricsStopRequest;
    using RemoteConnectionMetricsStopResult = Models.RemoteConnectionMetricsStopResult;

    public static class RemoteConnectionApi
    {
        public static void StartMetrics(RemoteConnectionMetricsStartRequest model, Action<RemoteConnectionMetricsStartResult> callback, object customData = null)
        {
            if (model != null)
            {
                // The time is taken just before sending. A null model skips stamping but is still
                // passed to the API call.
                model.dateStarted = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local);
            }
            albeBexHttp.RequestApiCall("api/v1.3/remoteconnection/startmetrics", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
        }

        public static void StopMetrics(RemoteConnectionMetricsStopRequest model, Action<RemoteConnectionMetricsStopResult> callback, object customData = null)
        {
            if (model != null)
            {
                // Same stamping as StartMetrics, applied to the end time.
                model.dateEnded = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Local);
            }
            albeBexHttp.RequestApiCall("api/v1.3/remoteconnection/stopmetrics", HttpMethod.POST, HttpContextType.APP_JSON, HttpAuthType.BEARER, model, callback, customData);
        }
    }
}
