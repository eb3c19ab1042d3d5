/*
 * Implements the manager side of the link to the remote service in two halves. Registry and mutex
 * helpers work without any connection: they report or toggle the current user's Run entry, detect
 * a running server through a named mutex, and read or write the service configuration under HKLM,
 * protecting text fields with DPAPI. ManagerOpen creates a TransportPipes client, stores the
 * caller's delegate and id, and moves channelState from Closed through OpenPending to Open. Each
 * send method first requires Open, serialises its argument to JSON and writes one message.
 * Incoming ClientEvent messages are decoded in CallbackMessageReceived and forwarded to the stored
 * delegate, while CallbackTransportError drops the pipe and reports ManagerChannelClosed.
 */
using static albeBex.ClientDataTypes;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading;
using albeBex.Messaging;
using static albeBex.Messaging.Messages;
using static albeBex.Messaging.Messages.MessageData;

namespace albeBex
{
    /// <summary>
    /// Implements the IManagerAPI interface.
    /// </summary>
    public class ManagerInterface : IManagerAPI
    {
        /// <summary>
        /// Tag prefixed to every log entry written by this class.
        /// </summary>
        private const string LOGTAG = "PAPI-ManagerAPI";
        /// <summary>
        /// Entropy passed to every DPAPI.Encrypt and DPAPI.Decrypt call here; values written by
        /// WriteConfiguration can only be decrypted by ReadConfiguration when both use this same
        /// value.
        /// </summary>
        readonly string cryptEntropy = "<dpapi-entropy>";
        /// <summary>
        /// Starts as Closed, the enum's first member; only ManagerOpen sets OpenPending or Open,
        /// and ManagerClose, a failed open or CallbackTransportError return it to Closed.
        /// </summary>
        private EChannelState channelState;
        /// <summary>
        /// Set to null whenever the connection is dropped, which is why each send method checks it
        /// again after checking channelState.
        /// </summary>
        private TransportPipes pipeClient;
        /// <summary>
        /// Stored by ManagerOpen; callerCallbackId is passed back unchanged as the fourth argument
        /// of every notification.
        /// </summary>
        AppEventDelegate eventCallbackDelegate;
        int callerCallbackId;

        #region Internal Classes
        /// <summary>
        /// Carries the four GetInformation flags as one JSON object; Newtonsoft serialises the
        /// public fields by name, so renaming a field changes the message the service receives.
        /// </summary>
        public class ManagerGetInformationRequest
        {
            public bool getStatus;
            public bool getMetrics;
            public bool getCapabilities;
            public bool getDiagnostics;
            
            public ManagerGetInformationRequest(bool getStatus_, bool getMetrics_, bool getCapabilities_, bool getDiagnostics_)
            {
                getStatus = getStatus_;
                getMetrics = getMetrics_;
                getCapabilities = getCapabilities_;
                getDiagnostics = getDiagnostics_;
            }

            /// <summary>
            /// Decodes only the first jsonLength bytes as UTF-8, so a buffer larger than the
            /// message can be passed in.
            /// </summary>
            public static bool FromJSON(byte[] json, int jsonLength, out ManagerGetInformationRequest result)
            {
                return albeBex.BaseLibrary.Helpers.JsonToObject(System.Text.Encoding.UTF8.GetString(json, 0, jsonLength), out result);
            }
        }
        #endregion

        #region Local APIs
        bool IManagerAPI.IsRunAtCurrentUserLoginEnabled(string appKey)
        {
            return IsRunAtCurrentUserLoginEnabledWorker(appKey);
        }

