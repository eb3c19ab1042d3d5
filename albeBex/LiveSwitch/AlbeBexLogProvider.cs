/*
 * Forwards LiveSwitch library log events to VsLogger under one tag, mapping library levels to
 * VsLogger severities and scrubbing GUID-shaped and email-shaped text from every message first.
 * Events that carry an exception go to ERROR, with one noisy socket message limited to one entry
 * per second.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using FM.LiveSwitch;

namespace albeBex.LiveSwitch
{
    public class AlbeBexLogProvider : LogProvider
    {
        private const string kLogTag = "LiveSwitch";
        
        private const bool fLogToUnityConsole = false;
        /// <summary>
        /// Starts at MinValue so the first matching socket error is always logged; each logged one
        /// moves it one second past the current UTC time.
        /// </summary>
        private DateTimeOffset timeNextAllowedToLogNonBlockingSocketOperationError = DateTimeOffset.MinValue;

        public AlbeBexLogProvider(LogLevel logLevel)
        {
            this.Level = logLevel;
        }

        protected override void DoLog(LogEvent logEvent)
        {
            if (logEvent == null)
            {
                return;
            }

            var scope = logEvent.Scope;

            if (logEvent.Exception != null)
            {
                bool shouldLog = true;
                // Only exceptions with this phrase are throttled: one at t=0 is logged and sets
                // the gate to t=1s, one at t=0.5s is dropped, one at t=1.2s is logged again.
                if (!string.IsNullOrEmpty(logEvent.Message) && logEvent.Message.Contains("non-blocking socket operation could not be completed immediately"))
                {
                    // Check if we recently logged this type of error since we can have a lot of "non-blocking socket operation could not be completed immediately" errors (but no underlying issue)
                    if (timeNextAllowedToLogNonBlockingSocketOperationError < DateTimeOffset.UtcNow)
                    {
                        shouldLog = true;
                        timeNextAllowedToLogNonBlockingSocketOperationError = DateTimeOffset.UtcNow.AddSeconds(1.0);
                    }
                    else
                    {
                        shouldLog = false;
                    }
                }

                if (shouldLog)
                {
                    var fullErrorMessage = $"Exception: {logEvent.Message}\r\n{(logEvent.Exception == null ? "*** Exception Parameter was null ***" : logEvent.Exception.ToString())}";
                    VsLogger.LogEvent(ClientDataTypes.LOG_SEVERITY.ERROR, kLogTag, FilterOutEmailAndGuid(fullErrorMessage), scope, 0, null, null, false, null);
                }
            }
            else
            {
                // Without an exception, Warn maps to WARNING, Error and Fatal to ERROR, and every
                // other level, Info and Debug included, to DEBUG.
                switch (logEvent.Level)
                {
                    case LogLevel.Warn:
                        VsLogger.LogEvent(ClientDataTypes.LOG_SEVERITY.WARNING, kLogTag, FilterOutEmailAndGuid(logEvent.Message), scope, 0, null, null, false, null); break;

                    case LogLevel.Error:
                    case LogLevel.Fatal: 
                        VsLogger.LogEvent(ClientDataTypes.LOG_SEVERITY.ERROR, kLogTag, FilterOutEmailAndGuid(logEvent.Message), scope, 0, null, null, false, null); break;

                    case LogLevel.Verbose: 
                    case LogLevel.None:
                    default:
                        VsLogger.LogEvent(ClientDataTypes.LOG_SEVERITY.DEBUG, kLogTag, FilterOutEmailAndGuid(logEvent.Message), scope, 0, null, null, false, null); break;
                }
            }
        }

        private static string FilterOutEmailAndGuid(string stringToFilter)
        {
            try
            {
                if (!string.IsNullOrEmpty(stringToFilter))
                {
                    stringToFilter = Regex.Replace(stringToFilter, @"[0-9a-fA-F]{8}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{4}\-[0-9a-fA-F]{12}", "CHANNEL_ID");
                    stringToFilter = Regex.Replace(stringToFilter, @"[^@\s]+@[^@\s]+\.[^@\s]+", "USER_ID");
                }
                return stringToFilter;
            }
            catch (Exception e)
            {
                // The text is returned as far as it got, so a throw in the second pattern still
                // leaves GUIDs replaced.
                VsLogger.LogErrorException(kLogTag, $"Could not run Regex.Replace", e);
                return stringToFilter;
            }
        }
    }
}
