/*
 * Checks an update server on a background thread for a newer build of the running program and, on
 * request, downloads, verifies and launches its installer. Open reads the local settings,
 * normalises the server base address and starts UpdaterThread. That thread polls the channel's
 * package description hourly; when the package version is newer than the running assembly's, it
 * sets isUpdatePending and raises UpdaterUpdateAvailable. UpdateNow then starts UpdateNowThread,
 * which fetches the package again, downloads the installer into the downloads folder, compares its
 * SHA-256 with the package checksum and starts it, reporting each outcome through the same
 * callback. The threads share remoteConfig, isUpdatePending and localConfig, and Close stops
 * polling and clears the open and pending flags.
 */
using System;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net.NetworkInformation;
using albeBex.BaseLibrary;
using albeBex.OS;
using albeBex;
using static albeBex.ClientDataTypes;

/*
 * Version numbers are used to determine if an update is needed. This method is in use since it was found that install timestamps can't be
 * completely trusted
 */
namespace albeBex.Updater
{
    public class UpdaterInterface : IUpdaterAPI
    {
        const string LOGTAG = "Updater";

        private readonly LocalUpdateState localUpdateState = LocalUpdateState.UpdateAutomatically;
        /// <summary>
        /// Set by the polling thread when a newer package is found and cleared by UpdateNowThread
        /// or Close; while it is true the polling thread skips its server checks.
        /// </summary>
        bool isUpdatePending = false;
        /// <summary>
        /// Manual-reset event that stays signalled once set, so the polling thread's wait returns
        /// at once and its loop ends; StartUpdateWorkerThread must reset it before a new thread
        /// starts.
        /// </summary>
        private readonly EventWaitHandle ewhStopThread = new EventWaitHandle(false, EventResetMode.ManualReset);
        /// <summary>
        /// One hour between polls: 1000 ms × 60 × 60 = 3,600,000 ms.
        /// </summary>
        const int UPDATE_CHECK_FREQUENCY_MS = (1000 * 60 * 60);
        private const string defaultRemoteUri = "https://downloads.albebex.example/dl1/";
        private const string defaultMoreInfoUri = "https://www.albebex.example/downloads";
        /// <summary>
        /// After Open this always ends in exactly one slash, so appending a bare file name gives
        /// the full download address.
        /// </summary>
        private string remoteUri = defaultRemoteUri;
        private string moreInfoUri = defaultMoreInfoUri;
        /// <summary>
        /// Version of the entry assembly, or of this assembly when there is no entry assembly; the
        /// package version is compared against it to decide whether an update exists.
        /// </summary>
        private readonly string currentVersion = (System.Reflection.Assembly.GetEntryAssembly() ?? System.Reflection.Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        /// <summary>
        /// The same timeout is used for both the package-description download and the installer
        /// download.
        /// </summary>
        private const int downloadFileTimeoutInMS = 60 * 1000;
        private AppEventDelegate eventCallbackDelegate = null;
        private int callerCallbackId = 0;
        private bool isOpen = false;
        /// <summary>
        /// Replaced in Open by the product's settings read from disk; its product and channel
        /// choose which package description is polled.
        /// </summary>
        private UpdaterLocalConfig localConfig = new UpdaterLocalConfig(EProducts.RemoteDesktop);
        /// <summary>
        /// Last package description fetched from the server; it is null until a check succeeds and
        /// is overwritten by every later check.
        /// </summary>
        private UpdatePackage remoteConfig;
        /// <summary>
        /// Read by UpdateNowThread when it starts the installer; UpdateNow sets it before starting
        /// that thread.
        /// </summary>
        bool fSilentUpdate = true;

        private Thread updaterThread = null;

        #region IUpdater implementation

        void IUpdaterAPI.SetParameters(string json)
        {
        }

        string IUpdaterAPI.GetPackageFilename(EProducts eProduct, UpdateChannel updateChannel, bool fAppendChannel)
        {
            return GetPackageFilenameWorker(eProduct, updateChannel, fAppendChannel);
        }

        private string GetPackageFilenameWorker(EProducts eProduct, UpdateChannel updateChannel, bool fAppendChannel)
        {
            return GetFilenameWithChannel(eProduct, updateChannel, fAppendChannel, "_update", ".txt");
        }

        /// <summary>
        /// Builds the base name, then the prefix, an optional channel suffix and the extension;
        /// with fAppendChannel true and the Beta channel, the update description name is the
        /// product base name followed by "_update_beta.txt". Channel values not listed fall back to
        /// "_release".
        /// </summary>
        private string GetFilenameWithChannel(EProducts eProduct, UpdateChannel updateChannel, bool fAppendChannel, string prependThisStringToChannel, string extension)
        {
            string returnString = GetProductNameBaseFilename(eProduct) + prependThisStringToChannel;

            // When false there is no channel part at all, giving the base name plus "_update.txt".
            if (fAppendChannel)
            {
                switch (updateChannel)
                {
                    case UpdateChannel.Development:
                        returnString += "_dev";
                        break;
                    case UpdateChannel.PreAlpha:
                        returnString += "_prealpha";
                        break;
                    case UpdateChannel.Alpha:
                        returnString += "_alpha";
                        break;
                    case UpdateChannel.SmallBeta:
                        returnString += "_smallbeta";
                        break;
                    case UpdateChannel.Beta:
                        returnString += "_beta";
                        break;
                    case UpdateChannel.Release:
                    default:
                        returnString += "_release";
                        break;
                }
            }

            returnString += extension;
            return returnString;
        }

        /// <summary>
        /// Hashes the whole file with SHA-256 and returns uppercase hex with no separators, 64
        /// characters for the 32-byte digest; bytes 0xAB 0x01 come out of BitConverter as "AB-01"
        /// and become "AB01" after the Replace.
        /// </summary>
        private EErrorCode CalculateChecksumWorker(string filename, out string checksumString)
        {
            checksumString = "";
            try
            {
                // FileShare.ReadWrite lets the file be hashed while another handle still has it
                // open for writing; the read buffer is 1 MB.
                using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024))
                {
                    var alg = new SHA256Managed();
                    var byteHash = alg.ComputeHash(fs);
                    checksumString = BitConverter.ToString(byteHash).Replace("-", String.Empty);
                }
            }
            catch (Exception e)
            {
                // Any failure, such as a missing file or denied access, is reported as
                // IOException, and checksumString stays empty.
                return EErrorCode.IOException;
            }

