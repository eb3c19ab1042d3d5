/*
 * Declares the full command surface of a client that opens a session in one of three ways (a VNC
 * address with credentials, a remote channel with LiveSwitch media creators, or a plain local
 * open) and then drives streaming, input, audio, virtual devices, clipboard, files and
 * directories. Each open method takes the same static settings, an event callback delegate, a
 * caller callback id and a flag about Unity polling. Most other calls return an EErrorCode and
 * take a trailing requestId that defaults to 0, so callers can omit it.
 */
using System;

using static albeBex.ClientDataTypes;

using albeBex.LiveSwitch;

namespace albeBex
{
    public interface IClientAPI
    {
        /// <summary>
        /// Settings arrive as one JSON string rather than typed fields, so the implementation
        /// parses them.
        /// </summary>
        void SetDebugParameters(string jsonParameters);
        int GetRemoteInterfaceVersion();
        void SetUserWhiteList(Boolean isWhiteListed);
        EErrorCode SetClientCapabilities(ClientCapabilities clientCaps);
        void ClientProcessExit();
        /// <summary>
        /// Returns an int and also hands back the mouse display index and coordinates through out
        /// parameters; maxEventsToProcess caps how many events one update handles.
        /// </summary>
        int OnUnityUpdate(int maxEventsToProcess, out int mouseDisplayIndex, out int mouseX, out int mouseY);
        /// <summary>
        /// The VNC open passes the username and password as plain strings together with the remote
        /// IP address.
        /// </summary>
        EErrorCode ClientOpenVNC(ClientStaticSettings clientStaticSettings, string RemoteIPAddress, string username, string password, Boolean fOnlyCallbackDuringUnityPoll, AppEventDelegate eventCallbackDelegate, int callerCallbackId);
        /// <summary>
        /// Unlike the VNC variant, this takes user roles, two LiveSwitch media-creator delegates,
        /// the application start time in ticks and a session guid string.
        /// </summary>
        EErrorCode ClientOpenRemote(ClientStaticSettings clientStaticSettings, string email, string channel, string loginSessionId, EUserRoles userRoles, LiveSwitchManager.LocalMediaCreatorDelegate localMediaCreator, LiveSwitchManager.RemoteMediaCreatorDelegate remoteMediaCreator, Boolean fOnlyCallbackDuringUnityPoll, AppEventDelegate eventCallbackDelegate, int callerCallbackId, long applicationStartTimeInTicks, string applicationSessionGuid);
        /// <summary>
        /// This variant takes no address or credentials, only a streaming assets path plus the same
        /// start time and session guid as the remote open.
        /// </summary>
        EErrorCode ClientOpen(ClientStaticSettings clientStaticSettings, Boolean fOnlyCallbackDuringUnityPoll, AppEventDelegate eventCallbackDelegate, int callerCallbackId, string streamingAssetsPath, long applicationStartTimeInTicks, string applicationSessionGuid);
        EErrorCode ClientClose(int requestId = 0);

        /// <summary>
        /// A catch-all command whose meaning depends on type; the two bools, ints, floats and
        /// strings are untyped slots read according to that type.
        /// </summary>
        EErrorCode SendDebugCommand(int type, Boolean bool0, Boolean bool1, int int0, int int1, float float0, float float1, string string0, string string1, int requestId);
        /// <summary>
        /// Dynamic settings can change after open, while ClientStaticSettings are passed only to
        /// the open methods.
        /// </summary>
        EErrorCode UpdateClientDynamicSettings(ClientDynamicSettings clientDynamicSettings, int requestId = 0);
        EErrorCode GetMetricsWebRTCLocal(out WebRtcMetrics metrics);
        /// <summary>
        /// The audio format is described by its parts, so the byte rate follows from them: 2
        /// channels at 16 bits and 48000 samples per second give 2 * 2 * 48000 = 192000 bytes per
        /// second.
        /// </summary>
        EErrorCode VirtualMicrophoneStart(bool isFloat, int channelCount, int bitsPerSample, int samplesPerSecond, int requestId);
        EErrorCode VirtualMicrophoneStop(int requestId);
        /// <summary>
        /// Here requestId comes first and has no default, unlike most calls in this interface, so
        /// positional callers must keep that order.
        /// </summary>
        EErrorCode VirtualWebcamStart(int requestId, int width_, int height_, int targetFPS_, bool flipVertically_);
        EErrorCode GetWebcamLocalMedia(out AlbebexLocalMediaBase localMedia);
        /// <summary>
        /// Takes a raw pointer with a byte length and frame size, and no requestId; for example a
        /// 640 by 480 frame at 4 bytes per pixel is 1228800 bytes.
        /// </summary>
        EErrorCode VirtualWebcamSendData(IntPtr dataPtr, int dataLength, int width, int height);
        EErrorCode VirtualWebcamStop(int requestId);

