using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using albeBex.Messaging;
using static albeBex.ClientDataTypes;
using static albeBex.Messaging.Messages;

namespace albeBex.Platform
{
    /// <summary>
    /// Carries out a client's requests on this machine: the remote server's connected client (ClientManager) or a
    /// local client (ClientInterface.ClientOpen). A thread takes each request off the request queue and drives the
    /// native albeBex DLL (input, desktop capture, clipboard), System.IO (files, directories) and the launchable
    /// applications, and answers through the EventManager. Request X is answered with notification XAPI (FileExists
    /// with FileExistsAPI, ...) unless its case says otherwise; a failure answers with the error code and no object.
    /// Input requests (mouse, keys, touch) get no answer. Desktops stream as RAW BGRA ImageData events, which the
    /// remote server's ClientManager turns into JPEG.
    /// </summary>
    public class LocalRequestManager
    {
        private const string LOGTAG = "PAPI-LocalRequest";

        public delegate void InterfaceStateChangeDelegate(bool isOpen_);
        /// <summary>
        /// Asks for an application or document to be started (the remote server asks the tray); false when it
        /// could not ask. The result comes back through SendClientLaunchApplicationResults.
        /// </summary>
        public delegate bool LaunchApplicationDelegate(ENotificationType openType, string filename, string args, bool runAsAdmin, int requestId);

        /// <summary>
        /// Set by VirtualWebcamStart: the remote server hands the client's camera frames to the virtual webcam only
        /// while enabled.
        /// </summary>
        public bool virtualWebcamEnabled = false;
        public bool virtualWebcamFlippedVertically = false;

        private readonly ClientCapabilities clientCaps;
        private readonly ClientStaticSettings clientStaticSettings;
        private readonly bool isOnRemoteServer;
        private readonly EventManager eventManager;
        private readonly IWebRtcAPI webRtcAPI;
        private readonly BlockingCollection<Messages> requestQueue;
        private readonly InterfaceStateChangeDelegate setInterfaceState;
        private readonly LaunchApplicationDelegate launchApplication;
        private readonly string baseDirectory;
        private readonly long applicationStartTimeInTicks;
        private readonly string applicationSessionGuid;

        private readonly CancellationTokenSource cancellationToken = new CancellationTokenSource();
        private CancellationTokenSource applicationsCancellation = new CancellationTokenSource();
        private readonly Thread requestThread;
        private readonly DebugHelper debugHelper;
        private readonly PerformanceMetrics performanceMetrics;
        private readonly VLaunchableApplicationsManagement launchableApplications;

        private bool isOpen = false;
        private int requestCount = 0;
        private readonly Dictionary<uint, double> streams = new Dictionary<uint, double>(); // streaming desktop and window appGuids, with their scale
        private const uint MaxFramesNotAcknowledged = 30;   // a remote client acknowledges every 10th frameId (NetworkReceivedFrameInfo)
        private uint frameId = 0;
        private bool streamsPaused = false;
        private readonly int frameIntervalMs;
        private long nextFrameMs = 0;
        private int metricsIntervalMs = 0;                                                  // 0: no performance metrics
        private long nextMetricsMs = 0;
        private bool mouseEventsEnabled, mousePassthruEnabled, keyboardEventsEnabled, keyboardPassthruEnabled, mouseTrailsEnabled;
        private int trailX = -1, trailY = -1;
        private uint lastFrameIdReceived = 0;
        private readonly Dictionary<int, FileStream> fileStreams = new Dictionary<int, FileStream>();
        private int nextFileStreamId = 1;
        private readonly Dictionary<uint, RunningApplication> runningApplications = new Dictionary<uint, RunningApplication>();
        private uint nextRunningApplicationGuid = FIRST_WINDOW_APPGUID;
        private bool applicationEventsEnabled = false;
        private long nextRunningApplicationsMs = 0;

        /// <summary>
        /// reserved_: both callers pass false and nothing says what it selects.
        /// </summary>
        public LocalRequestManager(ClientCapabilities clientCaps_, ClientStaticSettings clientStaticSettings_, bool isOnRemoteServer_, bool reserved_,
            EventManager eventManager_, IWebRtcAPI webRtcAPI_, BlockingCollection<Messages> requestQueue_,
            InterfaceStateChangeDelegate setInterfaceState_, LaunchApplicationDelegate launchApplication_,
            string baseDirectory_, long applicationStartTimeInTicks_, string applicationSessionGuid_)
        {
            clientCaps = clientCaps_;
            clientStaticSettings = clientStaticSettings_;
            isOnRemoteServer = isOnRemoteServer_;
            eventManager = eventManager_;
            webRtcAPI = webRtcAPI_;
            requestQueue = requestQueue_;
            setInterfaceState = setInterfaceState_;
            launchApplication = launchApplication_;
            baseDirectory = baseDirectory_;
            applicationStartTimeInTicks = applicationStartTimeInTicks_;
            applicationSessionGuid = applicationSessionGuid_;

            uint fps = isOnRemoteServer ? clientCaps.maxRemoteCaptureFPS : clientCaps.maxLocalCaptureFPS;
            frameIntervalMs = fps > 0 ? 1000 / (int)fps : 100;

            launchableApplications = new VLaunchableApplicationsManagement(isOnRemoteServer);
            performanceMetrics = new PerformanceMetrics(this);
            debugHelper = new DebugHelper(this, isOnRemoteServer);
            requestThread = new Thread(() => RequestThread());
            requestThread.Start();
        }

        public void Stop(bool fWaitForThreads)
        {
            VsLogger.LogDebug(LOGTAG, string.Format("Stop(fWaitForThreads: {0})", fWaitForThreads));
            cancellationToken.Cancel();
            applicationsCancellation.Cancel();
            AlbeBexDLL.InputHookControl(false, false, false, false);
            if (fWaitForThreads && Thread.CurrentThread != requestThread)
            {
                requestThread.Join();
            }
            debugHelper.Stop(fWaitForThreads);
            if (isOpen)
            {
                isOpen = false;
                setInterfaceState?.Invoke(false);
            }
        }

        /// <summary>As if the client had sent Close.</summary>
        public void SimulateCloseAPI()
        {
            requestQueue.TryAdd(MessageData.Close.Build(0));
        }