            return EErrorCode.Success;
        }


        EErrorCode IUpdaterAPI.CalculateChecksum(string filename, out string checksumString)
        {
            return CalculateChecksumWorker(filename, out checksumString);
        }

        //
        // Open - Opens the updater and determines if updates are pending
        // 
        bool IUpdaterAPI.Open(EProducts eProduct_, AppEventDelegate eventCallbackDelegate_, int callerCallbackId_, string serverUrl_, string whatsNewFullUrl_)
        {
            VsLogger.LogDebug(LOGTAG, $"Opening - eProduct: {eProduct_}, callerCallbackId: {callerCallbackId_}, serverUrl_: {serverUrl_}");
            // A second Open without a Close is refused and leaves the running thread and the
            // settings as they were.
            if (isOpen)
            {
                VsLogger.LogWarning(LOGTAG, $"Updater interface was already open");
                return false;
            }

            this.eventCallbackDelegate = eventCallbackDelegate_;
            this.callerCallbackId = callerCallbackId_;
            // Trailing slashes are trimmed and exactly one is added, so a base ending in "dl//"
            // becomes "dl/"; serverUrl_ must not be null here.
            this.remoteUri = serverUrl_.TrimEnd(new char[] { '/' }) + "/";
            // A null or empty what's-new address falls back to the default more-info address.
            this.moreInfoUri = (whatsNewFullUrl_ != null && whatsNewFullUrl_ != "") ? (whatsNewFullUrl_) : (defaultMoreInfoUri);
            // Fresh defaults for this product are passed by ref so the reader can replace them;
            // the read's result is not checked, so the thread runs with whatever the reader leaves
            // in localConfig.
            this.localConfig = new UpdaterLocalConfig(eProduct_);

            ReadConfigWorker(eProduct_, ref localConfig);

            // The thread waits 5 s before its first check, and DownloadConfigInformationToMemory
            // refuses to download while isOpen is still false.
            this.StartUpdateWorkerThread();

            isOpen = true;
            return true;
        }

