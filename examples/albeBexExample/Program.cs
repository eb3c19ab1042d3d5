using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using albeBex;
using static albeBex.ClientDataTypes;

namespace albeBexExample
{
    /// <summary>
    /// Does the callers' part of the library, to try the remote server out:
    ///   tray configure EMAIL DEVICEID NAME DOMAIN [disabled]   write the server's configuration (as the tray does)
    ///   tray info | disconnect | signout | stop     ask the running server over its pipe
    ///   tray update NAME                            change the friendly name and have the server read it again
    ///   tray storeapp NAME FILE                     hand the server a Store application
    ///   tray listen SECONDS                         print what the server tells the tray, start the apps it asks for
    /// </summary>
    static class Program
    {
        static readonly BlockingCollection<(EErrorCode error, ENotificationType type, object data)> events = new BlockingCollection<(EErrorCode, ENotificationType, object)>();
        static IManagerAPI manager = new ManagerInterface();

        static int Main(string[] args)
        {
            if (args.Length < 2 || args[0] != "tray")
            {
                Console.WriteLine("usage: albeBexExample tray configure|info|disconnect|signout|stop|update|storeapp|listen ...");
                return 2;
            }
            return Tray(args);
        }

        static void OnEvent(EErrorCode error, ENotificationType type, object data, int callerId, int requestId)
        {
            Console.WriteLine($"{type} {error}: {data}");
            events.Add((error, type, data));
            if (type == ENotificationType.ManagerStartApplication && data is RemoteStartApplication start)
            {
                // the tray starts what the server asks for in the user's session and returns the result
                int pid = 0;
                EErrorCode result = EErrorCode.Success;
                try { pid = Process.Start(start.filename, start.args ?? "").Id; }
                catch (Exception) { result = EErrorCode.Exception; }
                manager.SendStartApplicationAPI(new RemoteStartApplicationResult(result, pid, start.notifyType, start.filename, start.args, start.requestId));
            }
        }

        /// <summary>Waits for the server's answer to one request.</summary>
        static bool Expect(ENotificationType type)
        {
            while (events.TryTake(out var e, 10000))
                if (e.type == type) return e.error == EErrorCode.Success;
            Console.WriteLine($"no {type} from the server");
            return false;
        }

        static int Tray(string[] args)
        {
            if (args[1] == "configure")
            {
                var config = new RemoteServiceConfiguration(args[2], args[3], args[5], args[4], true, true, 1, false, args.Length > 6 && args[6] == "disabled", true, false, false, "");
                EErrorCode written = manager.WriteConfiguration(config);
                Console.WriteLine($"WriteConfiguration: {written}");
                return written == EErrorCode.Success ? 0 : 1;
            }

            EErrorCode opened = manager.ManagerOpen(OnEvent, 1);
            if (opened != EErrorCode.Success)
            {
                Console.WriteLine($"ManagerOpen: {opened}");
                return 1;
            }
            bool ok = true;
            switch (args[1])
            {
                case "info":
                    manager.GetInformation(true, true, true, true, 1);
                    ok = Expect(ENotificationType.ManagerGetStatusAPI) && Expect(ENotificationType.ManagerDebugInformationAPI);
                    break;
                case "disconnect":
                    manager.DisconnectUser(2);
                    ok = Expect(ENotificationType.ManagerDisconnectUserAPI);
                    break;
                case "signout":
                    manager.UserSignedOut(3);
                    ok = Expect(ENotificationType.ManagerUserSignOutAPI);
                    break;
                case "stop":
                    manager.StopServer(4);
                    ok = Expect(ENotificationType.ManagerStopServerAPI);
                    break;
                case "update":
                    manager.ReadConfiguration(out RemoteServiceConfiguration config);
                    config.friendlyName = args[2];
                    manager.UpdateConfiguration(config, 5);
                    ok = Expect(ENotificationType.ManagerUpdateConfigurationAPI);
                    break;
                case "storeapp":
                    manager.UpdateStoreApplication(new VStoreApplication { description = args[2], fileName = args[3], isStoreApplication = true,
                        packageInfo = new VStoreApplicationFromHelperApp { PackageFamilyName = args[2], Id = "App", DisplayName = args[2], launchCommand = args[3] } }, 6);
                    ok = Expect(ENotificationType.ManagerStoreApplicationAPI);
                    break;
                case "listen":
                    // the server pushes to the tray that asked for information last
                    manager.GetInformation(true, false, false, false, 7);
                    System.Threading.Thread.Sleep(int.Parse(args[2]) * 1000);
                    break;
            }
            manager.ManagerClose();
            return ok ? 0 : 1;
        }
    }
}
