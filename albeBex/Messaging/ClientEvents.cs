/*
 * Carries one notification from the api client to Unity as four values: its notification type, an
 * error code, a payload object and a request id. The constructor only stores these. The static
 * JSONToObject turns a JSON payload into a typed object, choosing the target class from a
 * notification type. Types that carry data map to a single Newtonsoft DeserializeObject call.
 * Types with no payload, unlisted types and payloads that throw while parsing all come back as
 * null, so a null result does not by itself say which of these happened.
 */
using static albeBex.ClientDataTypes;
using Newtonsoft.Json;
using System;

namespace albeBex.Messaging
{
    // Events that get passed from the api client over to Unity
    public class ClientEvents
    {
        /// <summary>
        /// The kind of notification. It uses the same enum that JSONToObject switches on to pick a
        /// payload class.
        /// </summary>
        public ENotificationType eEventType;
        /// <summary>
        /// Stored exactly as passed. Nothing in this class reads or checks it.
        /// </summary>
        public EErrorCode eErrorCode;
        /// <summary>
        /// Typed as object so it can hold any payload class, a boxed int, a string or null. Reading
        /// it needs a cast to the type that matches the notification.
        /// </summary>
        public object eventSpecificData;
        /// <summary>
        /// Kept as given, with no range check. Zero or negative values are stored unchanged.
        /// </summary>
        public int requestId;

        /// <summary>
        /// Plain field assignment with no null or range checks. The payload reference is stored as
        /// is, so the caller and this instance share the same object.
        /// </summary>
        public ClientEvents(ENotificationType eEventType_, EErrorCode eErrorCode_, object eventSpecificData_, int requestId_)
        {
            eEventType = eEventType_;
            eErrorCode = eErrorCode_;
            eventSpecificData = eventSpecificData_;
            requestId = requestId_;
        }