        EErrorCode ClientMinimize(int requestId = 0);
        EErrorCode ClientMaximize(int requestId = 0);
        EErrorCode ClientShow(int requestId = 0);

        /// <summary>
        /// Frame and dirty-block ids are unsigned 32-bit values.
        /// </summary>
        EErrorCode NetworkReceivedFrameInfo(UInt32 frameId, UInt32 dirtyBlockId, int requestId = 0);
        EErrorCode GetPlatformCapabilities(int requestId = 0);
        EErrorCode MetricsStart(int intervalInSeconds, Boolean enablePerformanceMetrics, Boolean enableMessagingMetrics, int requestId = 0);
        EErrorCode MetricsStop(int requestId = 0);
        EErrorCode SetSlotResolution(ESlotResolution slotResolution, int requestId = 0);
        EErrorCode ApplicationEventsStart(int messageCallbackId = 0, int requestId = 0);
        EErrorCode ApplicationEventsStop(int requestId = 0);
        /// <summary>
        /// Start and update take the same scale and aspect arguments; stop needs only the
        /// application guid.
        /// </summary>
        EErrorCode StreamStart(UInt32 appGuid, double scalePercentage, double aspectRatio, int requestId = 0);
        EErrorCode StreamUpdate(UInt32 appGuid, double scalePercentage, double aspectRatio, int requestId = 0);
        EErrorCode StreamStop(UInt32 appGuid, int requestId = 0);
        /// <summary>
        /// The pause flag and the resume flag are separate choices, one about rendering and one
        /// about restoring apps.
        /// </summary>
        EErrorCode StreamPauseAll(Boolean stopRendering, int requestId = 0);
        EErrorCode StreamResumeAll(Boolean restoreApps, int requestId = 0);
        EErrorCode HeadsetOff(int requestId = 0);
        EErrorCode HeadsetOn(Boolean restoreApps, int requestId = 0);
        EErrorCode SendSAS(int requestId = 0);

        EErrorCode MouseEventsEnable(int requestId = 0);
        EErrorCode MouseEventsDisable(int requestId = 0);
        EErrorCode MouseButtonPassthruEnable(int requestId = 0);
        EErrorCode MouseButtonPassthruDisable(int requestId = 0);
        EErrorCode MouseTrailsEnable(int numberTrails, int requestId = 0);
        EErrorCode MouseTrailsDisable(int requestId = 0);

        EErrorCode KeyboardEventsEnable(int requestId = 0);
        EErrorCode KeyboardEventsDisable(int requestId = 0);
        EErrorCode KeyboardPassthruEnable(int requestId = 0);
        EErrorCode KeyboardPassthruDisable(int requestId = 0);

        EErrorCode MousePosition(UInt32 appGuid, int x, int y, int requestId = 0);
        /// <summary>
        /// Modifier keys travel as an int bitmask rather than a set of flags.
        /// </summary>
        EErrorCode MouseScroll(UInt32 appGuid, EScrollAxis direction, int amount, int bitmaskModifierKeys, int requestId = 0);
        EErrorCode MousePositionScroll(UInt32 appGuid, int x, int y, EScrollAxis direction, int amount, int bitmaskModifierKeys, int requestId = 0);
        EErrorCode MouseClick(UInt32 appGuid, EMouseButton button, EMouseClickType clickType, int bitmaskModifierKeys, int requestId = 0);
        EErrorCode MousePositionClick(UInt32 appGuid, int x, int y, EMouseButton button, EMouseClickType clickType, int bitmaskModifierKeys, int requestId = 0);
        /// <summary>
        /// Each call carries a single direction, so a full key press takes one down call and one up
        /// call.
        /// </summary>
        EErrorCode KeyPush(UInt32 appGuid, int virtualKeyCode, EPushDirection upDown, int requestId = 0);
        EErrorCode ApplicationLaunchByGuid(UInt32 appGuid, Boolean runAsAdmin = false, int requestId = 0);
        EErrorCode ApplicationLaunchByFilename(string filename, string parameters, Boolean runAsAdmin = false, int requestId = 0);
        /// <summary>
        /// The wait before a forced close is given in milliseconds.
        /// </summary>
        EErrorCode ApplicationClose(UInt32 appGuid, Boolean forceClose, int waitTimeBeforeForceCloseMS, int requestId = 0);

