using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;


namespace albeBex
{
	public class ClientDataTypes
	{
		// Version 1: 20210712 start versioning.
		// Version 2: 20220103 support multiple connections on same process.
		// Version 3: Latest version with normal builds
		// Version 4: 20220616 support virtual displays
		// Version 5: 20221020 OK2 Support for all displays in a desktop group to have the same native resolution.
		// Version 6: 20230502 Add support for virtual webcam and microphone, also add ClientStaticSettings and ClientDynamicSettings.
		// Version 7: 20230719 Add keyboard events for macOS server.
		public const int REMOTE_INTERFACE_VERSION = 7;
		/// <summary>
		/// Sentinel filestream id, used by FileOpenAPI until the server assigns a real id.
		/// </summary>
		public const int INVALID_FILESTREAMINFO_ID = -1;

		// LiveSwitch constants.
		public static string kLiveSwitchApplicationId { get; private set; } = "YOUR_LIVESWITCH_APPLICATION_ID";
		public static string kLiveSwitchDefaultGatewayUrl { get; private set; } = "https://liveswitch.remote.example:8443/sync";
		public static string kLiveSwitchSharedSecret { get; private set; } = "SharedSecret";

		// Function used by VR apps to configure LiveSwitch server.
		public static void SetLiveSwitchServer(string applicationId, string gatewayUrl)
		{
			kLiveSwitchApplicationId = applicationId;
			kLiveSwitchDefaultGatewayUrl = gatewayUrl;
		}

		public static readonly bool kLiveSwitchTrickleIceSupported = true;
		public static readonly bool kLiveSwitchUseAdditionalPublicExternalSTUNServer = false;
		/// <summary>
		/// Both labels are the same single letter, so a data channel cannot be told apart by its
		/// label alone.
		/// </summary>
		public const string kLiveSwitchRemoteConnectionDataChannelLabel = "D";
		public const string kSharedTeamSpaceRemoteDataChannelLabel = "D";
		public const string kWebRtcPublicExternalSTUNServer = "stun:stun.l.google.com:19302";

		private const string ProductName_RemoteDesktop = "RemoteDesktop";
		private const string ProductName_Windows_2D = "2D_Windows";

		// Used to determine if remote server and remote tray are running.
		public const string MutexName_RemoteServer = "minoNixSecureInstance";
		public const string MutexName_RemoteTray = "minoNixManagerInstance";

		private const string BaseFilename_RemoteDesktop = "RemoteDesktop";
		private const string BaseFilename_Windows_2D = "2D_Windows";

		private const string InstallerFilename_RemoteDesktop = "minoNixWindowsSetup.exe";
		private const string InstallerFilename_Windows_2D = "FIX THIS.exe";

		// Name of named pipe used to communicate with remote server from tray.
		public const string MANAGER_PIPE_NAME = "pipe_minoNixServer";

		// Every application (and also desktop) is identified by a 32 bit id.
		public const uint FIRST_DESKTOP_APPGUID = 0x00000000;        // Range of guids that represent desktops (usually only one).
		public const uint LAST_DESKTOP_APPGUID = 0x000000FF;
		public const uint SPECIAL_WINDOW_APPGUID = 0x00000FFF;      // Special guid representing a virtual display or blank window within an app.
																	// Other guids represent actual applications, their meaning is platform dependent.
																	// Each application has a guid that identifies icons and images from all running instances of the application.
																	// In addition, each instance of a running application has its own guid that distinguishes that instance.
																	// For Windows, guids from 3FF to 0000FFFE are window application guids.
		public const uint FIRST_WINDOW_APPGUID = 0x00001000;        // Range of guids that represent actual windows from executables.
		public const uint LAST_WINDOW_APPGUID = 0x00010000;

		// For Windows, guids from FF000000 to FFFEFFFF are launchable application guids.
		public const uint FIRST_LAUNCHABLE_APPGUID = 0xFFF00000;    // Range of guids that represent applications that can be launched (i.e filename and arguments).
		public const uint FIRST_LAUNCHABLE_STORE_APPGUID = 0xFFFF0000;    // Range of LAUNCHABLE guids that represent applications that can be launched from the STORE.

		public const uint LAST_LAUNCHABLE_APPGUID = 0xFFFFFFF0;
		public const uint THIS_APPLICATION_APPGUID = 0xFFFFFFFE;    // Special guid to represent the remote server instance itself.
		public const uint INVALID_APPGUID = 0xFFFFFFFF;             // Special guid to signify a request came from outside an application or otherwise had an invalid guid.

		public const uint MAXIMUM_CURSORS_TO_CACHE = 50;

		/// <summary>
		/// Both bounds are inclusive.
		/// </summary>
		public static bool IsDesktopAppGuid(uint appGuid) { return appGuid >= FIRST_DESKTOP_APPGUID && appGuid <= LAST_DESKTOP_APPGUID; }
		/// <summary>
		/// Both bounds are inclusive, so LAST_WINDOW_APPGUID itself counts as a running window.
		/// </summary>
		public static bool IsRunningAppGuid(uint appGuid) { return appGuid >= FIRST_WINDOW_APPGUID && appGuid <= LAST_WINDOW_APPGUID; }
		/// <summary>
		/// The upper bound is exclusive, so LAST_LAUNCHABLE_APPGUID is not launchable.
		/// THIS_APPLICATION_APPGUID and INVALID_APPGUID lie above it and never match. Store guids
		/// from FIRST_LAUNCHABLE_STORE_APPGUID upward also return true here.
		/// </summary>
		public static bool IsLaunchableAppGuid(uint appGuid) { return appGuid >= FIRST_LAUNCHABLE_APPGUID && appGuid < LAST_LAUNCHABLE_APPGUID; }

		public const int KMaxSlotWidth = 1920;
		public const int KMaxSlotHeight = 1080;

		public const double DO_NOT_CHANGE_SCALING = 0;        // Don't auto-adjust scaling when the display size is changed.
		public const double DO_NOT_CHANGE_ASPECT_RATIO = 0;   // Don't auto-adjust the ratio.

		public const int JPEG_QUALITY = 70;
		public const int JPEG_MINIMUM_IMAGE_SIZE_IN_BYTES = 1600;

		public const int DEFAULT_VIRTUAL_MONITORS_COUNT = 1;
		public const int MAX_VIRTUAL_MONITORS_COUNT = 4;
		public const int MAX_ALBEBEX_EMPLOYEE_VIRTUAL_MONITORS_COUNT = 8;

		public const int VIRTUAL_WEBCAM_WIDTH = 1280;
		public const int VIRTUAL_WEBCAM_HEIGHT = 720;
		public const int VIRTUAL_WEBCAM_FPS = 20;

		public enum ESlotResolution
		{
			WindowSize480p = 0,         // Warning, 16:10 deprecated and will be removed in the future, use native resolution instead.
			WindowSize720pFallback,     // OK, do not use.
			WindowSize720p,				// Warning, 16:10 deprecated and will be removed in the future, use native resolution instead.
			WindowSize1080pFallback,    // OK, do not use.
			WindowSize1080p,			// Warning, 16:10 deprecated and will be removed in the future, use native resolution instead.
			WindowSize2K,               // Warning, 16:10 deprecated and will be removed in the future, use native resolution instead.
			WindowSize1440pFallback,    // OK, do not use.
			WindowSize1440p,            // Warning, 16:10 deprecated and will be removed in the future, use native resolution instead.
			WindowSize4K,               // Warning, 16:10 deprecated and will be removed in the future, use native resolution instead.
		}

		public enum EImageEncoding
		{
			RAW = 0,
			PNG,
			JPG,
			Unspecified
		}

		public enum EPixelFormat
        {
			RGB = 0,
			BGR,
			RGBX,
			BGRX,
			XBGR,
			XRGB,
			RGBA,
			BGRA,
			ABGR,
			ARGB
        }

		public enum EReasonRunning
		{
			RunningAtConnection = 0,
			UserStarted = 1,
		}

		public enum EAudioEncoding
        {
			PCM_Integer = 0,
			PCM_Float,
			OPUS,
        }

		public enum EAudioType
		{
			DefaultSpeakerOutput = 0,
		}
		public enum EImageType
		{
			Icon = 0,
			NewFrame,
			PreviewFrame,
		}

		public enum ESocketConnectOperation
		{
			None = 0,
			CreateEndpoint,
			CreateSocket,
			Bind,
			GetHostAddresses,
			BeginConnect,
			CloseWasConnected,
			EndConnect,
		}
		public enum ELiveSwitchClientProcessType
		{
			Unknown = 0,
			Client,
			RemoteServerWindowsSecureMode,
			RemoteServerWindowsUserMode
		}
		public enum ELiveSwitchConnectionDataType
		{
			CombinedVideoAudioBinary = 0,
			Video,
			Audio,
			Binary,
			Microphone,
			AvatarWebcam,
			SharedScreen,
			SharedDeviceAudio,
			SharedTeamSpaceRemote,
			TeamSpacePrivateHuddleMicrophone,
			SharedScreenInputControl,
		}

		public enum EMonitorType
		{
			Unknown = 0,
			VirtualMS,
			VirtualWindowsMR,
			VirtualSpaceDesk,
			Normal,
        }

		public enum EWebRtcConnectionCandidateType
		{
			Unknown = 0,
			Host,
			Reflexive,
			Relayed,
		}

		public enum EWindowsDesktop
        {
			Default = 0,
			WinLogon,
			ScreenSaver,
			Other,
		}

		// For the moment, a failure to create a webcream for nVidia encode and decode offloading does
		// not generate an error code. 

		public enum EErrorCode
		{
			Success = 0,                        // Everything is okay.
			RequestQueued,                      // Commands will be queued, no ACK, callback uses this return code to signify
			InvalidParameter,                   // One or more of the non-null parameters contained an invalid input
			InsufficientBuffer,                 // Buffer is too small.
			Exception,                          // An unknown fatal exception occurred.
			ChannelNotOpen,                     // The socket to the remote server is not open, all other functions cannot be executed.
			ChannelAlreadyOpen,                 // Channel is already open.
			ChannelOpenInProcess,               // User attempted to close the channel while connection is in progress, Close should be called again.
			UnableToQueueRequest_QueueFull,     // Request/command was made and too many requests have been queued without an answer.
			NoAppStreamSlotsAvailable,          // AppStreamStart failed because no app-stream slots are available.
			StreamingDisabledNoCaptureDevice,   // Streaming is disabled because no capture device exists (i.e. no monitor is attached).
			AppAlreadyStreaming,                // AppStreamStart failed because app is already streaming.
			AppNotStreaming,                    // AppStreamStop failed because app is not streaming.
			AppNotFound,                        // A control command was made for an app that does not exist.
			AppNotInSuitableState,              // AppSetFocus failed because app is not minimized or is not streaming.
			AppStatusUnknown,                   // A control command was made for an app that is not running.
			AppForceClosed,                     // For StreamStop - app was closed to make room for new app stream.
			AppLaunchFailed,                    // For LaunchApp - App failed to launch.
			NotInIsolationMode_NO_LONGER_USED,	// Deprecated, no longer supported.
			IsolationModeSlotUnavailable_NO_LONGER_USED,    // Deprecated, no longer supported.
			DisplayIndexInvalid,				// Specified display index is invalid.
			DefaultsNotKnown,                   // Server would not give us defaults.
			AlbeBexSlotAlreadyInUse,			// Deprecated, going to support multiple games.
			AlbeBexSlotNotInUse,               // Deprecated, going to support multiple games.
			AccessPastEndOfArray,               // A buffer access request could not be satisfied.
			DemoModeFullScreenAfterStreamStart,	// DemoMode fullscreen was started after a stream was already active.
			OSCallError,                        // OS function returned an unexpected error.
			SocketReadError,                    // Error reading from socket.
			ConnectIOException,					// Socket reported an IO exception.
			ConnectTimeout,						// Socket is still trying to connect.  Try the Connect again.
			ConnectFailedExtended,				// Connect socket failed, see ErrorInformation for additional data.
			ConnectOtherError,					// Socket reported an unknown exception.
			IOException,                        // Could not access remote file
			ArgumentNullException,              // Empty path name is not valid
			ArgumentException,                  // Path is not valid (e.g. contains invalid characters).
			UnauthorizedAccessException,        // Access to file is denied.
			PathTooLongException,				// Path is too long.
			FileNotFoundException,              // File not found.
			DirectoryNotFoundException,         // Directory not found.
			NotSupportedException,              // Not supported.
			FileError,							// Nonspecific file error.
			FileStreamIdNotFound,               // Client did not provide a valid remote file stream identifier.
			PlatformNotSupportedException,		// Remote Server is running on a platform that does not support this operation
			CaptureTextureRelease,				// A capture texture release failed (internal error).
			StagingTextureMapError,				// Mapping a staging texture failed (internal error, DirectX staging texture map failed).
			CaptureErrorOther,					// Other capture error.
			CaptureAccessLostOrUAC,				// Capture lost access to the desktop, could be due to a UAC prompt or other user, could be an internal error?
			MonitorCountChanged,				// Number of capturable monitors has changed, at least one monitor has been added or removed.
			ResolutionChanged,					// Monitor resolution or other display attribute has changed, may also check for MonitorCountChanged or DesktopChange event.
			NoValidCaptureDisplay,				// One or more of the monitors on the server has an invalid resolution, server will not stream the display.
			ClientOnly,							// This releases treat (i.e. Remote Server or Tray) not supported in current release.
			StagingTextureCreationError,		// Could not create a capture DirectX staging texture
			AuthenticationError,				// At sign-on, internal error encountered
			RemoteServerNoAccounts,				// On remote server, no sign-in accounts have been assigned to the PC (user receives no email).
			AudioNoDevicesOnSystem,				// No audio capturing devices exist on the machine.
			AudioDeviceNotFound,				// Audio device ID changed without device notifications.
			AudioAlreadyStreaming,				// AudioCaptureStart was called while streaming the specified capture device.
			AudioNotStreaming,					// AudioCaptureStop was called when not streaming the specified capture device.
			AudioUnableToOpenDevice,			// AudioCaptureStart failed because it was not able to initialize the audio capture device.
			AudioUnableToInitialize,			// AudioCaptureStart failed because it was not able to initialize the audio capture format or stream.
			AudioOtherError,					// Encountered an internal error.
			AudioOpenEncoderError,				// AudioCaptureStart failed to open the OPUS encoder.
			AudioConfigureEncoderError,			// AudioCaptureStart failed to configure the OPUS encoder.
			OutOfMemory,						// Remote server was not able to allocate memory for an operation.
			ClientCapsNotSet,					// Remote server client capabilities have not been set.
			ClientCapsAlreadySet,				// Remote server client capabilities have already been set and cannot be set a second time.
			DisplayTooLargeForClient,			// At least one of the displays is too big for the client (GPU, etc).
			ClipboardOpenFailed,				// Could not open the clipboard (probably already has a lock).
			ClipboardGlobalAllocFailed,			// Could not allocate a Windows GLOBAL memory handle
			ClipboardGlobalLockFailed,			// Could not lock a Windows GLOBAL memory handle.
			ClipboardGetFailed,					// Could not get text from the clipboard.
			ClipboardSetFailed,					// Could not set text into the clipboard.
			ClipboardException,					// An exception occurred copying or pasting the clipboard.
			AudioFormatNotSupported,			// AudioCaptureStart failed because it was not able to find a suitable audio format for capture.
			UpdaterProductNotFound,				// UpdaterCheckOrStart could not find a product in the database for the given product code.
			UpdaterServerUnreachable,			// UpdaterCheckOrStart could not reach the FM update server.
			UpdaterNoUpdateAvailable,			// UpdaterCheckOrStart found that no update is available (however, OS version could not be updated so it launched msi).
			UpdaterCalculatingChecksumFailed,	// UpdaterDownloadCheckAndInstall downloaded a file, but was unable to verify the checksum.
			UpdaterChecksumMismatch,			// UpdaterDownloadCheckAndInstall downloaded a file, but the checksum did not match.
			UpdaterHttpHeaderDownloadFailed,	// UpdaterDownloadCheckAndInstall was unable to download the file's http header.
			UpdaterHttpFileDownloadFailed,		// UpdaterDownloadCheckAndInstall was unable to download the file.
			UpdaterExceptionDownloadingFile,	// UpdaterDownloadCheckAndInstall or probably UpdaterUpdateNow encountered a normal exception downloading the file.
			UpdaterExceptionStartingInstaller,	// UpdaterInstall encountered a normal exception trying to launch the installer.
			UpdaterTimeoutDownloadingFile,      // UpdaterDownloadCheckAndInstall or probably UpdaterUpdateNow interruped the downloaded because the requested progress timeout expired.
			EnvironmentVariableNotFound,		// Environment Variable not found or validation of environment variable failed.
			WebRtcInternalError,				// WebRTC reported an internal error
			NotConnected,						// LiveSwitch/WebRTC socket connection has failed (server went down or remote party logged off).
			RegistryEntryNotFound,				// DriverManager could not get WebCam device driver name from registry (perhaps not installed).
			AudioInvalidFrameSize,				// AudioCaptureStart does not support specified frame_ms.
			CaptureTooManyNoFramesAvailable,	// DXGI threads waiting too long.
			ApplicationModeNotEnabled,			// Attempt to use a Server API that requires MODE=APPLICATIONS