        public void SendEventToClient(ENotificationType notifyType, EErrorCode errorCode, object data, int requestId, bool fLogEvent = false)
        {
            if (fLogEvent)
            {
                VsLogger.LogDebug(LOGTAG, string.Format("SendEventToClient(notifyType: {0}, errorCode: {1}, requestId: {2})", notifyType, errorCode, requestId));
            }
            eventManager.QueueEvent(notifyType, errorCode, data, requestId);
        }

        /// <summary>A store application from the tray (remote server), listed with the launchable applications.</summary>
        public void OnNewStoreApplication(VStoreApplication storeApplication)
        {
            launchableApplications.AddStoreApplication(storeApplication);
        }

        public void SendClientLaunchApplicationResults(ENotificationType notifyType, EErrorCode resultCode, int pid, int requestId)
        {
            if (resultCode == EErrorCode.Success && pid > 0)
                AlbeBexDLL.ShellProcessStarted(pid);
            SendEventToClient(notifyType, resultCode, pid, requestId, true);
        }

        public void BuildPlatformCapabilties(out PlatformCapabilities pc)
        {
            List<DisplayCapability> displays = new List<DisplayCapability>();
            for (int i = 0; i < AlbeBexDLL.GetDisplayCount(); i++)
            {
                int x, y, width, height, dpi;
                bool isPrimary;
                if (AlbeBexDLL.GetDisplayCapabilities(i, out x, out y, out width, out height, out dpi, out isPrimary))
                {
                    bool isTooLarge = width > clientCaps.maxDesktopWidth || height > clientCaps.maxDesktopHeight;
                    displays.Add(new DisplayCapability(i, i + 1, "", "DISPLAY" + (i + 1), "", x, y, width, height, x, y, width, height,
                        ECaptureType.GPU, true, dpi, dpi / 96.0, isTooLarge, isPrimary, EMonitorType.Normal, 0));
                }
            }
            // Windows stream in software without slots, as many as are asked for.
            pc = new PlatformCapabilities(KMaxSlotWidth, KMaxSlotHeight, 0, 0, displays, true, VIRTUAL_WEBCAM_WIDTH, VIRTUAL_WEBCAM_HEIGHT);
        }

        public void DLLCallback_SendCapabilitiesEvent()
        {
            PlatformCapabilities pc;
            BuildPlatformCapabilties(out pc);
            SendEventToClient(ENotificationType.GetPlatformCapabilitiesAPI, EErrorCode.Success, pc, 0, true);
        }

        public void GetLastMousePosition(ref int displayIndex, ref int x, ref int y)
        {
            AlbeBexDLL.GetLastMousePosition(out displayIndex, out x, out y);
        }

        // Input: desktop appGuids are display indexes; any other appGuid means the primary display.
        private static int DisplayIndex(uint appGuid)
        {
            return IsDesktopAppGuid(appGuid) ? (int)appGuid : 0;
        }

        public void ProcessRequest_MouseSetPosition(Messages request)
        {
            var r = (MessageData.MouseSetPosition)request.messageSpecificData;
            AlbeBexDLL.InputMouseSetPosition(DisplayIndex(r.appGuid), r.x, r.y);
        }

        public void ProcessRequest_MouseClick(Messages request)
        {
            var r = (MessageData.MouseClick)request.messageSpecificData;
            AlbeBexDLL.InputMouseClick((int)r.button, (int)r.clickType, r.bitmaskModifierKey);
        }

        public void ProcessRequest_MousePositionClick(Messages request)
        {
            var r = (MessageData.MousePositionClick)request.messageSpecificData;
            AlbeBexDLL.InputMouseSetPosition(DisplayIndex(r.appGuid), r.x, r.y);
            AlbeBexDLL.InputMouseClick((int)r.button, (int)r.clickType, r.bitmaskModifierKey);
        }

        public void ProcessRequest_KeyPush(Messages request)
        {
            var r = (MessageData.KeyPush)request.messageSpecificData;
            AlbeBexDLL.InputKeyPush(r.virtualKeyCode, (int)r.upDown);
        }

        public string GetDebugHtml()
        {
            string html = "<div id=\"LocalRequestManager-content\" style=\"background-color:Honeydew\">";
            html += "<h3>Local Request Manager</h3>";
            html += string.Format("isOnRemoteServer: {0}, isOpen: {1}, requests: {2}, queued: {3}, baseDirectory: {4}, applicationStartTimeInTicks: {5}, applicationSessionGuid: {6}<br>",
                isOnRemoteServer, isOpen, requestCount, requestQueue.Count, WebUtility.HtmlEncode(baseDirectory), applicationStartTimeInTicks, WebUtility.HtmlEncode(applicationSessionGuid));
            html += string.Format("Client Capabilities:<blockquote>{0}</blockquote>Client Static Settings:<blockquote>{1}</blockquote>", clientCaps.ToHtml(), clientStaticSettings);
            lock (streams)
            {
                html += string.Format("streams: {0}, paused: {1}, frameIntervalMs: {2}, frameId: {3}, lastFrameIdReceived: {4}<br>",
                    string.Join(", ", streams.Keys.Select(s => string.Format("0x{0:X}", s))), streamsPaused, frameIntervalMs, frameId, lastFrameIdReceived);
            }
            html += string.Format("mouseEvents: {0}, mousePassthru: {1}, keyboardEvents: {2}, keyboardPassthru: {3}, mouseTrails: {4}, metricsIntervalMs: {5}<br>",
                mouseEventsEnabled, mousePassthruEnabled, keyboardEventsEnabled, keyboardPassthruEnabled, mouseTrailsEnabled, metricsIntervalMs);
            html += string.Format("virtualWebcamEnabled: {0}, virtualWebcamFlippedVertically: {1}, open file streams: {2}<br>",
                virtualWebcamEnabled, virtualWebcamFlippedVertically, fileStreams.Count);
            html += "</div>";
            return html + eventManager.GetDebugHtml() + launchableApplications.GetDebugHtml();
        }

