// Stands in for the P/Invoke declarations of the native albeBex DLL ("vWindows.dll").
// Under Mono, albeBex.dll.config (the config of the assembly that declares these imports, not the
// program's) maps vWindows.dll to libalbebex.so (stubs/native/albebex.c).
// Strings handed to callbacks are UTF-16 (read with Marshal.PtrToStringUni); log lines are UTF-8.
// Buffers returned as IntPtr are released with MemoryRelease(ptr, true) unless stated otherwise.
using System;
using System.Runtime.InteropServices;

namespace albeBex
{
    public static class AlbeBexDLL
    {
        const string DLL = "vWindows.dll";

        /// <summary>severity is a ClientDataTypes.LOG_SEVERITY letter ('E', 'W', 'I', 'D', ...).</summary>
        public delegate void LOGCALLBACK_FUNC(int severity, [MarshalAs(UnmanagedType.LPStr)] string tag, [MarshalAs(UnmanagedType.LPStr)] string message);
        /// <summary>Returns true when the update is to be cancelled.</summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool CHECKCANCELLATION_FUNC();
        /// <summary>Called once per application found; returns false to stop the enumeration.</summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool ENUMAPPLICATIONS_FUNC(IntPtr fileName, IntPtr baseModuleName, IntPtr description, IntPtr source, [MarshalAs(UnmanagedType.U1)] bool isLink,
            IntPtr linkPath, IntPtr linkArguments, IntPtr linkDescription, int linkIconIndex, IntPtr linkIconPath, IntPtr linkWorkingDirectory);