        EErrorCode GetAudioDevices(int requestId = 0);
        EErrorCode SetAudioDevice(string deviceId, bool isDefaultDevice, bool isDefaultCommunicationsDevice, int requestId = 0);
        EErrorCode AudioGetState(string deviceId, int requestId = 0);
        EErrorCode AudioSetVolume(string deviceId, UInt32 value, int requestId = 0);
        EErrorCode AudioSetMuteState(string deviceId, Boolean newMuteState, int requestId = 0);
        EErrorCode AudioCaptureStreamStart(string deviceId, EAudioEncoding audioEncoding, int requestId = 0);
        /// <summary>
        /// Stopping takes no device id, unlike the start call.
        /// </summary>
        EErrorCode AudioCaptureStreamStop(int requestId = 0);

        EErrorCode ClipboardGetText(int requestId = 0);
        EErrorCode ClipboardSetText(string text, int requestId = 0);

        EErrorCode FileExists(string filename, int requestId = 0);
        EErrorCode FileCopy(string existingFilename, string newFilename, Boolean overwrite, int requestId = 0);
        EErrorCode FileDelete(string filename, int requestId = 0);
        EErrorCode FileMove(string oldFilename, string newFilename, int requestId = 0);
        EErrorCode FileInformation(string filename, int requestId = 0);
        EErrorCode FileThumbnail(string filename, int width, int height, int requestId = 0);
        EErrorCode FileSize(string filename, int requestId = 0);
        /// <summary>
        /// These read calls return only an EErrorCode, so the file contents are not part of the
        /// return value.
        /// </summary>
        EErrorCode FileReadAllBytes(string filename, int requestId = 0);
        EErrorCode FileReadAllLines(string filename, int requestId = 0);
        EErrorCode FileReadAllText(string filename, int requestId = 0);
        EErrorCode FileWriteAllBytes(string filename, Byte[] array, int requestId = 0);
        /// <summary>
        /// Mode, access and share use the System.IO enums; FileSeek, FileRead, FileWrite and
        /// FileClose then name the stream by an int filestreamId that this signature does not
        /// return.
        /// </summary>
        EErrorCode FileOpen(string filename, System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share, int requestId = 0);
        EErrorCode FileSeek(int filestreamId, long offset, System.IO.SeekOrigin origin, int requestId = 0);
        /// <summary>
        /// The array, offset and count follow the System.IO Stream read and write pattern.
        /// </summary>
        EErrorCode FileRead(int filestreamId, Byte[] array, int offset, int count, int requestId = 0);
        EErrorCode FileWrite(int filestreamId, Byte[] array, int offset, int count, int requestId = 0);
        EErrorCode FileClose(int filestreamId, int requestId = 0);

        EErrorCode DirectoryGetDrives(int requestId = 0);
        EErrorCode DirectoryExists(string directoryPath, int requestId = 0);
        /// <summary>
        /// Directory-only and file-only are two separate booleans, and a third controls whether
        /// subdirectories are searched.
        /// </summary>
        EErrorCode DirectoryGetFileSystemEntries(string path, string searchPattern, Boolean fDirectoriesOnly, Boolean fFilesOnly, Boolean fSearchSubdirectories, int requestId = 0);
        EErrorCode DirectoryCreate(string path, int requestId = 0);
        EErrorCode DirectoryDelete(string path, int requestId = 0);
        /// <summary>
        /// The folder is chosen with System.Environment.SpecialFolder rather than a path string.
        /// </summary>
        EErrorCode DirectoryGetSpecialFolderPath(System.Environment.SpecialFolder folder, int requestId = 0);
    }
}