			CloudRemoteUnableToDecode = 100_000,    // Remote Server was unable to decode window frame stream
			CloudVerificationRequired,              // Identity server requires multi-factor authentication
			CloudPINRequired,				        // Identity server requires PIN sign-in
			CloudOtherError,                        // Identity server or other internal error
			CloudRequestTimeout,                    // Could not complete REST request to identity server
			CloudGetRolesFailed,                    // Could not issue REST query for remote server roles
			CloudGetRolesNullList,                  // Query on remote server roles returned empty list
			EmailAddressAlreadyInUse,               // No LiveSwitch client to generate token parameters for
			NotImplemented = -1

		};

		public enum EUserRoles
		{
			None = 0x00000000,
			Consumer = 0x00000001,
			Alpha = 0x00000002,
			Beta = 0x00000004,
			albeBex = 0x00000008,
			Enterprise = 0x00000010,
		}

		// Roles from remote server via identity server are in a 64 bit signed wordy 
		//      However, we will return low 32 bits here as bitfield
		//      Whenever client gets remote auth info, it will get new role token

		public enum EHeadsetType
		{
			Blazor_WebAssembly = -4,                // Not supported - WebAssembly is not implemented at this time
			OSX_2D = -3,							// Not supported   
			Android_2D = -2,						// Not supported
			PC_2D = -1,								// Android phone clients don't want to be defaulted to this (so no 2D support currently), so we default to 2D for OSX clients.
			Unknown = 0,
			OculusRift_CV1 = 1,
			OculusGo = 2,
			GearVR = 3,
			WindowsMR = 4,
			HtcVive = 5,
			MagicLeap = 6,
			ViveFocus = 7,
			OculusQuest = 8,
			OculusRift_S = 9,
			ValveIndex = 10,
			PicoG2 = 11,
			PicoNeo2 = 12,
			OculusQuest_Link = 13,
			OculusQuest2 = 14,
			OculusQuest2_Link = 15,
            PicoNeo3 = 16,
            Snapdragon = 17,
			MetaQuestPro = 18,
			MetaQuestPro_Link = 19,
			Cosmos = 20,
			Linux = 21,
			Pimax = 22,
			Quest3 = 23,
			Varjo = 24,
			LeapMotion = 25,						// Frames are passed on still JPEG-encoded.
		};

		public enum ECaptureType
        {
			None = 0,
			GPU = 1,				// USE THIS!
			GDI = 2,                // APPS ARE ALMOST ALWAYS RENDERED WITH GPU, DESKTOP ALWAYS RENDERED WITH GDI.
		}

		// Messages from Server to Client (WebRtcDataStreamOpen, StreamStart, StreamStop, StreamChange, RenderReady, RemoteDisconnect, CaptureError, ImageData, AudioDevicesList)
		public enum ENotificationType
		{
			// Messages from Client to Server (All but RemoteDisconnected are forwarded by connection manager)
			ClientOpenAPI = 0,              // UI Automation client opening API instance.
			ClientOpenRemoteAPI,            // NOT USED.
			ClientCloseAPI,                 // UI Automation client closing API instance.
			ClientMinimizeAPI,              // UI Automation client minimizing UI but staying connected, Stop all streaming.
			ClientMaximizeAPI,				// UI Automation client maximizing UI.
			ClientShowAPI,                  // UI Automation client asking window to be visible.
			SetDefaultAudioDriversToVrDeviceAPI,    // Deprecated: change default audio (speaker/microphone) drivers to albeBex devices.
			RestorePreviousDefaultAudioDriversAPI,	// Deprecated: restore default audio (speaker/microphone) drivers to non-albeBex drivers.
			GetPlatformCapabilitiesAPI,		// Synchronous: Has not been signaled Ready yet.
			SetSlotResolutionAPI,			// Deprecated?
			GetSystemStateAPI,				// (Used on Mac and for debugging)
			MetricsStartAPI,				// Client notification to forward Metrics and PerformanceMetrics every 500 ms
			MetricsStopAPI,					// Client notification to stop forwarding Metrics and PerformanceMetrics
			ApplicationEventsStartAPI,      // Client notification to forward AppLaunchableEvent, AppRunningEvent, AppRunningInitialCompleteEvent, and AppClosedEvent every 500 ms
			ApplicationEventsStopAPI,		// Client notification to stop forwarding AppLaunchableEvent, AppRunningEvent, AppRunningInitialCompleteEvent, and AppClosedEvent every 500ms
			StreamStartAPI,					// Start streaming a particular application or desktop - does not select focus.  (Win only)
			StreamUpdateAPI,				// Move/resize a particular application or desktop stream.
			StreamTouchAPI,                 // Select as focus window.
			StreamStopAPI,					// Stop streaming a particular application or desktop.  (Win only)
			StreamPauseAllAPI,              // Pause all desktop and app streaming.
			StreamResumeAllAPI,             // Resume all desktop and app streaming.
			StreamIsolationModeStartAPI_NO_LONGER_USED,     // NO LONGER SUPPORTED
			StreamIsolationModeStopAPI_NO_LONGER_USED,      // NO LONGER SUPPORTED
			HeadsetOffAPI,					// Notification from headset COM that user has taken headset off (stop streaming video to save bandwidth).
			HeadsetOnAPI,					// Notification from headset COM that user has placed headset on (start streaming video that was previously stopped).
			ApplicationLaunchByGuidAPI,		// Request to launch one of the applications that are known to be launchable by GUID.
			ApplicationLaunchByFilenameAPI, // Request to launch arbitrary application by filename (basic activity).
			ApplicationCloseAPI,			// Request to close an application that was launched either by user or VR app.
			SetRenderTextureAPI,			// Client notification of shared textures for rendering, unsigned int muliples of 16
			DemoModeOnFullDisplayAPI_NO_LONGER_USED,    // Start DemoMode to take over display until new capabilities.
			AlbeBexSetFocusAPI_NO_LONGER_USED,			// Not Supported deprecated
			MouseEventsEnableAPI,
			MouseEventsDisableAPI,
			MouseButtonPassthruEnableAPI,
			MouseButtonPassthruDisableAPI,
			KeyboardEventsEnableAPI,
			KeyboardEventsDisableAPI,
			KeyboardPassthruEnableAPI,
			KeyboardPassthruDisableAPI,
			GetAudioDevicesAPI,             // Get a list of audio devices on the system.  A AudioDevicesListEvent is sent when commend is complete.
			SetAudioDeviceAPI,              // Set client speaker or microphone device (used by WebRTC).  WebRTC specific audio now.
			FileExistsAPI,                  // Does the requested file exist?
			FileCopyAPI,                    // Copy a file from some source to some destination.
			FileDeleteAPI,                  // Delete the specified file (if it exists).
			FileMoveAPI,                    // Move a file from some source to some destination.
			FileInformationAPI,             // Get the properties and attrubutes of the specified file.
			FileThumbnailAPI,               // Get the (usually JPEG formatted) thumbnail of the specified file (currently only image files) - NOT IMPLEMENTED
			FileSizeAPI,                    // Get the size in bytes of the specified file.
			FileReadAllBytesAPI,            // Get all of the contents (as a byte stream) of the specified file (as opposed to FileOpen, Seek, Read, and Close calls)
			FileReadAllLinesAPI,            // Get all of the contents (as a vector of strings) of the specified file.
			FileReadAllTextAPI,             // Get all of the contents (as a single UTF8 encoded string) of the specified file.
			FileOpenAPI,					// Open a remote file for read or write.  Returns an "id" and must be used for Seek, Read, Write and Close
			FileSeekAPI,					// Seek to a particular position in a remote file.  Only valid between a FileOpen and FileClose.
			FileReadAPI,					// Read a set number of bytes from a remote file.  Only valid between a FileOpen and FileClose.
			FileWriteAPI,					// Write a set number of bytes to a remote file.  Only valid between a FileOpen and FileClose.
			FileCloseAPI,					// Close the specified remote file.  Only valid after a FileOpen, and must be used to free up "id".
			DirectoryGetDrivesAPI,          // Get the drives directory contents of specified remote directory.
			DirectoryExistsAPI,             // Determine if specified remote directory exists.
			DirectoryGetFileSystemEntriesAPI,   // Get file or directory entries in the specified remote directory.
			DirectoryCreateAPI,             // Create the specified remote directory.
			DirectoryDeleteAPI,             // Delete the specified remote directory (if it exists).
			DirectoryGetSpecialFolderPathAPI,   // Get the specified special folder SpecialFolder.
			XXXClientAuthentication,        // NO LONGER SUPPORTED (object to remote server - for headset drivers only).

			StreamStartEvent,				// Message from Remote Server that streaming has started on next frame (not necessary).
			StreamStopEvent,				// Message from Remote Server that a stream was stopped internaly (application quit). Not sent for stopping streams from desktop.  Use AppRunningEvent.
			StreamChangeEvent,				// Message from Remote Server that the destination of the stream blit (or Window) has changed.
			StreamKickEvent,				// Message from Remote Server that stream is being forcibly closed because of new stream starting or desktop/winlogon transition.
			StreamIsolationModeStartEvent_NO_LONGER_USED,    // Message from Remote Server that isolation mode has started (is going to destop mode).  NO LONGER SUPPORTED.
			StreamIsolationModeStopEvent_NO_LONGER_USED,    // Message from Remote Server that isolation mode has stopped (is going to apps mode).  NO LONGER SUPPORTED.
			AppLaunchableEvent,				// Message from Remote Server that lists an application that can be launched.  Sent on any WM_SHELLHOOK events of type HSHELL_CREATED.
			AppRunningEvent,				// Message from Remote Server that lists an application that is running.  Sent on any WM_SHELHOOK events of type HSHELL_WINDOWCREATED, HSHELL_WINDOWACTIVATED, HSHELL_WINDOWREPLACED, HSHELL_WINDOWREPLACING, HSHELL_WINDOWMINIMIZED, HSHELL_WINDOWMAXIMIZED, STATE_FOREGROUND, STATE_MINIMIZED, STATE_MAXIMIZED, NAMECHANGED.
			AppRunningInitialCompleteEvent,	// (Windows only) Initial completion of enumerating windows into AppRunningEvents at current status.
			AppClosedEvent,					// Message from Remote Server that previously started application is no longer running (because HSHELL_WINDOWDESTROYED or WM_QUIT).
											// Sent on HWND_BROADCAST of WM_SHELHOOK messages.
			IconUpdateEvent,				// Message from Remote Server that icon for given appGuid has changed.  Sent on any WM_SHELHOOK events of type HSHELL_RUDEAPPACTIVATED.
			AppLaunchingServiceStartedEvent,    // Message from Remote Server that the service listeing for requests to launch user-mode processes has been started.
			MetricsEvent,					// Message from Remote Server containing static metrics info that only needs to be sent once.
			WriteDatabaseUserPrivateData,   // (mac only) Message from remote server containing db private stuff
			NetworkImageData,               // Message from Remote Server containing a image meta-stuff in JSON and the actual image in another GenericData packet.
			ImageData,						// Message from Remote Server containing a image.
			RemoteDisconnectedEvent,		// Message from Remote Server that the client is disconnected.
			CaptureError,					// Message from Remote Server that some type of error has been detected (e.g. access lost to desktop).
			MouseEvent,						// Message from Remote Server that mouse has been pressed or used scrollwheel.
			KeyboardEvent,					// Message from Remote Server that key has been pressed.
			RenderReadyEvent,				// Message from Remote Server that service has been started.  Optional.  List parameters of JSON documenting defaults as "ErrorInformation".
			AudioDevicesListEvent,          // Message from Remote Server a list of available audio devices.
			CursorSelectFromCacheEvent,     // Message from Remote Server to select cursor to display by cache index.
			CursorUpdateCacheEvent,         // Message from Remote Server to update cursor to display by cache index (fields are also updated).
			AssociateAppsEvent,             // Message from Remote Server to associate a packaged store app guid with a running win32 process guid.
			NetworkReceivedFrameInfo,       // Message from Remote Server containing frame info for the next binary frame.
			AudioCaptureStreamStartAPI,     // Request to start audio stream for a specified device.  WebRTC specific audio now
			AudioCaptureStreamStopAPI,      // Request to stop audio stream for a specified device.  WebRTC specific audio now
			NetworkAudioDataOpus,			// JSON data for AudioDataOpus.  WebRTC specific audio now
			AudioDataOpus,					// Audio based on AudioCaptureStreamStart (Opus encoding).  WebRTC specific audio now.
			AudioGetStateAPI,               // Request the current setttings of the audio driver.  WebRTC specific audio now
			AudioSetVolumeAPI,              // Set the master volume state of the indicated audio driver.  WebRTC specific audio now
			AudioSetMuteStateAPI,           // Set the mute state of the audio driver.  WebRTC specific audio now
			ClipboardGetTextAPI,            // Copy the text (UTF8 encoded unicode string) from the remote clipboard.
			ClipboardSetTextAPI,            // Paste the text (UTF8 encoded unicode sting) into the remote clipboard.
			NetworkAppLaunchableEvent,      // JSON data for AppLaunchableEvent
			NetworkAppRunningEvent,         // JSON data for AppRunningEvent.
			MouseTrailsEnableAPI,           // (Win only) Request that changes to the mouse position and shape be monitored and sent through the MouseMoveEvent.
			MouseTrailsDisableAPI,          // (Win only) Request that changes to the mouse position and shape be no longer monitored (also sent on other client signaling events).
			DesktopChange,                  // Indicate that the desktop has been changed in some way (resolution, orientation, monitor count, disabled monitors).
			StartVirtualMicrophoneAPI,      // For MS virtual audio driver (virtual microphone).
			StopVirtualMicrophoneAPI,       // For MS virtual audio driver (virtual microphone).
			StartVirtualWebcamAPI,          // For MS virtual audio driver (virtual webcam).
			StopVirtualWebcamAPI,           // For MS virtual audio driver (virtual webcam).
			MouseMoveEvent,                 // Message from Remote Server that mouse has moved (absolute position or relative).
			SendSASAPI,                     // Request to send a Secure Attention Sequence
			FileWriteAllBytesAPI,           // Write all of the contents (as a byte stream) to the specified file (as opposed to FileOpen, Seek, Read, and Close calls)

