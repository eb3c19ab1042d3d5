using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using LOG_SEVERITY = albeBex.ClientDataTypes.LOG_SEVERITY;

/// <summary>
/// Process-wide logger. Every line carries the time, the severity letter, the thread and the tag:
///     2024-05-01 12:00:00.123 E   12 MainSecure Main: message (Caller:42)
/// Lines go to the console and to a log file in the directory given by SetPlatformCapabilities.
/// Until StartProcessingEvents (and again after Shutdown) the logging thread writes its own line;
/// in between a background writer thread does. Each tag is throttled through TagMetrics.
/// </summary>
public static class VsLogger
{
    public class LoggerPlatformCapabilities
    {
        internal readonly bool   runningInUnityEditor;  // true: every line also goes to the Unity delegate
        internal readonly bool   logToConsole;
        internal readonly bool   logToFile;
        internal readonly long   throttleCheckAmount;   // messages of one tag within 5 s before it is throttled (TagMetrics)
        internal readonly bool   flushEachLine;         // false: the writer thread flushes when its queue is empty
        internal readonly long   maxLogFileBytes;       // a new log file is started once the current one is this big
        internal readonly bool   logThreadNames;
        internal readonly string logDirectory;
        internal readonly string stackTraceLogType;     // "none", or error lines also carry the stack trace

        public LoggerPlatformCapabilities(bool runningInUnityEditor_, bool logToConsole_, bool logToFile_, long throttleCheckAmount_,
            bool flushEachLine_, long maxLogFileBytes_, bool logThreadNames_, string logDirectory_, string stackTraceLogType_)
        {
            runningInUnityEditor = runningInUnityEditor_;
            logToConsole         = logToConsole_;
            logToFile            = logToFile_;
            throttleCheckAmount  = throttleCheckAmount_;
            flushEachLine        = flushEachLine_;
            maxLogFileBytes      = maxLogFileBytes_;
            logThreadNames       = logThreadNames_;
            logDirectory         = logDirectory_;
            stackTraceLogType    = stackTraceLogType_;
        }
    }

    private const string kLogTag = "VsLogger";
    private const int kLogFileRevision = 3;
    private const int kMaxQueuedLines = 100000;
    private const int kShutdownWaitMilliseconds = 3000;

    private static LoggerPlatformCapabilities caps = new LoggerPlatformCapabilities(false, true, false, TagMetrics.EXCESSIVE_MESSAGES_CHECK_AMOUNT, true, 10000000L, true, null, "none");
    private static readonly object throttleLock = new object();
    private static readonly object writeLock = new object();   // guards the console/file writes and the fields below
    private static readonly BlockingCollection<string> queue = new BlockingCollection<string>();
    private static Thread writerThread;
    private static volatile bool processing;   // true while the writer thread takes the lines
    private static long droppedLines;          // lines not queued because the queue was full
    private static UnityLogDelegate unityLog;
    private static StreamWriter logFile;
    private static long logFileBytes;
    private static bool logFileClosedForGood;