        /// <summary>
        /// True when a value named appKey exists under the current user's Run key, whatever path it
        /// holds; a missing key, a missing value or any exception during the lookup gives false.
        /// </summary>
        private bool IsRunAtCurrentUserLoginEnabledWorker(string appKey)
        {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (rk == null)
            {
                return false;
            }
            try
            {
                object o = rk.GetValue(appKey);
                if (o == null)
                {                    
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        EErrorCode IManagerAPI.StartAtCurrentUserLogin(string appKey, string appFilepath, bool fEnable)
        {
            return StartAtCurrentUserLoginWorker(appKey, appFilepath, fEnable);
        }

        /// <summary>
        /// Enable writes appFilepath as a string value named appKey, and Registry.SetValue creates
        /// the Run key if it is absent; disable deletes that value. Access errors map to
        /// UnauthorizedAccessException, and any other exception propagates to the caller.
        /// </summary>
        private EErrorCode StartAtCurrentUserLoginWorker(string appKey, string appFilepath, bool fEnable)
        {
            try
            {
                if (fEnable)
                {
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run", appKey, appFilepath, RegistryValueKind.String);
                }
                else
                {
                    RegistryKey rk = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
                    if (rk != null)
                    {
                        try
                        {
                            // DeleteValue throws ArgumentException when appKey is not present;
                            // swallowing it means disabling an entry that never existed still
                            // returns Success.
                            rk.DeleteValue(appKey);
                        }
                        catch (System.ArgumentException)
                        {
                        }
                        rk.Close();
                    }
                }
            }
            catch(System.UnauthorizedAccessException)
            {
                return EErrorCode.UnauthorizedAccessException;
            }
            catch (System.Security.SecurityException)
            {
                return EErrorCode.UnauthorizedAccessException;
            }
            return EErrorCode.Success;
        }

        bool IManagerAPI.IsServerRunning()
        {
            return IsServerRunningWorker();
        }

        /// <summary>
        /// Can be used to determine if a remote server is running.
        /// </summary>
        private bool IsServerRunningWorker()
        {
            // Probes the named mutex for 10 ms: if another process holds it the wait fails and the
            // server counts as running. If this call acquires it, no one else holds it, so it is
            // released at once and false is returned. Any exception, such as an abandoned mutex,
            // also reports not running.
            Mutex serverMutex;
            try
            {
                serverMutex = new Mutex(false, "minoNixSecureInstance");
                if (!serverMutex.WaitOne(10, false))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
            serverMutex.ReleaseMutex();
            return false;
        }

        void IManagerAPI.SetDebugParameters(string jsonParameters_)
        {
        }

        #endregion

        #region Pipe Callbacks
        /// <summary>
        /// Marks the channel Closed before dropping the pipe, so send methods called meanwhile
        /// return ChannelNotOpen, then notifies the caller with a Success code, null data and
        /// requestId 0; the ?. skips the notice when no delegate is stored.
        /// </summary>
        private bool CallbackTransportError(object transportCallbackId)
        {
            VsLogger.LogWarning(LOGTAG, $"transport reported an error");
            channelState = EChannelState.Closed;

            // signal to callbacks that we are closing this pipe
            if (null != pipeClient)
            {
                pipeClient.DropConnection();
                pipeClient = null;
            }

            // let the customer know
            this.eventCallbackDelegate?.Invoke(EErrorCode.Success, ENotificationType.ManagerChannelClosed, null, this.callerCallbackId, 0);

            return false;
        }
        /// <summary>
        /// Supplies receive buffers to the transport: a fresh array of exactly bytesRequested bytes
        /// each time, always tagged 1, and CallbackMemoryFree receives that tag back.
        /// </summary>
        private byte[] CallbackMemoryRequest(object transportCallbackId, EMessageType messageType, int bytesRequested, object objectNeedingMemory, out int memoryTag)
        {
            memoryTag = 1;
            return new byte[bytesRequested];
        }
        private void CallbackMemoryFree(object transportCallbackId, int memoryTag, byte[] memoryAddress)
        {
            // in C# the memory address is an object that goes out of scope and gets garbage collected
            // in C# an array is actually a referenced type so the object can go out of scope and the reference count can go to zero and will go garbage collected to return it to the heap.
            //We do not need to de-allocate anything.
        }
        /// <summary>
        /// Acts only on ClientEvent messages; any other messageType is ignored without logging. The
        /// requestId handed to the caller is the one decoded from the event's JSON, not the
        /// transport's requestId argument. Every exception, including one thrown by the caller's
        /// delegate or raised because no delegate is stored, is swallowed here and does not
        /// propagate into the transport.
        /// </summary>
        private void CallbackMessageReceived(object transportCallbackId, EMessageType messageType, int requestId, byte[] jsonBuffer, int jsonBufferLength, byte[] binaryBuffer, int binaryBufferLength)
        {
            try
            {
                switch (messageType)
                {
                    case EMessageType.ClientEvent:   // EMessageType.AppCallback
                        {
                            // unpack into the underlying type
                            ClientEvent me = (ClientEvent)JSONToObject(EMessageType.ClientEvent, jsonBuffer, jsonBufferLength);

                            // convert objectData back from json string
                            Object notificationData = ClientEvents.JSONToObject(me.notificationType, me.objectDataAsJson);

                            // call the client as appropriate
                            switch (me.notificationType)
                            {
                                // event errors only
                                case ENotificationType.ClientResetNotification:
                                case ENotificationType.MonitorResetNotification:
                                case ENotificationType.StartApplicationErrorNotification:
                                case ENotificationType.ThirdPartyStreamLaunchErrorNotification:
                                case ENotificationType.ClientModeNotification:
                                    // These notifications carry only an error code, so the decoded
                                    // notificationData is dropped and null is passed.
                                    this.eventCallbackDelegate(me.errorCode, me.notificationType, null, this.callerCallbackId, me.requestId);
                                    break;
                                //Remote Manager notifications
                                case ENotificationType.CloudSocketConnectNotification:        // The manager's cloud client is connected to the cloud.
                                case ENotificationType.ManagerChannelClosed:     // The manager's cloud client is disconnected from the cloud.
                                case ENotificationType.CloudMessageNotification:
                                case ENotificationType.ClientAndCloudSocketsConnectNotification:
                                case ENotificationType.ClientRatingNotification:
                                case ENotificationType.ManagerGetStatusAPI:
                                // the replies and requests the service sends to the tray
                                case ENotificationType.ManagerGetMetricsAPI:
                                case ENotificationType.ManagerGetPlatformCapabilitiesAPI:
                                case ENotificationType.ManagerDebugInformationAPI:
                                case ENotificationType.ManagerStopServerAPI:
                                case ENotificationType.ManagerDisconnectUserAPI:
                                case ENotificationType.ManagerUserSignOutAPI:
                                case ENotificationType.ManagerUpdateConfigurationAPI:
                                case ENotificationType.ManagerStoreApplicationAPI:
                                case ENotificationType.ManagerStartApplication:
                                case ENotificationType.ManagerClientForcedSignOut:
                                case ENotificationType.ManagerUpdateRemoteTeamSpace:
                                    // Passes the object that ClientEvents.JSONToObject built for
                                    // this notificationType; a new notification type must be
                                    // listed in one of these groups or it falls through to the
                                    // warning below.
                                    this.eventCallbackDelegate(me.errorCode, me.notificationType, notificationData, this.callerCallbackId, me.requestId);
                                    break;
                                default:
                                    VsLogger.LogWarning(LOGTAG, $"Unhandled manager message.  notificationType: {me.notificationType}");
                                    break;
                            }
                        }
                        break;
                }
            }
            catch
            {
                //suppress exceptions
            }
        }
        #endregion 

        #region API to Service
        /// <summary>
        /// Establishes a connection to the server.
        /// </summary>
        /// <returns>
        /// None: Successfully connected.
        /// PipeConnectionFailed: Connection failed.
        /// ChannelOpenPending
        /// ChannelAlreadyOpen
        /// </returns>
        EErrorCode IManagerAPI.ManagerOpen(AppEventDelegate eventCallbackDelegate_, int callerCallbackId_)
        {
            // Only a Closed channel proceeds, so a second open while connecting or connected
            // cannot replace the stored delegate or pipe.
            if (this.channelState == EChannelState.OpenPending)
            {
                return EErrorCode.ChannelOpenInProcess;
            }

            if (this.channelState == EChannelState.Open)
            {
                return EErrorCode.ChannelAlreadyOpen;
            }

            // Stored before the pipe is created, so any callback the transport raises during the
            // connect already finds the caller's delegate and id.
            this.eventCallbackDelegate = eventCallbackDelegate_;
            this.callerCallbackId = callerCallbackId_;
            this.channelState = EChannelState.OpenPending;

            try
            {
                // Wires the error, message, memory-request and memory-free callbacks into the
                // transport, passes null for the new-connection callback, and hands the 65536
                // buffer sizes to TransportPipes as given.
                this.pipeClient = new TransportPipes(0xBEEF, "pipe_minoNixServer",
                    1, 
                    65536,
                    65536,
                    new TransportBase.CALLBACK_TRANSPORT_ERROR(this.CallbackTransportError),
                    null,  //CALLBACK_NEWCONNECTION
                    this.CallbackMessageReceived,
                    this.CallbackMemoryRequest,
                    this.CallbackMemoryFree);

                // connect to the pipe
                if (this.pipeClient.ConnectToServer("pipe_minoNixServer", 0, null) == EErrorCode.Success)
                {
                    // Only a Success result from ConnectToServer opens the channel; any other
                    // result or an exception falls through to the reset below.
                    this.channelState = EChannelState.Open;
                    return EErrorCode.Success;
                }
            }
            catch (Exception e)
            {
                VsLogger.LogError(LOGTAG, $"exception connecting to pipe: {e}");
            }

            // Restores Closed and forgets the delegate and id so that a later ManagerOpen starts
            // fresh; every failure returns the same code, and the exception text only goes to the
            // log.
            this.channelState = EChannelState.Closed;
            this.eventCallbackDelegate = null;
            this.callerCallbackId = 0;
            return EErrorCode.ConnectFailedExtended;
        }

        /// <summary>
        /// OpenPending lasts only while ManagerOpen is connecting; Closed is the default value of
        /// channelState.
        /// </summary>
        enum EChannelState
        {
            Closed,
            OpenPending,
            Open,
        }

        /// <summary>
        /// Closes the connection to the service.
        /// </summary>
        /// <returns>
        /// None if successfully closed
        /// </returns>
        EErrorCode IManagerAPI.ManagerClose()
        {
            // During OpenPending or when already Closed this returns ChannelNotOpen. Unlike
            // CallbackTransportError, closing here sends no ManagerChannelClosed notification and
            // leaves the stored delegate in place.
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if(null != this.pipeClient)
            {
                // mark the pipe that we are closing it
                this.pipeClient.DropConnection();
                this.pipeClient = null;
            }

            this.channelState = EChannelState.Closed;
            return EErrorCode.Success;
        }

        /// <summary>
        /// Notify the service that the user has signed out
        /// </summary>
        EErrorCode IManagerAPI.UserSignedOut(int requestId)
        {
            // The send methods share this pattern: require Open, then write only if pipeClient is
            // still set. Success means the message was handed to WriteMsg, whose result is not
            // checked; it does not mean the service acted on it.
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if(null != this.pipeClient)
            {
                // A signal-only message: no JSON body or binary data is attached.
                this.pipeClient.WriteMsg(EMessageType.ManagerUserSignOut, requestId, false,
                    null, null, 0, true, "eventType: IManagerAPI.UserSignOut");
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Stop the albeBex Remote Access service
        /// </summary>
        EErrorCode IManagerAPI.StopServer(int requestId)
        {
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if (null != this.pipeClient)
            {
                // Carries no body, and channelState stays Open here even though the request
                // targets the server.
                this.pipeClient.WriteMsg(EMessageType.ManagerStopServer, requestId, false,
                    null, null, 0, true, "eventType: IManagerAPI.StopServer");
            }

            return EErrorCode.Success;
        }


        /// <summary>
        /// Tell the remote access service to disconnect the user
        /// </summary>
        EErrorCode IManagerAPI.DisconnectUser(int requestId)
        {
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if(null != this.pipeClient)
            {
                // Body-less like the others; the requestId travels with the message, and
                // CallbackMessageReceived forwards each event's own requestId back to the caller.
                this.pipeClient.WriteMsg(EMessageType.ManagerDisconnectUser, requestId, false,
                    null, null, 0, true, "eventType: IManagerAPI.DisconnectUser");
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Registry.GetValue returns null when the key itself is missing and defaultValue when only
        /// the value is missing; a value not stored as a DWORD fails the (int) cast and also yields
        /// defaultValue, so a REG_SZ "3" returns defaultValue, not 3.
        /// </summary>
        private int MyReadIntFromRegistry(string key, string value, int defaultValue)
        {
            try
            {
                Object o = Registry.GetValue(key, value, defaultValue);
                if (o == null)
                {
                    return defaultValue;
                }
                return (int)o;

            }
            catch
            {
                return defaultValue;
            }
        }
        /// <summary>
        /// Only a DWORD equal to 1 reads as true, so 0 or 2 read as false; a missing key, a missing
        /// value or a non-DWORD type gives defaultValue. The default is converted to 1 or 0 so it
        /// passes through the same comparison when the value is absent.
        /// </summary>
        private Boolean MyReadBoolFromRegistry(string key, string value, bool defaultValue)
        {
            try
            {
                int defaultAsInteger = defaultValue ? 1 : 0;
                Object o = Registry.GetValue(key, value, defaultAsInteger);
                if (o == null)
                {
                    return defaultValue;
                }

                return 1 == (int)o;
            }
            catch
            {
                return defaultValue;
            }
        }

        // public (user specified) settings and does not need to be encrypted

        bool IManagerAPI.IsStartServerAtBootOrLoginEnabled()
        {
            // Defaults to true when enableAtBoot was never written, the same default
            // ReadConfiguration uses for isEnabledAtBoot.
            return MyReadBoolFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "enableAtBoot", true);
        }

        /// <summary>
        /// Read the current albeBex client configuration
        /// </summary>
        EErrorCode IManagerAPI.ReadConfiguration(out RemoteServiceConfiguration config)
        {
            // Filled with defaults first so the out value is always assigned: an early return
            // hands back these defaults, and an access error partway through returns whatever
            // fields were read before it.
            config = new RemoteServiceConfiguration(null, null, null, null, true, true, 1, false, false, true, false, false, "");

            try
            {
                string encryptedValue;

                // email address
                encryptedValue = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "a", "");
                string encryptedValue2 = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "b", "");

                // The email and guid values must both be present; if either is missing, nothing is
                // decrypted and the defaults are returned.
                if (string.IsNullOrEmpty(encryptedValue) || string.IsNullOrEmpty(encryptedValue2))
                {
                    return EErrorCode.RegistryEntryNotFound;
                }

                string errorMessage;
                config.email = DPAPI.Decrypt(encryptedValue, cryptEntropy, out errorMessage);

                // registered guid
                config.guid = DPAPI.Decrypt(encryptedValue2, cryptEntropy, out errorMessage);

                // friendlyName
                encryptedValue = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "c", "");
                // Falls back to "My Computer" both when no value is stored and when decryption
                // yields an empty string.
                if (string.IsNullOrEmpty(encryptedValue))
                {
                    config.friendlyName = "My Computer";
                }
                else
                {
                    config.friendlyName = DPAPI.Decrypt(encryptedValue, cryptEntropy, out errorMessage);
                    if (string.IsNullOrEmpty(config.friendlyName))
                    {
                        config.friendlyName = "My Computer";
                    }
                }


                // vwaasDomain
                string domainName;
                (this as IManagerAPI).ReadVwaasDomainName(out domainName);
                // The status code from ReadVwaasDomainName is ignored, so a missing domain value
                // leaves an empty string here.
                config.vwaasDomain = domainName;

                // teamSpaceGuidAutoConnect
                encryptedValue = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "TeamSpace", "");
                // Decrypted only when a value is stored; otherwise teamSpaceGuidAutoConnect keeps
                // its constructor value.
                if (!string.IsNullOrEmpty(encryptedValue))
                {
                    config.teamSpaceGuidAutoConnect = DPAPI.Decrypt(encryptedValue, cryptEntropy, out errorMessage);
                }

                // These defaults apply when a value is absent or not a DWORD; for example, a
                // missing virtualMonitorCount gives 0 and a missing keepFromSleeping gives true.
                config.isEnabledAtBoot = MyReadBoolFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "enableAtBoot", true);
                config.isConnectionsDisabled = MyReadBoolFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "disableConnections", false);
                config.isKeptFromSleeping = MyReadBoolFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "keepFromSleeping", true);
                config.numberVirtualMonitors = MyReadIntFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "virtualMonitorCount", 0);
                config.isVirtualMonitorPersisted = MyReadBoolFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "virtualMonitorPersist", false);
                config.isGPUCaptureEnabled = MyReadBoolFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "Capture-D3D", true);
                config.isLogoutIfSessionLockedOnConnect = MyReadBoolFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "logoutIfSessionLockedOnConnect", false);
                config.isVirtualMachine = MyReadBoolFromRegistry("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "isVirtualMachine", false);
            }
            catch (System.UnauthorizedAccessException)
            {
                // Only access errors are mapped; any other exception, such as a value of the wrong
                // type failing a string cast above, propagates to the caller.
                return EErrorCode.UnauthorizedAccessException;
            }
            catch(System.Security.SecurityException)
            {
                return EErrorCode.UnauthorizedAccessException;
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Returns RegistryEntryNotFound for a missing or empty value; domainName is then "", or
        /// null when the Remote key itself is absent, because Registry.GetValue returns null in
        /// that case. Unlike the other readers, any exception is logged and mapped to Exception.
        /// </summary>
        EErrorCode IManagerAPI.ReadVwaasDomainName(out string domainName)
        {
            domainName = "";
            try
            {
                domainName = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "domain", "");
                if (string.IsNullOrEmpty(domainName))
                {
                    return EErrorCode.RegistryEntryNotFound;
                }
                return EErrorCode.Success;
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(LOGTAG, $"ReadVwaasDomainName() failed.", e);
                return EErrorCode.Exception;
            }
        }

        /// <summary>
        /// set the albeBex client configuration.
        /// </summary>
        EErrorCode IManagerAPI.WriteConfiguration(RemoteServiceConfiguration config)
        {
            // Writes each field in turn with no rollback, so a failure partway leaves the earlier
            // values already changed. Writing under HKLM normally needs administrator rights;
            // lacking them surfaces as UnauthorizedAccessException or SecurityException, and both
            // map to the same code.
            try
            {
                string encryptedValue;

                // email address
                encryptedValue = DPAPI.Encrypt(DPAPI.KeyType.MachineKey, config.email, cryptEntropy, "Johnny Cat");
                // Each text field is encrypted with the machine key and the shared entropy, the
                // same entropy ReadConfiguration passes to Decrypt.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "a", encryptedValue, RegistryValueKind.String);

                // registered guid
                encryptedValue = DPAPI.Encrypt(DPAPI.KeyType.MachineKey, config.guid, cryptEntropy, "Aggie");
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "b", encryptedValue, RegistryValueKind.String);

                // friendlyName
                encryptedValue = DPAPI.Encrypt(DPAPI.KeyType.MachineKey, config.friendlyName, cryptEntropy, "Morrow");
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "c", encryptedValue, RegistryValueKind.String);

                // vwaasDomain
                if(!string.IsNullOrEmpty(config.vwaasDomain))
                    Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "domain", config.vwaasDomain, RegistryValueKind.String);

                // teamSpaceGuidAutoConnect
                encryptedValue = DPAPI.Encrypt(DPAPI.KeyType.MachineKey, config.teamSpaceGuidAutoConnect, cryptEntropy, "Cowboys");
                // The domain above is skipped when empty, so a previously stored domain survives;
                // the team space value is always written, even when empty.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "TeamSpace", encryptedValue, RegistryValueKind.String);

                // boolean values.  If write one, just write them all this way so we don't have to keep
                // track of which ones are still default, etc.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "enableAtBoot", config.isEnabledAtBoot ? 1 : 0, RegistryValueKind.DWord);
                // Booleans are stored as DWORD 1 or 0, which MyReadBoolFromRegistry reads back by
                // comparing with 1.
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "keepFromSleeping", config.isKeptFromSleeping ? 1 : 0, RegistryValueKind.DWord);
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "virtualMonitorCount", config.numberVirtualMonitors, RegistryValueKind.DWord);
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "disableConnections", config.isConnectionsDisabled ? 1 : 0, RegistryValueKind.DWord);
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "virtualMonitorPersist", config.isVirtualMonitorPersisted ? 1 : 0, RegistryValueKind.DWord);
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "Capture-D3D", config.isGPUCaptureEnabled ? 1 : 0, RegistryValueKind.DWord);
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "logoutIfSessionLockedOnConnect", config.isLogoutIfSessionLockedOnConnect ? 1 : 0, RegistryValueKind.DWord);
                Registry.SetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\albeBex\\Remote", "isVirtualMachine", config.isVirtualMachine ? 1 : 0, RegistryValueKind.DWord);
            }
            catch(System.UnauthorizedAccessException)
            {
                return EErrorCode.UnauthorizedAccessException;
            }
            catch (System.Security.SecurityException)
            {
                return EErrorCode.UnauthorizedAccessException;
            }
            catch
            {
                // Any other exception returns Exception.
                return EErrorCode.Exception;
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Sends the whole configuration object as Newtonsoft JSON in the message body; this method
        /// writes nothing to the registry, and its fields are serialised as plain JSON rather than
        /// DPAPI-encrypted.
        /// </summary>
        EErrorCode IManagerAPI.UpdateConfiguration(RemoteServiceConfiguration configurationToSave, int requestId)
        {
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if(null != this.pipeClient)
            {
                string configurationJson = Newtonsoft.Json.JsonConvert.SerializeObject(configurationToSave);
                this.pipeClient.WriteMsg(EMessageType.ManagerUpdateConfiguration, requestId, false,
                    configurationJson, null, 0, true, "eventType: IManagerAPI.UpdateConfiguration");
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Serialises newApp and sends it as a ManagerStoreApplication message; unlike the other
        /// senders, requestId has no default value in the interface.
        /// </summary>
        EErrorCode IManagerAPI.UpdateStoreApplication(VStoreApplication newApp, int requestId)
        {
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if(null != this.pipeClient)
            {
                string configurationJson = Newtonsoft.Json.JsonConvert.SerializeObject(newApp);
                this.pipeClient.WriteMsg(EMessageType.ManagerStoreApplication, requestId, false,
                    configurationJson, null, 0, true, "eventType: IManagerAPI.UpdateStoreApplication");
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Reports local state only and sends nothing: ChannelNotOpen unless Open, NotConnected if
        /// the pipe was dropped while the state still reads Open, otherwise Success.
        /// </summary>
        EErrorCode IManagerAPI.GetCommunicationStatus()
        {
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if(this.pipeClient == null)
            {
                return EErrorCode.NotConnected;
            }

            return EErrorCode.Success;
        }

        /// <summary>
        /// Retrieve all remote service information
        /// </summary>
        EErrorCode IManagerAPI.GetInformation(bool fGetStatus, bool fGetMetrics, bool fGetCapabilities, bool fGetDiagnostics, int requestId)
        {
            // The four flags travel as one ManagerGetInformationRequest, and anything the service
            // sends back arrives through CallbackMessageReceived. This is the only sender that
            // passes false as WriteMsg's seventh argument.
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if(null != this.pipeClient)
            {
                ManagerGetInformationRequest mgi = new ManagerGetInformationRequest(fGetStatus, fGetMetrics, fGetCapabilities, fGetDiagnostics);
                string mgiJson = Newtonsoft.Json.JsonConvert.SerializeObject(mgi);
                this.pipeClient.WriteMsg(EMessageType.ManagerGetInformation, requestId, false,
                    mgiJson, null, 0, false, "eventType: IManagerAPI.GetInformation");
            }

            return EErrorCode.Success;
        }

        EErrorCode IManagerAPI.EnableClientMetrics(bool fEnable, int requestid)
        {
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            // Once the channel is Open, this always returns NotImplemented and sends nothing.
            return EErrorCode.NotImplemented;
        }

        /// <summary>
        /// Serialises the RemoteStartApplicationResult and sends it as a ManagerStartApplicationAPI
        /// message, following the same Open and pipeClient checks as the other senders.
        /// </summary>
        EErrorCode IManagerAPI.SendStartApplicationAPI(RemoteStartApplicationResult rsa, int requestId)
        {
            if (this.channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }

            if(null != this.pipeClient)
            {
                string rsaJson = Newtonsoft.Json.JsonConvert.SerializeObject(rsa);
                this.pipeClient.WriteMsg(EMessageType.ManagerStartApplicationAPI, requestId, false,
                    rsaJson, null, 0, true, "eventType: IManagerAPI.SendStartApplicationAPI");
            }
            return EErrorCode.Success;
        }

        #endregion

    }
}
