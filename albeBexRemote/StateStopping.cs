/*
 * Stops the cloud, client and tray managers, the session and the logger, then kills the process
 * whether or not those calls threw.
 */
using System.Diagnostics;
using System.Threading;
using albeBex.BaseLibrary;

namespace albeBex.Remote
{
    /// <summary>
    /// Terminal state: stops the managers in order, then kills the process after a pause.
    /// </summary>
    class StateStopping : FSM.StateHandler
    {
        public override string GetStateName()
        {
            return "StateStopping";
        }

        public StateStopping(albeBex.BaseLibrary.FSM fsm) : base(fsm) { }

        public override void OnEntry(object parameters)
        {
            try
            {
                RemoteSystemMain.cloudManager.Stop();
                RemoteSystemMain.clientManager.Stop(true);
                RemoteSystemMain.trayManager.Stop();
                AlbeBexDLL.SessionShutdown();
                VsLogger.Shutdown();
            }
            catch
            {
            }
            // A throw part way through skips the remaining shutdown calls but still reaches this
            // pause and the kill.
            Thread.Sleep(1000);
            Process.GetCurrentProcess().Kill();
        }
    }
}
