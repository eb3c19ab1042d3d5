/*
 * Declares the updater contract. Open starts background checking for one product against a server,
 * and IsUpdatePending and GetReleaseInformation report what a check found. UpdateNow downloads and
 * launches the installer and reports the outcome through the event callback given to Open. Close
 * stops the checking.
 */
using static albeBex.ClientDataTypes;
using albeBex;

namespace albeBex
{
    public interface IUpdaterAPI
    {
        void SetParameters(string json);
        string GetPackageFilename(EProducts eProduct, UpdateChannel updateChannel, bool fAppendChannel);
        EErrorCode CalculateChecksum(string filename, out string checksum);
        bool Open(EProducts eProductName, AppEventDelegate eventCallbackDelegate, int callerCallbackId, string serverUrl, string whatsNewFullUrl);
        void Close();
        bool GetReleaseInformation(out string textReleaseTitle, out string htmlReleaseNotes, out string urlMoreInfo, out string textMinClientVersion, out string updateVersion);
        /// <summary>
        /// Returns 1 when v2 is newer than v1, 0 when they are equal and -1 when v1 is newer,
        /// comparing four dot-separated numeric parts.
        /// </summary>
        int CompareVersions(string v1, string v2);
        bool IsUpdatePending();
        EErrorCode UpdateNow(bool updateSilently);
        
        bool ReadConfig(EProducts eProduct_, ref albeBex.Updater.UpdaterLocalConfig config);
        bool SaveConfig(albeBex.Updater.UpdaterLocalConfig config);
    }
}
