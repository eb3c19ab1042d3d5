/*
 * Runs a pool of four named-pipe server endpoints that manager clients connect to, and dispatches
 * their requests to the remote system's managers. Each pipe's transport id is its array index.
 * Every callback receives that id and uses it to choose the pipe for the reply. The pipe that most
 * recently sent ManagerGetInformation is remembered as the tray, and the Send…ToTray methods push
 * events only to it. When a transport reports an error, its slot is replaced by a fresh endpoint
 * waiting for the next client; Stop shuts every pipe down.
 */
using System;
using Newtonsoft.Json;

using static albeBex.ClientDataTypes;
using albeBex.Messaging;
using static albeBex.Messaging.Messages;

namespace albeBex.Remote
{
    public class TrayManager
    {
        const string LOGTAG = "TrayManager";

        /// <summary>
        /// Page template: {0} receives htmlHeader, {1} the diagnostics request counter and {2} the
        /// diagnostics body. The CSS braces are safe only because htmlHeader is passed as an
        /// argument; placed in this format string, they would have to be doubled.
        /// </summary>
        readonly string responseFormatString =
@"
<html>
{0}
<body>
<h1>albeBex Remote Diagnostics: {1}</h1>
{2}
</body>
</html>";

        readonly string htmlHeader =
@"
<head>
<style>
table, th, td {
    border: 1px solid black;
    border-collapse: collapse;
    text-align: left;
    padding: 8px;
}

tr:nth-child(even) {
    background-color: Beige;
}
</style>
</head>
";
        /// <summary>
        /// Incremented before each diagnostics page is built, so the first page's heading shows 1
        /// and the third shows 3.
        /// </summary>
        int requestCounter = 0;
        /// <summary>
        /// Used only to persist configuration received in ManagerUpdateConfiguration requests.
        /// </summary>
        readonly IManagerAPI managerAPI;
        // This determines the maximum number of people who can simultaneously connect to the Logon Manager - additional
        // people will be held until one or more current connections are disconnected. Once connected, a specific person 
        // can have more than once connection to the Logon Manager.
        const int MANAGER_NUMBER_SIMULTANEOUS_CONNECTIONS = 4;
        /// <summary>
        /// One slot per simultaneous connection, indexed by transport id. A slot is replaced when
        /// its pipe errors, and the whole array is set to null by Stop.
        /// </summary>
        private TransportPipes[] transportPipes;
        /// <summary>
        /// Sentinel meaning no pipe has identified itself as the tray; UInt32.MaxValue can never be
        /// a valid slot index.
        /// </summary>
        const uint TRAY_NOT_CONNECTED = UInt32.MaxValue;
        /// <summary>
        /// Slot index of the tray pipe. It is set by the latest ManagerGetInformation request and
        /// reset to the sentinel when that pipe reports an error.
        /// </summary>
        uint tidTray = TRAY_NOT_CONNECTED;

        /// <summary>
        /// Invoked by a transport on error. It drops the old pipe and installs a new listening
        /// endpoint under the same id, keeping the pool at full size. It returns false on every
        /// path, including out-of-range ids and caught exceptions.
        /// </summary>
        private unsafe bool CallbackTransportError(object transportId)
        {
            try
            {
                // The transport id is the index into the transport pipes array, so use it as such.  A
                // bulk-loaded array of transports was used so it could be zeroed before
                // initialization.
                uint tid = Convert.ToUInt32(transportId);
                // Everything after the cast is inside the try, so a transport id that cannot be
                // converted is logged rather than thrown.
                VsLogger.LogDebug(LOGTAG, $"TrayManager.CallbackTransportError({tid})");

                // Ensure it's valid.
                if (tid >= MANAGER_NUMBER_SIMULTANEOUS_CONNECTIONS)
                    return false;
                // connected
                if (tid == tidTray)
                    tidTray = TRAY_NOT_CONNECTED;

                // The slot can be null if the constructor failed before filling it, hence the
                // check before dropping the connection.
                if (transportPipes[tid] != null)
                    transportPipes[tid].DropConnection();

                // Get the next transport structure and reinitialize it.
                transportPipes[tid] = new TransportPipes(
                    (object)transportId, "pipe_minoNixServer", MANAGER_NUMBER_SIMULTANEOUS_CONNECTIONS, 65536, 65536,
                    CallbackTransportError, null, CallbackMessageReceived, CallbackMemoryRequest, CallbackMemoryFree);

                // Same create-then-restart sequence as the constructor uses; the new pipe reuses
                // the same transport id object, so later callbacks still map to this index.
                transportPipes[tid].CreateServerEndpoint();

                // Wait for the next client connection.
                transportPipes[tid].RestartServer();

            }
            catch (Exception e)
            {
                // Failures while rebuilding are logged and swallowed; the slot may then hold a
                // pipe that never restarted.
                VsLogger.LogCriticalException(LOGTAG, "Exception in TrayManager.CallbackTransportError()", e);
            }
            return false;
        }