        private void RequestThread()
        {
            using (new VsThreadInstance("LocalRequests", "Carries out the client's requests on this machine"))
            {
                Stopwatch clock = Stopwatch.StartNew();
                while (true)
                {
                    try
                    {
                        Messages request;
                        if (requestQueue.TryTake(out request, 10, cancellationToken.Token))
                        {
                            ProcessRequest(request);
                        }
                        long now = clock.ElapsedMilliseconds;
                        if (now >= nextFrameMs)
                        {
                            nextFrameMs = now + frameIntervalMs;
                            SendFrames();
                        }
                        SendAudio();
                        if (metricsIntervalMs > 0 && now >= nextMetricsMs)
                        {
                            nextMetricsMs = now + metricsIntervalMs;
                            performanceMetrics.Update();
                        }
                        if (mouseTrailsEnabled)
                        {
                            SendMouseMove();
                        }
                        if (now >= nextRunningApplicationsMs)
                        {
                            nextRunningApplicationsMs = now + 500;
                            UpdateRunningApplications();
                        }
                        SendHookedInput();
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (Exception e)
                    {
                        VsLogger.LogWarning(LOGTAG, string.Format("RequestThread() Exception: {0}", e));
                    }
                }
                foreach (FileStream stream in fileStreams.Values)
                {
                    stream.Dispose();
                }
                fileStreams.Clear();
                if (audioCaptureDeviceId != null) AlbeBexDLL.AudioCaptureStop();
            }
        }

        private void SendFrames()
        {
            // A remote client that stopped acknowledging gets no more frames until it catches up.
            if (streamsPaused || (isOnRemoteServer && frameId - lastFrameIdReceived >= MaxFramesNotAcknowledged)) return;
            lock (streams)
            {
                foreach (KeyValuePair<uint, double> stream in streams)
                {
                    uint appGuid = stream.Key;
                    int width = 0, height = 0;
                    RunningApplication application;
                    IntPtr frame = IsDesktopAppGuid(appGuid) ? AlbeBexDLL.DesktopCaptureFrame((int)appGuid, out width, out height)
                        : runningApplications.TryGetValue(appGuid, out application) ? AlbeBexDLL.WindowCaptureFrame(application.window, out width, out height) : IntPtr.Zero;
                    if (frame == IntPtr.Zero) continue;
                    byte[] pixels = ScaledFrame(frame, ref width, ref height, stream.Value);
                    AlbeBexDLL.MemoryRelease(frame, true);
                    eventManager.QueueEvent(ENotificationType.ImageData, EErrorCode.Success, new ImageData(appGuid, ++frameId, uint.MaxValue, 0, 0, width, height,
                        EImageType.NewFrame, EImageEncoding.RAW, EPixelFormat.BGRA, 4, 0, false, false, true, IsDesktopAppGuid(appGuid), pixels.Length, true, pixels, IntPtr.Zero, false), 0);
                }
            }
        }

        // Audio: the PC's audio endpoints through the native DLL, and the capture of what one plays, sent to the
        // client as AudioDataOpus events of 20 ms of PCM (the remote server's ClientManager passes them on).
        private string audioCaptureDeviceId;                                                // null: not streaming
        private uint audioSequenceNumber;
        private int audioSampleRate, audioChannels;

        private void ProcessAudioRequest(Messages request)
        {
            object data = request.messageSpecificData;
            switch (request.eMessageType)
            {
                case EMessageType.GetAudioDevices:
                    {
                        List<AudioDevice> devices = new List<AudioDevice>();
                        AlbeBexDLL.AudioEnumDevices((id, description, name, isRecording, isEnabled, isDefault, isDefaultCommunications) =>
                        {
                            devices.Add(new AudioDevice { deviceId = Marshal.PtrToStringUni(id), description = Marshal.PtrToStringUni(description), friendlyName = Marshal.PtrToStringUni(name),
                                isRecording = isRecording, isEnabled = isEnabled, isDefaultDevice = isDefault, isDefaultCommunicationDevice = isDefaultCommunications });
                            return true;
                        });
                        // the request is answered (GetAudioDevicesAPI), then the list follows as its event
                        EErrorCode listed = devices.Count > 0 ? EErrorCode.Success : EErrorCode.AudioNoDevicesOnSystem;
                        Answer(request, listed);
                        SendEventToClient(ENotificationType.AudioDevicesListEvent, listed, new AudioDevicesListEvent(devices), request.requestId, true);
                    }
                    break;
                case EMessageType.SetAudioDevice:
                    {
                        var r = (MessageData.SetAudioDevice)data;
                        Answer(request, AlbeBexDLL.AudioSetDefaultDevice(r.deviceId ?? "", r.isDefaultDevice, r.isDefaultCommunicationsDevice) ? EErrorCode.Success : EErrorCode.AudioDeviceNotFound);
                    }
                    break;
                case EMessageType.AudioGetState:
                    {
                        string deviceId = ((MessageData.AudioGetState)data).deviceId ?? "";
                        uint volume;
                        bool isMuted;
                        if (AlbeBexDLL.AudioGetState(deviceId, out volume, out isMuted))
                            Answer(request, EErrorCode.Success, new AudioState(deviceId, volume, isMuted));
                        else
                            Answer(request, EErrorCode.AudioDeviceNotFound);
                    }
                    break;
                case EMessageType.AudioSetVolume:
                    {
                        var r = (MessageData.AudioSetVolume)data;
                        Answer(request, AlbeBexDLL.AudioSetVolume(r.deviceId ?? "", r.volume) ? EErrorCode.Success : EErrorCode.AudioDeviceNotFound);
                    }
                    break;
                case EMessageType.AudioSetMuteState:
                    {
                        var r = (MessageData.AudioSetMuteState)data;
                        Answer(request, AlbeBexDLL.AudioSetMute(r.deviceId ?? "", r.newMuteState) ? EErrorCode.Success : EErrorCode.AudioDeviceNotFound);
                    }
                    break;
                case EMessageType.AudioCaptureStreamStart:
                    {
                        string deviceId = ((MessageData.AudioCaptureStreamStart)data).deviceId ?? "";
                        if (audioCaptureDeviceId != null)
                            Answer(request, EErrorCode.AudioAlreadyStreaming);
                        else if (!AlbeBexDLL.AudioCaptureStart(deviceId, out audioSampleRate, out audioChannels))
                            Answer(request, EErrorCode.AudioDeviceNotFound);
                        else
                        {
                            audioCaptureDeviceId = deviceId;
                            Answer(request, EErrorCode.Success);
                        }
                    }
                    break;
                case EMessageType.AudioCaptureStreamStop:
                    if (audioCaptureDeviceId == null)
                    {
                        Answer(request, EErrorCode.AudioNotStreaming);
                        break;
                    }
                    AlbeBexDLL.AudioCaptureStop();
                    audioCaptureDeviceId = null;
                    Answer(request, EErrorCode.Success);
                    break;
            }
        }

        private void SendAudio()
        {
            if (audioCaptureDeviceId == null) return;
            int samplesPerFrame = audioSampleRate / 50;
            byte[] frame = new byte[samplesPerFrame * audioChannels * 2];
            while (AlbeBexDLL.AudioCaptureRead(frame, frame.Length) == frame.Length)
            {
                eventManager.QueueEvent(ENotificationType.AudioDataOpus, EErrorCode.Success, new AudioDataOpus(audioCaptureDeviceId, ++audioSequenceNumber,
                    (uint)audioSampleRate, (uint)audioChannels, (uint)samplesPerFrame, (uint)frame.Length, frame), 0);
                frame = new byte[frame.Length];
            }
        }

        private void SendMouseMove()
        {
            int displayIndex, x, y;
            AlbeBexDLL.GetLastMousePosition(out displayIndex, out x, out y);
            if (x != trailX || y != trailY)
            {
                trailX = x;
                trailY = y;
                SendEventToClient(ENotificationType.MouseMoveEvent, EErrorCode.Success, new MouseMoveEvent(false, x, y), 0);
            }
        }

        // Running applications: the windows the native DLL lists, each known by an appGuid of its own (FIRST_WINDOW_APPGUID up),
        // with its icon loaded as a launchable application's is.
        private class RunningApplication : VApplication
        {
            public uint pid;
            public int window, displayIndex, x, y, width, height;
            public string caption;

            public AppRunningEvent Event(EReasonRunning reason)
            {
                return new AppRunningEvent(appGuid, description, caption, baseModuleName, pid, appGuid, iconEncoding, iconWidth, iconHeight, icon != null ? icon.Length : 0, icon, reason, false, false);
            }
        }

        /// <summary>
        /// Every 500 ms: a client that asked for application events hears of each application that started (AppRunningEvent) and each
        /// that ended (AppClosedEvent); a streamed window that ended stops its stream (StreamStopEvent).
        /// </summary>
        private void UpdateRunningApplications()
        {
            HashSet<uint> running = new HashSet<uint>();
            AlbeBexDLL.vEnumRunningApplications((window, pid, moduleName, description, caption, fileName, displayIndex, x, y, width, height) =>
            {
                RunningApplication application = runningApplications.Values.FirstOrDefault(a => a.window == window);
                if (application == null)
                {
                    application = new RunningApplication() { appGuid = nextRunningApplicationGuid++, window = window, pid = pid, baseModuleName = Marshal.PtrToStringUni(moduleName),
                        description = Marshal.PtrToStringUni(description), caption = Marshal.PtrToStringUni(caption), fileName = Marshal.PtrToStringUni(fileName) };
                    launchableApplications.LoadIcon(application);
                    runningApplications[application.appGuid] = application;
                    if (applicationEventsEnabled)
                        SendEventToClient(ENotificationType.AppRunningEvent, EErrorCode.Success, application.Event(EReasonRunning.UserStarted), 0, true);
                }
                application.displayIndex = displayIndex; application.x = x; application.y = y; application.width = width; application.height = height;
                running.Add(application.appGuid);
                return true;
            });
            foreach (uint appGuid in runningApplications.Keys.Where(g => !running.Contains(g)).ToList())
            {
                runningApplications.Remove(appGuid);
                bool streamed;
                lock (streams) streamed = streams.Remove(appGuid);
                if (streamed)
                    SendEventToClient(ENotificationType.StreamStopEvent, EErrorCode.Success, new StreamStopEvent(appGuid), 0, true);
                if (applicationEventsEnabled)
                    SendEventToClient(ENotificationType.AppClosedEvent, EErrorCode.Success, new AppClosedEvent(appGuid), 0, true);
            }
        }

        /// <summary>ApplicationEventsStart: the applications running now, then AppRunningInitialCompleteEvent.</summary>
        private void StartRunningApplicationEvents()
        {
            UpdateRunningApplications();
            applicationEventsEnabled = true;
            foreach (RunningApplication application in runningApplications.Values)
                SendEventToClient(ENotificationType.AppRunningEvent, EErrorCode.Success, application.Event(EReasonRunning.RunningAtConnection), 0, true);
            SendEventToClient(ENotificationType.AppRunningInitialCompleteEvent, EErrorCode.Success, null, 0, true);
        }

        private static int Scaled(int size, double scale)
        {
            return Math.Max(1, (int)Math.Round(size * scale));
        }

        /// <summary>A BGRA frame at its stream's scale (nearest pixel); width and height become the scaled size.</summary>
        private static byte[] ScaledFrame(IntPtr frame, ref int width, ref int height, double scale)
        {
            byte[] pixels = new byte[width * height * 4];
            Marshal.Copy(frame, pixels, 0, pixels.Length);
            int scaledWidth = Scaled(width, scale), scaledHeight = Scaled(height, scale);
            if (scaledWidth == width && scaledHeight == height) return pixels;
            byte[] scaled = new byte[scaledWidth * scaledHeight * 4];
            for (int y = 0; y < scaledHeight; y++)
            {
                int row = (int)((long)y * height / scaledHeight) * width;
                for (int x = 0; x < scaledWidth; x++)
                    Buffer.BlockCopy(pixels, (row + (int)((long)x * width / scaledWidth)) * 4, scaled, (y * scaledWidth + x) * 4, 4);
            }
            width = scaledWidth;
            height = scaledHeight;
            return scaled;
        }

        /// <summary>The clicks, scrolls and keys the native DLL's hooks saw, as MouseEvent and KeyboardEvent.</summary>
        private void SendHookedInput()
        {
            bool isKey;
            int displayIndex, x, y, code, type, scrollAxis, amount, modifiers;
            while (AlbeBexDLL.InputHookNextEvent(out isKey, out displayIndex, out x, out y, out code, out type, out scrollAxis, out amount, out modifiers))
            {
                bool alt = (modifiers & MODKEY_ALT) != 0, shift = (modifiers & MODKEY_SHIFT) != 0, control = (modifiers & MODKEY_CONTROL) != 0;
                if (isKey)
                    SendEventToClient(ENotificationType.KeyboardEvent, EErrorCode.Success, new KeyboardEvent((EPushDirection)type, false, code, 0, false, true, alt, type == (int)EPushDirection.Up,
                        alt, shift, control, false, false, false, code >= 0x30 && code <= 0x5A ? ((char)code).ToString() : ""), 0);
                else
                    SendEventToClient(ENotificationType.MouseEvent, EErrorCode.Success, new MouseEvent(true, displayIndex, x, y, code >= 0, (EMouseButton)Math.Max(code, 0), (EMouseClickType)type,
                        code < 0, (EScrollAxis)scrollAxis, amount, alt, control, shift, false), 0);
            }
        }

        /// <summary>Answers request with the notification named after it (X -> XAPI), when there is one.</summary>
        private void Answer(Messages request, EErrorCode errorCode, object data = null)
        {
            ENotificationType notifyType;
            if (Enum.TryParse(request.eMessageType + "API", out notifyType))
            {
                SendEventToClient(notifyType, errorCode, data, request.requestId, true);
            }
        }

        private static EErrorCode ErrorCodeFor(Exception e)
        {
            switch (e)
            {
                case FileNotFoundException _: return EErrorCode.FileNotFoundException;
                case DirectoryNotFoundException _: return EErrorCode.DirectoryNotFoundException;
                case PathTooLongException _: return EErrorCode.PathTooLongException;
                case IOException _: return EErrorCode.IOException;
                case ArgumentNullException _: return EErrorCode.ArgumentNullException;
                case ArgumentException _: return EErrorCode.ArgumentException;
                case UnauthorizedAccessException _: return EErrorCode.UnauthorizedAccessException;
                case NotSupportedException _: return EErrorCode.NotSupportedException;
                case KeyNotFoundException _: return EErrorCode.FileStreamIdNotFound;    // the only dictionary looked up by a client's key
                default: return EErrorCode.Exception;
            }
        }

        private void ProcessRequest(Messages request)
        {
            requestCount++;
            object data = request.messageSpecificData;
            try
            {
                switch (request.eMessageType)
                {
                    case EMessageType.OpenLocal:
                        isOpen = true;
                        setInterfaceState?.Invoke(true);
                        SendEventToClient(ENotificationType.ClientOpenAPI, EErrorCode.Success, null, request.requestId, true);
                        break;
                    case EMessageType.Close:
                        SendEventToClient(ENotificationType.ClientCloseAPI, EErrorCode.Success, null, request.requestId, true);
                        SendEventToClient(ENotificationType.RemoteDisconnectedEvent, EErrorCode.Success, null, 0, true);
                        Stop(false);
                        break;
                    case EMessageType.ClientMinimize:
                    case EMessageType.ClientMaximize:
                    case EMessageType.ClientShow:
                        Answer(request, EErrorCode.Success);
                        break;
                    case EMessageType.ClientDynamicSettings:
                        webRtcAPI?.ConfigureVideoEncoders(((MessageData.ClientDynamicSettings)data).clientDynamicSettings.videoTargetBitrateKbps);
                        break;
                    case EMessageType.ClientPollingStopped:
                        eventManager.onClientPollingStopped();
                        break;
                    case EMessageType.ClientPollingResumed:
                        eventManager.onClientPollingResumed();
                        break;
                    case EMessageType.DebugCommand:
                        {
                            var r = (MessageData.DebugCommand)data;
                            VsLogger.LogInformation(LOGTAG, string.Format("DebugCommand type: {0}, bool0: {1}, bool1: {2}, int0: {3}, int1: {4}, float0: {5}, float1: {6}, string0: {7}, string1: {8}",
                                r.type, r.bool0, r.bool1, r.int0, r.int1, r.float0, r.float1, r.string0, r.string1));
                        }
                        break;

                    // Capabilities and metrics
                    case EMessageType.GetPlatformCapabilities:
                        {
                            PlatformCapabilities pc;
                            BuildPlatformCapabilties(out pc);
                            Answer(request, EErrorCode.Success, pc);
                        }
                        break;
                    case EMessageType.MetricsStart:
                        {
                            var r = (MessageData.MetricsStart)data;
                            metricsIntervalMs = r.enablePerformanceMetrics ? Math.Max(1, r.intervalInSeconds) * 1000 : 0;
                            nextMetricsMs = 0;
                            Answer(request, EErrorCode.Success);
                        }
                        break;
                    case EMessageType.MetricsStop:
                        metricsIntervalMs = 0;
                        Answer(request, EErrorCode.Success);
                        break;

                    // Streams: the desktops (appGuid = display index) and the windows of running applications, at their scale.
                    case EMessageType.StreamStart:
                        {
                            var r = (MessageData.StreamStart)data;
                            int displayIndex = (int)r.appGuid, x = 0, y = 0, width = 0, height = 0, dpi;
                            bool isPrimary;
                            RunningApplication application = null;
                            if (!IsDesktopAppGuid(r.appGuid) && !runningApplications.TryGetValue(r.appGuid, out application))
                                Answer(request, EErrorCode.AppNotFound);
                            else if (application == null && !AlbeBexDLL.GetDisplayCapabilities(displayIndex, out x, out y, out width, out height, out dpi, out isPrimary))
                                Answer(request, EErrorCode.DisplayIndexInvalid);
                            else if (streams.ContainsKey(r.appGuid))
                                Answer(request, EErrorCode.AppAlreadyStreaming);
                            else
                            {
                                if (application != null)
                                {
                                    displayIndex = application.displayIndex; x = application.x; y = application.y; width = application.width; height = application.height;
                                }
                                lock (streams) streams[r.appGuid] = r.scalePercentage;
                                Answer(request, EErrorCode.Success);
                                SendEventToClient(ENotificationType.StreamStartEvent, EErrorCode.Success, new StreamStartEvent(r.appGuid, displayIndex, x, y,
                                    Scaled(width, r.scalePercentage), Scaled(height, r.scalePercentage)), request.requestId, true);
                            }
                        }
                        break;
                    case EMessageType.StreamUpdate:
                        {
                            var r = (MessageData.StreamUpdate)data;
                            bool streaming;
                            lock (streams)
                            {
                                streaming = streams.ContainsKey(r.appGuid);
                                if (streaming) streams[r.appGuid] = r.scalar;
                            }
                            Answer(request, streaming ? EErrorCode.Success : EErrorCode.AppNotStreaming, new StreamUpdateAPI(r.appGuid));
                        }
                        break;
                    case EMessageType.StreamStop:
                        lock (streams)
                        {
                            Answer(request, streams.Remove(((MessageData.StreamStop)data).appGuid) ? EErrorCode.Success : EErrorCode.AppNotStreaming);
                        }
                        break;
                    case EMessageType.StreamPauseAll:
                    case EMessageType.StreamResumeAll:
                        streamsPaused = request.eMessageType == EMessageType.StreamPauseAll;
                        Answer(request, EErrorCode.Success);
                        break;
                    case EMessageType.HeadsetOff:
                        streamsPaused = true;
                        eventManager.onHeadsetOff();
                        Answer(request, EErrorCode.Success);
                        break;
                    case EMessageType.HeadsetOn:
                        streamsPaused = false;
                        eventManager.onHeadsetOn();
                        Answer(request, EErrorCode.Success);
                        break;
                    case EMessageType.NetworkReceivedFrameInfo:
                        lastFrameIdReceived = ((MessageData.NetworkReceivedFrameInfo)data).frameId;
                        break;

                    // Mouse, keyboard and touch
                    case EMessageType.MouseSetPosition:
                        ProcessRequest_MouseSetPosition(request);
                        break;
                    case EMessageType.MouseClick:
                        ProcessRequest_MouseClick(request);
                        break;
                    case EMessageType.MousePositionClick:
                        ProcessRequest_MousePositionClick(request);
                        break;
                    case EMessageType.KeyPush:
                        ProcessRequest_KeyPush(request);
                        break;
                    case EMessageType.MouseScroll:
                        {
                            var r = (MessageData.MouseScroll)data;
                            AlbeBexDLL.InputMouseScroll((int)r.direction, r.amount, r.bitmaskModifierKey);
                        }
                        break;
                    case EMessageType.MousePositionScroll:
                        {
                            var r = (MessageData.MousePositionScroll)data;
                            AlbeBexDLL.InputMouseSetPosition(DisplayIndex(r.appGuid), r.x, r.y);
                            AlbeBexDLL.InputMouseScroll((int)r.direction, r.amount, r.bitmaskModifierKey);
                        }
                        break;
                    case EMessageType.TouchClick:
                        {
                            var r = (MessageData.TouchClick)data;
                            AlbeBexDLL.InputTouchClick(DisplayIndex(r.appGuid), r.x, r.y, (int)r.eventType);
                        }
                        break;
                    case EMessageType.SendSAS:
                        AlbeBexDLL.InputSendSAS();
                        Answer(request, EErrorCode.Success);
                        break;
                    case EMessageType.MouseEventsControl:
                        mouseEventsEnabled = ((MessageData.MouseEventsControl)data).fEnable;
                        AlbeBexDLL.InputHookControl(mouseEventsEnabled, mousePassthruEnabled, keyboardEventsEnabled, keyboardPassthruEnabled);
                        SendEventToClient(mouseEventsEnabled ? ENotificationType.MouseEventsEnableAPI : ENotificationType.MouseEventsDisableAPI, EErrorCode.Success, null, request.requestId, true);
                        break;
                    case EMessageType.MousePassthruControl:
                        mousePassthruEnabled = ((MessageData.MousePassthruControl)data).fEnable;
                        AlbeBexDLL.InputHookControl(mouseEventsEnabled, mousePassthruEnabled, keyboardEventsEnabled, keyboardPassthruEnabled);
                        SendEventToClient(mousePassthruEnabled ? ENotificationType.MouseButtonPassthruEnableAPI : ENotificationType.MouseButtonPassthruDisableAPI, EErrorCode.Success, null, request.requestId, true);
                        break;
                    case EMessageType.KeyboardEventsControl:
                        keyboardEventsEnabled = ((MessageData.KeyboardEventsControl)data).fEnable;
                        AlbeBexDLL.InputHookControl(mouseEventsEnabled, mousePassthruEnabled, keyboardEventsEnabled, keyboardPassthruEnabled);
                        SendEventToClient(keyboardEventsEnabled ? ENotificationType.KeyboardEventsEnableAPI : ENotificationType.KeyboardEventsDisableAPI, EErrorCode.Success, null, request.requestId, true);
                        break;
                    case EMessageType.KeyboardPassthruControl:
                        keyboardPassthruEnabled = ((MessageData.KeyboardPassthruControl)data).fEnable;
                        AlbeBexDLL.InputHookControl(mouseEventsEnabled, mousePassthruEnabled, keyboardEventsEnabled, keyboardPassthruEnabled);
                        SendEventToClient(keyboardPassthruEnabled ? ENotificationType.KeyboardPassthruEnableAPI : ENotificationType.KeyboardPassthruDisableAPI, EErrorCode.Success, null, request.requestId, true);
                        break;
                    case EMessageType.MouseTrailsControl:
                        mouseTrailsEnabled = ((MessageData.MouseTrailsControl)data).fEnable;
                        trailX = trailY = -1;
                        SendEventToClient(mouseTrailsEnabled ? ENotificationType.MouseTrailsEnableAPI : ENotificationType.MouseTrailsDisableAPI, EErrorCode.Success, null, request.requestId, true);
                        break;

                    // Applications
                    case EMessageType.ApplicationEventsStart:
                        launchableApplications.Update(SendEventToClient, applicationsCancellation);
                        Answer(request, EErrorCode.Success);
                        StartRunningApplicationEvents();
                        break;
                    case EMessageType.ApplicationEventsStop:
                        applicationEventsEnabled = false;
                        applicationsCancellation.Cancel();
                        applicationsCancellation = new CancellationTokenSource();
                        Answer(request, EErrorCode.Success);
                        break;
                    case EMessageType.ApplicationLaunchByGuid:
                        {
                            var r = (MessageData.ApplicationLaunchByGuid)data;
                            string filename = null, parameters = null;
                            if (launchableApplications.GetApplicationStartInformation(r.appGuid, ref filename, ref parameters))
                                Launch(request, ENotificationType.ApplicationLaunchByGuidAPI, filename, parameters, r.runAsAdmin);
                            else
                                Answer(request, EErrorCode.AppNotFound);
                        }
                        break;
                    case EMessageType.ApplicationLaunchByFilename:
                        {
                            var r = (MessageData.ApplicationLaunchByFilename)data;
                            Launch(request, ENotificationType.ApplicationLaunchByFilenameAPI, r.filename, r.parameters, r.runAsAdmin);
                        }
                        break;
                    case EMessageType.ApplicationClose:
                        {
                            // its AppClosedEvent follows once the application has ended
                            var r = (MessageData.ApplicationClose)data;
                            RunningApplication application;
                            Answer(request, runningApplications.TryGetValue(r.appGuid, out application) && AlbeBexDLL.WindowClose(application.window, r.forceClose, r.waitTimeBeforeForceCloseMS)
                                ? EErrorCode.Success : EErrorCode.AppNotFound);
                        }
                        break;

                    case EMessageType.GetAudioDevices:
                    case EMessageType.SetAudioDevice:
                    case EMessageType.AudioGetState:
                    case EMessageType.AudioSetVolume:
                    case EMessageType.AudioSetMuteState:
                    case EMessageType.AudioCaptureStreamStart:
                    case EMessageType.AudioCaptureStreamStop:
                        ProcessAudioRequest(request);
                        break;
                    case EMessageType.VirtualMicrophoneStart:
                        SendEventToClient(ENotificationType.StartVirtualMicrophoneAPI, EErrorCode.Success, null, request.requestId, true);
                        break;
                    case EMessageType.VirtualMicrophoneStop:
                        AlbeBexDLL.AudioPlaybackStreamClose();
                        SendEventToClient(ENotificationType.StopVirtualMicrophoneAPI, EErrorCode.Success, null, request.requestId, true);
                        break;
                    case EMessageType.VirtualWebcamStart:
                        virtualWebcamFlippedVertically = ((MessageData.VirtualWebcamStart)data).flipVertically;
                        virtualWebcamEnabled = true;
                        SendEventToClient(ENotificationType.StartVirtualWebcamAPI, EErrorCode.Success, null, request.requestId, true);
                        break;
                    case EMessageType.VirtualWebcamStop:
                        virtualWebcamEnabled = false;
                        SendEventToClient(ENotificationType.StopVirtualWebcamAPI, EErrorCode.Success, null, request.requestId, true);
                        break;

                    // Clipboard
                    case EMessageType.ClipboardGetText:
                        {
                            IntPtr text = AlbeBexDLL.ClipboardGetText();
                            if (text == IntPtr.Zero)
                            {
                                Answer(request, EErrorCode.ClipboardGetFailed);
                                break;
                            }
                            ClipboardText clipboardText = new ClipboardText(request.requestId, Marshal.PtrToStringUni(text));
                            AlbeBexDLL.MemoryRelease(text, true);
                            Answer(request, EErrorCode.Success, clipboardText);
                        }
                        break;
                    case EMessageType.ClipboardSetText:
                        AlbeBexDLL.ClipboardSetText(((MessageData.ClipboardSetText)data).text ?? "");
                        Answer(request, EErrorCode.Success);
                        break;

                    default:
                        ProcessFileRequest(request);
                        break;
                }
            }
            catch (Exception e)
            {
                VsLogger.LogWarning(LOGTAG, string.Format("ProcessRequest({0}) failed: {1}", request.eMessageType, e.Message));
                Answer(request, ErrorCodeFor(e));
            }
        }

        private void Launch(Messages request, ENotificationType notifyType, string filename, string parameters, bool runAsAdmin)
        {
            if (launchApplication != null)
            {
                if (!launchApplication(notifyType, filename, parameters, runAsAdmin, request.requestId))
                    SendEventToClient(notifyType, EErrorCode.AppLaunchFailed, null, request.requestId, true);
                return;
            }
            try
            {
                Process process = Process.Start(new ProcessStartInfo(filename, parameters) { UseShellExecute = true, Verb = runAsAdmin ? "runas" : "" });
                SendClientLaunchApplicationResults(notifyType, EErrorCode.Success, process != null ? process.Id : 0, request.requestId);
            }
            catch (Exception e)
            {
                VsLogger.LogWarning(LOGTAG, string.Format("Launch() failed: {0}", e.Message));
                SendEventToClient(notifyType, EErrorCode.AppLaunchFailed, null, request.requestId, true);
            }
        }

        // Files and directories, through System.IO; exceptions answer with their error code (ErrorCodeFor).
        private void ProcessFileRequest(Messages request)
        {
            object data = request.messageSpecificData;
            switch (request.eMessageType)
            {
                case EMessageType.FileExists:
                    {
                        var r = (MessageData.FileExists)data;
                        Answer(request, EErrorCode.Success, new FileExistsAPI(r.filename) { fileExists = File.Exists(r.filename) });
                    }
                    break;
                case EMessageType.FileCopy:
                    {
                        var r = (MessageData.FileCopy)data;
                        File.Copy(r.sourceFilename, r.destFilename, r.overwrite);
                        Answer(request, EErrorCode.Success, new FileCopyAPI(r.sourceFilename, r.destFilename));
                    }
                    break;
                case EMessageType.FileDelete:
                    {
                        var r = (MessageData.FileDelete)data;
                        File.Delete(r.filename);
                        Answer(request, EErrorCode.Success, new FileDeleteAPI(r.filename));
                    }
                    break;
                case EMessageType.FileMove:
                    {
                        var r = (MessageData.FileMove)data;
                        File.Move(r.oldFilename, r.newFilename);
                        Answer(request, EErrorCode.Success, new FileMoveAPI(r.oldFilename, r.newFilename));
                    }
                    break;
                case EMessageType.FileInformation:
                    {
                        var r = (MessageData.FileInformation)data;
                        FileInfo info = new FileInfo(r.filename);
                        FileAttributes a = info.Attributes;
                        Answer(request, EErrorCode.Success, new FileInformationAPI(r.filename)
                        {
                            size = Directory.Exists(r.filename) ? 0 : info.Length,   // a folder has no length
                            creationTime = info.CreationTime,
                            lastAccessTime = info.LastAccessTime,
                            lastWriteTime = info.LastWriteTime,
                            isArchive = a.HasFlag(FileAttributes.Archive),
                            isCompressed = a.HasFlag(FileAttributes.Compressed),
                            isDirectory = a.HasFlag(FileAttributes.Directory),
                            isEncrypted = a.HasFlag(FileAttributes.Encrypted),
                            isHidden = a.HasFlag(FileAttributes.Hidden),
                            isNotContentIndexed = a.HasFlag(FileAttributes.NotContentIndexed),
                            isOffline = a.HasFlag(FileAttributes.Offline),
                            isReadOnly = a.HasFlag(FileAttributes.ReadOnly),
                            isReparsePoint = a.HasFlag(FileAttributes.ReparsePoint),
                            isSparseFile = a.HasFlag(FileAttributes.SparseFile),
                            isSystem = a.HasFlag(FileAttributes.System),
                            isTemporary = a.HasFlag(FileAttributes.Temporary),
                        });
                    }
                    break;
                case EMessageType.FileThumbnail:
                    // Thumbnails are not made (see ENotificationType.FileThumbnailAPI).
                    Answer(request, EErrorCode.NotImplemented, new FileThumbnailAPI(((MessageData.FileThumbnail)data).filename));
                    break;
                case EMessageType.FileSize:
                    {
                        var r = (MessageData.FileSize)data;
                        Answer(request, EErrorCode.Success, new FileSizeAPI(r.filename) { fileSize = new FileInfo(r.filename).Length });
                    }
                    break;
                case EMessageType.FileReadAllBytes:
                    {
                        var r = (MessageData.FileReadAllBytes)data;
                        Answer(request, EErrorCode.Success, new FileReadAllBytesAPI(r.filename) { fileData = File.ReadAllBytes(r.filename) });
                    }
                    break;
                case EMessageType.FileReadAllLines:
                    {
                        var r = (MessageData.FileReadAllLines)data;
                        Answer(request, EErrorCode.Success, new FileReadAllLinesAPI(r.filename) { fileData = File.ReadAllLines(r.filename) });
                    }
                    break;
                case EMessageType.FileReadAllText:
                    {
                        var r = (MessageData.FileReadAllText)data;
                        Answer(request, EErrorCode.Success, new FileReadAllTextAPI(r.filename) { fileData = File.ReadAllText(r.filename) });
                    }
                    break;
                case EMessageType.FileWriteAllBytes:
                    {
                        var r = (MessageData.FileWriteAllBytes)data;
                        File.WriteAllBytes(r.filename, r.array ?? new byte[0]);
                        Answer(request, EErrorCode.Success, new FileWriteAllBytesAPI(r.filename));
                    }
                    break;
                case EMessageType.FileOpen:
                    {
                        var r = (MessageData.FileOpen)data;
                        FileStream stream = new FileStream(r.filename, r.mode, r.access, r.share);
                        fileStreams[nextFileStreamId] = stream;
                        Answer(request, EErrorCode.Success, new FileOpenAPI(r.filename) { filestreamId = nextFileStreamId++ });
                    }
                    break;
                case EMessageType.FileSeek:
                    {
                        var r = (MessageData.FileSeek)data;
                        Answer(request, EErrorCode.Success, new FileSeekAPI(r.filestreamId) { newPosition = fileStreams[r.filestreamId].Seek(r.offset, r.origin) });
                    }
                    break;
                case EMessageType.FileRead:
                    {
                        var r = (MessageData.FileRead)data;
                        int bytesRead = fileStreams[r.filestreamId].Read(r.array, r.offset, r.count);
                        Answer(request, EErrorCode.Success, new FileReadAPI(r.filestreamId, r.array) { bytesRead = bytesRead });
                    }
                    break;
                case EMessageType.FileWrite:
                    {
                        var r = (MessageData.FileWrite)data;
                        fileStreams[r.filestreamId].Write(r.array, r.offset, r.count);
                        Answer(request, EErrorCode.Success, new FileWriteAPI(r.filestreamId));
                    }
                    break;
                case EMessageType.FileClose:
                    {
                        var r = (MessageData.FileClose)data;
                        fileStreams[r.filestreamId].Dispose();
                        fileStreams.Remove(r.filestreamId);
                        Answer(request, EErrorCode.Success, new FileCloseAPI(r.filestreamId));
                    }
                    break;
                case EMessageType.DirectoryGetDrives:
                    Answer(request, EErrorCode.Success, new DirectoryGetDrivesAPI() { drives = DriveInfo.GetDrives().Select(DriveInfoFor).ToArray() });
                    break;
                case EMessageType.DirectoryExists:
                    {
                        var r = (MessageData.DirectoryExists)data;
                        Answer(request, EErrorCode.Success, new DirectoryExistsAPI(r.path) { pathExists = Directory.Exists(r.path) });
                    }
                    break;
                case EMessageType.DirectoryGetFileSystemEntries:
                    {
                        var r = (MessageData.DirectoryGetFileSystemEntries)data;
                        string pattern = r.searchPattern ?? "*";
                        SearchOption option = r.fSearchSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                        string[] names = r.fDirectoriesOnly ? Directory.GetDirectories(r.path, pattern, option)
                            : r.fFilesOnly ? Directory.GetFiles(r.path, pattern, option)
                            : Directory.GetFileSystemEntries(r.path, pattern, option);
                        Answer(request, EErrorCode.Success, new DirectoryGetFileSystemEntriesAPI() { names = names });
                    }
                    break;
                case EMessageType.DirectoryCreate:
                    Directory.CreateDirectory(((MessageData.DirectoryCreate)data).path);
                    Answer(request, EErrorCode.Success);
                    break;
                case EMessageType.DirectoryDelete:
                    Directory.Delete(((MessageData.DirectoryDelete)data).path);
                    Answer(request, EErrorCode.Success);
                    break;
                case EMessageType.DirectoryGetSpecialFolderPath:
                    Answer(request, EErrorCode.Success, new DirectoryGetSpecialFolderPathAPI() { name = Environment.GetFolderPath(((MessageData.DirectoryGetSpecialFolderPath)data).folder) });
                    break;
                default:
                    VsLogger.LogWarning(LOGTAG, string.Format("ProcessRequest() - request not handled: {0}", request.eMessageType));
                    break;
            }
        }

        private static vDriveInfo DriveInfoFor(DriveInfo drive)
        {
            vDriveInfo info = new vDriveInfo() { Name = drive.Name, RootDirectoryName = drive.RootDirectory.FullName, DriveType = (vDriveType)drive.DriveType, IsReady = drive.IsReady };
            if (drive.IsReady)
            {
                info.AvailableFreeSpace = drive.AvailableFreeSpace;
                info.TotalFreeSpace = drive.TotalFreeSpace;
                info.TotalSize = drive.TotalSize;
                info.DriveFormat = drive.DriveFormat;
                info.VolumeLabel = drive.VolumeLabel;
            }
            return info;
        }
    }
}
