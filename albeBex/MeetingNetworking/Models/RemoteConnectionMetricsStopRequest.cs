/*
 * Carries the closing metrics for one remote connection: its identifier, end time, duration, audio
 * and video target bitrates with change flags, and a TrafficData total. TrafficData is filled from
 * WebRtcMetrics counters, with byte counts taken from the encoded stream metrics and frame counts
 * from the raw stream metrics. Per-connection traffic goes out as a JSON string in the private
 * data field. AdditionalData turns that string into an AdditionalSessionData object and back using
 * the BaseLibrary helpers.
 */
using System.Collections.Generic;

namespace albeBex.MeetingNetworking.Models
{
    public class RemoteConnectionMetricsStopRequest : RequestRemoteConnectionApiModel
    {
        /// <summary>
        /// JsonProperty makes Newtonsoft serialize this private field, so the additional session
        /// data is sent as one JSON string rather than as a nested object.
        /// </summary>
        [Newtonsoft.Json.JsonProperty]
        private string data;
        public long remoteConnectionId { get; set; }
        public System.DateTimeOffset dateEnded { get; set; }
        public long durationSeconds { get; set; }
        public int audioTargetBitrateKbps { get; set; }
        public bool audioTargetBitrateChanged { get; set; }
        public int videoTargetBitrateKbps { get; set; }
        public bool videoTargetBitrateChanged { get; set; }
        public TrafficData total { get; set; }

        /// <summary>
        /// JsonIgnore keeps this property out of the output so the content is not sent twice. Reads
        /// parse data through the helper, and writes replace data with the serialized value, so
        /// edits to an object that was read must be assigned back.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public AdditionalSessionData AdditionalData
        {
            get
            {
                BaseLibrary.Helpers.JsonToObject(data, out AdditionalSessionData obj);
                return obj;
            }
            set
            {
                BaseLibrary.Helpers.ObjectToJson(value, out data);
            }
        }

        public class TrafficData
        {
            public ulong videoBytesSent { get; set; }
            public ulong videoFramesSent { get; set; }
            public ulong videoBytesReceived { get; set; }
            public ulong videoFramesReceived { get; set; }
            public ulong audioBytesSent { get; set; }
            public ulong audioBytesReceived { get; set; }
            public ulong dataBytesSent { get; set; }
            public ulong dataMessagesSent { get; set; }
            public ulong dataBytesReceived { get; set; }
            public ulong dataMessagesReceived { get; set; }

            public TrafficData() { }

            /// <summary>
            /// Bytes for video and audio come from the encoded metrics (videoEnc, audioEnc), while
            /// video frame counts come from the raw metrics (videoRaw). The data channel's frame
            /// counters are stored as message counts.
            /// </summary>
            public TrafficData(WebRtcMetrics.BaseMessageMetrics data, WebRtcMetrics.BaseMessageMetrics videoRaw, WebRtcMetrics.BaseMessageMetrics videoEnc, WebRtcMetrics.BaseMessageMetrics audioRaw, WebRtcMetrics.BaseMessageMetrics audioEnc)
            {
                videoBytesSent = videoEnc.txBytes;
                videoFramesSent = videoRaw.txFrames;
                videoBytesReceived = videoEnc.rxBytes;
                videoFramesReceived = videoRaw.rxFrames;
                audioBytesSent = audioEnc.txBytes;
                audioBytesReceived = audioEnc.rxBytes;
                dataBytesSent = data.txBytes;
                dataMessagesSent = data.txFrames;
                dataBytesReceived = data.rxBytes;
                dataMessagesReceived = data.rxFrames;
            }

            /// <summary>
            /// Passes the arguments to the constructor in the same order.
            /// </summary>
            public static TrafficData FromWebrtcMetricsBaseMessageMetrics(WebRtcMetrics.BaseMessageMetrics data, WebRtcMetrics.BaseMessageMetrics videoRaw, WebRtcMetrics.BaseMessageMetrics videoEnc, WebRtcMetrics.BaseMessageMetrics audioRaw, WebRtcMetrics.BaseMessageMetrics audioEnc)
            {
                return new TrafficData(data, videoRaw, videoEnc, audioRaw, audioEnc);
            }
        }

        /// <summary>
        /// Shape of the JSON kept in data: one traffic record per connection.
        /// </summary>
        public class AdditionalSessionData
        {
            public List<ConnectionInfo> connections { get; set; }
        }

        public class ConnectionInfo
        {
            public TrafficData trafficInfo { get; set; }
        }
    }
}