        // This is the function called by the transports to request the memory to store 
        // the incoming message in.
        private unsafe byte[] CallbackMemoryRequest(object transportId, EMessageType messageType, int bytesRequested, object objectNeedingMemory, out int memoryTag)
        {
            // Tag this memory to be the correct size for the binary data - we know the size because we have stashed
            // it away for use here.
            memoryTag = 1;

            // Each incoming message gets a new array of exactly the requested size. The tag is
            // fixed at 1 and the free callback is empty, so the array is left to the garbage
            // collector.
            return new byte[bytesRequested];
        }

        // And this is the function the Media Transport calls when it's finished using
        // the buffer.
        private unsafe void CallbackMemoryFree(object transportId, int memoryTag, byte[] memoryAddress)
        {
        }

        /// <summary>
        /// Asks the tray to start an application or open a document by sending a
        /// ManagerStartApplication client event. It returns false if no tray is known or the write
        /// throws, and otherwise returns WriteMsg's result. The tray's outcome arrives later as a
        /// ManagerStartApplicationAPI message.
        /// </summary>
        public bool SendStartAppOrDocumentToTray(ENotificationType openType, string filename, string args, bool runAsAdmin, int requestId)
        {
            if (tidTray == TRAY_NOT_CONNECTED)
            {
                VsLogger.LogError(LOGTAG, "Unable to start application - tray is not connected");

                return false;
            }

            try
            {
                var info = new RemoteStartApplication(openType, filename, args, runAsAdmin, requestId);

                // Only messageSpecificData of the built event is serialized; the request id and
                // message type travel as WriteMsg arguments.
                string jsonData =
                    JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerStartApplication, EErrorCode.Success, info).messageSpecificData);