        private void StartUpdateWorkerThread()
        {
            // Any earlier thread is stopped and joined first, so only one polling thread runs at a
            // time.
            this.StopUpdateWorkerThread(true);
            VsLogger.LogDebug(LOGTAG, $"Starting update worker thread");
            // Needed because the manual-reset event stays set after a stop; without it the new
            // thread's first WaitOne would return true and the thread would exit at once.
            ewhStopThread.Reset();

            updaterThread = new Thread(UpdaterThread);
            updaterThread.Start();
        }

        private void StopUpdateWorkerThread(bool fWait)
        {
            if (updaterThread != null)
            {
                VsLogger.LogDebug(LOGTAG, $"Stopping update worker thread");
                // Wakes the thread's WaitOne; if the thread is in the middle of a server check, it
                // only sees the stop once that check returns, so Join can block until then.
                ewhStopThread.Set();
                if (fWait)
                {
                    updaterThread.Join();
                }
                // With fWait false the reference is dropped without waiting, and the thread still
                // exits at its next wait.
                updaterThread = null;
            }
        }

        //
        // Updater Close - Closes the updater
        // 
        void IUpdaterAPI.Close()
        {
            // Once the thread is joined and the flags are cleared, IsUpdatePending and
            // GetReleaseInformation both return false until the next Open.
            this.StopUpdateWorkerThread(true);
            isOpen = false;
            isUpdatePending = false;
        }

        //
        // Accessor methods
        //
        bool IUpdaterAPI.GetReleaseInformation(out string textReleaseTitle, out string htmlReleaseNotes, out string urlMoreInfo, out string textMinClientVersion, out string updateVersion)
        {
            // Every output is set to an empty string first, so a false return still leaves no out
            // value null.
            textReleaseTitle = "";
            htmlReleaseNotes = "";
            urlMoreInfo = "";
            textMinClientVersion = "";
            updateVersion = "";

            if (isOpen == false)
            {
                return false;
            }

            // remoteConfig stays null until the first successful server check, so this returns
            // false right after Open.
            if (remoteConfig == null)
            {
                return false;
            }

            textReleaseTitle = remoteConfig.GetTitle();
            htmlReleaseNotes = remoteConfig.GetReleaseNotes();
            urlMoreInfo = remoteConfig.GetMoreInfoUrl();
            textMinClientVersion = remoteConfig.GetMinClientVersion();
            updateVersion = remoteConfig.GetVersion();

            // The placeholder token in the notes is replaced with the more-info address, which
            // DownloadConfigInformationToMemory copied from Open's what's-new argument or from the
            // default.
            htmlReleaseNotes = htmlReleaseNotes.Replace("{ALBEBEX_URL_MOREINFORMATION}", urlMoreInfo);
            return true;
        }

        private string BuildUpdateConfigFileName(EProducts eProduct_)
        {
            string pathToSaveUpdateConfig = GetProductDataPath(eProduct_);

            // A null data path makes both ReadConfigWorker and SaveConfig return false without
            // touching disk.
            if (pathToSaveUpdateConfig == null)
            {
                VsLogger.LogError(LOGTAG, $"GetInstallationPath() failed - eProduct: {eProduct_}");
                return null;
            }

            // The settings file is always update.txt inside the product's data folder.
            return Path.Combine(pathToSaveUpdateConfig, "update.txt");
        }

