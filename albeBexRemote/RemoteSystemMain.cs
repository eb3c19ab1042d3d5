/*
 * Entry point and shared hub of the remote service. Main refuses to run a second instance by way
 * of a named mutex, picks a writable log directory, starts logging and the native library, builds
 * the global managers and starts the FSM. It then loops forever, once a second: it checks that the
 * process is still on the active session, applies pending sleep-setting changes, and ticks the
 * FSM. Other threads act on this loop only through the volatile flags and the static methods that
 * post FSM events.
 */
using static albeBex.ClientDataTypes;
using Newtonsoft.Json;
using static VsLogger;
using System;
using System.Threading;
using static albeBex.SignalRPeerToPeerMessaging;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO;
using albeBex.OS;
using albeBex.BaseLibrary;

namespace albeBex.Remote
{
	internal class RemoteSystemMain
	{
		private const string LOGTAG = "Main";
		/// <summary>
		/// Read once when the type is initialized and passed to the startup log entry as the start
		/// time.
		/// </summary>
		public static readonly long applicationStartTimeInTicks = DateTime.Now.Ticks;
		public static MutexSecurity mutexSecurity = new MutexSecurity();
        /// <summary>
        /// Access rule giving the world SID full control; it is attached to the second named mutex
        /// created in Main.
        /// </summary>
        public static MutexAccessRule mutexRule = new MutexAccessRule(
            new SecurityIdentifier(WellKnownSidType.WorldSid, null),
            MutexRights.FullControl,
            AccessControlType.Allow
            );
        /// <summary>
        /// Kept in a static field so the mutex lives, and stays owned, for the whole process.
        /// </summary>
        private static Mutex singleInstanceMutex;
        private static Mutex singleInstanceMutexRemoteManager;

		// FSM and managers - accessible globally
		public static MetricsManager metricsManager = null;
		public static ClientManager clientManager = null;
		public static TrayManager trayManager = null;
		public static ConfigManager configManager = null;
		public static CloudManager cloudManager = null;

		// FSM is global so all managers can post events to it
		private static readonly IManagerAPI managerAPI = new ManagerInterface();
		/// <summary>
		/// Built during static initialization, so every state handler is registered before Main
		/// runs.
		/// </summary>
		public static MyFSM fsm = new MyFSM();

		/// <summary>
		/// Holding the delegate in a static field keeps it alive for as long as native code may
		/// call back through it.
		/// </summary>
		private static readonly AlbeBexDLL.LOGCALLBACK_FUNC logCallbackDelegate = VsLogger.LogCallbackFromDLLHelper;

		private static string versionString = "";
		private static DateTime buildDate = new DateTime();
		private static string logfilePath = "";
		/// <summary>
		/// Written by connection callbacks on other threads and read by the main loop, hence
		/// volatile.
		/// </summary>
		private static volatile bool fKeepMonitorsAwake = false;
		/// <summary>
		/// Starts true so the first loop pass applies the configured sleep behaviour.
		/// </summary>
		private static volatile bool fUpdateSleepSettings = true;

		private static void Main()
		{
            Win32.HideConsoleWindow();

            try
            {
                singleInstanceMutex = new Mutex(false, "minoNixSecureInstance");

                // Waits up to 100 ms for ownership; if another process holds the mutex, this one
                // exits. Any exception while creating or waiting also exits.
                if (!singleInstanceMutex.WaitOne(100, false))
                {
                    Console.WriteLine("Server is already running");
                    return;
                }
            }
            catch
            {
                Console.WriteLine("Exception caught while creating mutex");
                return;
            }
            
            // The rule has to be added before the second mutex is created with this security
            // object.
            mutexSecurity.AddAccessRule(mutexRule);

            // Ensure there is only one instance - only one user on a machine will run the remote at a time.
            singleInstanceMutexRemoteManager = new Mutex(false, "minoNixManagerInstance", out bool createdNew, mutexSecurity);

            // Inform VsThreadManager we want thread names because we get them ourselves below
            VsThreadManager.SetThreadNamingAllowed(true);

            Helpers.GetAssemblyVersionAndBuildDate(ref versionString, ref buildDate);
            Console.WriteLine($"albeBex Remote Service v{versionString}, Built: {buildDate}, RIV: 7");

            // Setup directories for log files
            logfilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"albeBex\RemoteSecure\LogFiles");
            // If the machine-wide location cannot be used, logs go under the current user's local
            // application data.
            if (!TestLogFileLocation(logfilePath))
            {
                logfilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"albeBex\Remote\LogFiles");
            }

            // Enable logging
            Console.WriteLine($"Logging enabled to {logfilePath}");
            // Arguments are positional; the log directory chosen above is passed here.
            SetPlatformCapabilities(new VsLogger.LoggerPlatformCapabilities(
                false,
                true,
                true,
                10000L,
                false,
                10000000L,
                true,
                logfilePath,
                "none"));