                return transportPipes[tidTray].WriteMsg(EMessageType.ClientEvent, requestId, false, jsonData, null, 0, true, "eventType: ManagerStartApplication");
            }
            catch (Exception e)
            {
                VsLogger.LogError(LOGTAG, "Caught exception writing to pipe. e: {0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Fire-and-forget: WriteMsg's result is ignored, and when no tray is known the method only
        /// logs.
        /// </summary>
        public void SendClientForcedLogoutEventToTray(int requestId = 0)
        {
            if (tidTray == TRAY_NOT_CONNECTED)
            {
                VsLogger.LogDebug(LOGTAG, "Tray not connected, not sending logout message.");
            }
            else
            {
                // Send the forced logout event to the tray
                try
                {
                    string jsonData =
                        JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerClientForcedSignOut, EErrorCode.Success).messageSpecificData);

                    transportPipes[tidTray].WriteMsg(EMessageType.ClientEvent, requestId, false, jsonData, null, 0, true, "eventType: ManagerClientForcedSignOut");
                }
                catch (Exception e)
                {
                    VsLogger.LogError(LOGTAG, "Caught exception writing to pipe. e: {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Pushes a new team-space GUID to the tray as a ManagerUpdateRemoteTeamSpace event. Like
        /// the logout notice, it is skipped when no tray is known and ignores write failures.
        /// </summary>
        public void SendRemoteTeamSpaceUpdateToTray(string teamSpaceGuid, int requestId = 0)
        {
            if (tidTray == TRAY_NOT_CONNECTED)
            {
                VsLogger.LogDebug(LOGTAG, "Tray not connected, not sending teamspace update to tray.");
            }
            else
            {
                try
                {
                    string jsonData =
                        JsonConvert.SerializeObject(MessageData.ClientEvent.Build(
                                requestId,
                                ENotificationType.ManagerUpdateRemoteTeamSpace,
                                EErrorCode.Success,
                                teamSpaceGuid
                                ).messageSpecificData);

                    transportPipes[tidTray].WriteMsg(EMessageType.ClientEvent, requestId, false, jsonData, null, 0, true, "eventType: ManagerClientForcedSignOut");
                }
                catch (Exception e)
                {
                    VsLogger.LogError(LOGTAG, "Caught exception writing to pipe. e: {0}", e.ToString());
                }
            }
        }

        // This is the callback invoked when a transport receives a message is expecting
        // a reply.
        private unsafe void CallbackMessageReceived(object transportId, EMessageType messageType, int requestId, byte[] rxJsonBuffer, int rxJsonBufferLength, byte[] binaryBuffer, int binaryBufferLength)
        {
            // transportId is the boxed slot index supplied when the pipe was created; an
            // out-of-range id is dropped without a reply.
            uint tid = Convert.ToUInt32(transportId);

            // Ensure it's valid.
            if (tid >= MANAGER_NUMBER_SIMULTANEOUS_CONNECTIONS)
                return;

            try
            {
                string strData;
                // Most types reply on the same pipe with a ClientEvent under the caller's request
                // id. ManagerGetInformation may send several replies or none,
                // ManagerStartApplicationAPI sends none, and unlisted types are ignored.
                switch (messageType)
                {
                    case EMessageType.ManagerStopServer:
                        VsLogger.LogNotice(LOGTAG, "StopServer request received");

                        // clientManager may be null, hence the null-conditional call; the reply is
                        // sent either way.
                        RemoteSystemMain.clientManager?.DisconnectUser();

                        strData = JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerStopServerAPI, EErrorCode.Success).messageSpecificData);

                        transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData, null, 0, true, "eventType: ManagerStopServerAPI");

                        // Waits one second after writing the reply and before stopping the
                        // application, blocking this callback's thread in the meantime.
                        System.Threading.Thread.Sleep(1000);
                        RemoteSystemMain.StopApplication();
                        break;
                    case EMessageType.ManagerDisconnectUser:
                        VsLogger.LogNotice(LOGTAG, "DisconnectUser request received");

                        RemoteSystemMain.clientManager?.DisconnectUser();

                        strData = JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerDisconnectUserAPI, EErrorCode.Success).messageSpecificData);

                        transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData,null, 0, true, "eventType: ManagerDisconnectUserAPI");
                        break;
                    case EMessageType.ManagerGetInformation:
                        // Any pipe sending this request becomes the tray, even if its JSON then
                        // fails to parse; a later request from another pipe takes over.
                        tidTray = tid;

                        // If parsing fails, nothing is sent back. Each requested section is
                        // written as its own message, in the order status, metrics, capabilities,
                        // diagnostics, all under the same request id.
                        if (ManagerInterface.ManagerGetInformationRequest.FromJSON(rxJsonBuffer, rxJsonBufferLength, out var request))
                        {
                            if (request.getStatus)
                            {
                                var status = new RemoteServerStatus(RemoteSystemMain.fsm.GetServerState(), RemoteSystemMain.configManager.GetConfigEmail(),
                                        RemoteSystemMain.cloudManager.GetUserRoles());

                                strData = JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerGetStatusAPI, EErrorCode.Success, status).messageSpecificData);

                                transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData, null, 0, false, "eventType: ManagerStatus");
                            }
                            if (request.getMetrics)
                            {
                                WebRtcMetrics metrics = new WebRtcMetrics();
                                // GetMetrics fills the struct by reference, and its error code
                                // goes into the reply alongside whatever it left in metrics.
                                var res = RemoteSystemMain.metricsManager.GetMetrics(ref metrics);
                                strData = JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerGetMetricsAPI, res, metrics).messageSpecificData);
                                transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData,null, 0, false, "eventType: ManagerGetMetricsAPI");
                            }
                            if (request.getCapabilities)
                            {
                                // Default result when no client capabilities are available; the
                                // reply is still sent with this code.
                                var res = EErrorCode.ClientCapsNotSet;
                                if (RemoteSystemMain.clientManager.GetConnectedClientCapabilities(out var capabilities))
                                {
                                    res = EErrorCode.Success;
                                    // The loop writes through the out field of each display object
                                    // held in capabilities, so the reply built below carries the
                                    // looked-up codecs.
                                    foreach(DisplayCapability display in capabilities.displays)
                                    {
                                        RemoteSystemMain.clientManager.WebRtcAPI.TryGetVideoCodecForDisplay((uint)display.captureIndex, display.isPrimary, out display.videoCodec);
                                    }
                                }

                                strData = JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerGetPlatformCapabilitiesAPI, res, capabilities).messageSpecificData);
                                transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData,null, 0, false, "eventType: ManagerGetPlatformCapabilitiesAPI");
                            }
                            if (request.getDiagnostics)
                            {
                                // The body concatenates the diagnostics fragments from the main
                                // system, cloud manager and client manager, in that order, and
                                // drops them into the HTML template.
                                var strDiagnostics = string.Format(responseFormatString, htmlHeader, ++requestCounter,
                                    RemoteSystemMain.GetDiagnostics()
                                    + RemoteSystemMain.cloudManager.GetDiagnostics()
                                    + RemoteSystemMain.clientManager.GetDiagnostics());
                                strData = JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerDebugInformationAPI, EErrorCode.Success, strDiagnostics).messageSpecificData);

                                transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData, null, 0, false, "eventType: ManagerDebugInformationAPI");
                            }
                        }
                        break;
                    case EMessageType.ManagerUserSignOut:
                        VsLogger.LogNotice(LOGTAG, "UserSignOut request received");

                        // The sign-out result becomes the reply's error code, so the caller learns
                        // whether sign-out succeeded.
                        var errSignOut = RemoteSystemMain.OnUserSignedOut();

                        strData = Messages.ObjectToJSON(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerUserSignOutAPI, errSignOut).messageSpecificData);

                        transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData, null, 0, true, "eventType: ManagerUserSignOutAPI");

                        break;
                    case EMessageType.ManagerUpdateConfiguration:
                        VsLogger.LogInformation(LOGTAG, "UpdateConfiguration request received");

                        // Stays InvalidParameter when the JSON does not parse, so the caller is
                        // told the configuration was rejected.
                        var errUpdateConfiguration = EErrorCode.InvalidParameter;

                        if (ClientDataTypes.RemoteServiceConfiguration.FromJSON(rxJsonBuffer, rxJsonBufferLength, out var newConfig))
                        {
                            // The configuration is written through managerAPI and reread only on
                            // success, so configManager reflects the stored values.
                            errUpdateConfiguration = managerAPI.WriteConfiguration(newConfig);
                            if (errUpdateConfiguration == EErrorCode.Success)
                            {
                                //  Read what was written back into the configuration manager.
                                RemoteSystemMain.configManager.ReadConfiguration();
                            }
                        }

                        // Called on every update request, including failed or unparsable ones,
                        // passing whether a client is currently connected.
                        AlbeBexDLL.OnRemoteServerConfigurationChange(RemoteSystemMain.clientManager.IsClientConnected());

                        strData = JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerUpdateConfigurationAPI, errUpdateConfiguration).messageSpecificData);

                        transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData, null, 0, true, "eventType: ManagerUpdateConfigurationAPI");
                        break;
                        
                    case EMessageType.ManagerStoreApplication:
                        VsLogger.LogDebug(LOGTAG, "ManagerStoreApplication received");
                        // Becomes Success whenever the JSON parses, even if clientManager is null
                        // and nothing receives the applications.
                        EErrorCode errStoreApplication = EErrorCode.InvalidParameter;

                        if (VStoreApplication.FromJSON(rxJsonBuffer, rxJsonBufferLength, out var appsContainer))
                        {
                            RemoteSystemMain.clientManager?.OnNewStoreApplication(appsContainer);
                            errStoreApplication = EErrorCode.Success;
                        }

                        strData = JsonConvert.SerializeObject(MessageData.ClientEvent.Build(requestId, ENotificationType.ManagerStoreApplicationAPI, errStoreApplication).messageSpecificData);

                        transportPipes[tid].WriteMsg(EMessageType.ClientEvent, requestId, false, strData, null, 0, true, "eventType: ManagerStoreApplicationAPI");
                        break;
                    // Result of a start request sent by SendStartAppOrDocumentToTray; it is
                    // forwarded to the client, and no reply goes back on the pipe.
                    case EMessageType.ManagerStartApplicationAPI:
                        VsLogger.LogDebug(LOGTAG, "ManagerStartApplicationAPI received");

                        if (RemoteStartApplicationResult.FromJSON(rxJsonBuffer, rxJsonBufferLength, out var startResult))
                        {
                            RemoteSystemMain.clientManager?.SendClientLaunchApplicationResults(startResult);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                // Any exception, including a failed reply write, is logged here rather than
                // propagating into the transport.
                VsLogger.LogCriticalException(LOGTAG, "Exception in TrayManager.CallbackMessageReceived()", e);
            }
        }

        /// <summary>
        /// Creates all four endpoints under the same pipe name, each with its index as transport
        /// id, and starts each one listening. If creation fails partway, later slots stay null;
        /// CallbackTransportError and Stop both check for that.
        /// </summary>
        public TrayManager(IManagerAPI managerAPI_)
        {
            managerAPI = managerAPI_;
            try
            {
                transportPipes = new TransportPipes[MANAGER_NUMBER_SIMULTANEOUS_CONNECTIONS];

                for (uint ui = 0; ui < MANAGER_NUMBER_SIMULTANEOUS_CONNECTIONS; ui += 1)
                {
                    // The transport ID is the index into the transport array, so bulk load a number so it can be zeroed by the compiler.
                    transportPipes[ui] = new TransportPipes(
                            (object)ui, "pipe_minoNixServer", MANAGER_NUMBER_SIMULTANEOUS_CONNECTIONS, 65536, 65536,
                            CallbackTransportError, null, CallbackMessageReceived, CallbackMemoryRequest, CallbackMemoryFree);

                    transportPipes[ui].CreateServerEndpoint();
                    transportPipes[ui].RestartServer();
                }
            }
            catch (Exception e)
            {
                VsLogger.LogCriticalException(LOGTAG, "Exception in TrayManager.TrayManager()", e);
            }
        }

        public void Stop()
        {
            if (transportPipes == null)
                return;

            try
            {
                // Each pipe is shut down and its slot cleared before the array itself is dropped;
                // a second call returns at once because the array is already null.
                for (uint ui = 0; ui < MANAGER_NUMBER_SIMULTANEOUS_CONNECTIONS; ui += 1)
                {
                    if (transportPipes[ui] != null)
                        transportPipes[ui].Shutdown();
                    transportPipes[ui] = null;
                }
                transportPipes = null;
            }
            catch (Exception e)
            {
                VsLogger.LogCriticalException(LOGTAG, "Exception in TrayManager.Stop()", e);
            }
        }
    }
}