        private bool ReadConfigWorker(EProducts eProduct_, ref UpdaterLocalConfig newConfig)
        {
            string localUpdateConfigFilename = BuildUpdateConfigFileName(eProduct_);

            if (localUpdateConfigFilename == null)
            {
                return false;
            }

            // Parsing is delegated to the shared JSON helper; newConfig is passed by ref so a
            // successful read can replace it.
            return UpdaterLocalConfig.ReadLocalConfig(LOGTAG, localUpdateConfigFilename, ref newConfig);
        }

        bool IUpdaterAPI.ReadConfig(EProducts eProduct_, ref UpdaterLocalConfig config)
        {
            return ReadConfigWorker(eProduct_, ref config);
        }

        bool IUpdaterAPI.SaveConfig(UpdaterLocalConfig config)
        {
            // The file location comes from the config's own product, not from the product passed
            // to Open; the running thread keeps the settings it read in Open.
            string localUpdateConfigFilename = BuildUpdateConfigFileName(config.eProduct);

            if (localUpdateConfigFilename == null)
            {
                return false;
            }

            config.SaveLocalConfig(LOGTAG, localUpdateConfigFilename);

            return true;
        }

        bool IUpdaterAPI.IsUpdatePending()
        {
            return isUpdatePending;
        }

        EErrorCode IUpdaterAPI.UpdateNow(bool fSilent)
        {
            VsLogger.LogDebug(LOGTAG, $"UpdateNow() called");
            // Only allowed after the polling thread has flagged an update; otherwise no thread
            // starts and no callback is raised.
            if (!isUpdatePending)
            {
                VsLogger.LogWarning(LOGTAG, $"UpdateNow() called but no update was available");
                return EErrorCode.UpdaterNoUpdateAvailable;
            }

            this.fSilentUpdate = fSilent;
            // Thread creates a new event when finished
            var thread = new Thread(UpdateNowThread);
            // Callers get RequestQueued at once; the real outcome arrives later through the event
            // callback with UpdaterUpdateNowAPI.
            thread.Start();
            return EErrorCode.RequestQueued;
        }

        /*
         * 1) Download the installer
         *      - during which, show a progress bar in viewer, etc using the notification facility
         *      - verify checksum
         * 2) Run the installer with command-line flags to allow to auto update
         *      
         */
        private void UpdateNowThread()
        {
            VsLogger.LogDebug(LOGTAG, $"UpdateNowThread() thread starting");

            // The server is queried again so remoteConfig describes the newest package; if that
            // package is no longer newer than the running version, the caller gets
            // UpdaterNoUpdateAvailable and isUpdatePending is left unchanged.
            if (!CheckServerForUpdate())
            {
                eventCallbackDelegate?.Invoke(EErrorCode.UpdaterNoUpdateAvailable, ENotificationType.UpdaterUpdateNowAPI, null, callerCallbackId, 0);
                return;
            }
            // Cleared before the download, so the polling thread resumes its hourly checks
            // whatever the outcome of this install.
            isUpdatePending = false;

            // The package's installer name is placed inside the downloads folder; a name that
            // climbs out of it, such as "..\x.exe", yields null.
            string installerLocalFilename = CombineInsideFolder(Win32.GetDownloadsPath(), remoteConfig.GetRemoteInstallFilename());
            if (installerLocalFilename == null)
            {
                VsLogger.LogError(LOGTAG, $"Invalid install filename in update package - remoteFilename: {remoteConfig.GetRemoteInstallFilename()}");
                eventCallbackDelegate?.Invoke(EErrorCode.UpdaterExceptionStartingInstaller, ENotificationType.UpdaterUpdateNowAPI, null, callerCallbackId, 0);
                return;
            }
            VsLogger.LogDebug(LOGTAG, $"Downloading install file and verifying checksum - localFilename: {installerLocalFilename}");
            EErrorCode rc = DownloadInstallerFileAndVerifyChecksum(installerLocalFilename);
            if (rc != EErrorCode.Success)
            {

                VsLogger.LogError(LOGTAG, $"DownloadInstallFileAndVerifyChecksum() failed - rc: {rc}");
                eventCallbackDelegate?.Invoke(rc, ENotificationType.UpdaterUpdateNowAPI, null, callerCallbackId, 0);
                return;
            }

            VsLogger.LogDebug(LOGTAG, $"Running installer - localFilename: {installerLocalFilename}");
            rc = RunInstaller(installerLocalFilename, this.fSilentUpdate);
            if (rc != EErrorCode.Success)
            {
                VsLogger.LogError(LOGTAG, $"RunInstaller() failed - rc: {rc}");
                eventCallbackDelegate?.Invoke(rc, ENotificationType.UpdaterUpdateNowAPI, null, callerCallbackId, 0);
                return;
            }

            VsLogger.LogInformation(LOGTAG, $"RunInstaller() successful");
            // Success here only means the installer process was launched.
            eventCallbackDelegate?.Invoke(rc, ENotificationType.UpdaterUpdateNowAPI, null, callerCallbackId, 0);

        }