        // Takes a JSON and converts it into a corresponding object
        public static object JSONToObject(ENotificationType eRequestType, string json)
        {
            // Wrapping the whole switch means a malformed payload never escapes as an exception. A
            // parse failure is logged by the catch below and the method returns null.
            try
            {
                // A case that returns hands back the parsed object straight away. A case that
                // breaks leaves the switch and reaches the final return null, so json is never
                // parsed for it.
                switch (eRequestType)
                {
                    case ENotificationType.MouseMoveEvent:
                        // Newtonsoft's DeserializeObject rejects a null string with an exception.
                        // In this case and the others without a guard, a null json therefore ends
                        // in the catch, which logs an error and returns null.
                        return JsonConvert.DeserializeObject<MouseMoveEvent>(json);

                    // Image and scene updates (messages from the remote server)
                    case ENotificationType.NetworkImageData:
                        return JsonConvert.DeserializeObject<NetworkImageData>(json);
                    case ENotificationType.NetworkAudioDataOpus:
                        // The network Opus frame and the local AudioDataOpus case further down are
                        // parsed into two separate classes. Each enum value must keep its own
                        // class.
                        return JsonConvert.DeserializeObject<NetworkAudioDataOpus>(json);

                    case ENotificationType.eNotificationTypeNetworkGreetings:
                        // Here, as in every bare-break case below, json is ignored and null is
                        // returned. Any json text, even null, is accepted for these types without
                        // an error log.
                        break;
                    case ENotificationType.NetworkAppLaunchableEvent:
                        return JsonConvert.DeserializeObject<NetworkAppLaunchableEvent>(json);
                    case ENotificationType.NetworkAppRunningEvent:
                        return JsonConvert.DeserializeObject<NetworkAppRunningEvent>(json);
                    case ENotificationType.eNotificationTypeNetworkQuit:
                        break;

                    case ENotificationType.eNotificationTypeNetworkIgnore:
                        break;

                    // Audio
                    case ENotificationType.AudioDevicesListEvent:
                        return JsonConvert.DeserializeObject<AudioDevicesListEvent>(json);
                    case ENotificationType.AudioGetStateAPI:
                        // The payload class here is AudioState, not a class named after the enum
                        // value. Renaming either side must keep this pairing.
                        return JsonConvert.DeserializeObject<AudioState>(json);

                    case ENotificationType.eNotificationTypeNetworkPasswordFindRequest:
                        break;

                    case ENotificationType.eNotificationTypeNetworkPing:
                        break;
                    case ENotificationType.AudioDataOpus:
                        return JsonConvert.DeserializeObject<AudioDataOpus>(json);
                    case ENotificationType.eNotificationTypeNetworkAuthenication:
                        break;
                    case ENotificationType.eNotificationTypeNetworkUserFindFromCode:
                        break;
                    case ENotificationType.eNotificationTypeNetworkUserFindFromCodeResponse:
                        break;
                    case ENotificationType.eNotificationTypeNetworkAddFriend:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoveFriend:
                        break;

                    // Variant on eNotificationTypeNetworkUserFindFromCodeResponse but requires different Unity handling.
                    case ENotificationType.eNotificationTypeUsersForEmail:
                        // The payload is parsed as PlatformCapabilities, the same class used by
                        // the capabilities cases further down. Unlike those cases, it has no null
                        // guard.
                        return JsonConvert.DeserializeObject<PlatformCapabilities>(json);

                    case ENotificationType.eNotificationTypeNetworkAddRequestToFriend:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoveRequestToFriend:
                        break;
                    case ENotificationType.eNotificationTypeNetworkAddRemoteControlBlock:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoveRemoteControlBlock:
                        break;
                    case ENotificationType.eNotificationTypeNetworkAcceptRemoteControlRequest:
                        break;
                    case ENotificationType.eNotificationTypeNetworkAcceptAllRemoteControlRequest:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRejectRemoteControlRequest:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoteControlAvailable:
                        break;
                    case ENotificationType.eNotificationTypeNetworkScanForRemoteControlServers:
                        break;
                    case ENotificationType.StreamUpdateAPI:
                        // Parsed straight into StreamUpdateAPI. Any exception is absorbed by the
                        // shared catch.
                        return JsonConvert.DeserializeObject<StreamUpdateAPI>(json);

                    case ENotificationType.eNotificationTypeNetworkRemoteStartApplicationResponse:
                        break;

                    case ENotificationType.eNotificationTypeNetworkRemoteScale:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoteRotation:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoteGetServers:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoteStartApplicationExAsUser:
                        break;
                    case ENotificationType.eNotificationTypeNetworkDepthScale:
                        break;

                    case ENotificationType.eNotificationTypeNetworkFindNewPassword:
                        break;
                    case ENotificationType.eNotificationTypeNetworkFoundNewPassword:
                        break;
                    case ENotificationType.eNotificationTypeNetworkSetPassword:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRegister:
                        break;
                    case ENotificationType.eNotificationTypeNetworkSwitchUsers:
                        break;

                    // Logoff and shutdown messages sent from the remote server to the client.
                    case ENotificationType.eNotificationTypeNetworkRemoteLogoff:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoteShutdown:
                        break;

                    case ENotificationType.eNotificationTypeNetworkChat:
                        break;
                    case ENotificationType.eNotificationTypeNetworkRemoteMultiTouch:
                        break;
                    case ENotificationType.FileExistsAPI:
                        // In the file and directory cases that follow, each enum value
                        // deserializes into the class of the same name. The JSON field layout must
                        // match that class.
                        return JsonConvert.DeserializeObject<FileExistsAPI>(json);

                    case ENotificationType.FileCopyAPI:
                        return JsonConvert.DeserializeObject<FileCopyAPI>(json);

                    case ENotificationType.FileDeleteAPI:
                        return JsonConvert.DeserializeObject<FileDeleteAPI>(json);

                    case ENotificationType.FileMoveAPI:
                        return JsonConvert.DeserializeObject<FileMoveAPI>(json);

                    case ENotificationType.FileInformationAPI:
                        return JsonConvert.DeserializeObject<FileInformationAPI>(json);

                    case ENotificationType.FileThumbnailAPI:
                        return JsonConvert.DeserializeObject<FileThumbnailAPI>(json);

                    case ENotificationType.FileSizeAPI:
                        return JsonConvert.DeserializeObject<FileSizeAPI>(json);

                    case ENotificationType.FileReadAllBytesAPI:
                        // File contents arrive inside the JSON of FileReadAllBytesAPI, so the
                        // whole payload is parsed in one call.
                        return JsonConvert.DeserializeObject<FileReadAllBytesAPI>(json);

                    case ENotificationType.FileReadAllLinesAPI:
                        return JsonConvert.DeserializeObject<FileReadAllLinesAPI>(json);

                    case ENotificationType.FileReadAllTextAPI:
                        return JsonConvert.DeserializeObject<FileReadAllTextAPI>(json);

                    case ENotificationType.FileWriteAllBytesAPI:
                        return JsonConvert.DeserializeObject<FileWriteAllBytesAPI>(json);

                    case ENotificationType.FileOpenAPI:
                        return JsonConvert.DeserializeObject<FileOpenAPI>(json);

                    case ENotificationType.FileSeekAPI:
                        return JsonConvert.DeserializeObject<FileSeekAPI>(json);

                    case ENotificationType.FileReadAPI:
                        return JsonConvert.DeserializeObject<FileReadAPI>(json);

                    case ENotificationType.FileWriteAPI:
                        return JsonConvert.DeserializeObject<FileWriteAPI>(json);

                    case ENotificationType.FileCloseAPI:
                        return JsonConvert.DeserializeObject<FileCloseAPI>(json);

                    case ENotificationType.DirectoryGetDrivesAPI:
                        return JsonConvert.DeserializeObject<DirectoryGetDrivesAPI>(json);

                    case ENotificationType.DirectoryExistsAPI:
                        return JsonConvert.DeserializeObject<DirectoryExistsAPI>(json);

                    case ENotificationType.DirectoryGetFileSystemEntriesAPI:
                        return JsonConvert.DeserializeObject<DirectoryGetFileSystemEntriesAPI>(json);

                    case ENotificationType.DirectoryCreateAPI:
                        break;     // No return value

                    case ENotificationType.DirectoryDeleteAPI:
                        break;     // No return value

                    case ENotificationType.DirectoryGetSpecialFolderPathAPI:
                        // Parsed into DirectoryGetSpecialFolderPathAPI, unlike the create and
                        // delete cases above, which return null.
                        return JsonConvert.DeserializeObject<DirectoryGetSpecialFolderPathAPI>(json);

                    case ENotificationType.StreamStartEvent:
                        // Each stream lifecycle event has its own payload class. A start payload
                        // parsed with the stop type would be shaped by StreamStopEvent's fields.
                        return JsonConvert.DeserializeObject<StreamStartEvent>(json);
                    case ENotificationType.StreamStopEvent:
                        return JsonConvert.DeserializeObject<StreamStopEvent>(json);
                    case ENotificationType.StreamChangeEvent:
                        return JsonConvert.DeserializeObject<StreamChangeEvent>(json);
                    case ENotificationType.StreamKickEvent:
                        return JsonConvert.DeserializeObject<StreamKickEvent>(json);

                    case ENotificationType.AppLaunchableEvent:
                        return JsonConvert.DeserializeObject<AppLaunchableEvent>(json);
                    // The remote server's answer to an application launch: the started process's pid
                    case ENotificationType.ApplicationLaunchByFilenameAPI:
                    case ENotificationType.ApplicationLaunchByGuidAPI:
                        // Both launch APIs share this line. The JSON must be a bare number: "1234"
                        // returns a boxed 1234 that the receiver unboxes with (int). JSON null
                        // cannot become a non-nullable int, so Newtonsoft throws and the catch
                        // returns null.
                        return JsonConvert.DeserializeObject<int>(json);
                    case ENotificationType.AppRunningEvent:
                        return JsonConvert.DeserializeObject<AppRunningEvent>(json);
                    case ENotificationType.AppClosedEvent:
                        return JsonConvert.DeserializeObject<AppClosedEvent>(json);

                    case ENotificationType.MetricsEvent:
                        return JsonConvert.DeserializeObject<MetricsEvent>(json);

                    case ENotificationType.AppLaunchingServiceStartedEvent:
                        return JsonConvert.DeserializeObject<AppLaunchingServiceStartedEvent>(json);

                    case ENotificationType.CaptureError:
                        // The enum value CaptureError maps to the class CaptureErrorEvent, whose
                        // name differs.
                        return JsonConvert.DeserializeObject<CaptureErrorEvent>(json);
                    case ENotificationType.DesktopChange:
                        return JsonConvert.DeserializeObject<DesktopChangeEvent>(json);
                    case ENotificationType.CursorSelectFromCacheEvent:
                        return JsonConvert.DeserializeObject<CursorSelectFromCacheEvent>(json);
                    case ENotificationType.CursorUpdateCacheEvent:
                        return JsonConvert.DeserializeObject<CursorUpdateCacheEvent>(json);
                    case ENotificationType.AssociateAppsEvent:
                        return JsonConvert.DeserializeObject<AssociateAppsEvent>(json);

                    // Local events raised when the remote server is hosted in the same process as the client
                    // These events convert messages of Newtonsoft json format into standard json format
                    // that is ingestible for JsonUtility (which is used in Unity) or by standard C++.

                    // Server management messages on client side
                    case ENotificationType.ManagerGetStatusAPI:
                        // The status payload becomes a RemoteServerStatus object.
                        return JsonConvert.DeserializeObject<RemoteServerStatus>(json);

                    // WebRTC metrics probably should not be used most of the time
                    // WebRTC metrics should be pushed to the server so the server can gather
                    // client-side metrics together and push to the cloud-side service for analysis.
                    case ENotificationType.ManagerGetMetricsAPI:
                        // The metrics payload becomes a WebRtcMetrics object.
                        return JsonConvert.DeserializeObject<WebRtcMetrics>(json);

                    // GStreamer decoding error message for unhandled GStreaming pad (variant of Exception)
                    case ENotificationType.eNotificationTypeLocalUnhandledPad:
                        // The text must be a quoted JSON string. For example, "\"pad message\""
                        // yields pad message, while unquoted text fails to parse and is logged by
                        // the catch.
                        return JsonConvert.DeserializeObject<string>(json);

                    // A request for API from Python to .NET when running both in process
                    case ENotificationType.ManagerGetPlatformCapabilitiesAPI:
                    // The remote server's answer to GetPlatformCapabilities (also sent when the session opens)
                    case ENotificationType.GetPlatformCapabilitiesAPI:
                        // Both capability enum values share this line. A null json returns null
                        // before Newtonsoft is called, so the catch is not reached and no error is
                        // logged. An empty string still goes to the parser.
                        return json != null ? JsonConvert.DeserializeObject<PlatformCapabilities>(json) : null;

                    // GetDeviceUid has no return value (error code is returned)
                    case ENotificationType.eNotificationTypeGetDeviceUid:
                        // No payload is parsed, so the caller gets null here, just as it does for
                        // a failure.
                        break;

                    // Internal-only events handled in .NET messaging dll
                    // Get API - handled internal to .NET library
                    case ENotificationType.eNotificationTypeNetworkAPIImmediateRequest:
                    // The service's diagnostics page and team space guid for the tray
                    case ENotificationType.ManagerDebugInformationAPI:
                    // This line and the two enum values above it share one branch.
                    case ENotificationType.ManagerUpdateRemoteTeamSpace:
                        // Only parse if json string is not null or empty.
                        return !string.IsNullOrEmpty(json)
                            ? JsonConvert.DeserializeObject<string>(json)
                            : null;

                    // Local event in .NET messaging for local server availability when running local server
                    case ENotificationType.eNotificationTypeLocalServerAvailabilityEvent:
                        // The availability event returns null.
                        break;

                    // Message for starting an application when running local server
                    case ENotificationType.ManagerStartApplication:
                        // The start request is parsed into RemoteStartApplication.
                        return JsonConvert.DeserializeObject<RemoteStartApplication>(json);

                    // Client not connected: challenge for password failed
                    case ENotificationType.eNotificationTypeNetworkAuthenticationFailed:
                        break;

                    case ENotificationType.ClipboardGetTextAPI:
                        // Clipboard text arrives wrapped in a ClipboardText object, not as a bare
                        // JSON string like the cases above.
                        return JsonConvert.DeserializeObject<ClipboardText>(json);
                    case ENotificationType.eNotificationTypeClipboardTextRequest:
                        break;
                    // Unity User menu events
                    case ENotificationType.eNotificationTypeRestartApplication:
                    // Restart and quit share this break and return null.
                    case ENotificationType.eNotificationTypeQuitApplication:
                        break;

                    case ENotificationType.eNotificationTypeConnectionStateEvent:
                        break;
                    // Mouse events
                    case ENotificationType.eNotificationTypeGetMousePosition:
                        // Getting and setting the mouse position carry no payload here and return
                        // null.
                        break;
                    case ENotificationType.eNotificationTypeSetMousePosition:
                        break;
                    case ENotificationType.MouseEvent:
                        // Full mouse input is parsed into MouseEvent.
                        return JsonConvert.DeserializeObject<MouseEvent>(json);

                    // Keyboard events
                    case ENotificationType.eNotificationTypeToggleCapsLockKey:
                        break;
                    case ENotificationType.KeyboardEvent:
                        // Key input is parsed into KeyboardEvent. The caps-lock toggle and
                        // string-send cases on either side return null.
                        return JsonConvert.DeserializeObject<KeyboardEvent>(json);
                    case ENotificationType.eNotificationTypeSendKeyboardString:
                        break;

                    // Overlay events
                    case ENotificationType.eNotificationTypeSetOverlayPassthrough:
                        // The overlay passthrough and visibility cases return null.
                        break;
                    case ENotificationType.eNotificationTypeSetOverlayVisibility:
                        break;

                    // Unity Debugging Events
                    case ENotificationType.eNotificationTypeStartDebugClientDebugOutput:
                        // Each of the four debug-output start and stop cases returns null.
                        break;
                    case ENotificationType.eNotificationTypeStopDebugClientDebugOutput:
                        break;
                    case ENotificationType.eNotificationTypeStartDebugServerDebugOutput:
                        break;
                    case ENotificationType.eNotificationTypeStopDebugServerDebugOutput:
                        break;
                    // Reached by any enum value that has no case above. An enum value added
                    // without a matching case lands here, is logged as unhandled and returns null,
                    // the same result as a type with no payload.
                    default:
                        // If we haven't hit a break or return by now,
                        // then the client message isn't handled.
                        VsLogger.LogError("ClientEvents-JSONToObject", $"JSONToObject - Unhandled NotificationType: {eRequestType}");
                        break;
                }
            }
            catch (Exception e)
            {
                // The notification type and the full exception text are logged, but the exception
                // is not rethrown. Control then falls to the final return null.
                VsLogger.LogError("ClientEvents-JSONToObject", $"JSONToObject - Exception caught.  NotificationType: {eRequestType}, Exc: {e.ToString()}");
            }
            // This single exit serves every bare break, the default branch and the catch.
            return null;
        }
    }
}
