/*
 * Collects per-client message, video and audio metrics against one stopwatch that starts when the
 * instance is built, so every timestamp and duration it reports is milliseconds since
 * construction. Received audio is passed to the audio metrics with that timestamp, and GetCurrent
 * hands out version, elapsed time and the three metric fields in one call.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace albeBex
{
    public class ClientMessageMetrics
    {
        public int version = 0;

        /// <summary>
        /// Started in its field initializer, so it runs from construction and nothing in this class
        /// resets it.
        /// </summary>
        readonly Stopwatch elapsedTimer = Stopwatch.StartNew();

        public ClientDataTypes.MetricsMessages messageMetrics;

        public ClientDataTypes.MetricsVideo videoMetrics;

        public ClientDataTypes.MetricsAudio audioMetrics;

        public ClientMessageMetrics()
        {
            this.messageMetrics = new ClientDataTypes.MetricsMessages();
            this.videoMetrics = new ClientDataTypes.MetricsVideo();
            this.audioMetrics = new ClientDataTypes.MetricsAudio();
        }

        public long GetElapsedMilliseconds()
        {
            return elapsedTimer.ElapsedMilliseconds;
        }

        public void audioReceived(uint sequenceNumber, ulong bytes)
        {
            audioMetrics.audioReceived(sequenceNumber, bytes, elapsedTimer.ElapsedMilliseconds);
        }

        public void GetCurrent(out int version_, out long duration_,  out ClientDataTypes.MetricsMessages messageMetrics_,  out ClientDataTypes.MetricsVideo videoMetrics_,  out ClientDataTypes.MetricsAudio audioMetrics_)
        {
            version_ = version;
            duration_ = elapsedTimer.ElapsedMilliseconds;
            messageMetrics_ = messageMetrics;
            videoMetrics_ = videoMetrics;
            audioMetrics_ = audioMetrics;
        }
    }
}
