/*
 * Builds JSON metadata records for the log: each record is a struct whose public fields Newtonsoft
 * serializes under their own names, prefixed by the record type and a colon. Start, thread start
 * and thread stop records go straight to VsLogger.LogMetadata under the "Metadata" tag, while the
 * revision and stop payloads are only returned. The stop payload carries 0 unless
 * LogApplicationStarting ran first.
 */
using System;
using Newtonsoft.Json;

public class VsLoggerMetadata {

    private const string kLogTag = "Metadata";

    /// <summary>
    /// Set by LogApplicationStarting and echoed by the stop payload, so both records carry the same
    /// value.
    /// </summary>
    private static long applicationStartTimeInTicks;

    public static string GetLoggerTag() {
        return kLogTag;
    }

    // {"type": "logfileRevision", "revision": 3}
    public struct SLogFileRevision {
        public string type;
        public int revision;
        public SLogFileRevision(int revisionInt) {
            type     = "logfileRevision";
            revision = revisionInt;
        }
    };
    /// <summary>
    /// Unlike the other payloads this one has no type prefix, giving exactly the JSON shown above.
    /// </summary>
    public static string GetRevisionJson(int revisionInt) {
        return JsonConvert.SerializeObject(new SLogFileRevision(revisionInt));
    }

    public struct SLogMetadataStart {
        public string type;
        public long   startTicks;
        public string appVersion;
        public SLogMetadataStart(long startTicks_, string appVersion_) {
            type         = "appStart";
            startTicks   = startTicks_;
            appVersion   = appVersion_;
        }
    };
    public static void LogApplicationStarting(long startTimeInTicks_, string versionNumber_) {
        applicationStartTimeInTicks = startTimeInTicks_;
        // Example: ticks 5 and version "1.2" give
        // appStart:{"type":"appStart","startTicks":5,"appVersion":"1.2"}.
        string metadataStart = "appStart:" + JsonConvert.SerializeObject(new SLogMetadataStart(applicationStartTimeInTicks, versionNumber_));
        VsLogger.LogMetadata(kLogTag, metadataStart);
    }

    public struct SLogMetadataStop {
        public string type;
        public long   startTicks;
        public SLogMetadataStop(long startTicks_) {
            type         = "appStop";
            startTicks   = startTicks_;
        }
    };
    /// <summary>
    /// Returned rather than logged, so the caller decides where the stop record goes; its
    /// startTicks is the start time, not a stop time.
    /// </summary>
    public static string GetApplicationStopMetadataPayload() {
        return "appStop:" + JsonConvert.SerializeObject(new SLogMetadataStop(applicationStartTimeInTicks));
    }

    public struct SLogThreadStarting {
        public string type;
        public long   threadId;
        public string name;
        public SLogThreadStarting(long threadId_, string name_) {
            type         = "threadStart";
            threadId     = threadId_;
            name         = name_;
        }
    };
    public static void LogThreadStart(long threadId_, string name_) {
        string metadataThreadStarting = "threadStart:" + JsonConvert.SerializeObject(new SLogThreadStarting(threadId_, name_));
        VsLogger.LogMetadata(kLogTag, metadataThreadStarting);
    }

    [Serializable]
    public struct SLogThreadStop {
        public string type;
        public long   threadId;
        public SLogThreadStop(long threadId_) {
            type         = "threadStop";
            threadId     = threadId_;
        }
    };
    public static void LogThreadStop(long threadId_) {
        string metadataThreadStop = "threadStop:" + JsonConvert.SerializeObject(new SLogThreadStop(threadId_));
        VsLogger.LogMetadata(kLogTag, metadataThreadStop);
    }

}