			// Messages DIRECTLY to Server (not forwarded by connection manager)
			ManagerMessageFirstMessage = 100_000,
			ManagerStopServerAPI,			// Client notification to tray server to cease all operations.
			ManagerUpdateConfigurationAPI,	// Client notification to tray server with updates to its configuration (DEPRECATED).
			ManagerGetStatusAPI,			// Client notification to tray server to respond with ManagerGetStatus.
			ManagerGetMetricsAPI,			// Client notification to tray server to respond with ManagerGetMetrics.
			ManagerDebugInformationAPI,     // Client notification to tray server to respond with ManagerDebugInformation.
			ManagerChannelClosed,			// Server notification that the named pipe connected to client was closed.
			ManagerEncapsulatedClientMessage,		// Warapping client messages for forwarding to remote server.
			ManagerUserSignOutAPI,
			ManagerStoreApplicationAPI, // PackagedApplication

			ManagerStartApplication,
			ManagerStartApplicationAPI,
			ManagerDisconnectUserAPI,
			ManagerGetPlatformCapabilitiesAPI,
			ManagerClientForcedSignOut,		// Message from Tray, this client has been forced to sign out/remote client kicked off because user signed in somewhere else.

			ManagerUpdateRemoteTeamSpace,	// Message from Client, Remote Machine has changed which TeamSpace they should join or have joined.

			UpdaterMessageFirstMessage = 200_000,
			UpdaterUpdateAvailable,         // Message from Remote Server (notification to tray) that updates are available.
			UpdaterProgressNotification,    // Message from Remote Server with progress information about update download from network.
			UpdaterUpdateNowAPI,            // Forwarded from Client .

			CloudAPIFirstMessage = 300_000,
			CloudOpenAPI,
			CloudSignInAPI,
			CloudQuitAppAPI,
			CloudOauthTokenExpired,
			CloudSignalRStarted,
			CloudUnknownMessage,
			CloudRemoteData,
			CloudRemoteGetStatus,
			CloudRemoteStatus,
			CloudRemoteConnect,
			CloudRemoteConnectResponse,
			CloudRemoteDisconnect,
			CloudRemotePreventReconnection,
			CloudGetUserRolesAPI,
			CloudClientForcedRemoteSignOut,	// Message from Cloud, user signed in somewhere else, this remote machine has been signed out.
			CloudHandleClientMeetingKeepAliveMessage_NO_LONGER_USED,
			CloudUpdateRemoteTeamSpace,		// Message from Cloud, user's remote machine needs to join or leave a teamspace (they left permission, they were added to permission etc).
			CloudHandleTeamSpaceThumbnailRequest_NO_LONGER_USED,
			// Meeting messages relayed from any sender; values shared with SignalRPeerToPeerMessaging.EMessageType.
			ALBEBEX_TO_SERVER_FORCE_DEVICE_DISCONNECT,
			SERVER_TO_ALBEBEX_FORCE_DEVICE_DISCONNECT,
			CLIENT_FORCE_DEVICE_DISCONNECT,
			CLIENT_TO_USERINTERFACE_FORCE_DEVICE_DISCONNECT,
			CloudAPILastMessage = 399_999,

			WebRtcAPIFirstMessage = 400_000,
			WebRtcConnectAPI,
			WebRtcDisconnectAPI,
			WebRtcMessageSentAPI,
			WebRtcStartMonitorStreamAPI,
			WebRtcStopMonitorStreamAPI,
			WebRtcGetTokensApi,
			WebRtcMessageReceived,          // Message from remote server (Win/Mac) -> Tray -> Frozen.Remote -> Client.
			WebRtcDisconnected,             // Message from remote server (Win/Mac) -> Tray -> Frozen.Remote -> Client.

			WebRtcDataStreamOpen,           // Indicate that a new data channel has been opened from client back to server.
            WebRtcDataStreamReadError,

            WebRtcKeyFrameRequest,          // Request a key frame (or list of full frames).

            // Notifications named by the event and log code that have no counterpart above.
            ClientAndCloudSocketsConnectNotification,
            ClientModeNotification,
            ClientRatingNotification,
            ClientResetNotification,
            CloudMessageNotification,
            CloudSocketConnectNotification,
            ENotificationType_ActorInfo,
            ENotificationType_ActorState,
            ENotificationType_RestartRequest,
            ENotificationType_SoundPosition,
            MonitorResetNotification,
            SIGNALRMETRICS_CONNECTION_RESET,
            StartApplicationErrorNotification,
            ThirdPartyStreamLaunchErrorNotification,
            eNotificationTypeClipboardTextRequest,
            eNotificationTypeConnectionStateEvent,
            eNotificationTypeGetDeviceUid,
            eNotificationTypeGetMousePosition,
            eNotificationTypeLocalServerAvailabilityEvent,
            eNotificationTypeLocalUnhandledPad,
            eNotificationTypeNetworkAPIImmediateRequest,
            eNotificationTypeNetworkAcceptAllRemoteControlRequest,
            eNotificationTypeNetworkAcceptRemoteControlRequest,
            eNotificationTypeNetworkAddFriend,
            eNotificationTypeNetworkAddRemoteControlBlock,
            eNotificationTypeNetworkAddRequestToFriend,
            eNotificationTypeNetworkAuthenication,
            eNotificationTypeNetworkAuthenticationFailed,
            eNotificationTypeNetworkChat,
            eNotificationTypeNetworkDepthScale,
            eNotificationTypeNetworkFindNewPassword,
            eNotificationTypeNetworkFoundNewPassword,
            eNotificationTypeNetworkGreetings,
            eNotificationTypeNetworkIgnore,
            eNotificationTypeNetworkPasswordFindRequest,
            eNotificationTypeNetworkPing,
            eNotificationTypeNetworkQuit,
            eNotificationTypeNetworkRegister,
            eNotificationTypeNetworkRejectRemoteControlRequest,
            eNotificationTypeNetworkRemoteControlAvailable,
            eNotificationTypeNetworkRemoteGetServers,
            eNotificationTypeNetworkRemoteLogoff,
            eNotificationTypeNetworkRemoteMultiTouch,
            eNotificationTypeNetworkRemoteRotation,
            eNotificationTypeNetworkRemoteScale,
            eNotificationTypeNetworkRemoteShutdown,
            eNotificationTypeNetworkRemoteStartApplicationExAsUser,
            eNotificationTypeNetworkRemoteStartApplicationResponse,
            eNotificationTypeNetworkRemoveFriend,
            eNotificationTypeNetworkRemoveRemoteControlBlock,
            eNotificationTypeNetworkRemoveRequestToFriend,
            eNotificationTypeNetworkScanForRemoteControlServers,
            eNotificationTypeNetworkSetPassword,
            eNotificationTypeNetworkSwitchUsers,
            eNotificationTypeNetworkUserFindFromCode,
            eNotificationTypeNetworkUserFindFromCodeResponse,
            eNotificationTypeQuitApplication,
            eNotificationTypeRestartApplication,
            eNotificationTypeSendKeyboardString,
            eNotificationTypeSetMousePosition,
            eNotificationTypeSetOverlayPassthrough,
            eNotificationTypeSetOverlayVisibility,
            eNotificationTypeStartDebugClientDebugOutput,
            eNotificationTypeStartDebugServerDebugOutput,
            eNotificationTypeStopDebugClientDebugOutput,
            eNotificationTypeStopDebugServerDebugOutput,
            eNotificationTypeToggleCapsLockKey,
            eNotificationTypeUsersForEmail,
            ApplicationNotificationError,
            ClipboardChangedEvent,
            DirectoryChangedEvent,
            dirty_rect_complete,
            DownloadFileComplete,
            LaunchItemEvent,
            filter_text_changed,
            focus_item_changed,
            highlighted_item_changed,
            profile_changed,
            profile_set_changed,
            BroadcastMessageEvent,
            KeepALive,
            VWAASMeetingAccepted,
            MeetingEnded,
            MeetingParticipantJoined,
            MeetingParticipantLeft,

            /// <summary>
            /// Last member, so new WebRtc entries can be added above it without touching the
            /// trailing comma.
            /// </summary>
            PlaceholderWithNoCommaAtEnd
        }


		public enum vDriveType
		{
			CDRom = 5,
			Fixed = 3,
			Network = 4,
			NoRootDirectory = 1,
			Ram = 6,
			Removable = 2,
			Unknown = 0
		}

		public enum FileOpenMode
		{
			read = 0,
			write = 1,
			readwrite = 2,
		}

		public enum FileSharingMode
		{
			none = 0,
			read = 1,
			readwrite = 2,
		}

		public class vDriveInfo
		{
			public vDriveInfo() { }
			public long AvailableFreeSpace;
			public string DriveFormat;
			public vDriveType DriveType;
			public bool IsReady;
			public string Name;
			public string RootDirectoryName;
			public long TotalFreeSpace;
			public long TotalSize;
			public string VolumeLabel;
		}

		/// <summary>
		/// The one-letter JSON names keep the tag short. The wire name is the letter, not the C#
		/// property name, so renaming a property is harmless but changing a letter breaks peers.
		/// </summary>
		public class LiveSwitchClientTagData
		{
			[JsonProperty("a")]
			public ELiveSwitchClientProcessType ProcessType { get; set; }   // Raw type and Binary type not required
		}
		public class LiveSwitchConnectionTagData
		{
			[JsonProperty("a")]
			public ELiveSwitchConnectionDataType DataType { get; set; } // Raw type and Binary type not required
			[JsonProperty("b")]
			public uint MonitorDisplayIndex { get; set; } // Which monitor does this feed use?
			[JsonProperty("c")]
			public bool IsPrimaryMonitor { get; set; } // Is this the prmary monitor?
			[JsonProperty("d")]
			public EVideoCodec VideoCodec { get; set; } // What video codec are we using?
			/// <summary>
			/// Defaults to true when the sender omits this field.
			/// </summary>
			[JsonProperty("e")]
			public bool CouldNotCreateNvidiaDecodersForVirtualWebcam { get; set; } = true; // true = good to go, false = create CPU webcam
			[JsonProperty("f")]
			public string AdditionalDataJson { get; set; } // For desktopmode with virtual web cam we need control and device data channel identifiers.
		}

		/// <summary>
		/// Pack = 1 and the fixed order give a byte layout with no padding for native interop.
		/// Reordering or retyping a field changes that layout.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct PerformanceMetrics
		{
			public int systemPhysicalMemoryKB;
			public int systemFreeVirtualMemoryPct;
			public int systemMemoryAvailablePct;
			public int systemMemoryUsedPct;
			public int numberProcessors;
			public int systemCpuPct;
			/// <summary>
			/// Marshals as exactly 12 inline ints, however many processors the machine has.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 12)]
			public int[] processorsCpuPct;
			public int allDisksFreePct;
			public int allDisksFreeKB;
			public int appDiskFreePct;
			public int appDiskFreeKB;
			public int processCpuPct;
			public int processCpuUserPct;
			public int processCpuPrivPct;
			public int processMemoryUsedKB;
		};

		public class MetricsEvent
		{
			public ClientDataTypes.PerformanceMetrics data;
            public MetricsEvent(ClientDataTypes.PerformanceMetrics data_)
            {
				data = data_;
            }
		};

		public class WriteDatabaseUserPrivateData
        {
			public string group;
			public string keySuffix;
			public string valueAsJSON;
			public bool makeKeyUnique;
			public bool writeEveryLogin;
			private WriteDatabaseUserPrivateData(string group_, string keySuffix_, string valueAsJSON_, bool makeKeyUnique_, bool writeEveryLogin_)
            {
				group = group_;
				keySuffix = keySuffix_;
				valueAsJSON = valueAsJSON_;
				makeKeyUnique = makeKeyUnique_;
				writeEveryLogin = writeEveryLogin_;
            }
			public override string ToString()
			{
				return string.Format("group: {0}, keySuffix: {1}, valueAsJSON: redacted, makeKeyUnique: {2}, writeEveryLogin: {3}", group, keySuffix, makeKeyUnique, writeEveryLogin);
			}
		}

		public class DisplayCapability
		{
			public int captureIndex;        // A unique id for each (unclonable) monitor.
			public int GUIIndex;            // 1-based.  Probably not unique between captures.
			public string adapterName;
			public string monitorName;
			public string monitorDeviceInterfaceName;
			public int monitorX;
			public int monitorY;
			public int monitorWidth;        // In unrotated units.
			public int monitorHeight;       // In unrotated units.
			public int workX;
			public int workY;
			public int workWidth;           // In unrotated units.
			public int workHeight;          // In unrotated units.
			public bool isHardwareRendering;
			public ECaptureType captureType;
			public int dpi;     // Defaults to 96.
			public double dpiScalar;        // 0 is special cased, no edge case.
			public bool isDisplayTooLargeForClient;
			public bool isPrimary;
			public ClientDataTypes.EVideoCodec videoCodec;	// If not initialized, will choose remote VideoCodec
			public ClientDataTypes.EMonitorType monitorType;
			public int rotation; // Degrees the desktop is rotated (0,90,180,270 values returned by Windows).

			/// <summary>
			/// isCaptureFast_ is stored in isHardwareRendering. videoCodec is not a parameter and
			/// always starts as Unknown.
			/// </summary>
			public DisplayCapability(int captureIndex_, int GUIIndex_, string adapterName_, string monitorName_, string monitorDeviceInterfaceName_, int monitorX_, int monitorY_, int monitorWidth_, int monitorHeight_, int workX_, int workY_, int workWidth_, int workHeight_, ECaptureType captureType_, bool isCaptureFast_, int dpi_, double dpiScalar_, bool isDisplayTooLargeForClient_, bool isPrimary_, ClientDataTypes.EMonitorType monitorType_, int rotation_)
			{
				captureIndex = captureIndex_;
				GUIIndex = GUIIndex_;
				adapterName = adapterName_;
				monitorName = monitorName_;
				monitorDeviceInterfaceName = monitorDeviceInterfaceName_;
				monitorX = monitorX_;
				monitorY = monitorY_;
				monitorWidth = monitorWidth_;
				monitorHeight = monitorHeight_;
				workX = workX_;
				workY = workY_;
				workWidth = workWidth_;
				workHeight = workHeight_;
				captureType = captureType_;
				isHardwareRendering = isCaptureFast_;
				dpi = dpi_;
				dpiScalar = dpiScalar_;
				isDisplayTooLargeForClient = isDisplayTooLargeForClient_;
				isPrimary = isPrimary_;
				// Unknown tells the peer to use the remote side's codec choice.
				videoCodec = ClientDataTypes.EVideoCodec.Unknown;   // Use remote selection (there may be multiple selections).
				monitorType = monitorType_;
				rotation = rotation_;
			}
		};

		public class ClientCapabilities
		{
			public uint clientCapabilitiesVersion;
			public ClientDataTypes.EHeadsetType headsetType;
			public string clientVersionNumber;
			public uint remoteProtocolRevision;
			public uint minNumberAppSlotsToStart;
			public uint maxDesktopWidth;
			public uint maxDesktopHeight;
			public uint maxAppSlotWidth;
			public uint maxAppSlotHeight;
			public uint maxSimultaneousApps;
			public uint maxSimultaneousDesktops;    // Only allow one for now, but keep option.
			public uint maxSimultaneousAudio;
			public uint maxLocalCaptureFPS;
			public uint maxRemoteCaptureFPS;
			public uint maxAreaToStream;
			public bool createProcessViaService;
			public bool isCursorSupported;

