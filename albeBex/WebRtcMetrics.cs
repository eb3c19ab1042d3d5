/*
 * Holds one snapshot of WebRTC statistics: connection addresses, candidate type, target bitrates,
 * a collection time, and frame and byte counters. The counters are split into data, raw and
 * encoded video, and raw and encoded audio, with optional per-connection counter sets. Counters
 * combine field by field through Add and Subtract. WebRtcMetrics.Subtract applies this to the five
 * top-level counter sets to turn two snapshots into a delta that keeps the receiver's descriptive
 * fields.
 */
using System;
using System.Collections.Generic;

namespace albeBex
{
    /// <summary>
    /// Consolidate closely related WebRTC metrics. Useful for communicating metrics between
    /// processes.
    /// </summary>
    /// <remarks>
    /// See: https://www.w3.org/TR/webrtc-stats/#dom-rtcstatstype-codec
    ///      https://w3c.github.io/webrtc-stats/
    /// </remarks>
    public struct WebRtcMetrics
    {
        public struct BaseMessageMetrics
        {
            public ulong txFramesNotReady;
            public ulong txFramesAttempted;
            public ulong txFrames;
            public ulong txBytes;
            public ulong rxFrames;
            public ulong rxBytes;

            /// <summary>
            /// Returns a new sum and leaves both operands unchanged; ulong addition wraps silently
            /// unless the code runs in a checked context.
            /// </summary>
            public BaseMessageMetrics Add(BaseMessageMetrics b)
            {
                BaseMessageMetrics result = new BaseMessageMetrics();
                result.txFramesNotReady = txFramesNotReady + b.txFramesNotReady;
                result.txFramesAttempted = txFramesAttempted + b.txFramesAttempted;
                result.txFrames = txFrames + b.txFrames;
                result.txBytes = txBytes + b.txBytes;
                result.rxFrames = rxFrames + b.rxFrames;
                result.rxBytes = rxBytes + b.rxBytes;
                return result;
            }

            /// <summary>
            /// Per-field difference, e.g. rxBytes 8000 minus 5000 gives 3000; if b holds a larger
            /// count, the unsigned result wraps around in an unchecked context rather than going
            /// negative.
            /// </summary>
            public BaseMessageMetrics Subtract(BaseMessageMetrics b)
            {
                BaseMessageMetrics result = new BaseMessageMetrics();
                result.txFramesNotReady = txFramesNotReady - b.txFramesNotReady;
                result.txFramesAttempted = txFramesAttempted - b.txFramesAttempted;
                result.txFrames = txFrames - b.txFrames;
                result.txBytes = txBytes - b.txBytes;
                result.rxFrames = rxFrames - b.rxFrames;
                result.rxBytes = rxBytes - b.rxBytes;
                return result;
            }
        }

        /// <summary>
        /// Same five counter sets as the top level, one entry per connection in
        /// connectionsInfoList.
        /// </summary>
        public struct ConnectionInfo
        {
            public BaseMessageMetrics data;
            public BaseMessageMetrics videoRaw;
            public BaseMessageMetrics videoEnc;
            public BaseMessageMetrics audioRaw;
            public BaseMessageMetrics audioEnc;
        }

        public DateTimeOffset connectionStartTime;
        public string clientIPAddress;
        public string remoteIPAddress;
        public ClientDataTypes.EWebRtcConnectionCandidateType activeCandidateType;
        public int videoTargetBitrateKbps;
        public int audioTargetBitrateKbps;
        public DateTimeOffset collectTime;
        public BaseMessageMetrics data;
        public BaseMessageMetrics videoRaw;
        public BaseMessageMetrics videoEnc;
        public BaseMessageMetrics audioRaw;
        public BaseMessageMetrics audioEnc;
        public List<ConnectionInfo> connectionsInfoList;

        public WebRtcMetrics Subtract(WebRtcMetrics b)
        {
            WebRtcMetrics result = new WebRtcMetrics();
            result.data = data.Subtract(b.data);
            result.videoRaw = videoRaw.Subtract(b.videoRaw);
            result.videoEnc = videoEnc.Subtract(b.videoEnc);
            result.audioRaw = audioRaw.Subtract(b.audioRaw);
            result.audioEnc = audioEnc.Subtract(b.audioEnc);

            // Non-counter fields come from this instance, not b, so the delta carries this
            // snapshot's collect time; connectionStartTime and connectionsInfoList are not copied
            // and stay at their defaults, a default DateTimeOffset and null.
            result.collectTime = collectTime;
            result.activeCandidateType = activeCandidateType;
            result.clientIPAddress = clientIPAddress;
            result.remoteIPAddress = remoteIPAddress;
            
            result.videoTargetBitrateKbps = videoTargetBitrateKbps;
            result.audioTargetBitrateKbps = audioTargetBitrateKbps;

            return result;
        }
    }
}