        // Process and session
        [DllImport(DLL)] public static extern void ProcessInitialize(LOGCALLBACK_FUNC logCallback, [MarshalAs(UnmanagedType.U1)] bool isRemoteServer);
        [DllImport(DLL)] public static extern void ProcessExit();
        [DllImport(DLL)] public static extern void SessionShutdown();
        /// <summary>wtsActiveSessionId stays 0xFFFFFFFF when there is no active session.</summary>
        [DllImport(DLL)] public static extern void GetActiveSession([MarshalAs(UnmanagedType.U1)] ref bool wtsIsConnected, ref uint wtsActiveSessionId);
        [DllImport(DLL)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool IsCurrentProcessOnActiveSession(uint sessionId);
        [DllImport(DLL)] public static extern void OnRemoteServerConfigurationChange([MarshalAs(UnmanagedType.U1)] bool isClientConnected);
        [DllImport(DLL)] public static extern void TurnOffTopmostOnAllWindows();
        [DllImport(DLL)] public static extern void GetPerformanceMetrics(out ClientDataTypes.PerformanceMetrics metrics);
        [DllImport(DLL)] public static extern void MemoryRelease(IntPtr memoryPointer, [MarshalAs(UnmanagedType.U1)] bool fFreeRequested);

        // Launchable applications
        /// <summary>Returns 0 when cancelled.</summary>
        [DllImport(DLL)] public static extern int vUpdateApplications(CHECKCANCELLATION_FUNC checkForCancellation);
        /// <summary>Returns the number of applications reported.</summary>
        [DllImport(DLL)] public static extern int vEnumApplications(ENUMAPPLICATIONS_FUNC enumCallback);
        [DllImport(DLL)] public static extern void updateIconsForAllRunningStoreApps();
        /// <summary>BGRA pixels, IntPtr.Zero when there is no icon; freed with GetIconByteBufferFromFilepathFreeMemory.</summary>
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern IntPtr GetIconByteBufferFromFilepath(string fileName, out int width, out int height, out int allocatedBytes);
        [DllImport(DLL)] public static extern void GetIconByteBufferFromFilepathFreeMemory(IntPtr buffer);

        // Displays and desktop capture
        [DllImport(DLL)] public static extern int GetDisplayCount();
        [DllImport(DLL)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool GetDisplayCapabilities(int displayIndex, out int x, out int y, out int width, out int height, out int dpi, [MarshalAs(UnmanagedType.U1)] out bool isPrimary);
        /// <summary>One frame of the display as BGRA (4 bytes a pixel, rows top down); IntPtr.Zero for a bad index.</summary>
        [DllImport(DLL)] public static extern IntPtr DesktopCaptureFrame(int displayIndex, out int width, out int height);

        // Running applications (the shell's windows) and the input hooks
        /// <summary>Called once per window of a running application; returns false to stop the enumeration.</summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool ENUMRUNNINGAPPLICATIONS_FUNC(int window, uint pid, IntPtr moduleName, IntPtr description, IntPtr caption, IntPtr fileName,
            int displayIndex, int x, int y, int width, int height);
        /// <summary>A process started on this desktop (its launch returned pid): its window is listed from now on.</summary>
        [DllImport(DLL)] public static extern void ShellProcessStarted(int pid);
        /// <summary>Lists the windows whose processes are still running; returns the number reported.</summary>
        [DllImport(DLL)] public static extern int vEnumRunningApplications(ENUMRUNNINGAPPLICATIONS_FUNC enumCallback);
        /// <summary>One frame of the window as BGRA (4 bytes a pixel, rows top down); IntPtr.Zero once it is gone.</summary>
        [DllImport(DLL)] public static extern IntPtr WindowCaptureFrame(int window, out int width, out int height);
        /// <summary>Asks the window's process to close and, with forceClose, ends it after waitMs; false when the window is gone.</summary>
        [DllImport(DLL)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool WindowClose(int window, [MarshalAs(UnmanagedType.U1)] bool forceClose, int waitMs);
        /// <summary>Hooks the mouse's clicks and scrolls and the keys; without passthru the hooked input does not reach the desktop.</summary>
        [DllImport(DLL)] public static extern void InputHookControl([MarshalAs(UnmanagedType.U1)] bool mouseEvents, [MarshalAs(UnmanagedType.U1)] bool mousePassthru,
            [MarshalAs(UnmanagedType.U1)] bool keyboardEvents, [MarshalAs(UnmanagedType.U1)] bool keyboardPassthru);
        /// <summary>
        /// The next hooked input, false when there is none. A key: code is its virtual key code, type its EPushDirection. A
        /// mouse button: code is the EMouseButton, type the EMouseClickType; a scroll: code is -1, axis and amount are set.
        /// </summary>
        [DllImport(DLL)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool InputHookNextEvent([MarshalAs(UnmanagedType.U1)] out bool isKey, out int displayIndex, out int x, out int y, out int code, out int type,
            out int scrollAxis, out int amount, out int bitmaskModifierKey);

        // JPEG
        [DllImport(DLL)] public static extern int JpegGetMaxCompressBufferSize(int width, int height);
        /// <summary>dstSize holds the capacity of dst on entry and the JPEG size on return; IntPtr.Zero on error.</summary>
        [DllImport(DLL)] public static extern IntPtr JpegCompress(byte[] src, int width, int height, ClientDataTypes.EPixelFormat pixelFormat, [Out] byte[] dst, ref uint dstSize, int quality);
        [DllImport(DLL)] public static extern IntPtr JpegCompress(IntPtr src, int width, int height, ClientDataTypes.EPixelFormat pixelFormat, [Out] byte[] dst, ref uint dstSize, int quality);
        /// <summary>Decodes into dst, or into a new buffer when dst is IntPtr.Zero; IntPtr.Zero on error or size mismatch.</summary>
        [DllImport(DLL)] public static extern IntPtr JpegDecompressArrayOffset(byte[] jpeg, int offset, uint compressedSize, IntPtr dst, int width, int height,
            ClientDataTypes.EPixelFormat pixelFormat, [MarshalAs(UnmanagedType.U1)] bool fSourceImageIsUpsideDown);

        // Input (values are those of ClientDataTypes.EMouseButton, EMouseClickType, EScrollAxis, EPushDirection, ETouchEventType)
        [DllImport(DLL)] public static extern void InputMouseSetPosition(int displayIndex, int x, int y);
        [DllImport(DLL)] public static extern void InputMouseClick(int button, int clickType, int bitmaskModifierKey);
        [DllImport(DLL)] public static extern void InputMouseScroll(int scrollAxis, int amount, int bitmaskModifierKey);
        [DllImport(DLL)] public static extern void InputKeyPush(int virtualKeyCode, int upDown);
        [DllImport(DLL)] public static extern void InputTouchClick(int displayIndex, int x, int y, int touchEventType);
        [DllImport(DLL)] public static extern void GetLastMousePosition(out int displayIndex, out int x, out int y);
        [DllImport(DLL)] public static extern void InputSendSAS();
        [DllImport(DLL)] public static extern void GetInputCounts(out int mouseEvents, out int keyEvents, out int touchEvents, out int lastVirtualKeyCode);

        // Audio playback and the virtual webcam
        [DllImport(DLL)] public static extern void AudioPlaybackStreamWrite(byte[] data, int offset, int count, long sequenceNumber);
        [DllImport(DLL)] public static extern void AudioPlaybackStreamClose();
        [DllImport(DLL)] public static extern long AudioPlaybackStreamGetBytesWritten();
        /// <summary>rgb24 holds width * height * 3 bytes.</summary>
        [DllImport(DLL)] public static extern void VirtualWebcamSendRGBData(byte[] rgb24, int width, int height);
        [DllImport(DLL)] public static extern void VirtualWebcamGetFrameInfo(out int width, out int height, out int frameCount);

        // Audio endpoints (deviceId "" is the default playback device); false for an unknown device
        /// <summary>Called once per device (deviceId, description, friendlyName are UTF-16); returns false to stop the enumeration.</summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool ENUMAUDIODEVICES_FUNC(IntPtr deviceId, IntPtr description, IntPtr friendlyName, [MarshalAs(UnmanagedType.U1)] bool isRecording,
            [MarshalAs(UnmanagedType.U1)] bool isEnabled, [MarshalAs(UnmanagedType.U1)] bool isDefault, [MarshalAs(UnmanagedType.U1)] bool isDefaultCommunications);
        /// <summary>Returns the number of devices reported.</summary>
        [DllImport(DLL)] public static extern int AudioEnumDevices(ENUMAUDIODEVICES_FUNC enumCallback);
        [DllImport(DLL, CharSet = CharSet.Unicode)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool AudioSetDefaultDevice(string deviceId, [MarshalAs(UnmanagedType.U1)] bool isDefault, [MarshalAs(UnmanagedType.U1)] bool isDefaultCommunications);
        /// <summary>volume is 0 to 100.</summary>
        [DllImport(DLL, CharSet = CharSet.Unicode)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool AudioGetState(string deviceId, out uint volume, [MarshalAs(UnmanagedType.U1)] out bool isMuted);
        [DllImport(DLL, CharSet = CharSet.Unicode)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool AudioSetVolume(string deviceId, uint volume);
        [DllImport(DLL, CharSet = CharSet.Unicode)] [return: MarshalAs(UnmanagedType.U1)] public static extern bool AudioSetMute(string deviceId, [MarshalAs(UnmanagedType.U1)] bool isMuted);
        /// <summary>Starts capturing what the device plays, as interleaved 16-bit PCM; one stream at a time.</summary>
        [DllImport(DLL, CharSet = CharSet.Unicode)] [return: MarshalAs(UnmanagedType.U1)]
        public static extern bool AudioCaptureStart(string deviceId, out int sampleRate, out int channels);
        /// <summary>Fills frame with the next frameBytes of the capture once played; returns frameBytes, or 0 when not yet.</summary>
        [DllImport(DLL)] public static extern int AudioCaptureRead([Out] byte[] frame, int frameBytes);
        [DllImport(DLL)] public static extern void AudioCaptureStop();

        // Clipboard
        [DllImport(DLL, CharSet = CharSet.Unicode)] public static extern void ClipboardSetText(string text);
        /// <summary>UTF-16 text, IntPtr.Zero on failure.</summary>
        [DllImport(DLL)] public static extern IntPtr ClipboardGetText();
    }
}