        // Combines a file name with a folder; returns null if the result would lie outside that folder
        private static string CombineInsideFolder(string baseFolder, string fileName)
        {
            try
            {
                // Both paths are made absolute, and the result must start with the base plus a
                // separator. With base C:\Dl, "setup.exe" gives C:\Dl\setup.exe and passes, while
                // "..\setup.exe" gives C:\setup.exe and returns null; a null or empty base is
                // treated as the current directory.
                string fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
                string fullPath = Path.GetFullPath(Path.Combine(fullBase, fileName));
                // The trailing separator stops a sibling folder such as C:\Dl2 from matching the
                // prefix C:\Dl.
                string prefix = fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()) ? fullBase : fullBase + Path.DirectorySeparatorChar;
                if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                // Returns the caller's base as given combined with the name, not the absolute form
                // that was checked above.
                return Path.Combine(baseFolder ?? "", fileName);
            }
            catch (Exception)
            {
                // Invalid path characters and other path errors also yield null.
                return null;
            }
        }

        private bool DownloadConfigInformationToMemory(String remoteFilename)
        {
            // Nothing is downloaded while closed, so a check that runs after Close returns false.
            if (isOpen == false)
            {
                return false;
            }

            String targetFile = remoteUri + remoteFilename;
            EErrorCode errorCode;
            string jsonDownloadString;
            errorCode = Helpers.DownloadToString(targetFile, downloadFileTimeoutInMS, out jsonDownloadString, null);

            if (errorCode != EErrorCode.Success)
            {
                VsLogger.LogError(LOGTAG, $"Download config file failed - filename: {targetFile}, timeout: {downloadFileTimeoutInMS}, rc: {errorCode}");
                return false;
            }

            // An empty body counts as failure and leaves remoteConfig unchanged.
            if ((jsonDownloadString == null) || (jsonDownloadString.Length == 0))
            {
                return false;
            }

            VsLogger.LogDebug(LOGTAG, $"Downloaded config file - filename: {targetFile}");

            // The field is assigned directly, so if the helper yields null, remoteConfig becomes
            // null and GetReleaseInformation then returns false.
            Helpers.JsonToObject<UpdatePackage>(jsonDownloadString, out remoteConfig);


            if (remoteConfig == null)
            {
                VsLogger.LogError(LOGTAG, $"Deserializing remote config file failed - filename: {targetFile}");
                return false;
            }

            // Stores Open's more-info address on the package so GetReleaseInformation can hand it
            // out and substitute it into the notes.
            remoteConfig.SetMoreInfoUrl(moreInfoUri);

            return true;
        }

        /// <summary>
        /// The parameter named currentVersion hides the field, so the caller's two strings are
        /// compared, giving 1 when remoteVersion is newer.
        /// </summary>
        int IUpdaterAPI.CompareVersions(string currentVersion, string remoteVersion)
        {
            return CompareVersionsWorker(currentVersion, remoteVersion);
        }
        // -1 Less, 1 greater, 0 equal
        private int CompareVersionsWorker(string vCurrentVersion, string vPackageVersion)
        {
            string[] current = vCurrentVersion.Split(new char[] { '.' }, 4);
            string[] package = vPackageVersion.Split(new char[] { '.' }, 4);

            double pMajor = double.Parse(package[0]);
            double pMinor = double.Parse(package[1]);
            double pBuild = double.Parse(package[2]);
            double pRevision = double.Parse(package[3]);

            double cMajor = double.Parse(current[0]);
            double cMinor = double.Parse(current[1]);
            double cBuild = double.Parse(current[2]);
            double cRevision = double.Parse(current[3]);

            if (pMajor > cMajor)
            {
                return 1;
            }
            else if (pMajor == cMajor)
            {
                if (pMinor > cMinor)
                {
                    return 1;
                }
                else if (pMinor == cMinor)
                {
                    if (pBuild > cBuild)
                    {
                        return 1;
                    }
                    else if (pBuild == cBuild)
                    {
                        if (pRevision > cRevision)
                        {
                            return 1;
                        }
                        else if (pRevision == cRevision)
                        {
                            return 0;
                        }
                    }
                }
            }

            return -1;
        }

        private bool CheckServerForUpdate()
        {
            bool fNewUpdateAvailable;
            // Fetches the description for the configured product and channel, for example the
            // product base name plus "_update_release.txt" on the release channel.
            if (DownloadConfigInformationToMemory(GetPackageFilenameWorker(localConfig.eProduct, localConfig.updateChannel, true)))
            {
                try
                {
                    VsLogger.LogDebug(LOGTAG, $"CheckingForUpdate - Current Version: {currentVersion}, Update Package Version: {remoteConfig.GetVersion()}");
                    // Only a strictly newer package counts as an update; an equal or older one
                    // gives false.
                    fNewUpdateAvailable = (CompareVersionsWorker(currentVersion, remoteConfig.GetVersion()) > 0);
                }
                catch
                {
                    // Malformed version strings throw in CompareVersionsWorker and are treated as
                    // no update.
                    VsLogger.LogError(LOGTAG, $"Exception processing version: Current: {currentVersion}, Package: {remoteConfig.GetVersion()}");
                    fNewUpdateAvailable = false;
                }
            }
            else
            {
                return false;
            }
            return fNewUpdateAvailable;
        }

        #endregion IUpdater implementation

        /// <summary>
        /// Passed to the installer download; each call forwards the byte counts to the caller as an
        /// UpdaterProgressNotification with Success.
        /// </summary>
        private void HttpProgressCallback(long currentBytesRead, long totalBytesToRead)
        {
            ProgressInformation progressInformation = new ProgressInformation(currentBytesRead, totalBytesToRead);
            eventCallbackDelegate?.Invoke(EErrorCode.Success, ENotificationType.UpdaterProgressNotification, progressInformation, callerCallbackId, 0);
        }

        private EErrorCode DownloadInstallerFileAndVerifyChecksum(string localFilename)
        {
            // Uses the same base-plus-name scheme as the description download.
            string remoteFileToDownload = this.remoteUri + remoteConfig.GetRemoteInstallFilename();
            VsLogger.LogDebug(LOGTAG, $"Downloading Installer File: localFilename: {localFilename}, remoteFilename: {remoteFileToDownload}");

            EErrorCode errorCode = Helpers.DownloadToFile(this.remoteUri + remoteConfig.GetRemoteInstallFilename(), downloadFileTimeoutInMS, localFilename, HttpProgressCallback);
            if (errorCode != EErrorCode.Success)
            {
                VsLogger.LogError(LOGTAG, $"Downloading remote file failed - remoteFilename: {remoteFileToDownload}, timeout: {downloadFileTimeoutInMS}, rc: {errorCode}");
                return errorCode;
            }

            string downloadedChecksum;

            // Verify Checksum
            errorCode = CalculateChecksumWorker(localFilename, out downloadedChecksum);
            if (errorCode != EErrorCode.Success)
            {
                VsLogger.LogError(LOGTAG, $"Calculate checksum failed - localFilename: {localFilename}, rc: {errorCode}");
                return errorCode;
            }

            // Hex case is ignored, so a lowercase checksum in the package matches the uppercase
            // value from CalculateChecksumWorker; on a mismatch the installer is not run.
            if (!string.Equals(remoteConfig.GetChecksum(), downloadedChecksum, StringComparison.OrdinalIgnoreCase))
            {
                VsLogger.LogError(LOGTAG, $"Checksum compare failed - localFilename: {localFilename}");
                return EErrorCode.UpdaterChecksumMismatch;
            }

            VsLogger.LogInformation(LOGTAG, $"Installer file downloaded and verified - remoteFilename: {remoteFileToDownload}");
            return EErrorCode.Success;
        }
        private EErrorCode RunInstaller(string localFilename, bool fSilent)
        {
            // Silent mode adds a log-file flag and a very-silent flag and hides the window; both
            // modes pass the close-applications flag.
            var arguments = fSilent ? "/CLOSEAPPLICATIONS /LOG=installLog.txt /VERYSILENT" : "/CLOSEAPPLICATIONS";
            var wStyle = fSilent ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

            VsLogger.LogInformation(LOGTAG, $"running installer - localFilename: {localFilename}, arguments: {arguments}");

            // With UseShellExecute false the downloaded file is started directly as an executable,
            // with the current directory as its working directory.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = localFilename,
                WorkingDirectory = Directory.GetCurrentDirectory(),
                Arguments = arguments,
                WindowStyle = wStyle,
                UseShellExecute = false
            };

            try
            {
                // The process is not waited on, so the install itself may still fail after Success
                // is returned.
                Process.Start(startInfo);
            }
            catch (Exception e)
            {
                VsLogger.LogError(LOGTAG, $"Exception caught starting installer: localFilename: {localFilename}, exception: {e.ToString()}");
                return EErrorCode.UpdaterExceptionStartingInstaller;
            }
            return EErrorCode.Success;
        }

        //  UpdaterThread - Downloads and checks for updates
        private void UpdaterThread()
        {
            // The first check runs 5 s after the thread starts, and after any check the wait
            // becomes one hour.
            int nextCheckTimespanInMS = 5000;
            while (true)
            {
                try
                {
                    // WaitOne returns true only when the stop event is set, which ends the loop; a
                    // timeout falls through to the check.
                    if (ewhStopThread.WaitOne(nextCheckTimespanInMS, false))
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    VsLogger.LogError(LOGTAG, String.Format("Exception on UpdateThread() waithandle - exception: {0}", e));
                    break;
                }

                // The settings read in Open decide whether polling happens at all; with
                // DoNotUpdateOrCheck the loop keeps waking at the 5 s interval without contacting
                // the server.
                if (localConfig.localUpdateState != LocalUpdateState.DoNotUpdateOrCheck)
                {
                    //
                    // Update Pending will be cleared when all the downloads are done and the installer manager has triggered a prompt
                    //
                    if (!isUpdatePending)
                    {
                        //
                        // Only download once an hour
                        //

                        nextCheckTimespanInMS = UPDATE_CHECK_FREQUENCY_MS; 
                        // A failed download or parse returns false and is retried after the hour.
                        if (CheckServerForUpdate())
                        {
                            VsLogger.LogInformation(LOGTAG, $"Update found on server - Package Version: {remoteConfig.GetVersion()}");

                            //
                            // Tell the user an update is found
                            //
                            isUpdatePending = true;
                            // Raised once per update found, because isUpdatePending then
                            // suppresses further checks until UpdateNowThread or Close clears it.
                            this.eventCallbackDelegate?.Invoke(EErrorCode.Success, ENotificationType.UpdaterUpdateAvailable, null, this.callerCallbackId, 0);


                        }
                    }
                }
            }

        }
    }


}
