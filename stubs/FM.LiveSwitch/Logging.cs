// Stand-in for the LiveSwitch SDK (FM.LiveSwitch), which can't be had here: its logging hooks.
using System;
using System.Collections.Generic;

namespace FM.LiveSwitch
{
    public enum LogLevel { Verbose, Debug, Info, Warn, Error, Fatal, None }

    public class LogEvent
    {
        internal LogEvent(LogLevel level, string message, Exception exception, string scope)
        {
            Level = level; Message = message; Exception = exception; Scope = scope;
        }

        public LogLevel Level { get; }
        public string Message { get; }
        public Exception Exception { get; }
        public string Scope { get; }
    }

    public abstract class LogProvider
    {
        protected LogProvider() { }

        public LogLevel Level { get; set; } = LogLevel.Info;

        protected abstract void DoLog(LogEvent logEvent);

        internal void Write(LogEvent logEvent)
        {
            if (Level != LogLevel.None && logEvent.Level >= Level) DoLog(logEvent);
        }
    }

    public static class Log
    {
        private static readonly List<LogProvider> providers = new List<LogProvider>();

        public static LogLevel DefaultLogLevel { get; set; } = LogLevel.Info;

        public static void RegisterProvider(LogProvider provider)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            lock (providers) providers.Add(provider);
        }

        internal static void Write(LogLevel level, string message, Exception exception = null)
        {
            if (DefaultLogLevel == LogLevel.None || level < DefaultLogLevel) return;
            LogProvider[] all;
            lock (providers) all = providers.ToArray();
            var logEvent = new LogEvent(level, message, exception, "FM.LiveSwitch");
            foreach (var provider in all)
            {
                try { provider.Write(logEvent); } catch { /* a failing provider must not break the caller */ }
            }
        }

        /// <summary>Runs an application callback; what it throws is logged, not passed on.</summary>
        internal static void Guard(string what, Action action)
        {
            try { action(); }
            catch (Exception exception) { Write(LogLevel.Error, what + " handler threw.", exception); }
        }
    }
}