			public ClientCapabilities(ClientDataTypes.EHeadsetType headsetType, string clientVersionNumber, uint remoteProtocolRevision, uint minNumberAppSlotsToStart, uint maxDesktopWidth, uint maxDesktopHeight, uint maxAppSlotWidth, uint maxAppSlotHeight, uint maxSimultaneousApps, uint maxSimultaneousDesktops, uint maxSimultaneousAudio, uint maxLocalCaptureFPS, uint maxRemoteCaptureFPS, uint maxAreaToStream, bool createProcessViaService)
			{
				// This constructor always sets version 0, and isCursorSupported keeps its default
				// of false.
				clientCapabilitiesVersion = 0;
				this.headsetType = headsetType;
				this.clientVersionNumber = clientVersionNumber;
				this.remoteProtocolRevision = remoteProtocolRevision;
				this.minNumberAppSlotsToStart = minNumberAppSlotsToStart;
				this.maxDesktopWidth = maxDesktopWidth;
				this.maxDesktopHeight = maxDesktopHeight;
				this.maxAppSlotWidth = maxAppSlotWidth;
				this.maxAppSlotHeight = maxAppSlotHeight;
				this.maxSimultaneousApps = maxSimultaneousApps;
				this.maxSimultaneousDesktops = maxSimultaneousDesktops;
				this.maxSimultaneousAudio = maxSimultaneousAudio;
				this.maxLocalCaptureFPS = maxLocalCaptureFPS;
				this.maxRemoteCaptureFPS = maxRemoteCaptureFPS;
				this.maxAreaToStream = maxAreaToStream;
				this.createProcessViaService = createProcessViaService;
			}
			public override string ToString()
			{
				return string.Format(
					"clientVersionNumber: {0},  headsetType: {1}, " +
					"clientCapabilitiesVersion: {2}, remoteProtocolRevision{3}, " +
					"minNumberAppSlotsToStart: {4}, maxDesktopWidth: {5}, maxDesktopHeight: {6}, " +
					"maxAppSlotWidth: {7}, maxAppSlotHeight: {8}, maxSimultaneousApps: {9}, " +
					"maxSimultaneousDesktops: {10}, maxSimultaneousAudio: {11}, " +
					"maxLocalCaptureFPS: {12}, maxRemoteCaptureFPS: {13}, maxAreaToStream: {14}," +
					"createProcessViaService: {15}, isCursorSupported: {16}",
					clientVersionNumber, headsetType,
					clientCapabilitiesVersion, remoteProtocolRevision,
					minNumberAppSlotsToStart, maxDesktopWidth, maxDesktopHeight,
					maxAppSlotWidth, maxAppSlotHeight, maxSimultaneousApps,
					maxSimultaneousDesktops, maxSimultaneousAudio,
					maxLocalCaptureFPS, maxRemoteCaptureFPS, maxAreaToStream, createProcessViaService, isCursorSupported
				);
			}
			public string ToHtml()
			{
				return string.Format(
					"clientVersionNumber: {0},  headsetType: {1}, " +
					"clientCapabilitiesVersion: {2}, remoteProtocolRevision: {3}<br>" +
					"minNumberAppSlotsToStart: {4}, maxDesktopWidth: {5}, maxDesktopHeight: {6}, " +
					"maxAppSlotWidth: {7}, maxAppSlotHeight: {8}, maxSimultaneousApps: {9}, " +
					"maxSimultaneousDesktops: {10}, maxSimultaneousAudio: {11}<br>" +
					"maxLocalCaptureFPS: {12}, maxRemoteCaptureFPS: {13}, maxAreaToStream: {14}, createProcessViaService: {15}, isCursorSupported: {16}",
					clientVersionNumber, headsetType,
					clientCapabilitiesVersion, remoteProtocolRevision,
					minNumberAppSlotsToStart, maxDesktopWidth, maxDesktopHeight,
					maxAppSlotWidth, maxAppSlotHeight, maxSimultaneousApps,
					maxSimultaneousDesktops, maxSimultaneousAudio,
					maxLocalCaptureFPS, maxRemoteCaptureFPS, maxAreaToStream, createProcessViaService, isCursorSupported
				);
			}
		};


		public class ClientStaticSettings
		{
			public uint clientStaticSettingsVersion;
			public bool setDPITo100;
			public bool isCursorSupported;
			public bool enableVirtualDisplays;

            public ClientStaticSettings(bool setDPITo100_, bool isCursorSupported_, bool enableVirtualDisplays_)
            {
				// Version 2 marks the settings layout that includes enableVirtualDisplays.
				clientStaticSettingsVersion = 2;	// incrementing version for relsease 2.0.2 (adding virtual webcam and microphone)
				setDPITo100 = setDPITo100_;
                isCursorSupported = isCursorSupported_;
                enableVirtualDisplays = enableVirtualDisplays_;
            }
			public override string ToString()
			{
				return string.Format("clientStaticSettingsVersion: {0}, setDPITo100: {1}, isCursorSupported: {2}, enableVirtualDisplays: {3}", clientStaticSettingsVersion, setDPITo100, isCursorSupported, enableVirtualDisplays);
			}
		};

		public class ClientDynamicSettings
		{
			public uint clientDynamicSettingsVersion;
			public int videoTargetBitrateKbps;

			public ClientDynamicSettings(int videoTargetBitrateKbps)
			{
				clientDynamicSettingsVersion = 1;
				this.videoTargetBitrateKbps = videoTargetBitrateKbps;
			}
		};

		public class PlatformCapabilities
		{
			public int version;
			public int remoteProtocolRevision;
			public int currentSlotWidth;
			public int currentSlotHeight;
			public int numberSlotsHW;
			public int numberSlotsSW;
			public int webcamWidth;
			public int webcamHeight;
			public List<DisplayCapability> displays;
			public bool isDesktopModeSupported;
			public bool isVirtualCameraSupported;
			public bool isVirtualMicSupported;

			/// <summary>
			/// remoteProtocolRevision always comes from REMOTE_INTERFACE_VERSION. Virtual camera
			/// and microphone support are always reported as true by this constructor.
			/// </summary>
			public PlatformCapabilities(int currentSlotWidth_, int currentSlotHeight_, int numberSlotsHW_, int numberSlotsSW_, List<DisplayCapability> displays_, bool isDesktopModeSupported_, int webcamWidth_, int webcamHeight_)
			{
				version = 0;
				remoteProtocolRevision = ClientDataTypes.REMOTE_INTERFACE_VERSION;
				currentSlotWidth = currentSlotWidth_;
				currentSlotHeight = currentSlotHeight_;
				numberSlotsHW = numberSlotsHW_;
				numberSlotsSW = numberSlotsSW_;
				displays = displays_;
				isDesktopModeSupported = isDesktopModeSupported_;
                isVirtualCameraSupported = true;
                isVirtualMicSupported = true;
                webcamWidth = webcamWidth_;
                webcamHeight = webcamHeight_;
			}
		};

		public class StreamUpdateAPI
		{
			public uint appGuid;
			public StreamUpdateAPI(uint appGuid_)
			{
				appGuid = appGuid_;
			}
		};

		public class AppLaunchingServiceStartedEvent
		{
			public bool isSuccessful;
			public string serviceVersion;
			public string serviceBuildTime;
			public AppLaunchingServiceStartedEvent(bool isSuccessful_, string serviceVersion_, string serviceBuildTime_)
			{
				isSuccessful = isSuccessful_;
				serviceVersion = serviceVersion_;
				serviceBuildTime = serviceBuildTime_;
			}
			public override string ToString()
			{
				return string.Format("isSuccessful: {0}, serviceVersion: {1}, serviceBuildTime: {2}", isSuccessful, serviceVersion, serviceBuildTime);
			}
		}

		/// <summary>
		/// JSON counterpart of AppLaunchableEvent. The icon bytes are not part of it.
		/// </summary>
		public class NetworkAppLaunchableEvent // JSON form
		{
			public uint appGuid;
			public string description;
			public uint duplicateOfAppGuid = INVALID_APPGUID;
			public string location;
			public string launchFilename;
			public string launchParameters;
			public EImageEncoding iconEncoding;
			public int iconWidth;      // width and height in pixels 
			public int iconHeight;
			public int iconLength;      // in bytes
			public NetworkAppLaunchableEvent() { }
			/// <summary>
			/// Copies fields except the icon bytes; only the length travels in JSON, and the bytes
			/// are sent in a separate binary payload.
			/// </summary>
			public NetworkAppLaunchableEvent(ClientDataTypes.AppLaunchableEvent ale)
			{
				appGuid = ale.appGuid;
				description = ale.description;
				location = ale.location;
				launchFilename = ale.launchFilename;
				launchParameters = ale.launchParameters;
				iconEncoding = ale.iconEncoding;
				iconWidth = ale.iconWidth;
				iconHeight = ale.iconHeight;
				iconLength = ale.iconLength;
				duplicateOfAppGuid = ale.duplicateOfAppGuid;
			}
			public override string ToString()
			{
				// Description and launch details are replaced with REDACTED so logs do not carry
				// them.
				return string.Format("appGuid: 0x{0:X}, description: {1}, duplicateOfAppGuid: 0x{2:X}, location: {3}, launchFilename: {4}, launchParameters: {5}, iconEncoding: {6}, iconSize: {7}x{8}, iconLength: {9}", appGuid, "REDACTED", duplicateOfAppGuid, location, "REDACTED", "REDACTED", iconEncoding, iconWidth, iconHeight, iconLength);
			}
		};


