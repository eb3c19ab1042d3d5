/*
 * Links a remote session's start and stop reports to a background poll of WebRTC metrics. A
 * session opens only after both a WebRTC connection and a cloud connection have arrived, in either
 * order. OpenSession then sends the start report with a first snapshot and starts a thread that
 * refreshes the snapshot every five seconds. CloseSession stops that thread, sends the stop report
 * with the last snapshot and whether either target bitrate changed, and resets all per-session
 * state. GetMetrics reads the shared snapshot under the same lock the thread writes it with.
 */
using static albeBex.ClientDataTypes;
using static VsLogger;
using System;
using System.Threading;

namespace albeBex.Remote
{
    public class MetricsManager
    {
        private const string LOGTAG = "MetricsManager";

        /// <summary>
        /// Timeout for each wait of the poll loop, so a snapshot is taken about every 5000 ms (5 s,
        /// 10 s, ...) while no stop is signalled.
        /// </summary>
        private const int kMillisecondsSecondsBetweenUpdatingStats = 5000;

        /// <summary>
        /// Starts unsignalled; CloseSession sets it to end the poll loop and OpenSession resets it
        /// before each new thread.
        /// </summary>
        private readonly ManualResetEvent getStatsThreadManualResetEvent = new ManualResetEvent(false);
        /// <summary>
        /// Guards mostRecentMetrics between the poll thread and callers on other threads.
        /// </summary>
        private readonly object lockMostRecentMetrics = new object();

        private IWebRtcAPI webRtcAPI;
        private Thread getStatsThread = null;
        private bool isSessionStartingWebRTC = false;
        private bool isSessionStartingCloud = false;
        private bool isAutoConnect = false;
        private bool isReconnect = false;
        private string clientLoginSessionId;
        private WebRtcMetrics mostRecentMetrics;
        /// <summary>
        /// Sticky flags: the poll loop ORs in each change, so one change anywhere in a session
        /// keeps them true until CloseSession reports and clears them.
        /// </summary>
        private bool audioTargetBitrateHasChanged = false;
        private bool videoTargetBitrateHasChanged = false;

        /// <summary>
        /// Hands back the latest snapshot whether or not a session is running; after a close that
        /// is the reset default, and the result is NotConnected.
        /// </summary>
        public EErrorCode GetMetrics(ref WebRtcMetrics metrics)
        {
            lock (lockMostRecentMetrics)
            {
                metrics = mostRecentMetrics;
            }

            if (getStatsThread == null)
                return EErrorCode.NotConnected;

            return EErrorCode.Success;
        }

        public void WebRtcNewConnection(IWebRtcAPI webRtcAPI_)
        {
            // Returns at once when no session is running, so a pending cloud signal survives; if a
            // session was running, it ends it and clears both pending signals.
            CloseSession();

            webRtcAPI = webRtcAPI_;
            isSessionStartingWebRTC = true;

            if (isSessionStartingCloud)
            {
                OpenSession();
            }
        }

        /// <summary>
        /// The start date argument is accepted but not stored.
        /// </summary>
        public void CloudNewConnection(
            bool isAutoConnect_,
            bool isReconnect_,
            string clientLoginSessionId_,
            DateTimeOffset clientStartDateTimeOffset_
        )
        {
            CloseSession();

            isSessionStartingCloud = true;
            isAutoConnect = isAutoConnect_;
            isReconnect = isReconnect_;
            clientLoginSessionId = clientLoginSessionId_;

            if (isSessionStartingWebRTC)
            {
                OpenSession();
            }
        }

        /// <summary>
        /// Clears both pending signals even when no session is running, so a half-arrived pair is
        /// dropped.
        /// </summary>
        public void WebRtcConnectionDropped()
        {
            isSessionStartingWebRTC = false;
            isSessionStartingCloud = false;
            CloseSession();
        }

        private void MetricsThread()
        {
            LogDebug(LOGTAG, "metrics thread starting");
            WebRtcMetrics m = new WebRtcMetrics();

            // WaitOne returns false on timeout, which runs one poll, and true once the event is
            // set, which ends the loop.
            while (!getStatsThreadManualResetEvent.WaitOne(kMillisecondsSecondsBetweenUpdatingStats))
            {
                // A failed poll keeps the previous snapshot.
                if (webRtcAPI.GetMetrics(out m) == EErrorCode.Success)
                {
                    // The comparison uses the old snapshot, so it has to come before the snapshot
                    // is replaced below.
                    audioTargetBitrateHasChanged |= mostRecentMetrics.audioTargetBitrateKbps != m.audioTargetBitrateKbps;
                    videoTargetBitrateHasChanged |= mostRecentMetrics.videoTargetBitrateKbps != m.videoTargetBitrateKbps;
                    lock (lockMostRecentMetrics)
                    {
                        mostRecentMetrics = m;
                    }
                }
            }
            LogDebug(LOGTAG, "metrics thread ending");
        }

        private void OpenSession()
        {
            lock (lockMostRecentMetrics)
            {
                // Seeds the snapshot that the start report carries and that the poll thread
                // compares against first.
                webRtcAPI.GetMetrics(out mostRecentMetrics);
            }

            RemoteSystemMain.cloudManager.cloudAPI.ClientRemoteSessionStarted(
                mostRecentMetrics,
                isAutoConnect,
                isReconnect,
                clientLoginSessionId
            );

            // Both signals are consumed, so the next session needs a fresh WebRTC and cloud
            // signal.
            isSessionStartingWebRTC = false;
            isSessionStartingCloud = false;

            // Reset before the thread starts, so a CloseSession that comes before it runs still stops it.
            getStatsThreadManualResetEvent.Reset();
            getStatsThread = new Thread(new ThreadStart(MetricsThread));
            getStatsThread.Start();
        }

        private void CloseSession()
        {
            if (getStatsThread == null)
            {
                return;
            }

            getStatsThreadManualResetEvent.Set();
            // Waits at most 1000 ms; on timeout it logs and goes on, and the thread reference is
            // dropped anyway.
            if (!getStatsThread.Join(1000))
            {
                LogError(LOGTAG, "timeout waiting for metrics thread to end");
            }
            getStatsThread = null;

            // Sent before the reset below, so the report carries this session's final snapshot and
            // flags.
            RemoteSystemMain.cloudManager.cloudAPI.ClientRemoteSessionStopped(
                mostRecentMetrics,
                videoTargetBitrateHasChanged,
                audioTargetBitrateHasChanged
            );

            isSessionStartingWebRTC = false;
            isSessionStartingCloud = false;

            // Leaves GetMetrics returning a default snapshot until the next OpenSession.
            mostRecentMetrics = new WebRtcMetrics();
            audioTargetBitrateHasChanged = false;
            videoTargetBitrateHasChanged = false;
        }
    }
}