            VsLoggerMetadata.LogApplicationStarting(applicationStartTimeInTicks, "minoNix");
            VsThreadManager.Add("MainSecure", "Remote server secure mode application main thread.", null, true);
            StartProcessingEvents(null, null, null, null);
            LogNotice(LOGTAG, $"albeBex Remote Secure v{versionString}, Built: {buildDate}, RIV: 7");
            LogInformation(LOGTAG, String.Format("Current working directory: {0}", Directory.GetCurrentDirectory()));
            AlbeBexDLL.ProcessInitialize(logCallbackDelegate, true);

            // The FSM is started only after every manager exists, because state handlers such as
            // StateDisabled call cloudManager and configManager from OnEntry.
            metricsManager = new MetricsManager();
			configManager = new ConfigManager(managerAPI);
			cloudManager = new CloudManager(versionString);
			clientManager = new ClientManager();
			trayManager = new TrayManager(managerAPI);

			fsm.Start();

			while (true)
			{
                bool wtsIsConnected = false;
                // If GetActiveSession leaves this initial value, the session check below is
                // skipped for this pass.
                uint wtsActiveSessionId = 0xFFFFFFFF;
                // Ensure we are on active session
                AlbeBexDLL.GetActiveSession(ref wtsIsConnected, ref wtsActiveSessionId);
                if (wtsActiveSessionId != 0xFFFFFFFF)
                {
                    // If the process is not on the active session, the service shuts down by way
                    // of the Stopping state.
                    if (!AlbeBexDLL.IsCurrentProcessOnActiveSession(wtsActiveSessionId))
                    {
                        LogCritical(LOGTAG, "Remote is no longer on active session - stopping!");
                        StopApplication();
                    }
                }

                // React to sleep setting changes
                if (fUpdateSleepSettings)
                {
                    // Cleared before applying, so a change flagged while applying causes another
                    // pass on the next loop.
                    fUpdateSleepSettings = false;
                    // fKeepMonitorsAwake chooses whether monitors stay on while the system is kept
                    // awake.
                    if (configManager.GetKeepFromSleeping())
                        Win32.KeepSystemFromSleeping(fKeepMonitorsAwake);
                    else
                        Win32.AllowSystemToSleep();
                }

				// Run FSM and its one second timer
				Thread.Sleep(1000);
                // Ticks come about once a second plus the loop's own work, which sets how finely
                // FSM timers fire.
                fsm.OnTick();
			}
		}
        
        public static void OnSleepSettingsChanged()
        {
            fUpdateSleepSettings = true;
        }

        // Called when the FSM intervenes and tells the signalR layer to create a WebRTC connection
        // Called on the main FSM thread
		public static void ClientHasInitiatedConnection(RemoteDesktopConnectionRequestMessage requestMessage)
		{
            // Monitors are kept awake for the connected session; the main loop applies this on its
            // next pass.
            fKeepMonitorsAwake = true;
            OnSleepSettingsChanged();
			fsm.EventReceivedClientConnectionRequest(requestMessage);
		}

		/// <summary>
		/// Releases the monitor hold and restarts from WaitConfig unless the FSM is already
		/// Stopping.
		/// </summary>
		public static void ConnectionDropped()
		{
            fKeepMonitorsAwake = false;
            OnSleepSettingsChanged();
			fsm.Restart();
		}

		/// <summary>
		/// Cloud account info is refreshed first, then the config sign-out result is kept and
		/// returned, and the client is stopped last.
		/// </summary>
		public static EErrorCode OnUserSignedOut()
		{
			cloudManager.OnAccountInformationChanged();
			EErrorCode eErrorCode = configManager.HandleUserSignOut();
			clientManager.Stop(false);
			return eErrorCode;
		}

		// Called from the tray when user chooses "stop"
		public static void StopApplication()
		{
            // The state change happens right away; the shutdown work runs in StateStopping.
            LogNotice(LOGTAG, "StopApplication called");
            // Make the state transition as soon as possible to avoid many unnecessary timeout messages etc when executing StateStopping.OnEntry()
            fsm.ForceStop();

			LogDebug(LOGTAG, "THIS CODE WILL NEVER EXECUTE!");
		}

		/// <summary>
		/// Builds an HTML fragment with version, build date, log path and the current server
		/// status.
		/// </summary>
		public static string GetDiagnostics()
		{
			string str = "<div id=\"RemoteSystemMain-content\" style=\"background-color:BlanchedAlmond\">";
			str += "<h3>Main</h3>";
			str += $"Version v{versionString}, Built: {buildDate}, RIV: 7, logfilePath: {logfilePath}";
			str += $"<br>serverState: {fsm.GetServerState()}";
			return str + "</div><br>";
		}
    }
}