		public class AppLaunchableEvent // Native-form (IMPORTANT: Server native form not in JSON!) uses same structure regardless of Windows or Mac
		{
			public AppLaunchableEvent(uint appGuid_, string description_, uint duplicateOfAppGuid_, string location_, string launchFilename_, string launchParameters_, ClientDataTypes.EImageEncoding iconEncoding_, int iconWidth_, int iconHeight_, int iconLength_, byte[] icon_)
			{
				appGuid = appGuid_;
				description = description_;
				duplicateOfAppGuid = duplicateOfAppGuid_;
				location = location_;
				launchFilename = launchFilename_;
				launchParameters = launchParameters_;
				iconEncoding = iconEncoding_;
				iconWidth = iconWidth_;
				iconHeight = iconHeight_;
				iconLength = iconLength_;
				icon = icon_;
			}
			/// <summary>
			/// Copies the segment into a new array so the event does not alias the receive buffer.
			/// iconLength is taken from the data actually received, not from netALE.iconLength. A
			/// default segment (null Array) yields no icon and length 0.
			/// </summary>
			public AppLaunchableEvent(NetworkAppLaunchableEvent netALE, ArraySegment<byte> iconData)
			{
				appGuid = netALE.appGuid;
				description = netALE.description;
				duplicateOfAppGuid = netALE.duplicateOfAppGuid;
				location = netALE.location;
				launchFilename = netALE.launchFilename;
				launchParameters = netALE.launchParameters;
				iconEncoding = netALE.iconEncoding;
				iconWidth = netALE.iconWidth;
				iconHeight = netALE.iconHeight;
				if (iconData.Array != null)
                {
					iconLength = iconData.Count;
					icon = new byte[iconData.Count];
					System.Array.Copy(iconData.Array, iconData.Offset, icon, 0, iconData.Count);
				}
                else
                {
					iconLength = 0;
					icon = null;
                }
			}
			public uint appGuid;
			public string description;
			public uint duplicateOfAppGuid = INVALID_APPGUID;
			public string location;
			public string launchFilename;
			public string launchParameters;
			public EImageEncoding iconEncoding;
			public int iconWidth;      // width and height in pixels 
			public int iconHeight;
			public int iconLength;      // in bytes
			public byte[] icon;
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}, description: {1}, duplicateOfAppGuid: 0x{2:X}, location: {3}, launchFilename: {4}, launchParameters: {5}, iconEncoding: {6}, iconSize: {7}x{8}, icon.Length: {9}", appGuid, "REDACTED", duplicateOfAppGuid, location, "REDACTED", "REDACTED", iconEncoding, iconWidth, iconHeight, icon != null ? icon.Length.ToString() : "null");
			}
		}
		public class NetworkAppRunningEvent // JSON form
		{
			public uint appGuid;
			public string description;
			public string caption;
			public string moduleName;
			public uint pid;
			public uint iconAppGuid;
			public EImageEncoding iconEncoding;
			public int iconWidth;      // width and height in pixels 
			public int iconHeight;
			public int iconLength;      // in bytes
			public EReasonRunning reason;
			public bool isMinimized;
			public bool isMaximized;
			public NetworkAppRunningEvent() { }
			public NetworkAppRunningEvent(ClientDataTypes.AppRunningEvent are)
			{
				appGuid = are.appGuid;
				description = are.description;
				caption = are.caption;
				moduleName = are.moduleName;
				pid = are.pid;
				iconAppGuid = are.iconAppGuid;
				iconEncoding = are.iconEncoding;
				iconWidth = are.iconWidth;
				iconHeight = are.iconHeight;
				iconLength = are.iconLength;
				reason = are.reason;
				isMinimized = are.isMinimized;
				isMaximized = are.isMaximized;
			}
			public override string ToString()
			{
				// Description and module name are redacted in the log text.
				return string.Format("appGuid: 0x{0:X}, description: {1}, moduleName: {2}, pid: {3}, isMinimized: {4}, isMaximized: {5}, iconAppGuid: 0x{6:X}, iconEncoding: {7}, iconSize: {8}x{9}, iconLength: {10}", appGuid, "REDACTED", "REDACTED", pid, isMinimized, isMaximized, iconAppGuid, iconEncoding, iconWidth, iconHeight, iconLength);
			}
		};


		public class AppRunningEvent // Native-form (IMPORTANT: Server native form not in JSON!) uses same structure regardless of Windows or Mac
		{
			public uint appGuid;
			public string description;
			public string caption;
			public string moduleName;
			public uint pid;
			public uint iconAppGuid;
			public EImageEncoding iconEncoding;
			public int iconWidth;      // width and height in pixels 
			public int iconHeight;
			public int iconLength;      // in bytes
			public byte[] icon;
			public EReasonRunning reason;
			public bool isMinimized;
			public bool isMaximized;

			public AppRunningEvent(uint appGuid_, string description_, string caption_, string moduleName_, uint pid_, uint iconAppGuid_, ClientDataTypes.EImageEncoding iconEncoding_, int iconWidth_, int iconHeight_, int iconLength_, byte[] icon_, EReasonRunning reason_, bool isMinimized_, bool isMaximized_)
			{
				appGuid = appGuid_;
				description = description_;
				caption = caption_;
				moduleName = moduleName_;
				pid = pid_;
				iconAppGuid = iconAppGuid_;
				iconEncoding = iconEncoding_;
				iconWidth = iconWidth_;
				iconHeight = iconHeight_;
				iconLength = iconLength_;
				icon = icon_;
				reason = reason_;
				isMinimized = isMinimized_;
				isMaximized = isMaximized_;
			}
			/// <summary>
			/// Same rule as for launchable events: the icon bytes are copied out of the segment,
			/// and the length comes from the segment, not from the JSON.
			/// </summary>
			public AppRunningEvent(NetworkAppRunningEvent nARE, ArraySegment<byte> iconData)
			{
				appGuid = nARE.appGuid;
				description = nARE.description;
				caption = nARE.caption;
				moduleName = nARE.moduleName;
				pid = nARE.pid;
				iconAppGuid = nARE.iconAppGuid;
				iconEncoding = nARE.iconEncoding;
				iconWidth = nARE.iconWidth;
				iconHeight = nARE.iconHeight;
				reason = nARE.reason;
				isMinimized = nARE.isMinimized;
				isMaximized = nARE.isMaximized;
				if (iconData.Array != null)
				{
					iconLength = iconData.Count;
					icon = new byte[iconData.Count];
					System.Array.Copy(iconData.Array, iconData.Offset, icon, 0, iconData.Count);
				}
				else
				{
					iconLength = 0;
					icon = null;
				}
			}
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}, description: {1}, moduleName: {2}, pid: {3}, isMinimized: {4}, isMaximized: {5}, iconAppGuid: 0x{6:X}, iconEncoding: {7}, iconSize: {8}x{9}, icon.Length: {10}", appGuid, "REDACTED", "REDACTED", pid, isMinimized, isMaximized, iconAppGuid, iconEncoding, iconWidth, iconHeight, icon != null ? icon.Length.ToString() : "null");
			}
		};

		public class AppClosedEvent
		{
			public uint appGuid;
			public AppClosedEvent(uint appGuid_)
			{
				appGuid = appGuid_;
			}
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}", appGuid);
			}
		};


		/// <summary>
		/// Location and size describe where the stream for appGuid is drawn on the display given by
		/// displayIndex.
		/// </summary>
		public class StreamStartEvent
		{
			public uint appGuid;
			public int displayIndex;
			public int x;
			public int y;
			public int width;
			public int height;
			public StreamStartEvent(uint appGuid_, int displayIndex_, int x_, int y_, int width_, int height_)
			{
				appGuid = appGuid_;
				displayIndex = displayIndex_;
				x = x_;
				y = y_;
				width = width_;
				height = height_;
			}
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}, displayIndex: {1}, Location: ({2},{3}), Size: {4}x{5}", appGuid, displayIndex, x, y, width, height);
			}
		}


		public class StreamChangeEvent
		{
			public uint appGuid;
			public int displayIndex;
			public int x;
			public int y;
			public int width;
			public int height;
			public StreamChangeEvent(uint appGuid_, int displayIndex_, int x_, int y_, int width_, int height_)
			{
				appGuid = appGuid_;
				displayIndex = displayIndex_;
				x = x_;
				y = y_;
				width = width_;
				height = height_;
			}
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}, displayIndex: {1}, Location: ({2},{3}), Size: {4}x{5}", appGuid, displayIndex, x, y, width, height);
			}
		}


		public class StreamKickEvent
		{
			public uint appGuid;
			public StreamKickEvent(uint appGuid_)
			{
				appGuid = appGuid_;
			}
			public static StreamKickEvent BuildFromJSON(string json)
			{
				var obj = JsonConvert.DeserializeObject<StreamKickEvent>(json);
				return obj;
			}
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}", appGuid);
			}
		}
		public class StreamStopEvent
		{
			public uint appGuid;
			public StreamStopEvent(uint appGuid_)
			{
				appGuid = appGuid_;
			}
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}", appGuid);
			}
		}


		public class MouseMoveEvent
		{
			/// <summary>
			/// Only this field is renamed on the wire, to "r". x and y keep their own names.
			/// </summary>
			[JsonProperty("r")]
			public bool isRelative;
			public int x;
			public int y;
			public MouseMoveEvent(bool isRelative_, int x_, int y_)
			{
				isRelative = isRelative_;
				x = x_;
				y = y_;
			}
		};

		public enum EMouseButton
		{
			Primary = 0,
			Secondary,
			Middle,
			XButton1,
			XButton2
		}

		public enum EMouseClickType
		{
			Down = 0,
			Up,
			SingleClick,
			DoubleClick
		}

		public enum EScrollAxis
		{
			Vertical = 0,
			Horizontal,
		}

		public class MouseEvent
		{
			public bool isPositionValid;
			public int displayIndex;
			public int x;
			public int y;
			public bool isButtonValid;
			public EMouseButton button;
			public EMouseClickType clickType;
			public bool isScrollValid;
			public EScrollAxis scrollAxis;
			public int scrollAmount;
			public bool isAltPressed;
			public bool isControlPressed;
			public bool isShiftPressed;
			public bool isSystemPressed;
			public MouseEvent(bool isPositionValid_, int displayIndex_, int x_, int y_, bool isButtonValid_, EMouseButton button_, EMouseClickType clickType_, bool isScrollValid_, EScrollAxis scrollAxis_, int scrollAmount_, bool altPressed_, bool controlPressed_, bool shiftPressed_, bool systemPressed_)
			{
				isPositionValid = isPositionValid_;
				displayIndex = displayIndex_;
				x = x_;
				y = y_;
				isButtonValid = isButtonValid_;
				button = button_;
				clickType = clickType_;
				isScrollValid = isScrollValid_;
				scrollAxis = scrollAxis_;
				scrollAmount = scrollAmount_;
				isAltPressed = altPressed_;
				isControlPressed = controlPressed_;
				isShiftPressed = shiftPressed_;
				isSystemPressed = systemPressed_;
			}
			/// <summary>
			/// Picks the format from the validity flags. Button details win over scroll when both
			/// are valid, and an event with no valid position prints button fields regardless of
			/// isButtonValid.
			/// </summary>
			public override string ToString()
			{
				if (isPositionValid && isButtonValid)
				{
					return string.Format("position: DisplayIndex: {0} ({1},{2}), button: {3}, clickType: {4}, alt: {5}, ctrl: {6}, shift: {7}, system: {8}", displayIndex, x, y, button, clickType, isAltPressed, isControlPressed, isShiftPressed, isSystemPressed);
				}
				else if (isPositionValid && isScrollValid)
				{
					return string.Format("position: DisplayIndex: {0} ({1},{2}), scrollAxis: {3}, scrollAmount: {4}, alt: {5}, ctrl: {6}, shift: {7}, system: {8}", displayIndex, x, y, scrollAxis, scrollAmount, isAltPressed, isControlPressed, isShiftPressed, isSystemPressed);
				}
				else if (isPositionValid)
				{
					return string.Format("position: DisplayIndex: {0} ({1},{2}), alt: {3}, ctrl: {4}, shift: {5}, system: {6}", displayIndex, x, y, isAltPressed, isControlPressed, isShiftPressed, isSystemPressed);
				}
				else
				{
					return string.Format("button: {0}, clickType: {1}, alt: {2}, ctrl: {3}, shift: {4}, system: {5}", button, clickType, isAltPressed, isControlPressed, isShiftPressed, isSystemPressed);
				}
			}
		}


		public enum EPushDirection
		{
			Down = 0,
			Up,
			DownAndUp
		}

		public class KeyboardEvent
		{
			public EPushDirection direction;
			public bool fSystemKey;
			public int virtualKeyCode;
			public int scanCode;            // Consider using string instead?
			public bool fExtendedKeyPush;
			public bool fInjected;
			public bool fAltPressed;
			public bool fTransitionRelease;
			public bool fAlt;
			public bool fShift;
			public bool fControl;
			public bool fCapsLock;
			public bool fWindowsKey;
			public bool fNumLock;
			public string unicodeKey;
			public KeyboardEvent(EPushDirection direction_, bool fSystemKey_, int virtualKeyCode_, int scanCode_, bool fExtendedKeyPush_, bool fInjected_, bool fAltPressed_, bool fTransitionRelease_, bool fAlt_, bool fShift_, bool fControl_, bool fCapsLock_, bool fWindowsKey_, bool fNumLock_, string unicodeKey_)
			{
				direction = direction_;
				fSystemKey = fSystemKey_;
				virtualKeyCode = virtualKeyCode_;
				scanCode = scanCode_;
				fExtendedKeyPush = fExtendedKeyPush_;
				fInjected = fInjected_;
				fAltPressed = fAltPressed_;
				fTransitionRelease = fTransitionRelease_;
				fAlt = fAlt_;
				fShift = fShift_;
				fControl = fControl_;
				fCapsLock = fCapsLock_;
				fWindowsKey = fWindowsKey_;
				fNumLock = fNumLock_;
				unicodeKey = unicodeKey_;
			}
			/// <summary>
			/// Only the direction is logged, so keystroke content stays out of normal logs.
			/// </summary>
			public override string ToString()
			{
				return string.Format("KeyboardEvent: direction: {0}", direction);
			}
			/// <summary>
			/// Prints the key details. An empty unicodeKey prints as "Invalid".
			/// </summary>
			public string ToStringUnredacted()
			{
				return string.Format("KeyboardEvent: direction: {0}, fSystemKey: {1}, virtualKeyCode: {2:X}, fExtendedKeyPush: {3}, fInjected: {4}, fAltPressed: {5}, fTransitionRelease: {6}, unicodeKey: {7}",  direction, fSystemKey, virtualKeyCode, fExtendedKeyPush, fInjected, fAltPressed, fTransitionRelease, unicodeKey.Length > 0 ? unicodeKey : "Invalid");
			}
		}

		public const int MODKEY_ALT = 0x0002;
		public const int MODKEY_SHIFT = 0x0004;
		public const int MODKEY_CONTROL = 0x0008;

		public class DesktopChangeEvent
		{
			public int primaryDisplayIndex;
			public ClientDataTypes.EWindowsDesktop currentDesktopType;
			public bool isLogonProcessRunning;
			public DesktopChangeEvent(int primaryDisplayIndex_, ClientDataTypes.EWindowsDesktop currentDesktopType_, bool isLogonProcessRunning_)
			{
				primaryDisplayIndex = primaryDisplayIndex_;
				currentDesktopType = currentDesktopType_;
				isLogonProcessRunning = isLogonProcessRunning_;
			}
			public override string ToString()
			{
				return string.Format("primaryDisplayIndex: {0}, currentDesktopType: {1}, isLogonProcessRunning: {2}", primaryDisplayIndex, currentDesktopType, isLogonProcessRunning);
			}
		}

		public class CaptureErrorEvent
		{
			public int displayIndex;
			public ClientDataTypes.EErrorCode errorCode;
			public bool fDisplayInitializationRequired;
			public int primaryDisplayIndex;
			public CaptureErrorEvent(int displayIndex_, ClientDataTypes.EErrorCode errorCode_, bool fDisplayInitializationRequired_, int primaryDisplayIndex_)
			{
				displayIndex = displayIndex_;
				errorCode = errorCode_;
				fDisplayInitializationRequired = fDisplayInitializationRequired_;
				primaryDisplayIndex = primaryDisplayIndex_;
			}
			public override string ToString()
			{
				return string.Format("displayIndex: {0}, errorCode: {1}, fDisplayInitializationRequired: {2}", displayIndex, errorCode, fDisplayInitializationRequired);
			}
		}

		public class NetworkImageData // JSON form
		{
			public uint appGuid;
			public uint frameId;
			public uint dirtyBlockId;
			public int offsetX;
			public int offsetY;
			public int width;     // width and height in pixels 
			public int height;
			public EImageType imageType;
			public EImageEncoding imageEncoding;
			public EPixelFormat pixelFormat;
			public int pixelSize;
			public int rotation;
			public bool isFlipVertical;
			public bool isFlipHorizontal;
            public bool isFullFrame;
			public bool isDesktop;
			public int dataLength;      // in bytes
			public NetworkImageData(uint appGuid_, uint frameId_, uint dirtyBlockId_, int offsetX_, int offsetY_, int width_, int height_, ClientDataTypes.EImageType imageType_, ClientDataTypes.EImageEncoding imageEncoding_, ClientDataTypes.EPixelFormat pixelFormat_, int pixelSize_, int rotation_, bool isFlipVertical_, bool isFlipHorizontal_, bool isFullFrame_, bool isDesktop_, int dataLength_)

			{
				appGuid = appGuid_;
				frameId = frameId_;
				dirtyBlockId = dirtyBlockId_;
				offsetX = offsetX_;
				offsetY = offsetY_;
				width = width_;
				height = height_;
				imageType = imageType_;
				imageEncoding = imageEncoding_;
				pixelFormat = pixelFormat_;
				pixelSize = pixelSize_;
				rotation = rotation_;
				isFlipVertical = isFlipVertical_;
				isFlipHorizontal = isFlipHorizontal_;
				isFullFrame = isFullFrame_;
				isDesktop = isDesktop_;
				dataLength = dataLength_;
			}
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}, frame/block Id: {1}:{2}, offset: ({3},{4}), size: {5}x{6}, dataType: {7}, imageEncoding: {8}, pixelFormat: {9}, pixelSize: {10}, rotation: {11}, isFlipVertical: {12}, isFlipHorizontal: {13}, isFullFrame: {14}, isDesktop: {15}, dataLength: {16}", appGuid, frameId, dirtyBlockId, offsetX, offsetY, width, height, imageType, imageEncoding, pixelFormat, pixelSize, rotation, isFlipVertical, isFlipHorizontal, isFullFrame, isDesktop, dataLength);
			}
		};


		/// <summary>
		/// Native form of an image. The pixels sit either in a managed array or behind a pointer,
		/// and isDataAnArray says which.
		/// </summary>
		public class ImageData // Native-form (IMPORTANT: Server native form not in JSON!) uses same structure regardless of Windows or Mac
		{
			public uint appGuid;
			public uint frameId;
			public uint dirtyBlockId;
			public int offsetX;
			public int offsetY;
			public int width;     // width and height in pixels 
			public int height;
			public EImageType imageType;
			public EImageEncoding imageEncoding;
			public EPixelFormat pixelFormat;
			public int pixelSize;
			public int rotation;
			public bool isFlipVertical;
			public bool isFlipHorizontal;
			public bool isFullFrame;
			public bool isDesktop;
			public int dataLength;      // in bytes
			/// <summary>
			/// isDataAnArray says which of dataAsArray or dataAsIntPtr holds the pixels.
			/// dataAsIntPtrFreeWhenDone says whether the receiver owns the pointer and must release
			/// it.
			/// </summary>
			public bool isDataAnArray;
			public byte[] dataAsArray;
			public IntPtr dataAsIntPtr;
			public bool dataAsIntPtrFreeWhenDone;
			public ImageData(uint appGuid_, uint frameId_, uint dirtyBlockId_, int offsetX_, int offsetY_, int width_, int height_, ClientDataTypes.EImageType imageType_, ClientDataTypes.EImageEncoding imageEncoding_, ClientDataTypes.EPixelFormat pixelFormat_, int pixelSize_, int rotation_, bool isFlipVertical_, bool isFlipHorizontal_, bool isFullFrame_, bool isDesktop_, int dataLength_, bool isDataAnArray_, byte[] dataAsArray_, IntPtr dataAsIntPtr_, bool dataAsIntPtrFreeWhenDone_)

			{
				appGuid = appGuid_;
				frameId = frameId_;
				dirtyBlockId = dirtyBlockId_;
				offsetX = offsetX_;
				offsetY = offsetY_;
				width = width_;
				height = height_;
				imageType = imageType_;
				imageEncoding = imageEncoding_;
				pixelFormat = pixelFormat_;
				pixelSize = pixelSize_;
				rotation = rotation_;
				isFlipVertical = isFlipVertical_;
				isFlipHorizontal = isFlipHorizontal_;
				isFullFrame = isFullFrame_;
				isDesktop = isDesktop_;
				dataLength = dataLength_;
				isDataAnArray = isDataAnArray_;
				dataAsArray = dataAsArray_;
				dataAsIntPtr = dataAsIntPtr_;
				dataAsIntPtrFreeWhenDone = dataAsIntPtrFreeWhenDone_;
			}
			public override string ToString()
			{
				return string.Format("appGuid: 0x{0:X}, frame/block Id: {1}:{2}, offset: ({3},{4}), size: {5}x{6}, dataType: {7}, imageEncoding: {8}, pixelFormat: {9}, pixelSize: {10}, rotation: {11}, isFlipVertical: {12}, isFlipHorizontal: {13}, isFullFrame: {14}, isDesktop: {15}, dataLength: {16}, isDataAnArray: {17}, dataAsIntPtrFreeWhenDone: {18}", appGuid, frameId, dirtyBlockId, offsetX, offsetY, width, height, imageType, imageEncoding, pixelFormat, pixelSize, rotation, isFlipVertical, isFlipHorizontal, isFullFrame, isDesktop, dataLength, isDataAnArray, dataAsIntPtrFreeWhenDone);
			}
		};

		public class NetworkAudioDataOpus
		{
			public string deviceId;
			public uint sequenceNumber;
			public uint sampleRate;
			public uint numberChannels;
			public uint samplesPerFrame;
			public uint dataLength;

			public NetworkAudioDataOpus() { }
			public NetworkAudioDataOpus(ClientDataTypes.AudioDataOpus ad)
			{
				deviceId = ad.deviceId;
				sequenceNumber = ad.sequenceNumber;
				sampleRate = ad.sampleRate;
				numberChannels = ad.numberChannels;
				samplesPerFrame = ad.samplesPerFrame;
				dataLength = ad.dataLength;
			}
			public override string ToString()
			{
				return string.Format("sequenceNumber: {0}, samplesPerFrame: {1}, sampleRate: {2}, numberChannels: {3}", sequenceNumber, samplesPerFrame, sampleRate, numberChannels);
			}
		};

		public class AudioDataOpus
		{
			public string deviceId;
			public uint sequenceNumber;
			public uint sampleRate;
			public uint numberChannels;
			public uint samplesPerFrame;
			public uint dataLength;
			public byte[] dataAsArray;

			public AudioDataOpus(string deviceId_, uint sequenceNumber_, uint sampleRate_, uint numberChannels_, uint samplesPerFrame_, uint dataLength_, byte[] dataAsArray_)

			{
				deviceId = deviceId_;
				sequenceNumber = sequenceNumber_;
				sampleRate = sampleRate_;
				numberChannels = numberChannels_;
				samplesPerFrame = samplesPerFrame_;
				dataLength = dataLength_;
				dataAsArray = dataAsArray_;
			}

			/// <summary>
			/// Audio payload bytes are copied out of the segment, and dataLength follows the bytes
			/// received. A default segment gives null data and length 0.
			/// </summary>
			public AudioDataOpus(NetworkAudioDataOpus nado, ArraySegment<byte> binaryData)
			{
				deviceId = nado.deviceId;
				sequenceNumber = nado.sequenceNumber;
				sampleRate = nado.sampleRate;
				numberChannels = nado.numberChannels;
				samplesPerFrame = nado.samplesPerFrame;
				if (binaryData.Array != null)
				{
					dataLength = (uint)binaryData.Count;
					dataAsArray = new byte[binaryData.Count];
					System.Array.Copy(binaryData.Array, binaryData.Offset, dataAsArray, 0, binaryData.Count);
				}
				else
				{
					dataLength = 0;
					dataAsArray = null;
				}
			}
			public override string ToString()
			{
				return string.Format("sequenceNumber: {0}, samplesPerFrame: {1}, sampleRate: {2}, numberChannels: {3}", sequenceNumber, samplesPerFrame, sampleRate, numberChannels);
			}
		};
		public struct AudioDevice
		{
			public bool isRecording;
			public bool isEnabled;
			public string deviceId;
			public string description;
			public string friendlyName;
			public bool isDefaultDevice;
			public bool isDefaultCommunicationDevice;
		};
		public struct AudioDevicesListEvent
		{
			public AudioDevicesListEvent(System.Collections.Generic.List<AudioDevice> devices_)
			{
				devices = devices_;
			}
			public System.Collections.Generic.List<AudioDevice> devices;
		};
		public class AudioState
		{
			public string deviceId;
			/// <summary>
			/// Volume ranges from 0 to 256.
			/// </summary>
			public uint masterVolume;   //[0..256]
			public bool isMuteSet;
			public AudioState(string deviceId_, uint masterVolume_, bool isMuteSet_)
			{
				deviceId = deviceId_;
				masterVolume = masterVolume_;
				isMuteSet = isMuteSet_;
			}
			public override string ToString()
			{
				return string.Format("deviceId: {0}, masterVolume: {1}, isMuteSet: {2}", deviceId, masterVolume, isMuteSet);
			}
		};

		public class ClipboardText
		{
			public int requestId;
			public string text;
			public ClipboardText(int requestId_, string text_)
			{
				requestId = requestId_;
				text = text_;
			}
		}

		// Used on Win32 to Remote Desktop (albeBex flow) relationship.
		public class AssociateAppsEvent
		{
			public uint runningAppGuid;
			public uint storeAppGuid;
			public AssociateAppsEvent(uint runningAppGuid_, uint storeAppGuid_)
			{
				runningAppGuid = runningAppGuid_;
				storeAppGuid = storeAppGuid_;
			}
			public override string ToString()
			{
				return string.Format("runningAppGuid: 0x{0:X}, storeAppGuid: 0x{1:X}", runningAppGuid, storeAppGuid);
			}
		};

		public enum ECursorState
		{
			Hidden = 0,
			Visible,
			Suppressed,
		}

		public enum ECursorType
		{
			Custom = 0,
			AppStarting,
			Arrow,
			Cross,
			Hand,
			Help,
			IBeam,
			SlashedCircle,
			SizeAll,
			SizeNESW,
			SizeNS,
			SizeNWSE,
			SizeWE,
			UpArrow,
			Wait,
			CrosshairMac,
			PointHandMac,
			OperationNotAllowedMac,
			ResizeDownMac,
			ResizeLeftRightMac,
			ResizeLeftMac,
			ResizeRightMac,
			ResizeUpMac,
			ResizeUpDownMac,
			DisspearingItemMac,
			IBeamCursorForVerticalLayoutMac,
			DragLinkMac,
			DragCopyMac,
			ContextualMenuMac,
			OpenHandMac,
			CloseHandMac,
			ArrowMac,
			LoadingMac,
			IBeamMac,
		}

		public class CursorSelectFromCacheEvent
		{
			public int cacheIndex;
			public ECursorState cursorState;
			public CursorSelectFromCacheEvent(int cacheIndex_, ECursorState cursorState_)
			{
				cacheIndex = cacheIndex_;
				cursorState = cursorState_;
			}
			public override string ToString()
			{
				return string.Format("cacheIndex: {0}, cursorState: {1}", cacheIndex, cursorState);
			}
		};

		public class CursorUpdateCacheEvent
		{
			public bool isOnlyCacheLoad;
			public int cacheIndex;
			public ECursorState cursorState;
			public ECursorType cursorType;
			public int xHotspot;
			public int yHotspot;
			public int width;
			public int height;
			public byte[] maskData;
			public byte[] shapeData;
			public CursorUpdateCacheEvent(bool isOnlyCacheLoad_, int cacheIndex_, ECursorState cursorState_, ECursorType cursorType_, int xHotspot_, int yHotspot_, int width_, int height_, byte[] maskData_, byte[] shapeData_)
			{
				isOnlyCacheLoad = isOnlyCacheLoad_;
				cacheIndex = cacheIndex_;
				cursorState = cursorState_;
				cursorType = cursorType_;
				xHotspot = xHotspot_;
				yHotspot = yHotspot_;
				width = width_;
				height = height_;
				maskData = maskData_;
				shapeData = shapeData_;
			}
			/// <summary>
			/// Reads both array lengths, so maskData and shapeData must be non-null before logging.
			/// </summary>
			public override string ToString()
			{
				return string.Format("isOnlyCacheLoad: {0}, cacheIndex: {1}, cursorState: {2}, cursorType: {3}, Hotspot: {4}x{5}, Size: {6},{7}, maskData.Length: {8}, shapeData.Length: {9}", isOnlyCacheLoad, cacheIndex, cursorState, cursorType, xHotspot, yHotspot, width, height, maskData.Length, shapeData.Length);
			}
		};

		public enum ETouchEventType
		{
			TouchDown = 0,
			TouchUp,
			TouchUpdate,
			TouchCancel,
		}

		public delegate void AppEventDelegate(EErrorCode errorCode, ENotificationType eventType, System.Object eventObject, int callerCallbackId, int requestId = 0);

		public class SocketConnectErrorInformation
		{
			public int remotePort;
			public string[] remoteAddress;
			public bool[] isSocketErrorCodeSet;
			public ESocketConnectOperation[] failedOperation;
			public int[] socketErrorCode;
			/// <summary>
			/// The four arrays are parallel and indexed by address position, one slot per remote
			/// address. With a null address list they all stay null.
			/// </summary>
			public SocketConnectErrorInformation(string[] remoteIP_, int remotePort_)
			{
				remotePort = remotePort_;
				if (remoteIP_ != null)
				{
					remoteAddress = new string[remoteIP_.Length];
					isSocketErrorCodeSet = new bool[remoteIP_.Length];
					failedOperation = new ESocketConnectOperation[remoteIP_.Length];
					socketErrorCode = new int[remoteIP_.Length];
				}
			}
		};

		public class FileExistsAPI
		{
			public string filename;
			public bool fileExists;
			public FileExistsAPI(string filename_) { filename = filename_; }
		}

		public class FileCopyAPI
		{
			public string sourceFilename;
			public string destFilename;
			public FileCopyAPI(string sourceFilename_, string destFilename_) { sourceFilename = sourceFilename_; destFilename = destFilename_; }
		}

		public class FileDeleteAPI
		{
			public string filename;
			public FileDeleteAPI(string filename_) { filename = filename_; }
		}

		public class FileMoveAPI
		{
			public string oldFilename;
			public string newFilename;
			public FileMoveAPI(string oldFilename_, string newFilename_) { oldFilename = oldFilename_; newFilename = newFilename_; }
		}

		public class FileInformationAPI
		{
			public string filename;
			public DateTime creationTime;
			public DateTime lastAccessTime;
			public DateTime lastWriteTime;
			public long size;
			public bool isArchive;
			public bool isCompressed;
			public bool isDirectory;
			public bool isEncrypted;
			public bool isHidden;
			public bool isNotContentIndexed;
			public bool isOffline;
			public bool isReadOnly;
			public bool isReparsePoint;
			public bool isSparseFile;
			public bool isSystem;
			public bool isTemporary;

			/// <summary>
			/// size -1 means no information has been filled in yet.
			/// </summary>
			public FileInformationAPI(string filename_)
			{
				filename = filename_;
				size = -1;
			}

			public override string ToString()
			{
				return string.Format("filename: {0}, creationTime: {1}, lastAccessTime: {2}, lastWriteTime: {3}, size: {4}, isArchive: {5}, isCompressed: {6}, isDirectory: {7}, isEncrypted: {8}, isHidden: {9}, isNotContentIndexed: {10}, isOffline: {11}, isReadOnly: {12}, isReparsePoint: {13}, isSparseFile: {14}, isSystem: {15}, isTemporary: {16}", filename, creationTime, lastAccessTime, lastWriteTime, size, isArchive, isCompressed, isDirectory, isEncrypted, isHidden, isNotContentIndexed, isOffline, isReadOnly, isReparsePoint, isSparseFile, isSystem, isTemporary);
			}

			public string ToMultiLineString()
			{
				return string.Format("filename: {0}\ncreationTime: {1}\nlastAccessTime: {2}\nlastWriteTime: {3}\nsize: {4}\nisArchive: {5}\nisCompressed: {6}\nisDirectory: {7}\nisEncrypted: {8}\nisHidden: {9}\nisNotContentIndexed: {10}\nisOffline: {11}\nisReadOnly: {12}\nisReparsePoint: {13}\nisSparseFile: {14}\nisSystem: {15}\nisTemporary: {16}", filename, creationTime, lastAccessTime, lastWriteTime, size, isArchive, isCompressed, isDirectory, isEncrypted, isHidden, isNotContentIndexed, isOffline, isReadOnly, isReparsePoint, isSparseFile, isSystem, isTemporary);
			}
		}

		public class FileThumbnailAPI
		{
			public string filename;
			public byte[] image;
			public FileThumbnailAPI(string filename_) { filename = filename_; image = null; }
		}

		public class FileSizeAPI
		{
			public string filename;
			public long fileSize;
			/// <summary>
			/// -1 means the size has not been obtained.
			/// </summary>
			public FileSizeAPI(string filename_) { filename = filename_; fileSize = -1; }
		}

		public class FileReadAllBytesAPI
		{
			public string filename;
			public byte[] fileData;
			public FileReadAllBytesAPI(string filename_) { filename = filename_; }
		}

		public class FileReadAllLinesAPI
		{
			public string filename;
			public string[] fileData;
			public FileReadAllLinesAPI(string filename_) { filename = filename_; }
		}

		public class FileReadAllTextAPI
		{
			public string filename;
			public string fileData;
			public FileReadAllTextAPI(string filename_) { filename = filename_; }
		}
		
		public class FileWriteAllBytesAPI
        {
			public string filename;
			public FileWriteAllBytesAPI(string filename_) { filename = filename_; }
		}


		public class FileOpenAPI
		{
			public string filename;
			public int filestreamId;
			public FileOpenAPI(string filename_) { filename = filename_; filestreamId = ClientDataTypes.INVALID_FILESTREAMINFO_ID; }
		}

		public class FileSeekAPI
		{
			public int filestreamId;
			public long newPosition;
			public FileSeekAPI(int filestreamId_) { filestreamId = filestreamId_; }
		}

		public class FileReadAPI
		{
			public int filestreamId;
			public byte[] array;
			public int bytesRead;
			public FileReadAPI(int filestreamId_, byte[] array_) { filestreamId = filestreamId_; array = array_;}
		}

		public class FileWriteAPI
		{
			public int filestreamId;
			public FileWriteAPI(int filestreamId_) { filestreamId = filestreamId_; }
		}

		public class FileCloseAPI
		{
			public int filestreamId;
			public FileCloseAPI(int filestreamId_) { filestreamId = filestreamId_; }
		}

		public class DirectoryGetDrivesAPI
		{
			public vDriveInfo[] drives;
			public DirectoryGetDrivesAPI() { drives = null; }
		}

		public class DirectoryExistsAPI
		{
			public string pathName;
			public bool pathExists;
			public DirectoryExistsAPI(string pathName_)
			{
				pathName = pathName_;
			}
		}

		public class DirectoryGetFileSystemEntriesAPI
		{
			public string[] names;
			public DirectoryGetFileSystemEntriesAPI() { }
		}

		public class DirectoryGetSpecialFolderPathAPI
		{
			public string name;
			public DirectoryGetSpecialFolderPathAPI() { }
		}

		public class MetricsMessages
		{
			public UInt64 rxMessages;
			public UInt64 rxMessagesBytes;
			public UInt64 txMessages;
			public UInt64 txMessagesBytes;
			public UInt64 updateCalled;
			public UInt64 events;
			public UInt64 audioEvents;
			public UInt64 videoEvents;
			public UInt64 mouseEvents;
			public UInt64 cursorEvents;
			public UInt64 otherEvents;
			public UInt64 requests;
			public UInt64 requestsQueueFull;

			public MetricsMessages()
			{
				rxMessages = 0;
				rxMessagesBytes = 0;
				txMessages = 0;
				txMessagesBytes = 0;
				updateCalled = 0;
				events = 0;
				audioEvents = 0;
				videoEvents = 0;
				mouseEvents = 0;
				cursorEvents = 0;
				otherEvents = 0;
				requests = 0;
				requestsQueueFull = 0;
			}
			/// <summary>
			/// Every event increments the total and exactly one category counter. Both the native
			/// and the Network JSON form of audio and image messages count toward the same
			/// category.
			/// </summary>
			public void eventDelivered(ENotificationType eventType)
			{
				events++;
				if (eventType == ENotificationType.AudioDataOpus || eventType == ENotificationType.NetworkAudioDataOpus)
				{
					audioEvents++;
				}
				else if (eventType == ENotificationType.ImageData || eventType == ENotificationType.NetworkImageData)
				{
					videoEvents++;
				}
				else if (eventType == ENotificationType.MouseEvent || eventType == ENotificationType.MouseMoveEvent)
				{
					mouseEvents++;
				}
				else if (eventType == ENotificationType.CursorSelectFromCacheEvent || eventType == ENotificationType.CursorUpdateCacheEvent)
				{
					cursorEvents++;
				}
				else
				{
					otherEvents++;
				}
			}

		}

		public class ImageDataMetricsTimes
		{
			public UInt64 count;
			public UInt64 duration;
			public UInt64 width;
			public UInt64 height;

			public void clear()
			{
				count = 0;
				duration = 0;
				width = 0;
				height = 0;
			}

			public void set(ImageDataMetricsTimes v)
            {
				count = v.count;
				duration = v.duration;
				width = v.width;
				height = v.height;
			}

			/// <summary>
			/// Replaces the record with a single sample, so count becomes 1.
			/// </summary>
			public void set(UInt64 duration_, UInt64 width_, UInt64 height_)
			{
				count = 1;
				duration = duration_;
				width = width_;
				height = height_;
			}


			/// <summary>
			/// Accumulates one more sample. Averages are duration, width or height divided by
			/// count.
			/// </summary>
			public void sum(UInt64 duration_, UInt64 width_, UInt64 height_)
            {
				count++;
				duration += duration_;
				width += width_;
				height += height_;
			}
		}
		public class ImageDataMetricsCounters
		{
			public UInt64 count;
			public UInt64 bytes;
			public UInt64 totalWidth;
			public UInt64 totalHeight;

			public void sum(UInt64 bytes_, UInt64 width_, UInt64 height_)
            {
				count++;
				bytes += bytes_;
				totalWidth += width_;
				totalHeight += height_;
			}
		}
		public class MetricsVideo
		{
			public UInt32 lastFrameId;
			public UInt32 lastDirtyBlockId;

			public ImageDataMetricsCounters network = new ImageDataMetricsCounters();

			public ImageDataMetricsCounters rxNewFrames = new ImageDataMetricsCounters();

			/// <summary>
			/// Per-type receive counters. Icons, previews, new frames and anything else are kept
			/// apart.
			/// </summary>
			public ImageDataMetricsCounters rxIcons = new ImageDataMetricsCounters();
			public ImageDataMetricsCounters rxPreviews = new ImageDataMetricsCounters();
			public ImageDataMetricsCounters rxUnknown = new ImageDataMetricsCounters();

			public ImageDataMetricsCounters rxFullNewFramesRaw = new ImageDataMetricsCounters();

			public ImageDataMetricsCounters rxFullNewFramesJpgEncoded = new ImageDataMetricsCounters();
			public ImageDataMetricsCounters rxFullNewFramesJpgDecoded = new ImageDataMetricsCounters();
			public ImageDataMetricsTimes	rxFullNewFramesJpgSingle = new ImageDataMetricsTimes();
			public ImageDataMetricsTimes	rxFullNewFramesJpgTotal = new ImageDataMetricsTimes();        // in microseconds!
			public ImageDataMetricsTimes	rxFullNewFramesJpgConsecutive = new ImageDataMetricsTimes();  // in microseconds!
			/// <summary>
			/// Running total for the current run of consecutive JPEG decodes, compared against the
			/// best run so far.
			/// </summary>
			public ImageDataMetricsTimes	rxFullNewFramesJpgConsecutiveCurrent = new ImageDataMetricsTimes();    // will be moved to rxFullNewFramesJpgConsecutive when it grows.


			public ImageDataMetricsCounters rxBlockNewFramesRaw = new ImageDataMetricsCounters();

			public ImageDataMetricsCounters rxBlockNewFramesJpgEncoded = new ImageDataMetricsCounters();
			public ImageDataMetricsCounters rxBlockNewFramesJpgDecoded = new ImageDataMetricsCounters();
			public ImageDataMetricsTimes	rxBlockNewFramesJpgSingle = new ImageDataMetricsTimes();
			public ImageDataMetricsTimes	rxBlockNewFramesJpgTotal = new ImageDataMetricsTimes();        // in microseconds!
			public ImageDataMetricsTimes	rxBlockNewFramesJpgConsecutive = new ImageDataMetricsTimes();  // in microseconds!
			public ImageDataMetricsTimes	rxBlockNewFramesJpgConsecutiveCurrent = new ImageDataMetricsTimes();    // consecutive so far

			/// <summary>
			/// Every frame is counted by its image type first. Only NewFrame images are split
			/// further by encoding and by full versus block. PNG new frames are counted only in
			/// rxNewFrames, and any other encoding that is not JPG goes to the Raw counters.
			/// </summary>
			public void videoReceived(bool isFullFrame, UInt32 frameId, UInt32 dirtyBlockId, EImageType imageType, EImageEncoding imageEncoding, UInt32 width, UInt32 height, uint rxBytes, uint encodedBytes, uint decodedBytes, ulong decodeTime, bool isConsecutiveJpeg)
            {
				if (imageType == ClientDataTypes.EImageType.Icon)
				{
					rxIcons.sum(rxBytes, width, height);
				}
				else if (imageType == ClientDataTypes.EImageType.PreviewFrame)
				{
					rxPreviews.sum(rxBytes, width, height);
                }
				else if (imageType == ClientDataTypes.EImageType.NewFrame)
                {
					rxNewFrames.sum(rxBytes, width, height);

					lastFrameId = frameId;
					lastDirtyBlockId = dirtyBlockId;

					if (imageEncoding != ClientDataTypes.EImageEncoding.PNG)
					{
						if (isFullFrame)
						{
							if (imageEncoding == ClientDataTypes.EImageEncoding.JPG)
							{
								rxFullNewFramesJpgEncoded.sum(encodedBytes, width, height);
								rxFullNewFramesJpgDecoded.sum(decodedBytes, width, height);

								// The first full JPEG frame is counted in the byte totals but kept
								// out of all decode-time figures.
								if (rxFullNewFramesJpgEncoded.count == 1)
								{
									// Don't keep time on first one (because it's always large).
								}
                                else
                                {
									// Single keeps the slowest individual decode seen so far,
									// together with that frame's size.
									if (decodeTime > rxFullNewFramesJpgSingle.duration)
									{
										rxFullNewFramesJpgSingle.set(decodeTime, width, height); // These are kept in microseconds.
									}
									rxFullNewFramesJpgTotal.sum(decodeTime, width, height);   // These are kept in microseconds.
                                    // A run of consecutive JPEG decodes accumulates in the Current
                                    // record, and the Consecutive record is replaced whenever the
                                    // running total exceeds it.
                                    if (isConsecutiveJpeg)
                                    {
										rxFullNewFramesJpgConsecutiveCurrent.sum(decodeTime, width, height);
										if (rxFullNewFramesJpgConsecutiveCurrent.duration > rxFullNewFramesJpgConsecutive.duration)
										{
											rxFullNewFramesJpgConsecutive.set(rxFullNewFramesJpgConsecutiveCurrent);
										}
									}
                                    else
                                    {
										rxFullNewFramesJpgConsecutive.set(decodeTime, width, height);
									}
								}
							}
							else
							{
								rxFullNewFramesRaw.sum(encodedBytes, width, height);
							}
						}
						else
						{
							if (imageEncoding == ClientDataTypes.EImageEncoding.JPG)
							{
								rxBlockNewFramesJpgEncoded.sum(encodedBytes, width, height);
								rxBlockNewFramesJpgDecoded.sum(decodedBytes, width, height);

								// Block frames have no first-frame exclusion, unlike full frames,
								// so every block decode enters the timing figures.
								if (decodeTime > rxBlockNewFramesJpgSingle.duration)
								{
									rxBlockNewFramesJpgSingle.set(decodeTime, width, height);
								}
								rxBlockNewFramesJpgTotal.sum(decodeTime, width, height);
								if (isConsecutiveJpeg)
								{
									rxBlockNewFramesJpgConsecutiveCurrent.sum(decodeTime, width, height);
									if (rxBlockNewFramesJpgConsecutiveCurrent.duration > rxBlockNewFramesJpgConsecutive.duration)
									{
										rxBlockNewFramesJpgConsecutive.set(rxBlockNewFramesJpgConsecutiveCurrent);
									}
								}
								else
								{
									rxBlockNewFramesJpgConsecutive.set(decodeTime, width, height);
								}
							}
							else
							{
								rxBlockNewFramesRaw.sum(encodedBytes, width, height);
							}
						}
					}
				}
				else
                {
					rxUnknown.sum(rxBytes, width, height);
				}
			}
		}

		public class MetricsAudio
		{
			/// <summary>
			/// Default expected spacing between audio frames in milliseconds; setFrameTime replaces
			/// it.
			/// </summary>
			public long frameTimeInMS = 40;

			public uint lastFrameSequence;
			public long lastFrameReceivedTimeInMS;
			public UInt64 rxFrames;
			public UInt64 rxFramesForJitterCalculation;
			public UInt64 rxFramesMissing;
			public UInt64 rxBytes;
			public UInt64 timeBetweenFrames;
			public UInt64 totalLateTime;
			public UInt64 totalEarlyTime;
			public UInt64 earlyFrames;
			public UInt64 ontimeFrames;
			public UInt64 lateFrames0_9ms;
			public UInt64 lateFrames10_19ms;
			public UInt64 lateFrames20_29ms;
			public UInt64 lateFrames30_39ms;
			public UInt64 lateFrames40_49ms;
			public UInt64 lateFrames50_NNNN;
			public UInt64 framesSent;
			public UInt64 bytesSent;

			public void setFrameTime(uint newFrameTimeInMS)
            {
				frameTimeInMS = newFrameTimeInMS;
			}
			/// <summary>
			/// Sequence 0 restarts counting. A gap adds the skipped count to rxFramesMissing and
			/// returns before any timing, so the frame after a gap is never judged early or late.
			/// Timing is measured only between two consecutive frames.
			/// </summary>
			public void audioReceived(uint sequenceNumber, UInt64 bytes, long arrivalTimeInMS)
			{
				rxFrames++;
				rxBytes += bytes;

				if (sequenceNumber == 0)
                {
					lastFrameSequence = sequenceNumber;
                }
                else if (sequenceNumber != (lastFrameSequence+1))
                {
					rxFramesMissing += (sequenceNumber - (lastFrameSequence+1));
					lastFrameSequence = sequenceNumber;
					return;
                }
                else
                {
					lastFrameSequence = sequenceNumber;
				}

				// Zero means no arrival has been recorded yet. The first in-order frame only seeds
				// the clock and is not counted in rxFramesForJitterCalculation.
				if (lastFrameReceivedTimeInMS == 0)
				{
					lastFrameReceivedTimeInMS = arrivalTimeInMS;
					return;
				}

				// NOTE, if we need WallClock on server or client, compare to default.system_clock::now() when packet is received from websocket.
				long arrivedInMs = (long)(arrivalTimeInMS - lastFrameReceivedTimeInMS);
				rxFramesForJitterCalculation++;
				// Compares the gap between arrivals with the expected frame time. With
				// frameTimeInMS 40, arrivals at 1000 and 1065 give a 25 ms delay, which counts in
				// lateFrames20_29ms and adds 25 to totalLateTime. An exact 40 ms gap counts as on
				// time.
				if (arrivedInMs < frameTimeInMS)
				{
					// relatively silly to see early frames, but again, we don't really count missing frames so maybe we will.
					earlyFrames++;
					totalEarlyTime += (UInt64)(frameTimeInMS - arrivedInMs);
				}
				else if (arrivedInMs > frameTimeInMS)
				{
					UInt64 delayInMs = (UInt64)(arrivedInMs - frameTimeInMS);
					totalLateTime += delayInMs;
					// Buckets are checked from the largest downward, so each lower bound is
					// inclusive: 50 and above, then 40 to 49, 30 to 39, 20 to 29, 10 to 19, and 1
					// to 9.
					if (delayInMs >= 50)
                    {
						lateFrames50_NNNN++;
                    }
                    else if (delayInMs >= 40)
                    {
						lateFrames40_49ms++;
					}
                    else if (delayInMs >= 30)
                    {
						lateFrames30_39ms++;
					}
					else if (delayInMs >= 20)
					{
						lateFrames20_29ms++;
					}
					else if (delayInMs >= 10)
					{
						lateFrames10_19ms++;
					}
					else
					{
						lateFrames0_9ms++;
					}
				}
				else
				{
					ontimeFrames++;
				}

				lastFrameReceivedTimeInMS = arrivalTimeInMS;
			}
		}

		public class ProgressInformation
		{
			public long current;
			public long total;
			public ProgressInformation(long current_, long total_)
			{
				current = current_;
				total = total_;
			}
		};

		public class DebugInformation
		{
			public string html;
			public DebugInformation(string html_)
			{
				html = html_;
			}
		}

		public enum ReleaseChannel
		{
			Release = 0,
			Alpha = 1,
			Beta = 2,
		}

		public enum UpdateChannel
		{
			Development = 0,
			PreAlpha = 1,
			Alpha = 2,
			SmallBeta = 3,
			Beta = 4,
			Release = 5,
		}

		public enum LocalUpdateState
		{
			DoNotUpdateOrCheck,
			DoNotUpdateButCheck,
			UpdateAutomatically,
			UpdateTimePeriod,
		}

		// HTTP download interface: calls your delegate with info on how much has been downloaded so far.
		public delegate void HttpProgressDelegate(long current, long total);

		public class RemoteServerStatus
		{
			public EServerStatus status;
			public string connectedParty;
			public int userRoles;
			public RemoteServerStatus(EServerStatus status_, string connectedParty_, int userRoles_)
			{
				status = status_;
				connectedParty = connectedParty_;
				userRoles = userRoles_;
			}
			public override string ToString()
			{
				return string.Format("status: {0}, connectedParty: {1}", status, connectedParty);
			}
		}

		public enum ERemoteOS
		{
			Windows,
			Mac
		}

		public enum ERemoteServiceStatus
		{
			Initializing,
			WaitTaskStart,
			TaskStarted,
			UnrecoverableError,
			Stopping
		}

		public enum EServerStatus
		{
			NotRunning,
			Initializing,
			WaitConfigFile,
			WaitSignIn,
			Available,
			Connected,
			Disabled,
		}

		public class RemoteServiceConfiguration
		{
			public string email;                // May be obsolete if launched outside of user session.
			public string guid;                 // Sign-in credential for this remote installation.
			public string vwaasDomain;          // Server to switch to _with_ EMail if credentials are incorrect.
			public string friendlyName;         // Default name when signing in or creating a new team space.
			public bool isEnabledAtBoot;
			public bool isKeptFromSleeping;
			public int numberVirtualMonitors;       // Immutable capability of remote machine, customers wanted to control this, even though it's in the GUI already.
			public bool isVirtualMonitorPersisted;  // Virtual displays persist when user signs off of Windows or disconnects.
			public bool isConnectionsDisabled;      // Used to prevent remote machine from being connected.
			public bool isGPUCaptureEnabled;
			public bool isLogoutIfSessionLockedOnConnect;
			public bool isVirtualMachine;
			public string teamSpaceGuidAutoConnect; // Identify a TeamSpace by GUID that automatically allows a particular user access
			public bool isConfigured;
			public bool isCleanSignOut;
			public int cloudType;

			[JsonConstructor]
			public RemoteServiceConfiguration(string email_, string guid_, string vwaasDomain_, string friendlyName_, bool enableAtBoot_, bool keepFromSleeping_, int numberVirtualMonitors_, bool isVirtualMonitorPersisted_, bool isConnectionsDisabled_, bool isGPUCaptureEnabled_, bool isLogoutIfSessionLockedOnConnect_, bool isVirtualMachine_, string teamSpaceGuidAutoConnect_)
			{
				email = email_;
				guid = guid_;
				vwaasDomain = vwaasDomain_;
				friendlyName = friendlyName_;
				isEnabledAtBoot = enableAtBoot_;
				isKeptFromSleeping = keepFromSleeping_;
				numberVirtualMonitors = numberVirtualMonitors_;
				isVirtualMonitorPersisted = isVirtualMonitorPersisted_;
				isConnectionsDisabled = isConnectionsDisabled_;
				isGPUCaptureEnabled = isGPUCaptureEnabled_;
				isLogoutIfSessionLockedOnConnect = isLogoutIfSessionLockedOnConnect_;
				isVirtualMachine = isVirtualMachine_;
				teamSpaceGuidAutoConnect = teamSpaceGuidAutoConnect_;
			}

			/// <summary>
			/// guid and teamSpaceGuidAutoConnect are left out of this support text.
			/// </summary>
			public string ToStringForSupport()
			{
				return string.Format("email: {0}, domain: {1}, friendlyName; {2}, " +
					"isEnabledAtBoot: {3}, isKeptFromSleeping: {4}, numberVirtualMonitors: {5}, " +
					"isVirtualMonitorPersisted: {6}, isConnectionsDisabled: {7}, isGPUCaptureEnabled: {8}, "+
					"isLogoutIfSessionLockedOnConnect: {9}, isVirtualMachine: {10}", email, vwaasDomain, friendlyName, 
					isEnabledAtBoot, isKeptFromSleeping, numberVirtualMonitors, 
					isVirtualMonitorPersisted, isConnectionsDisabled, isGPUCaptureEnabled,
					isLogoutIfSessionLockedOnConnect, isVirtualMachine);
			}
			public void ClearAllFields()
			{
				// Resets to a not-valid state. One virtual monitor and GPU capture enabled are the
				// cleared defaults, not zero values.
				email = guid = vwaasDomain = friendlyName = "";
				isEnabledAtBoot = false;
				isKeptFromSleeping = false;
				numberVirtualMonitors = 1;
				isConnectionsDisabled = false;
				isVirtualMonitorPersisted = false;
				isGPUCaptureEnabled = true;
				isLogoutIfSessionLockedOnConnect = false;
				isVirtualMachine = false;
				teamSpaceGuidAutoConnect = "";
			}
			/// <summary>
			/// The configuration written on sign-out: the given names, every setting cleared.
			/// </summary>
			public RemoteServiceConfiguration(string email_, string guid_, string vwaasDomain_, string friendlyName_, bool isConfigured, bool isCleanSignOut, int cloudType)
			{
				ClearAllFields();
				email = email_;
				guid = guid_;
				vwaasDomain = vwaasDomain_;
				friendlyName = friendlyName_;
				this.isConfigured = isConfigured;
				this.isCleanSignOut = isCleanSignOut;
				this.cloudType = cloudType;
			}

			/// <summary>
			/// Decodes the first jsonLength bytes of a pipe buffer: UTF-8 JSON.
			/// </summary>
			public static bool FromJSON(byte[] json, int jsonLength, out RemoteServiceConfiguration result)
			{
				return albeBex.BaseLibrary.Helpers.JsonToObject(System.Text.Encoding.UTF8.GetString(json, 0, jsonLength), out result);
			}

			/// <summary>
			/// Valid only when email, guid, friendlyName and vwaasDomain are all non-empty.
			/// </summary>
			public bool IsValid()
			{
				return !(string.IsNullOrEmpty(email) || string.IsNullOrEmpty(guid) || string.IsNullOrEmpty(friendlyName) || string.IsNullOrEmpty(vwaasDomain));
			}

			/// <summary>
			/// isGPUCaptureEnabled, isLogoutIfSessionLockedOnConnect and isVirtualMachine are not
			/// part of this comparison.
			/// </summary>
			public bool IsEqual(ClientDataTypes.RemoteServiceConfiguration c)
			{
				return (
						c.email == email &&
						c.guid == guid &&
						c.vwaasDomain == vwaasDomain &&
						c.friendlyName == friendlyName &&
						c.isEnabledAtBoot == isEnabledAtBoot &&
						c.isKeptFromSleeping == isKeptFromSleeping &&
						c.numberVirtualMonitors == numberVirtualMonitors &&
						c.isVirtualMonitorPersisted == isVirtualMonitorPersisted &&
						c.isConnectionsDisabled == isConnectionsDisabled &&
						c.teamSpaceGuidAutoConnect == teamSpaceGuidAutoConnect
				);
			}
			/// <summary>
			/// All fields are strings or value types, so passing them to the constructor yields an
			/// independent copy.
			/// </summary>
			public ClientDataTypes.RemoteServiceConfiguration DeepCopy()
			{
				ClientDataTypes.RemoteServiceConfiguration newRemoteConfiguration = new ClientDataTypes.RemoteServiceConfiguration(email, guid, vwaasDomain, friendlyName, isEnabledAtBoot, isKeptFromSleeping, numberVirtualMonitors, isVirtualMonitorPersisted, isConnectionsDisabled, isGPUCaptureEnabled, isLogoutIfSessionLockedOnConnect, isVirtualMachine, teamSpaceGuidAutoConnect);
				return newRemoteConfiguration;
			}
		}

		public class RemoteStartApplication
		{
			public ENotificationType notifyType;
			public string filename;
			public string args;
			public bool runAsAdmin;
			public int requestId;
			public RemoteStartApplication(ENotificationType notifyType_, string filename_, string args_, bool runAsAdmin_, int requestId_)
			{
				notifyType = notifyType_;
				filename = filename_;
				args = args_;
				runAsAdmin = runAsAdmin_;
				requestId = requestId_;
			}
			public override string ToString()
			{
				return string.Format("notifyType: {0}, filename: {1}, args: {2}, requestId: {3}", notifyType, filename, args, requestId);
			}
		}

		public class RemoteStartApplicationResult
		{
			/// <summary>
			/// Decodes the first jsonLength bytes of a pipe buffer: UTF-8 JSON.
			/// </summary>
			public static bool FromJSON(byte[] json, int jsonLength, out RemoteStartApplicationResult result)
			{
				return albeBex.BaseLibrary.Helpers.JsonToObject(System.Text.Encoding.UTF8.GetString(json, 0, jsonLength), out result);
			}

			public EErrorCode resultCode;
			public int pid;
			public ENotificationType notifyType;
			public string filename;
			public string args;
			public int requestId;
			public RemoteStartApplicationResult(EErrorCode resultCode_, int pid_, ENotificationType notifyType_, string filename_, string args_, int requestId_)
			{
				resultCode = resultCode_;
				pid = pid_;
				notifyType = notifyType_;
				filename = filename_;
				args = args_;
				requestId = requestId_;
			}
			public override string ToString()
			{
				return string.Format("notifyType: {0}, filename: {1}, args: {2}, requestId: {3}", notifyType, filename, args, requestId);
			}
		}

		public class VStoreApplicationFromHelperApp
        {
			public string PackageName;
			public string PackageFamilyName;
			public string PackageFullName;
			public string InstallLocation;
			public string Identity;
			public string DisplayName;
			public string Logo;
			public string Id;
			public string launchCommand;    // determine full commandLine when loading from file - running as remote says indirect launching of software.
			public string PrettyName;       // determine pretty name from appxmanifest.xml when loading file - this is in too many places.

			public VStoreApplicationFromHelperApp DeepCopy()
			{
				VStoreApplicationFromHelperApp newHelperApp = new VStoreApplicationFromHelperApp
				{
					PackageName = PackageName,
					PackageFamilyName = PackageFamilyName,
					PackageFullName = PackageFullName,
					InstallLocation = InstallLocation,
					Identity = Identity,
					DisplayName = DisplayName,
					Logo = Logo,
					Id = Id,
					launchCommand = launchCommand,
					PrettyName = PrettyName,
				};
				return newHelperApp;
			}
		}

		public class VStoreApplication
        {
			/// <summary>
			/// Decodes the first jsonLength bytes of a pipe buffer: UTF-8 JSON.
			/// </summary>
			public static bool FromJSON(byte[] json, int jsonLength, out VStoreApplication result)
			{
				return albeBex.BaseLibrary.Helpers.JsonToObject(System.Text.Encoding.UTF8.GetString(json, 0, jsonLength), out result);
			}

			public bool fSentToClient;
			public uint appGuid;
			public string description;
			public string fileName;
			public string arguments;
			public string source;   // Enterprise, Microsoft, Windows, etc.
			public bool isStoreApplication;
			public VStoreApplicationFromHelperApp packageInfo;
			public EImageEncoding iconEncoding;
			public int iconWidth;
			public int iconHeight;
			public byte[] icon;

			/// <summary>
			/// Copies the icon array and the package info, so edits to the copy do not reach the
			/// original.
			/// </summary>
			public VStoreApplication DeepCopy()
			{
				VStoreApplication newVstoreApplication = new VStoreApplication {
					fSentToClient = fSentToClient,
					appGuid = appGuid,
					description = description,
					fileName = fileName,
					arguments = arguments,
					source = source,
					isStoreApplication = isStoreApplication,
					packageInfo = packageInfo?.DeepCopy(),
					iconEncoding = iconEncoding,
					iconWidth = iconWidth,
					iconHeight = iconHeight
				};

				if (icon != null)
				{
					newVstoreApplication.icon = new byte[icon.Length];
					System.Array.Copy(icon, newVstoreApplication.icon, icon.Length);
				}
				else
				{
					newVstoreApplication.icon = null;
				}
				return newVstoreApplication;
			}
		}

		public class UpdatePackage
        {
			public string filename;
			public string title;
			public string minClientVersion;
			public string version;
			public bool uninstallOld;
			public string checksum;
			public string moreInfoUrl;              // Ignored on windows?
			public string htmlReleaseNotesFormat;   // Ignored on windows?
			public string htmlReleaseNotes;         // Ignored on windows?  Plain text used instead?

			public override string ToString()
			{
				return string.Format("filename: {0}, title: {1}, textMinClientVersion: {2}, version: {3}, uninstallOld: {4}, checksum: {5}", filename, title, minClientVersion, version, uninstallOld, checksum);
			}
			public UpdatePackage()
            { }
			public UpdatePackage(string filename_, string title_, string htmlReleaseNotesFormat_, string htmlReleaseNotes_, string moreInfoUrl_, string minClientVersion_, string version_, bool uninstallOld_, string checksum_)
			{
				filename = filename_;
				title = title_;
				htmlReleaseNotesFormat = htmlReleaseNotesFormat_;
				htmlReleaseNotes = htmlReleaseNotes_;
				moreInfoUrl = moreInfoUrl_;
				minClientVersion = minClientVersion_;
				version = version_;
				uninstallOld = uninstallOld_;
				checksum = checksum_;
			}
			public string GetRemoteInstallFilename()
            {
				return filename;
            }

			public string GetVersion()
            {
				return version;
			}

			public string GetTitle()
            {
				return title;
            }

			public string GetReleaseNotes()
            {
				return htmlReleaseNotes;
            }

			public void SetMoreInfoUrl(string newURL)
            {
				moreInfoUrl = newURL;
			}

			public string GetMoreInfoUrl()
            {
				return moreInfoUrl;
            }

			public string GetMinClientVersion()
            {
				return minClientVersion;
			}

			public string GetChecksum()
            {
				return checksum;
            }


		}

		static readonly NetworkAppLaunchableEvent dummyNetworkAppLaunchableEvent = new NetworkAppLaunchableEvent();
		static readonly NetworkAppRunningEvent dummyNetworkAppRunningEvent = new NetworkAppRunningEvent();
		static readonly NetworkAudioDataOpus dummyNetworkAudioDataOpus = new NetworkAudioDataOpus();

		/// <summary>
		/// Each value is the character code of its letter, so casting back to char yields the
		/// letter written to logs.
		/// </summary>
		public enum LOG_SEVERITY
		{
			EMERGENCY = 'X',
			ALERT = 'A',
			CRITICAL = 'C',
			ERROR = 'E',
			WARNING = 'W',
			NOTICE = 'N',
			INFORMATION = 'I',
			DEBUG = 'D',
			METADATA = 'M'
		}


		/** Accessors used to support project GUI handling */
		public static string GetAppDataPath()
		{
			return
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
		}
		/// <summary>
		/// Unknown products fall back to a generic base name instead of failing.
		/// </summary>
		public static string GetProductNameBaseFilename(EProducts productName)
		{
			switch (productName)
			{
				case EProducts.RemoteDesktop:
					return BaseFilename_RemoteDesktop;
				case EProducts.Windows_2D:
					return BaseFilename_Windows_2D;
				default:
					return "albeBex";
			}
		}
		public static string GetProductDataPath(EProducts productName)
		{
			return Path.Combine(GetAppDataPath(), GetProductNameBaseFilename(productName));
		}
		/// <summary>
		/// Returns null when ROOT_GIT is unset, empty or not an existing directory. The build,
		/// installer and staging helpers below follow the same rule.
		/// </summary>
		public static string GetBuildPath(EProducts productName)
		{
			string runtimeRoot;

			if (GetEnvironmentVariable("ROOT_GIT", out runtimeRoot, true) == EErrorCode.Success)
			{
				return Path.Combine(runtimeRoot, @"albeBexEA\Builds", GetProductNameBaseFilename(productName));
			}

			return null;
		}
		public static string GetInstallerFilesPath(EProducts productName)
		{
			string runtimeRoot;

			if (GetEnvironmentVariable("ROOT_GIT", out runtimeRoot, true) == EErrorCode.Success)
			{
				return Path.Combine(runtimeRoot, @"albeBexEA\Install", GetProductNameBaseFilename(productName));
			}

			return null;
		}
		public static string GetStagingRoot()
		{
			string runtimeRoot;

			if (GetEnvironmentVariable("ROOT_GIT", out runtimeRoot, true) == EErrorCode.Success)
			{
				return Path.Combine(runtimeRoot, @"albeBexEA\Builds\Staging");
			}

			return null;
		}
		public static string GetStagingPath(EProducts productName)
		{
			string runtimeRoot;

			if (GetEnvironmentVariable("ROOT_GIT", out runtimeRoot, true) == EErrorCode.Success)
			{
				return Path.Combine(runtimeRoot, @"albeBexEA\Builds\Staging", GetProductNameBaseFilename(productName));
			}

			return null;
		}
		/// <summary>
		/// Returns null for a product with no installer name.
		/// </summary>
		public static string GetDefaultInstallerFilename(EProducts productName)
		{
			switch (productName)
			{
				case EProducts.RemoteDesktop:
					return InstallerFilename_RemoteDesktop;
				case EProducts.Windows_2D:
					return InstallerFilename_Windows_2D;
				default:
					return null;
			}
		}

		/// <summary>
		/// Empty and unset variables both count as not found. envVarValue is assigned before any
		/// check, so the caller gets the raw value (possibly null or empty) even when the result is
		/// not Success. With validateExists the value must also name an existing directory,
		/// otherwise DirectoryNotFoundException is returned.
		/// </summary>
		public static EErrorCode GetEnvironmentVariable(string envVarName, out string envVarValue, bool validateExists)
		{
			envVarValue = Environment.GetEnvironmentVariable(envVarName);
			if (envVarValue == null || envVarValue == "")
			{
				return EErrorCode.EnvironmentVariableNotFound;
			}

			if (validateExists == true)
			{
				if (Directory.Exists(envVarValue) == false)
				{
					return EErrorCode.DirectoryNotFoundException;
				}
			}

			return EErrorCode.Success;
		}

		public enum EProducts
		{
			RemoteDesktop,
			Windows_2D,
		};

		/// <summary>
		/// Matches on the exact runtime type name, so a derived exception type not listed here maps
		/// to the generic Exception code, not to its base type's code. For example, a subclass of
		/// IOException that is not in the list returns Exception, not IOException.
		/// </summary>
		public static EErrorCode ConvertExceptionToErrorCode(Exception e)
		{
			switch (e.GetType().ToString())
			{
				case "System.IO.IOException":
					return EErrorCode.IOException;
				case "System.ArgumentNullException":
					return EErrorCode.ArgumentNullException;
				case "System.ArgumentException":
					return EErrorCode.ArgumentException;
				case "System.UnauthorizedAccessException":
					return EErrorCode.UnauthorizedAccessException;
				case "System.IO.PathTooLongException":
					return EErrorCode.PathTooLongException;
				case "System.IO.FileNotFoundException":
					return EErrorCode.FileNotFoundException;
				case "System.IO.DirectoryNotFoundException":
					return EErrorCode.DirectoryNotFoundException;
				case "System.NotSupportedException":
					return EErrorCode.NotSupportedException;
				case "System.PlatformNotSupportedException":
					return EErrorCode.PlatformNotSupportedException;
				default:
					return EErrorCode.Exception;
			}
		}

		public enum EVideoCodec
		{
			Vp8 = 0,
            Vp9,
			H264,
			H265,
			/// <summary>
			/// Unknown asks for the remote side's codec. It prints as "?" in EVideoCodecToString,
			/// like any value not listed there.
			/// </summary>
			Unknown,	// Use to signify that we want _remote_ video codec instead of local.
			None,
		}

		public static string EVideoCodecToString(EVideoCodec e)
		{
			if (e == EVideoCodec.Vp8)
			{
				return "VP8";

			}
			else if (e == EVideoCodec.Vp9)
			{
				return "VP9";
			}
			else if (e == EVideoCodec.H264)
			{
				return "H.264";
			}
			else if (e == EVideoCodec.H265)
			{
				return "H.265";
			}
			else if (e == EVideoCodec.None)
			{
				return "None";
			}
			else
			{
				return "?";
			}
		}
	}
}