    public static void LogDebug(string tag, string message, object context = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.DEBUG, tag, message, callerName, callerLine, null, context, false, null);
    }

    public static void LogInformation(string tag, string message, object context = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.INFORMATION, tag, message, callerName, callerLine, null, context, false, null);
    }

    public static void LogNotice(string tag, string message, object context = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.NOTICE, tag, message, callerName, callerLine, null, context, false, null);
    }

    public static void LogWarning(string tag, string message, object context = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.WARNING, tag, message, callerName, callerLine, null, context, false, null);
    }

    /// <summary>
    /// A string context fills the message's "{0}" (or is appended), for the callers that pass
    /// (tag, "... e: {0}", ex.ToString()).
    /// </summary>
    public static void LogError(string tag, string message, object context = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.ERROR, tag, message, callerName, callerLine, null, context, false, null);
    }

    public static void LogCritical(string tag, string message, object context = null, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.CRITICAL, tag, message, callerName, callerLine, null, context, false, null);
    }

    /// <summary>
    /// An error that also goes to the Unity delegate, when StartProcessingEvents was given one.
    /// </summary>
    public static void LogErrorUnity(string tag, string message, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.ERROR, tag, message, callerName, callerLine, null, null, true, null);
    }

    public static void LogErrorException(string tag, string message, Exception e, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.ERROR, tag, message, callerName, callerLine, null, null, false, e);
    }

    public static void LogCriticalException(string tag, string message, Exception e, [CallerMemberName] string callerName = "", [CallerLineNumber] int callerLine = 0)
    {
        LogEvent(LOG_SEVERITY.CRITICAL, tag, message, callerName, callerLine, null, null, false, e);
    }

    /// <summary>
    /// Metadata records (VsLoggerMetadata) are never throttled.
    /// </summary>
    public static void LogMetadata(string tag, string message)
    {
        LogEvent(LOG_SEVERITY.METADATA, tag, message, "", 0, null, null, false, null);
    }

    /// <summary>
    /// The entry all the LogX methods use. callerFile is not written. unityObject goes to the Unity
    /// delegate with the line; a string unityObject is put into the message instead.
    /// </summary>
    public static void LogEvent(LOG_SEVERITY severity, string tag, string message, string callerName, int callerLine,
        string callerFile, object unityObject, bool sendToUnity, Exception exception)
    {
        tag = tag ?? "";
        message = message ?? "";
        if (severity != LOG_SEVERITY.METADATA)
        {
            long throttle;
            lock (throttleLock)
            {
                throttle = TagMetrics.AddUpdate(tag);
            }
            if (throttle == TagMetrics.LOG_EVENT_THROTTLED)
            {
                return;
            }
            if (throttle == TagMetrics.LOG_THROTTLING_ENABLED)
            {
                // TagMetrics counts the message that trips the limit as the first one dropped.
                Write(FormatLine(LOG_SEVERITY.WARNING, tag, "Too many messages - logging of this tag is suspended for a while", "", 0));
                return;
            }
            if (throttle > 0)
            {
                Write(FormatLine(LOG_SEVERITY.WARNING, tag, $"Logging of this tag resumed - {throttle} messages were not logged", "", 0));
            }
        }

        if (unityObject is string text)
        {
            message = message.Contains("{0}") ? message.Replace("{0}", text) : message + " " + text;
            unityObject = null;
        }
        if (exception != null)
        {
            message += " Exception: " + exception;
        }
        LoggerPlatformCapabilities current = caps;
        string line = FormatLine(severity, tag, message, callerName, callerLine);
        bool isError = severity == LOG_SEVERITY.ERROR || severity == LOG_SEVERITY.CRITICAL || severity == LOG_SEVERITY.ALERT || severity == LOG_SEVERITY.EMERGENCY;
        if (isError && !string.Equals(current.stackTraceLogType, "none", StringComparison.OrdinalIgnoreCase))
        {
            line += Environment.NewLine + Environment.StackTrace;
        }
        Write(line);

        UnityLogDelegate unity = unityLog;
        if (unity != null && (sendToUnity || current.runningInUnityEditor))
        {
            unity(line, unityObject);
        }
    }

    /// <summary>
    /// For the native DLL (AlbeBexDLL.LOGCALLBACK_FUNC): severity is a LOG_SEVERITY letter code
    /// ('E', 'W', 'D', ...); anything else is logged as information.
    /// </summary>
    public static void LogCallbackFromDLLHelper(int severity, string tag, string message)
    {
        LOG_SEVERITY logSeverity = Enum.IsDefined(typeof(LOG_SEVERITY), severity) ? (LOG_SEVERITY)severity : LOG_SEVERITY.INFORMATION;
        LogEvent(logSeverity, string.IsNullOrEmpty(tag) ? "DLL" : tag, message, "", 0, null, null, false, null);
    }

    /// <summary>
    /// True if the directory exists or can be created and a file can be written in it.
    /// </summary>
    public static bool TestLogFileLocation(string directory)
    {
        try
        {
            directory = NormalizeDirectory(directory);
            Directory.CreateDirectory(directory);
            string testFile = Path.Combine(directory, $"test_{Guid.NewGuid():N}.tmp");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void SetPlatformCapabilities(LoggerPlatformCapabilities capabilities)
    {
        lock (writeLock)
        {
            CloseLogFile();   // the next line opens a file in the (maybe new) directory
            caps = capabilities;
        }
        if (capabilities.throttleCheckAmount > 0)
        {
            lock (throttleLock)
            {
                TagMetrics.EXCESSIVE_MESSAGES_CHECK_AMOUNT = capabilities.throttleCheckAmount;
            }
        }
    }

    /// <summary>
    /// Starts the writer thread; lines logged from now on are queued for it. Only the first call
    /// counts. The last two arguments are null at the only call and have no use here.
    /// </summary>
    public static void StartProcessingEvents(UnityLogDelegate unityLogDelegate, LogEventToPrivateDataTableInDatabaseDelegate databaseLogDelegate, object unused1, object unused2)
    {
        lock (writeLock)
        {
            if (writerThread != null)
            {
                return;
            }
            unityLog = unityLogDelegate;
            writerThread = new Thread(WriterThread) { Name = "VsLogger", IsBackground = true };
            processing = true;
            writerThread.Start();
        }
    }

    /// <summary>
    /// Writes the appStop record, lets the writer thread finish the queue and closes the log file.
    /// Lines logged later go to the console only.
    /// </summary>
    public static void Shutdown()
    {
        LogMetadata(VsLoggerMetadata.GetLoggerTag(), VsLoggerMetadata.GetApplicationStopMetadataPayload());
        processing = false;
        queue.CompleteAdding();
        writerThread?.Join(kShutdownWaitMilliseconds);
        lock (writeLock)
        {
            CloseLogFile();
            logFileClosedForGood = true;
        }
    }

    private static string FormatLine(LOG_SEVERITY severity, string tag, string message, string callerName, int callerLine)
    {
        Thread thread = Thread.CurrentThread;
        string threadName = caps.logThreadNames ? VsThreadManager.GetThreadName(thread) : null;
        string caller = string.IsNullOrEmpty(callerName) ? "" : (callerLine > 0 ? $" ({callerName}:{callerLine})" : $" ({callerName})");
        return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {(char)severity} {thread.ManagedThreadId,4} {(string.IsNullOrEmpty(threadName) ? "" : threadName + " ")}{tag}: {message}{caller}";
    }

    private static void Write(string line)
    {
        if (processing)
        {
            try
            {
                if (queue.Count < kMaxQueuedLines)
                {
                    queue.Add(line);
                }
                else
                {
                    Interlocked.Increment(ref droppedLines);
                }
                return;
            }
            catch (InvalidOperationException)
            {
                // Shutdown completed the queue meanwhile: write the line here.
            }
        }
        WriteLine(line, true);
    }

    private static void WriterThread()
    {
        foreach (string line in queue.GetConsumingEnumerable())
        {
            long dropped = Interlocked.Exchange(ref droppedLines, 0);
            if (dropped > 0)
            {
                WriteLine(FormatLine(LOG_SEVERITY.WARNING, kLogTag, $"{dropped} lines were not logged (queue full)", "", 0), false);
            }
            WriteLine(line, caps.flushEachLine || queue.Count == 0);
        }
    }

    private static void WriteLine(string line, bool flush)
    {
        lock (writeLock)
        {
            if (caps.logToConsole)
            {
                try
                {
                    Console.WriteLine(line);
                }
                catch (Exception)
                {
                    // the console is gone at process exit (Mono closes it before finalizers log)
                }
            }
            if (caps.logToFile && !string.IsNullOrEmpty(caps.logDirectory) && !logFileClosedForGood)
            {
                try
                {
                    if (logFile == null || logFileBytes >= caps.maxLogFileBytes)
                    {
                        OpenNewLogFile();
                    }
                    logFile.WriteLine(line);
                    logFileBytes += Encoding.UTF8.GetByteCount(line) + Environment.NewLine.Length;
                    if (flush)
                    {
                        logFile.Flush();
                    }
                }
                catch (Exception e)
                {
                    // Written to the console only, and the file is tried again with the next line.
                    Console.WriteLine($"{kLogTag}: cannot write the log file in {caps.logDirectory}: {e.Message}");
                    CloseLogFile();
                }
            }
        }
    }

    /// <summary>
    /// Called under writeLock. The file name is the application's name and the time it was opened
    /// (plus _n if that file exists); its first line is the logfileRevision record.
    /// </summary>
    private static void OpenNewLogFile()
    {
        CloseLogFile();
        string directory = NormalizeDirectory(caps.logDirectory);
        Directory.CreateDirectory(directory);
        string baseName = Path.Combine(directory, $"{Path.GetFileNameWithoutExtension(AppDomain.CurrentDomain.FriendlyName)}_{DateTime.Now:yyyyMMdd_HHmmss_fff}");
        string fileName = baseName + ".log";
        for (int n = 1; File.Exists(fileName); n++)
        {
            fileName = $"{baseName}_{n}.log";
        }
        logFile = new StreamWriter(fileName, false, new UTF8Encoding(false));
        logFileBytes = 0;
        string revisionLine = FormatLine(LOG_SEVERITY.METADATA, VsLoggerMetadata.GetLoggerTag(), VsLoggerMetadata.GetRevisionJson(kLogFileRevision), "", 0);
        logFile.WriteLine(revisionLine);
        logFileBytes += Encoding.UTF8.GetByteCount(revisionLine) + Environment.NewLine.Length;
    }

    private static void CloseLogFile()
    {
        try
        {
            logFile?.Dispose();
        }
        catch (Exception)
        {
        }
        logFile = null;
    }

    /// <summary>
    /// Callers build Windows paths (backslashes); on Linux those become separators.
    /// </summary>
    private static string NormalizeDirectory(string directory)
    {
        return Path.DirectorySeparatorChar == '/' ? directory.Replace('\\', '/') : directory;
    }
}
