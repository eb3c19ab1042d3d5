/*
 * Collects installed Windows Store packages by running a PowerShell helper script, parses its JSON
 * output into package records, and turns each record into a launchable application entry with an
 * icon. UpdateWindowsStoreApplications drives the flow: it captures the script's output through a
 * temp file, deserializes it into VStoreApplicationsList, and hands each package to AddStoreApp.
 * AddStoreApp skips suppressed and already-known packages, assigns the next id from the caller's
 * counter, and finds a PNG logo through GetStoreIconFile. Icon lookup tries the declared logo
 * path, then swapped file suffixes, then a recursive PNG search ranked by common tile and scale
 * phrases. myStoreApplications persists across calls, and each entry's fSentToClient flag makes
 * every call deliver only entries not yet passed to the notify delegate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using static albeBex.ClientDataTypes;
using Newtonsoft.Json;

namespace albeBex.BaseLibrary
{
    /// <summary>
    /// Invoked by UpdateWindowsStoreApplications once for each entry it delivers for the first
    /// time.
    /// </summary>
    public delegate void NotifyOnNewApplicationDelegate(VStoreApplication item);

    public class StoreApplications
    {
        // This structure is meant only to hold the JSON equivalent of
        // StoreApplications.packages. (See GetStoreApplications.ps1 to
        // learn what the JSON looks like).
        //

        public class VStoreApplicationsList
        {
            /// <summary>
            /// UpdateWindowsStoreApplications checks both this list and its owning object for null
            /// before iterating.
            /// </summary>
            public List<VStoreApplicationFromHelperApp> packages;

            public VStoreApplicationsList(List<VStoreApplicationFromHelperApp> theList)
            {
                this.packages = theList;
            }
        }
        private const string LOGTAG = "PAPI-Launchables";
        /// <summary>
        /// Resolves the helper script relative to the directory holding the executing assembly,
        /// under a WindowsStoreHelper subfolder.
        /// </summary>
        private readonly string storeHelperScriptPath = Path.Combine(System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath),
                                                                     @"WindowsStoreHelper\GetStoreApplications.ps1");


        /// <summary>
        /// Taken around additions to myStoreApplications in AddStoreApp.
        /// </summary>
        protected readonly Object _myApplicationsLock = new Object();
        /// <summary>
        /// Lives as long as this object, so entries from earlier calls stay here and are used for
        /// duplicate detection and delivery tracking.
        /// </summary>
        private readonly List<VStoreApplication> myStoreApplications = new List<VStoreApplication>();

        /// <summary>
        /// Identifies a package entry to skip, matched exactly against both the package name and
        /// the package Id.
        /// </summary>
        private struct SuppressedAppsEntry
        {
            public string packageName;
            public string packageId;

            public SuppressedAppsEntry(string packageName_, string packageId_)
            {
                this.packageName = packageName_;
                this.packageId = packageId_;
            }
        }

        /// <summary>
        /// Identifies a package by its reported Logo value, package name and Id, and gives the
        /// replacement logo path to use instead.
        /// </summary>
        private struct LogoFileMapEntry
        {
            public string packageLogo;
            public string packageName;
            public string packageId;
            public string mappedLogoFilename;

            public LogoFileMapEntry(string packageLogo_, string packageName_, string packageId_, string mappedLogoFilename_)
            {
                this.packageLogo = packageLogo_;
                this.packageName = packageName_;
                this.packageId = packageId_;
                this.mappedLogoFilename = mappedLogoFilename_;
            }
        }

        /// <summary>
        /// Each value is applied with Path.ChangeExtension, so it replaces the logo's extension
        /// rather than being appended to the full name.
        /// </summary>
        private readonly string[] commonExtensions = { "Square150x150Logo.png", "contrast-black_scale-200.png", "scale-200.png", "scale-100.png" };
        /// <summary>
        /// Tried in this order as substring filters when the package's own logo name matches no PNG
        /// file in the recursive search.
        /// </summary>
        private readonly string[] commonMultiPhrasesTopLevel = { "MediumTile", "MedTile", "LargeTile", "Wide", "Square150x150Logo", "Square150x150", "150x150", "Medium", "Large", "Square44x44", "contrast-black", "scale-200" };
        /// <summary>
        /// Scale suffixes in preference order, so a scale-200 file is chosen over a scale-100 one.
        /// </summary>
        private readonly string[] commonMultiPhrasesL1 = { "scale-200", "scale-100" };
        private readonly string[] commonMultiPhrasesL2 = { "contrast-black" };

        /// <summary>
        /// Entries listed here are never added to myStoreApplications, whatever else their packages
        /// contain.
        /// </summary>
        private readonly SuppressedAppsEntry[] suppressedApps = {
            new  SuppressedAppsEntry("Microsoft.Office.Desktop", "Microsoft.Office.Desktop.SDXHelper"),
            new  SuppressedAppsEntry("Microsoft.Office.Desktop", "Microsoft.Office.Desktop.XMLEditVerbHandler.x86"),
            new  SuppressedAppsEntry("Microsoft.Office.Desktop", "MsoSync"),
            new  SuppressedAppsEntry("Microsoft.Office.Desktop", "ProtocolHandler"),
            new  SuppressedAppsEntry("Microsoft.Office.Desktop", "SelfCert"),
            new  SuppressedAppsEntry("Microsoft.Office.Desktop", "UploadCenter"),
            new  SuppressedAppsEntry( "Microsoft.Windows.PinningConfirmationDialog", "App"),
        };

        /// <summary>
        /// Used by GetStoreIconFile to replace a package's Logo path when all three identifying
        /// fields match exactly.
        /// </summary>
        private readonly LogoFileMapEntry[] logoFileMap = {
            new LogoFileMapEntry(@".pkg\pkg.png", "Microsoft.Office.Desktop.Access",     "Access",                             @".pkg\AccessLogo.scale-180.png"),
            new LogoFileMapEntry(@".pkg\pkg.png", "Microsoft.Office.Desktop.Excel",      "Excel"   ,                           @".pkg\ExcelLogo.scale-180.png"),
            new LogoFileMapEntry(@".pkg\pkg.png", "Microsoft.Office.Desktop.Outlook",    "Microsoft.OutlookDesktopIntegration", @".pkg\outlookdesktopintegrationlogo.scale-180.png"),
            new LogoFileMapEntry(@".pkg\pkg.png", "Microsoft.Office.Desktop.Outlook",    "Outlook"              ,              @".pkg\OutlookLogo.scale-180.png"),
            new LogoFileMapEntry(@".pkg\pkg.png", "Microsoft.Office.Desktop.PowerPoint", "PowerPoint"          ,              @".pkg\PowerPntLogo.scale-180.png"),
            new LogoFileMapEntry(@".pkg\pkg.png", "Microsoft.Office.Desktop.Publisher",  "Publisher"            ,              @".pkg\MsPubLogo.scale-180.png"),
            new LogoFileMapEntry(@".pkg\pkg.png", "Microsoft.Office.Desktop.Word",       "Word"                 ,              @".pkg\WordLogo.scale-180.png"),
            new LogoFileMapEntry(@"Assets\PhotosStoreLogo.png", "Microsoft.Windows.Photos","SecondaryEntry"     ,              @"Assets\VideoTileAssets\PhotosVideoEditorStoreLogo.scale-200"),
            new LogoFileMapEntry(@"images\HxMailAppList.png", "microsoft.windowscommunicationsapps","microsoft.windowslive.calendar",              @"images\HxCalendarAppList.scale-200.png")
        };


        /// <summary>
        /// Treats an entry as the same application only when both PackageFullName and Id match, so
        /// one package can yield several entries with different Ids.
        /// </summary>
        private VStoreApplication FindApplicationInStoreList(string packageFullName, string packageInfoId)
        {
            foreach (var item in myStoreApplications)
            {
                // Entries without package info can never match and are passed over.
                if (item.packageInfo != null)
                {
                    if (item.packageInfo.PackageFullName == packageFullName && item.packageInfo.Id == packageInfoId)
                    {
                        return item;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the items containing searchPattern as a case-sensitive substring, in input
        /// order; an empty input gives an empty list.
        /// </summary>
        private List<string> SearchList(List<string> inputList, string searchPattern)
        {
            List<string> matchList = new List<string>();

            foreach (string item in inputList)
            {
                if (item.Contains(searchPattern))
                {
                    matchList.Add(item);
                }
            }

            return matchList;
        }

        /// <summary>
        /// Appends every file matching searchPattern in startingDir, then recurses into each
        /// subdirectory, so files come before those of nested folders.
        /// </summary>
        private void BuildListOfPossibleIconFiles(List<string> theList, string startingDir, string searchPattern)
        {
            // Any error, such as an unreadable folder, ends the walk of that folder and its
            // children silently, keeping whatever was already added.
            try
            {
                foreach (string f in Directory.GetFiles(startingDir, searchPattern))
                {
                    theList.Add(f);
                }

                foreach (string d in Directory.GetDirectories(startingDir))
                {
                    BuildListOfPossibleIconFiles(theList, d, searchPattern);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Picks one path containing topLevelFilterText, preferring scale-200 with contrast-black,
        /// then any scale-200, then scale-100 with contrast-black, then any scale-100, then the
        /// first match of any kind. For example, given "Logo.scale-100.png" and
        /// "Logo.scale-200.png" with filter "Logo", the scale-200 file is returned. Returns null
        /// when nothing contains the filter.
        /// </summary>
        private string FilterStringListByCommonPhrases(List<string> subList, string topLevelFilterText)
        {
            List<string> newList = SearchList(subList, topLevelFilterText);

            foreach (var filterText in this.commonMultiPhrasesL1)
            {
                List<string> newListL1 = SearchList(newList, filterText);

                foreach (var filterText2 in this.commonMultiPhrasesL2)
                {
                    List<string> newListL2 = SearchList(newListL1, filterText2);
                    if (newListL2.Count > 0)
                    {
                        return newListL2[0];
                    }

                }

                if (newListL1.Count > 0)
                {
                    return newListL1[0];
                }

            }

            if (newList.Count > 0)
            {
                return newList[0];
            }

            return null;

        }

        /// <summary>
        /// Searches first by the logo's own base name, then by each top-level phrase in order,
        /// returning the first non-null pick from FilterStringListByCommonPhrases.
        /// </summary>
        private string SearchForBestIconFile(List<string> masterList, string logoFilename)
        {
            string iconFilename;

            // First look for the provided logo name in the list.
            //
            iconFilename = FilterStringListByCommonPhrases(masterList, logoFilename);
            if (iconFilename != null)
            {
                return iconFilename;
            }

            foreach (var filterText in commonMultiPhrasesTopLevel)
            {
                iconFilename = FilterStringListByCommonPhrases(masterList, filterText);
                if (iconFilename != null)
                {
                    return iconFilename;
                }
            }

            return null;
        }

        /// <summary>
        /// Linear scan over suppressedApps; true only on an exact, case-sensitive match of both
        /// values.
        /// </summary>
        private Boolean IsStoreAppSupressed(string packageName, string packageId)
        {
            for (int i = 0; i < suppressedApps.Length; i++)
            {
                if (suppressedApps[i].packageName == packageName && suppressedApps[i].packageId == packageId)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a full path to a logo file, or null when no PNG exists under the logo's folder.
        /// Note that this can rewrite packageInfo.Logo, and the same object is stored on the
        /// application entry.
        /// </summary>
        private string GetStoreIconFile(VStoreApplicationFromHelperApp packageInfo)
        {
            for (int i = 0; i < logoFileMap.Length; i++)
            {
                if (logoFileMap[i].packageLogo == packageInfo.Logo &&
                    logoFileMap[i].packageName == packageInfo.PackageName &&
                   logoFileMap[i].packageId == packageInfo.Id)
                {
                    // The loop does not stop at the first match, so a later matching entry would
                    // overwrite an earlier one.
                    packageInfo.Logo = logoFileMap[i].mappedLogoFilename;
                }
            }

            string logoFilename = Path.Combine(packageInfo.InstallLocation, packageInfo.Logo);
            if (File.Exists(logoFilename))
            {
                return logoFilename;
            }

            // The stripped base name, for example "StoreLogo" from "Assets\StoreLogo.png", becomes
            // the first filter in the recursive search below.
            string logoFilenameWithoutExtension = Path.GetFileNameWithoutExtension(packageInfo.Logo);

            foreach (var item in commonExtensions)
            {
                // For example, "C:\App\Assets\StoreLogo.png" becomes
                // "C:\App\Assets\StoreLogo.scale-200.png"; because logoFilename is already rooted,
                // Path.Combine returns it unchanged.
                string testName = Path.Combine(packageInfo.InstallLocation, Path.ChangeExtension(logoFilename, item));
                if (File.Exists(testName))
                {
                    return testName;
                }
            }

            // All else fails...

            List<string> newMasterFileList = new List<string>();

            // The search starts at the folder that should have held the logo, such as Assets, and
            // includes all of its subfolders.
            BuildListOfPossibleIconFiles(newMasterFileList, Directory.GetParent(logoFilename).FullName, "*.png");

            if (newMasterFileList.Count > 0)
            {
                string logoPath = SearchForBestIconFile(newMasterFileList, logoFilenameWithoutExtension);
                if (logoPath != null)
                {
                    return logoPath;
                }

                // When no name or phrase matches, any PNG is used rather than none: the first one
                // found, in the order described above.
                return newMasterFileList[0];
            }

            return null;
        }

        /// <summary>
        /// nextGuid is the caller's shared counter and advances only when an entry is actually
        /// created.
        /// </summary>
        private void AddStoreApp(VStoreApplicationFromHelperApp packageInfo, ref uint nextGuid)
        {
            if (IsStoreAppSupressed(packageInfo.PackageName, packageInfo.Id))
            {
                return;
            }

            if (FindApplicationInStoreList(packageInfo.PackageFullName, packageInfo.Id) != null)
                return;

            // The initializer runs only after the suppression and duplicate checks, so skipped
            // packages consume no id.
            var newItem = new VStoreApplication()
            {
                fSentToClient = false,
                appGuid = nextGuid++,
                description = packageInfo.PrettyName,
                source = "Store",
                fileName = "explorer.exe",    // it is presumed the client code knows how to launch store apps when fileName == "explorer.exe"
                arguments = packageInfo.launchCommand,
                isStoreApplication = true,
                packageInfo = packageInfo,
                icon = null,
                iconWidth = 0,
                iconHeight = 0,
                iconEncoding = EImageEncoding.Unspecified,
            };

            // An exception while finding or reading the icon is only logged, and the entry is
            // still added with whatever icon fields were already set.
            try
            {
                string iconFile = GetStoreIconFile(packageInfo);

                if (iconFile != null)
                {
                    VsLogger.LogDebug(LOGTAG, $"Icon file found:  package: {"REDACTED"}, iconFile: {"REDACTED"}, Logo: {"REDACTED"}");
                    newItem.iconEncoding = EImageEncoding.PNG;
                    byte[] iconData = File.ReadAllBytes(iconFile);

                    // Do a simple sanity check to see if it's really a png file.  If this check fails, send no icon to the client
                    // instead of sending a corrupt icon.  The client gets appropriate behavior when icon == []
                    if (iconData.Length > 24 && iconData[0] == 0x89 && iconData[1] == 0x50)
                    {
                        // By the PNG standard, bytes 16 to 19 and 20 to 23 hold the image width
                        // and height as big-endian integers. For example, bytes 0,0,0,150 decode
                        // to 150; the length check above ensures these offsets exist.
                        newItem.icon = iconData;

                        // sample bytes offset 16-19: x16 x15 x14 x13
                        // sample bytes offset 20-23: x12 x11 x10  x9

                        newItem.iconWidth = (iconData[16] * 256 * 256 * 256) + (iconData[17] * 256 * 256) + (iconData[18] * 256) + (iconData[19]);
                        newItem.iconHeight = (iconData[20] * 256 * 256 * 256) + (iconData[21] * 256 * 256) + (iconData[22] * 256) + (iconData[23]);
                    }
                }
                else
                {
                    VsLogger.LogNotice(LOGTAG, $"Icon file NOT found.  package: {"REDACTED"} Logo: {"REDACTED"}");
                }
            }
            catch (Exception ex)
            {
                VsLogger.LogWarning(LOGTAG, $"Exception trying to process Icon file.  package: {"REDACTED"} Logo: {"REDACTED"}, Exception: {ex.ToString()}");
            }


            // Only the add is locked; an entry becomes visible here only after its icon work is
            // finished.
            lock (_myApplicationsLock)
            {
                myStoreApplications.Add(newItem);
            }
        }

        /// <summary>
        /// Can be called repeatedly: new packages are appended, and only entries not yet delivered
        /// are passed to notifyDelegate. Cancellation is checked only during delivery, not while
        /// the script runs or the JSON is parsed.
        /// </summary>
        public void UpdateWindowsStoreApplications(ref uint nextGuid, CancellationTokenSource cancellationToken, NotifyOnNewApplicationDelegate notifyDelegate)
        {
            VsLogger.LogDebug(LOGTAG, $"UpdateWindowsStoreApplications() - starting");

            string storeRawResult = "";

            try
            {
                // Output goes to a unique temp file, which cmd's redirection then fills with the
                // script's standard output.
                string tempFileName = Path.GetTempFileName();
                string storeProcessArgs = $"/c powershell.exe -executionpolicy bypass -File \"{storeHelperScriptPath}\" > \"TMPFILEPATH\"";

                // cmd handles the redirection, with no window shown and no shell execution, so the
                // child writes straight to the temp file.
                Process p = new Process
                {
                    StartInfo = new ProcessStartInfo
                    {
                        FileName = "cmd",
                        Arguments = $"/c powershell.exe -executionpolicy bypass -File \"{storeHelperScriptPath}\" > \"{tempFileName}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    }
                };

                // execute child process - syntax:  cmd.exe /c runme.bat > foo.txt
                //
                // For some reason, we can't set outputStream directly, so just redirect the output to a file, then read the file.  Ugh.

                VsLogger.LogDebug(LOGTAG, $"Enumerating store apps.  Args: {storeProcessArgs}");

                p.Start();
                // Waits at most 30 seconds for the script to finish.
                p.WaitForExit(30000);

                storeRawResult = File.ReadAllText(tempFileName);
                // The temp file is removed only after a successful read; an earlier exception
                // skips the delete.
                File.Delete(tempFileName);
            }
            catch (Exception ex)
            {
                VsLogger.LogError(LOGTAG, $"UpdateWindowsStoreApplications() Exception caught while reading store apps list. Exception: {ex.ToString()}");
            }

            // Parsing has its own handler, so an enumeration failure still lets delivery of
            // previously collected entries go ahead.
            try
            {
                VsLogger.LogDebug(LOGTAG, $"UpdateWindowsStoreApplications() parsing");

                var rawPackageList = JsonConvert.DeserializeObject<VStoreApplicationsList>(storeRawResult);
                // A missing or empty result adds nothing, but the delivery loop below still runs.
                if (rawPackageList != null && rawPackageList.packages != null)
                {
                    foreach (var item in rawPackageList.packages)
                    {
                        AddStoreApp(item, ref nextGuid);
                    }
                }
            }
            catch (Exception ex)
            {
                VsLogger.LogError(LOGTAG, $"UpdateWindowsStoreApplications() Exception caught while parsing store apps list Exception: {ex.ToString()}");
            }

            VsLogger.LogDebug(LOGTAG, $"UpdateWindowsStoreApplications() - store applications: {myStoreApplications.Count}");

            int sendCount = 0;

            // Walks all entries, including those added by earlier calls, since fSentToClient
            // filters out those already delivered.
            foreach (var item in myStoreApplications)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    VsLogger.LogDebug(LOGTAG, $"UpdateWindowsStoreApplications() Cancellation token set - returning");
                    // Stops delivery early; entries still unsent keep fSentToClient false and are
                    // delivered by a later call.
                    break;
                }

                if (item.fSentToClient == false)
                {
                    sendCount++;
                    // The flag is set before the delegate runs, so if the delegate throws, this
                    // entry counts as sent and the exception leaves this method.
                    item.fSentToClient = true;
                    int cbIcon = item.icon != null ? item.icon.Length : 0;
                    notifyDelegate(item);
                }
            }

            VsLogger.LogDebug(LOGTAG, $"UpdateWindowsStoreApplications() complete - new store applications delivered to caller.  sentCount: {sendCount}");
        }
    };
}
