/*
 * Keeps two lists of launchable applications, regular ones from native enumeration and Windows
 * Store ones, and gives each a numeric appGuid from the nextGuid counter. Update starts one
 * background pass at a time. Under _myApplicationsLock, that pass asks native code to refresh,
 * collects unseen applications through a callback, loads their icons and reports each once through
 * the notification delegate. It then gathers store applications through StoreApplications and
 * reports them the same way. The cancellation token given to Update is checked between stages and
 * inside every loop and callback. GetApplicationStartInformation maps an appGuid back to a file
 * name and arguments, and GetDebugHtml renders both lists as tables.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Net;

using albeBex.BaseLibrary;
using System.Threading;
using static albeBex.ClientDataTypes;

using System.Reflection;
using System.Drawing.Imaging;
using System.Collections.Concurrent;

using System.Linq;

namespace albeBex.Platform
{
    /// <summary>
    /// One enumerated application; MyEnumApplicationsCallback fills the text and link fields, and
    /// LoadIcon fills the icon fields later.
    /// </summary>
    public class VApplication
    {
        // VAppMarket Management
        public bool fSentToClient = false;

        /// <summary>
        /// Unique within this manager, taken from nextGuid when the entry is first seen.
        /// </summary>
        public uint appGuid;
        public string fileName;
        public string baseModuleName;
        public string description;
        public string source;
        // Link Specific
        public bool isLink;
        public string linkPath;
        public string linkArguments;
        public string linkDescription;
        public int linkIconIndex;
        public string linkIconPath;
        public string linkWorkingDirectory;
        /// <summary>
        /// The appGuid of an earlier entry with the same description, link path, link arguments and
        /// link description, or uint.MaxValue when there is none.
        /// </summary>
        public uint duplicateAppGuid;

        // Icon
        public EImageEncoding iconEncoding;
        public int iconWidth;
        public int iconHeight;
        /// <summary>
        /// Null until LoadIcon succeeds; holds PNG bytes on a remote server and raw native bytes
        /// otherwise, as iconEncoding records.
        /// </summary>
        public byte[] icon;
    }

    public class VLaunchableApplicationsManagement
    {
        private const string LOGTAG = "PAPI-Launchables";

        private readonly bool isOnRemoteServer;

        /// <summary>
        /// Set by Update and cleared in the worker's finally block; while it is true, further
        /// Update calls return without starting a pass.
        /// </summary>
        private bool fUpdatingApplications = false;
        private Thread updateApplicationThread = null;

        /// <summary>
        /// Null until the first Update; the send, icon and callback methods read it and so may run
        /// only after Update.
        /// </summary>
        CancellationTokenSource cancellationToken;

        // The path to the helper scrifp to query Windows Store Apps
        private string storeHelperScriptPath = Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "WindowsStoreHelper\\GetStoreApplications.ps1");
        // ENABLE_STORE_APPLICATIONS
        private bool enableStoreApplications = true;                                                                                            



        /// <summary>
        /// Entries are only ever added here; repeat passes skip ones already present.
        /// </summary>
        private List<VApplication> myApplications = new List<VApplication>();
        /// <summary>
        /// Guards myApplications during the update pass, the debug rendering and the
        /// start-information lookup.
        /// </summary>
        protected readonly object _myApplicationsLock = new object();

        /// <summary>
        /// Null until the first Update; AddStoreApplication checks it and leaves the item unsent
        /// when no delegate exists yet.
        /// </summary>
        NotifyPlatformManagerDelegate notifyDelegate = null;

        public StoreApplications storeApplications = new StoreApplications();

        // To be initialized to be higher than the path launcher tool guids
        uint nextGuid = 0xfff00000;

        // List of each Windows Store Application
        List<VStoreApplication> myStoreApplications = new List<VStoreApplication>();

        /// <summary>
        /// On a remote server the script check is skipped and store applications stay enabled;
        /// elsewhere a missing helper script turns them off for the life of the object.
        /// </summary>
        public VLaunchableApplicationsManagement(bool isOnRemoteServer_)
        {
            isOnRemoteServer = isOnRemoteServer_;

            enableStoreApplications = true;

            // If not on a remote server (i.e. on a main client), then store applications requires a helper script to fetch application...
            if (!isOnRemoteServer && !File.Exists(storeHelperScriptPath))
            {
                enableStoreApplications = false;
                VsLogger.LogError(LOGTAG, string.Format("The WindowStoreHelper script is not installed.  It should be at: {0}",storeHelperScriptPath));
            }
        }

        /// <summary>
        /// Holds the lock so the regular list cannot change mid-render; every text field is
        /// HTML-encoded before insertion.
        /// </summary>
        public string GetDebugHtml()
        {
            lock (_myApplicationsLock)
            {
                string html = "<div id=\"application-launchable\" style=\"background-color:Bisque\">";
                html += "<h3>Launchable Applications</h3>";

                html += string.Format("nextGuid: 0x{0:X}", nextGuid);

                html += string.Format("<br>Regular Applications Count: {0}",myApplications.Count);

                html += "<table style=\"width:100%\">";
                html += "<tr><th>fSentToClient</th><th>appGuid</th><th>fileName</th><th>baseModuleName</th><th>description</th><th>source</th><th>isLink</th><th>linkPath</th><th>linkArguments</th><th>linkDescription</th><th>linkIconIndex</th><th>linkIconPath</th><th>linkWorkingDirectory</th><th>icon dimensions</th><th>icon bytes</th></tr>";

                foreach (VApplication application in myApplications)
                {
                    // appGuid is shown in hex and decimal, so the first assigned guid reads
                    // 0xFFF00000 (4293918720); the icon column shows "Null" or the byte count.
                    html += string.Format("<tr><td>{0}</td><td>0x{1:X} ({1})</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</td><td>{7}</td><td>{8}</td><td>{9}</td><td>{10}</td><td>{11}</td><td>{12}</td><td>{13}x{14}</td><td>{15}</td></tr>",
                        application.fSentToClient, application.appGuid, WebUtility.HtmlEncode(application.fileName), WebUtility.HtmlEncode(application.baseModuleName), WebUtility.HtmlEncode(application.description), WebUtility.HtmlEncode(application.source),
                        application.isLink, WebUtility.HtmlEncode(application.linkPath), WebUtility.HtmlEncode(application.linkArguments), WebUtility.HtmlEncode(application.linkDescription), application.linkIconIndex, WebUtility.HtmlEncode(application.linkIconPath), WebUtility.HtmlEncode(application.linkWorkingDirectory),
                        application.iconWidth, application.iconHeight, application.icon==null ? "Null" : application.icon.Length.ToString()
                        );
                }

                html += "</tr></table>";

                html += "<br>";

                html += string.Format("<br>Store Applications Count: {0}", myStoreApplications.Count);

                html += "<table style=\"width:100%\">";
                html += "<tr><th>fSentToClient</th><th>appGuid</th><th>fileName</th><th>description</th><th>source</th><th>icon dimensions</th><th>icon bytes</th></tr>";

                // Store rows show appGuid in decimal only.
                foreach (VStoreApplication application in myStoreApplications)
                {
                    html += string.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}x{6}</td><td>{7}</td></tr>",
                        application.fSentToClient,application.appGuid,WebUtility.HtmlEncode(application.fileName),WebUtility.HtmlEncode(application.description), WebUtility.HtmlEncode(application.source),
                        application.iconWidth, application.iconHeight, application.icon==null ? "Null" : application.icon.Length.ToString()
                        );
                }

                html += "</tr></table>";

                html += "</div>";

                return html;
            }
        }

       

        /// <summary>
        /// Runs on the update thread while it holds _myApplicationsLock. Entries left unsent by a
        /// cancelled pass keep fSentToClient false and go out on the next Update.
        /// </summary>
        private void SendNotifyForEachLaunchableApplication()
        {
            VsLogger.LogDebug(LOGTAG, "SendNotifyForEachLaunchableApplication()");

            // To Send (signaled once stable or errored-out)
            int sentCount = 0;

            foreach (VApplication application in myApplications)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    VsLogger.LogDebug(LOGTAG, "SendNotifyForEachLaunchableApplication() Cancellation token set - returning");
                    return;
                }

                if (application.fSentToClient == false)
                {
                    // Decrease the amount of time we spend processing notifications on startup
                    if (sentCount++ % 50 == 0) Thread.Sleep(100);

                    // Marked before the call so a later pass skips this entry.
                    application.fSentToClient = true;
                    int iconSize = application.icon != null ? application.icon.Length : 0;
                    notifyDelegate(ENotificationType.AppLaunchableEvent, EErrorCode.Success, new AppLaunchableEvent(application.appGuid, application.description, application.duplicateAppGuid, application.source, application.fileName, application.linkArguments, application.iconEncoding, application.iconWidth, application.iconHeight,iconSize,application.icon), 0);
                }
            }

            VsLogger.LogDebug(LOGTAG, string.Format("SendNotifyForEachLaunchableApplication() complete.  sentCount: {0}", sentCount));
        }

        /// <summary>
        /// The regular list is searched first. A link returns its fileName with linkArguments, and
        /// any other entry returns fileName with empty parameters. After that the store list is
        /// searched by appGuid. On false, both ref arguments are left as they were.
        /// </summary>
        public bool GetApplicationStartInformation(uint appGuid, ref string launchFilename, ref string launchParameters)
        {
            lock (_myApplicationsLock)
            {
                foreach (VApplication application in myApplications)
                {
                    if (application.appGuid == appGuid)
                    {
                        if (application.isLink)
                        {
                            launchFilename = application.fileName;
                            launchParameters = application.linkArguments;
                        }
                        else
                        {
                            launchFilename = application.fileName;
                            launchParameters = "";
                        }
                        return true;
                    }
                }

                // Didn't find this guid in the normal list, now check in the store list
                VStoreApplication storeApplication = FindApplicationInStoreListByAppGuid(appGuid);
                if (storeApplication != null)
                {
                    launchFilename = storeApplication.fileName;
                    launchParameters = storeApplication.arguments;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// An application is identified by fileName plus source; the lock is re-entrant, so this
        /// can be called from code that already holds it.
        /// </summary>
        private VApplication FindApplication(string filename, string source)
        {
            lock (_myApplicationsLock)
            {
                foreach (VApplication item in myApplications)
                {
                    if (item.fileName == filename && item.source == source)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first match, so every duplicate points at the earliest matching entry.
        /// </summary>
        private VApplication FindDuplicate(string description, string linkPath, string linkArguments, string linkDescription)
        {
            lock (_myApplicationsLock)
            {
                foreach (VApplication item in myApplications)
                {
                    if (item.description == description && item.linkPath == linkPath && item.linkArguments == linkArguments && item.linkDescription == linkDescription)
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        // Retrieves and loads the icon (caches within the application object)
        private void LoadIconsForNewlyFoundApplications()
        {
            VsLogger.LogDebug(LOGTAG, "LoadIconsForNewlyFoundApplications()");

            // Only entries whose icon is still null are loaded, so an icon that failed to load is
            // retried on every update pass.
            foreach (VApplication application in myApplications)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    VsLogger.LogDebug(LOGTAG, "LoadIconsForNewlyFoundApplications() Cancellation token set - returning");
                    return;
                }

                if (application.icon == null)
                {
                    LoadIcon(application);
                }
            }
        }

        /// <summary>
        /// Retrieves and loads the icon of the application's file (caches it within the application object).
        /// </summary>
        internal void LoadIcon(VApplication application)
        {
            // Cleared first so any failure below leaves the icon null.
            application.icon = null;
            IntPtr pinnedByteBuffer = IntPtr.Zero;

            try
            {
                int width, height, allocatedBytes;

                // Native code returns a buffer with its size and pixel dimensions; IntPtr.Zero
                // means no icon was produced.
                pinnedByteBuffer = AlbeBexDLL.GetIconByteBufferFromFilepath(application.fileName, out width, out height, out allocatedBytes);

                if (pinnedByteBuffer != IntPtr.Zero)
                {
                    application.iconWidth = width;
                    application.iconHeight = height;

                    // On a remote server the raw pixels are re-encoded as PNG; locally, the native
                    // bytes are copied as they are.
                    if (isOnRemoteServer)
                    {
                        application.icon = Helpers.FormatRawImageData(width, height, allocatedBytes, pinnedByteBuffer, ImageFormat.Png);
                        application.iconEncoding = EImageEncoding.PNG;
                    }
                    else
                    {
                        application.icon = new byte[allocatedBytes];
                        Marshal.Copy(pinnedByteBuffer, application.icon, 0, allocatedBytes);
                        application.iconEncoding = EImageEncoding.RAW;
                    }
                }
                else
                {
                    VsLogger.LogWarning(LOGTAG, string.Format("LoadIconsForNewlyFoundApplications() Error getting an icon buffer for fileName: {0}", application.fileName));
                }
            }
            catch (Exception e)
            {
                VsLogger.LogError(LOGTAG, "LoadIconsForNewlyFoundApplications() Error generating icon buffer due to exception: " + e.Message);
            }
            finally
            {
                // Runs on every path, including an exception or a zero pointer, and hands the
                // buffer back to native code.
                AlbeBexDLL.GetIconByteBufferFromFilepathFreeMemory(pinnedByteBuffer);
            }
        }
        /// <summary>
        /// All calls in this class pass requestId 0 and leave fLogEvent at its default.
        /// </summary>
        public delegate void NotifyPlatformManagerDelegate(ENotificationType notifyType, EErrorCode errorCode, object eventSpecificObject, int requestId, bool fLogEvent = false);
        /// <summary>
        /// Returns at once if a pass is already running; otherwise it stores the delegate and token
        /// that the thread and callbacks read, then starts the worker.
        /// </summary>
        public void Update(NotifyPlatformManagerDelegate notifyDelegate_, CancellationTokenSource cancellationToken_)
        {
            VsLogger.LogDebug(LOGTAG, "Update()");

            if (fUpdatingApplications == true) return;

            fUpdatingApplications = true;

            notifyDelegate = notifyDelegate_;

            cancellationToken = cancellationToken_;
            updateApplicationThread = new Thread(() => UpdateApplicationsThread());
            updateApplicationThread.Start();

        }


        private void UpdateApplicationsThread()
        {
            using (new VsThreadInstance("UpdateAppsThread", "Thread that handles reading launchable applications"))
            {
                VsLogger.LogDebug(LOGTAG, "LaunchableApplications-UpdateApplicationsThread()");

                try
                {
                    lock (_myApplicationsLock)
                    {
                        // Native code polls MyCheckForCancellationCallback during the refresh; a
                        // result of 0 ends the pass before any enumeration.
                        if (AlbeBexDLL.vUpdateApplications(MyCheckForCancellationCallback) == 0)
                        {
                            VsLogger.LogDebug(LOGTAG, "UpdateApplicationsThread() returned 0 - returning");
                            return;
                        }

                        if (cancellationToken.IsCancellationRequested)
                        {
                            VsLogger.LogDebug(LOGTAG, "UpdateApplicationsThread() Cancellation token set (1) - returning");
                            return;
                        }

                        VsLogger.LogDebug(LOGTAG, "AlbeBexDLL.vEnumApplications()");
                        // Calls MyEnumApplicationsCallback once per application on this thread
                        // while the lock is held.
                        AlbeBexDLL.vEnumApplications(MyEnumApplicationsCallback);

                        if (cancellationToken.IsCancellationRequested)
                        {
                            VsLogger.LogDebug(LOGTAG, "UpdateApplicationsThread() Cancellation token set (2) - returning");
                            return;
                        }

                        // Icons are loaded before notifications so each event carries icon data.
                        LoadIconsForNewlyFoundApplications();

                        if (cancellationToken.IsCancellationRequested)
                        {
                            VsLogger.LogDebug(LOGTAG, "UpdateApplicationsThread() Cancellation token set (3) - returning");
                            return;
                        }

                        VsLogger.LogDebug(LOGTAG, string.Format("LaunchableApplications-Update() - applications: {0}", myApplications.Count()));
                        SendNotifyForEachLaunchableApplication();
                    }

                    // The store phase runs outside the lock.
                    if (enableStoreApplications)
                    {
                        // nextGuid goes in by ref, so store guids continue the same sequence; each
                        // store item found reaches EnumStoreAppCallback.
                        storeApplications.UpdateWindowsStoreApplications(ref nextGuid, cancellationToken, EnumStoreAppCallback);

                        if (cancellationToken.IsCancellationRequested)
                        {
                            VsLogger.LogDebug(LOGTAG, "UpdateApplicationsThread() Cancellation token set (4) - returning");
                            return;
                        }

                        VsLogger.LogDebug(LOGTAG, string.Format("LaunchableApplications-Update() - store applications: {0}", myStoreApplications.Count()));

                        SendNotifyForEachStoreApp();

                        // Update Icons for each running store app
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            AlbeBexDLL.updateIconsForAllRunningStoreApps();
                        }
                    }
                }
                catch (Exception e)
                {
                    VsLogger.LogError(LOGTAG, string.Format("LaunchableApplications-UpdateApplicationsThread - Exception caught: {0}", e.ToString()));
                }

                finally
                {
                    // Runs after every early return, cancellation or exception, so a later Update
                    // can start a new pass.
                    fUpdatingApplications = false;
                }
            }
        }


        /// <summary>
        /// Polled by native code during the refresh; true asks it to stop.
        /// </summary>
        bool MyCheckForCancellationCallback()
        {
            return cancellationToken.IsCancellationRequested;
        }

        /// <summary>
        /// Strings arrive as native Unicode pointers and are read with PtrToStringUni. A known
        /// fileName and source returns true unchanged, so repeated passes add only new entries. It
        /// reports false once cancellation is requested.
        /// </summary>
        bool MyEnumApplicationsCallback(IntPtr fileName, IntPtr baseModuleName, IntPtr description, IntPtr source, bool isLink, IntPtr linkPath, IntPtr linkArguments, IntPtr linkDescription, int linkIconIndex, IntPtr linkIconPath, IntPtr linkWorkingDirectory)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                VsLogger.LogDebug(LOGTAG, "myEnumApplicationsCallback() Cancellation token set - returning");
                return false;
            }

            // If we have already seen this object, no need to collect it again
            VApplication matchedApplication = FindApplication(Marshal.PtrToStringUni(fileName), Marshal.PtrToStringUni(source));
            if (matchedApplication!=null)
            {
                return true;
            }

            // uint.MaxValue marks no duplicate. For example, if two links share a description,
            // link path, link arguments and link description but differ in fileName, the second
            // gets the first one's appGuid here.
            uint duplicateGuid = uint.MaxValue;
            if (isLink)
            {
                matchedApplication = FindDuplicate(
                    Marshal.PtrToStringUni(description),
                    Marshal.PtrToStringUni(linkPath),
                    Marshal.PtrToStringUni(linkArguments),
                    Marshal.PtrToStringUni(linkDescription)
                    );
                if (matchedApplication != null)
                {
                    duplicateGuid = matchedApplication.appGuid;
                }
            }

            // Dont record the guid...still in its infancy, need to get icon, build link, etc.
            myApplications.Add(new VApplication()
            {
                fSentToClient = false,

                appGuid = nextGuid++,
                fileName = Marshal.PtrToStringUni(fileName),
                baseModuleName = Marshal.PtrToStringUni(baseModuleName),
                duplicateAppGuid = duplicateGuid,
                description = Marshal.PtrToStringUni(description),

                source = Marshal.PtrToStringUni(source),
                isLink = isLink,

                linkPath = Marshal.PtrToStringUni(linkPath),
                linkArguments = Marshal.PtrToStringUni(linkArguments),
                linkDescription = Marshal.PtrToStringUni(linkDescription),
                linkIconIndex = linkIconIndex,
                linkIconPath = Marshal.PtrToStringUni(linkIconPath),
                linkWorkingDirectory = Marshal.PtrToStringUni(linkWorkingDirectory),

                iconWidth = 0,
                iconHeight = 0,
                icon = null
            });

            // True lets enumeration continue to the next application.
            return true;
        }

        /// <summary>
        /// Duplicates are detected by the key PackageFamilyName + "!" + Id and ignored. A new item
        /// gets the next guid and is notified at once when a delegate exists. Otherwise it stays
        /// unsent until SendNotifyForEachStoreApp runs in a later Update.
        /// </summary>
        public void AddStoreApplication(VStoreApplication item)
        {
            VsLogger.LogDebug(LOGTAG, string.Format("LaunchableApplications-AddStoreApplication(appGuid: 0x{0:X})",item.appGuid));

            // Check to make sure we haven't already added this
            uint appGuid = FindAppGuidForStoreApplication(item.packageInfo.PackageFamilyName + "!" + item.packageInfo.Id);
            if (appGuid != uint.MaxValue)
            {
                VsLogger.LogWarning(LOGTAG, string.Format("LaunchableApplications-AddStoreApplication(appGuid: 0x{0:X}) AppGuid already exists", item.appGuid));
                return;
            }

            item.appGuid = nextGuid++;
            item.fSentToClient = false;

            myStoreApplications.Add(item);

            if (notifyDelegate != null)
            {
                item.fSentToClient = true;
                notifyDelegate(ENotificationType.AppLaunchableEvent, EErrorCode.Success, new AppLaunchableEvent(item.appGuid, item.description,uint.MaxValue, item.source, item.fileName, item.arguments, item.iconEncoding, item.iconWidth, item.iconHeight, item.icon!=null ? item.icon.Length : 0, item.icon), 0);
            }
            else
            {
                VsLogger.LogWarning(LOGTAG, string.Format("LaunchableApplications-AddStoreApplication(appGuid: 0x{0:X}) Queued for later", item.appGuid));
            }
        }

        /// <summary>
        /// Unlike AddStoreApplication, this deduplicates by appGuid and keeps the guid the item
        /// already carries.
        /// </summary>
        private void EnumStoreAppCallback(VStoreApplication item)
        {
            // Check to make sure we haven't already added this
            VStoreApplication existingItem = FindApplicationInStoreListByAppGuid(item.appGuid);
            if (existingItem == null)
            {
                item.fSentToClient = false;
                myStoreApplications.Add(item);
            }
        }

        /// <summary>
        /// Linear search; returns null when no store item has this appGuid.
        /// </summary>
        private VStoreApplication FindApplicationInStoreListByAppGuid(uint appGuid)
        {
            foreach (VStoreApplication storeApplication in myStoreApplications)
            {
                if (storeApplication.appGuid == appGuid)
                {
                    return storeApplication;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds the same PackageFamilyName!Id key for each item; uint.MaxValue means not found,
        /// the sentinel AddStoreApplication tests for.
        /// </summary>
        public uint FindAppGuidForStoreApplication(string storeApplicationId)
        {
            foreach (VStoreApplication storeApplication in myStoreApplications)
            {
                string storeApplicationEvId = storeApplication.packageInfo.PackageFamilyName + "!" + storeApplication.packageInfo.Id;

                if (storeApplicationEvId == storeApplicationId)
                {
                    return storeApplication.appGuid;
                }
            }

            return uint.MaxValue;
        }

        /// <summary>
        /// Works like the regular send, but without the sleep; store events always report
        /// uint.MaxValue as the duplicate guid.
        /// </summary>
        private void SendNotifyForEachStoreApp()
        {
            VsLogger.LogDebug(LOGTAG, "SendNotifyForEachStoreApp()");

            // To Send (signaled once stable or errored-out)
            int sentCount = 0;

            foreach (VStoreApplication storeApplication in myStoreApplications)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    VsLogger.LogDebug(LOGTAG, "SendNotifyForEachStoreApp() Cancellation token set - returning");
                    return;
                }

                if (storeApplication.fSentToClient == false)
                {
                    sentCount++;

                    storeApplication.fSentToClient = true;
                    
                    notifyDelegate(
                        ENotificationType.AppLaunchableEvent,
                        EErrorCode.Success,
                        new AppLaunchableEvent(
                            storeApplication.appGuid,
                            storeApplication.description,
                            uint.MaxValue,
                            storeApplication.source,
                            storeApplication.fileName,
                            storeApplication.arguments,
                            storeApplication.iconEncoding,
                            storeApplication.iconWidth,
                            storeApplication.iconHeight,
                            storeApplication.icon != null ? storeApplication.icon.Length : 0,
                            storeApplication.icon),
                        0
                        );
                }
            }

            VsLogger.LogDebug(LOGTAG, string.Format("SendNotifyForEachStoreApp() complete.  sentCount: {0}", sentCount));
        }
    }


}
