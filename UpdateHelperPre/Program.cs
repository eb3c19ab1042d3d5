using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace UpdateHelperPre
{
    internal class Program
    {
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        const int SW_HIDE = 0;
        const int SW_SHOW = 5;
        const int SW_MINIMIZE = 6;

        static void Main(string[] args)
        {
            ShowWindow(GetConsoleWindow(), SW_HIDE);

            //parse the arguments
            if (args.Length < 6)
            {
                //insufficient number of arguments
                Environment.Exit(2);
                return;
            }

            bool updatingService = args[0].Contains("S");
            bool updateComputerManager = args[0].Contains("M");
            bool closeRunningInstances = args[0].Contains("K");
            bool uninstallPrevious = args[0].Contains("U");
            bool forceUninstallPrevious = args[0].Contains("X");
            string productName = args[1].Trim('\"');
            string productAppId = args[2]; //AppId is always MIME Base64 so do not trim "-s
            string[] closeAppsInstalled = args[3].Split(':');
            string[] closeAppsDevelopment = args[4].Split(':');
            string currentInstallationPath = args[5].Trim('\"');

            if (updateComputerManager || uninstallPrevious || forceUninstallPrevious)
            {
                foreach (string exeName in closeAppsInstalled)
                {
                    DeleteIsRunningFlag(currentInstallationPath, exeName);
                }
            }

            if (updatingService)
            {
                Console.WriteLine("Stopping service");
                var processInfo = new ProcessStartInfo
                {
                    FileName = "sc",
                    Arguments = $"stop \"albeBex Service\"",
                    WorkingDirectory = Directory.GetCurrentDirectory(),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                try
                {
                    Process.Start(processInfo)?.WaitForExit(30000);
                    Thread.Sleep(2000);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception caught while stopping service: {0}", ex.ToString());
                }
            }

            Console.WriteLine($"Searching for previous installation: Product: {productName}, AppId: {productAppId}");
            if (!FindInRegistry(productAppId, out string prevInstallationPath, out string prevUninstallString))
            {
                Console.WriteLine("Previous installation was not found");
                Environment.Exit(0); // this is not an error
                return;
            }

            Console.WriteLine($"Found previous installation: {prevInstallationPath}");

            if (updateComputerManager || closeRunningInstances)
            {
                bool closed = false;

                foreach (string exeName in closeAppsInstalled)
                {
                    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName).ToLower()))
                    {
                        try
                        {
                            if (p.MainModule.FileName.StartsWith(prevInstallationPath, StringComparison.InvariantCultureIgnoreCase))
                            {
                                Console.WriteLine($"{exeName} is running");

                                if (updateComputerManager)
                                {
                                    //creates a file to indicate to previous installation not to exit while it's still running
                                    CreateIsRunningFlag(currentInstallationPath, exeName);
                                }

                                if (closeRunningInstances)
                                {
                                    p.CloseMainWindow();
                                }

                                closed = true;
                            }
                        }
                        catch
                        {
                            //in case MainModule or FileName is not accessible, just ignore it and move on
                        }
                    }
                }

                if (closed && closeRunningInstances)
                {
                    //wait 2s to see if the app is really closed (it might ask questions and wait)
                    Thread.Sleep(2000);
                    foreach (string exeName in closeAppsInstalled)
                    {
                        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName).ToLower()))
                        {
                            try
                            {
                                if (p.MainModule.FileName.StartsWith(prevInstallationPath, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Console.WriteLine($"{exeName} is still running");
                                    p.Kill(); //process is still running, so kill it
                                }
                            }
                            catch
                            {
                                //in case MainModule or FileName is not accessible, just ignore it and move on
                            }
                        }
                    }
                }

                closed = false;
                foreach (string exeName in closeAppsDevelopment)
                {
                    foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName).ToLower()))
                    {
                        try
                        {
                            if (p.MainModule.FileName.StartsWith(prevInstallationPath, StringComparison.InvariantCultureIgnoreCase))
                            {
                                Console.WriteLine($"{exeName} is running");
                                p.CloseMainWindow();
                                closed = true;
                            }
                        }
                        catch
                        {
                            //in case MainModule or FileName is not accessible, just ignore it and move on
                        }
                    }
                }

                if (closed && closeRunningInstances)
                {
                    //wait 2s to see if the app is really closed (it might ask questions and wait)
                    Thread.Sleep(2000);
                    foreach (string exeName in closeAppsDevelopment)
                    {
                        foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName).ToLower()))
                        {
                            try
                            {
                                if (p.MainModule.FileName.StartsWith(prevInstallationPath, StringComparison.InvariantCultureIgnoreCase))
                                {
                                    Console.WriteLine($"{exeName} is still running");
                                    p.Kill(); //process is still running, so kill it
                                }
                            }
                            catch
                            {
                                //in case MainModule or FileName is not accessible, just ignore it and move on
                            }
                        }
                    }
                }
            }

            if (forceUninstallPrevious || (uninstallPrevious && !string.Equals(currentInstallationPath.TrimEnd('\\'), prevInstallationPath.TrimEnd('\\'), StringComparison.CurrentCultureIgnoreCase)))
            {
                Console.WriteLine("Uninstalling previous version");
                Console.WriteLine($"Uninstall String: {prevUninstallString}");
                Console.WriteLine($"Prev: {prevInstallationPath}");
                Console.WriteLine($"Curr: {currentInstallationPath}");
                //the uninstall string is a quoted program path followed by its arguments
                int programEnd = prevUninstallString.StartsWith("\"") ? prevUninstallString.IndexOf('\"', 1) : -1;
                var processInfo = new ProcessStartInfo
                {
                    FileName = programEnd > 0 ? prevUninstallString.Substring(1, programEnd - 1) : prevUninstallString,
                    Arguments = programEnd > 0 ? prevUninstallString.Substring(programEnd + 1).Trim() : "",
                    WorkingDirectory = Directory.GetCurrentDirectory(),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                try
                {
                    Process.Start(processInfo)?.WaitForExit(30000);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Exception caught while running uninstall: {0}", ex.ToString());
                }
            }

            Console.WriteLine("Success");
            Environment.Exit(0);
        }

        static bool FindInRegistry(string appId, out string installLocation, out string uninstallString)
        {
            installLocation = "";
            uninstallString = "";
            //try the WOW6432Node (32bit) registry view first, then fall back to the native one
            string keyName = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{" + appId + "}_is1";
            RegistryKey rk = Registry.LocalMachine.OpenSubKey(keyName, false);
            if (rk == null)
            {
                keyName = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\{" + appId + "}_is1";
                rk = Registry.LocalMachine.OpenSubKey(keyName, false);
                if (rk == null)
                {
                    //the registry entry couldn't be found at all
                    return false;
                }
            }
            try
            {
                object INSTALLLOCATION = rk.GetValue("InstallLocation");
                if (INSTALLLOCATION != null)
                {
                    installLocation = INSTALLLOCATION.ToString();
                }
                object QUIETUNINSTALLSTRING = rk.GetValue("QuietUninstallString");
                if (QUIETUNINSTALLSTRING != null)
                {
                    uninstallString = QUIETUNINSTALLSTRING.ToString().Trim();
                }
            }
            catch
            {
                //something wrong with the registry
                return false;
            }

            return true;
        }

        static void CreateIsRunningFlag(string newInstallationPath, string exeName)
        {
            try
            {
                File.WriteAllText(Path.Combine(newInstallationPath, Path.GetFileNameWithoutExtension(exeName).ToLower() + "_running.txt"), "running");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception caught while creating isRunning file: {0}", ex.ToString());
            }
        }

        static void DeleteIsRunningFlag(string newInstallationPath, string exeName)
        {
            try
            {
                File.Delete(Path.Combine(newInstallationPath, Path.GetFileNameWithoutExtension(exeName).ToLower() + "_running.txt"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Exception caught while deleting isRunning file: {0}", ex.ToString());
            }
        }
    }
}
