using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using albeBex;
using albeBex.LiveSwitch;
using albeBex.Platform;
using FM.LiveSwitch;
using static albeBex.ClientDataTypes;
using static albeBex.SignalRPeerToPeerMessaging;

namespace albeBexExample
{
    /// <summary>
    /// Does the callers' part of the library, to try the remote server out:
    ///   tray configure EMAIL DEVICEID NAME DOMAIN [disabled]   write the server's configuration (as the tray does)
    ///   tray info | disconnect | signout | stop     ask the running server over its pipe
    ///   tray update NAME                            change the friendly name and have the server read it again
    ///   tray storeapp NAME FILE                     hand the server a Store application
    ///   tray listen SECONDS                         print what the server tells the tray, start the apps it asks for
    ///   headset EMAIL DOMAIN OUTDIR SERVERDIR       connect to the server signed in with EMAIL, as the VR app does: save a
    ///                                               frame of its desktop in OUTDIR, move its mouse, press a key, write, read
    ///                                               and list files in SERVERDIR on it, send it microphone audio and a webcam
    ///                                               frame, and close once Enter is pressed (or the input ends)
    /// </summary>
    static class Program
    {
        static readonly BlockingCollection<(EErrorCode error, ENotificationType type, object data)> events = new BlockingCollection<(EErrorCode, ENotificationType, object)>();
        static IManagerAPI manager = new ManagerInterface();

        static int Main(string[] args)
        {
            if (args.Length == 5 && args[0] == "headset")
                return Headset(args[1], args[2], args[3], args[4]);
            if (args.Length < 2 || args[0] != "tray" || (args[1] == "configure" && args.Length < 6))
            {
                Console.WriteLine("usage: albeBexExample tray configure|info|disconnect|signout|stop|update|storeapp|listen ...");
                Console.WriteLine("       albeBexExample tray configure EMAIL DEVICEID NAME DOMAIN [disabled]");
                Console.WriteLine("       albeBexExample headset EMAIL DOMAIN OUTDIR SERVERDIR");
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
                Console.WriteLine($"started {start.filename}: {result}, pid {pid}");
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

        // The headset part: what the VR app does with the cloud and the client library.
        static readonly IClientAPI client = new ClientInterface();
        static readonly List<(EErrorCode error, ENotificationType type, object data)> arrived = new List<(EErrorCode, ENotificationType, object)>();
        static string frameFile;       // where the first desktop frame goes
        static bool frameSaved;
        static long audioBytes, audioPeak;   // the server's audio received, and its loudest sample
        static bool programStarted;    // the tray started the program the headset asked for

        static void OnHeadsetEvent(EErrorCode error, ENotificationType type, object data, int callerId, int requestId)
        {
            if (data is AudioDataOpus audio)
            {
                lock (arrived)
                    for (int i = 0; i + 1 < audio.dataLength; i += 2, audioBytes += 2)
                        audioPeak = Math.Max(audioPeak, Math.Abs((long)BitConverter.ToInt16(audio.dataAsArray, i)));
                return;
            }
            if (data is ImageData image)
            {
                // the first desktop frame is kept as a picture; each frame's decoded pixels are released once seen
                bool first = !frameSaved;
                if (first)
                    SavePicture(image, frameFile);
                frameSaved = true;
                if (image.dataAsIntPtrFreeWhenDone)
                    AlbeBexDLL.MemoryRelease(image.dataAsIntPtr, true);
            }
            if (type == ENotificationType.ApplicationLaunchByFilenameAPI)
                programStarted = error == EErrorCode.Success;
            lock (arrived)
            {
                arrived.Add((error, type, data));
                Monitor.PulseAll(arrived);
            }
        }

        /// <summary>Takes the first event of this type (that matches) to come, within 20 s.</summary>
        static (EErrorCode error, object data) Await(ENotificationType type, Func<object, bool> match = null)
        {
            lock (arrived)
                for (var end = DateTime.Now.AddSeconds(20); DateTime.Now < end; Monitor.Wait(arrived, 200))
                {
                    int i = arrived.FindIndex(e => e.type == type && (match == null || match(e.data)));
                    if (i < 0) continue;
                    var e = arrived[i];
                    arrived.RemoveAt(i);
                    return (e.error, e.data);
                }
            throw new TimeoutException("no " + type);
        }

        /// <summary>A request's answer: the request must have been queued and its answer a success.</summary>
        static object Answer(EErrorCode queued, ENotificationType type, Func<object, bool> match = null)
        {
            if (queued != EErrorCode.RequestQueued) throw new Exception($"{type}: {queued}");
            var (error, data) = Await(type, match);
            if (error != EErrorCode.Success) throw new Exception($"{type}: {error}");
            return data;
        }

        /// <summary>An RGBA image (the client library decodes the server's JPEG frames to RGBA) as a PNG file.</summary>
        static void SavePicture(ImageData image, string file)
        {
            var pixels = new byte[image.width * image.height * 4];
            Marshal.Copy(image.dataAsIntPtr, pixels, 0, pixels.Length);
            for (int i = 0; i < pixels.Length; i += 4)
                (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);     // to the BGRA of 32bppArgb
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            using (var bitmap = new Bitmap(image.width, image.height, image.width * 4, PixelFormat.Format32bppArgb, handle.AddrOfPinnedObject()))
                bitmap.Save(file, ImageFormat.Png);
            handle.Free();
        }

        static int Headset(string email, string domain, string outDir, string serverDir)
        {
            frameFile = Path.Combine(outDir, "frame.png");
            ICloudAPI cloud = new CloudInterface();
            try
            {
                // sign in with the server's email: the cloud passes peer messages between one user's devices only
                cloud.Open("albeBexExample", OnHeadsetEvent, 0);
                cloud.SignIn(email, Guid.NewGuid().ToString(), domain, true, false, false, null, null, false);
                if (Await(ENotificationType.CloudSignInAPI).error != EErrorCode.Success) throw new Exception("sign-in failed");
                Await(ENotificationType.CloudSignalRStarted);
                Console.WriteLine("signed in as " + email);

                // find the server: its status, its device guid (the LiveSwitch channel) and its SignalR connection
                string self = cloud.GetSignalRConnectionId();
                cloud.SendToEmailAddress(new RemoteDesktopDetectionRequest(self), email);
                var server = ((RemoteDesktopDetectionResponse)Await(ENotificationType.CloudRemoteStatus).data).connectionInfo;
                Console.WriteLine($"server found: {server.friendlyName}, {RemoteConnectionInfo.RemoteServerStatusToString(server.status)}, device {server.deviceGuid}");

                cloud.SendToConnectionId(new RemoteDesktopConnectionRequestMessage(self, false, false, cloud.GetLoginSessionId(), EHeadsetType.OculusQuest2, EVideoCodec.Vp8), server.signalRConnectionId);
                var response = (RemoteDesktopConnectionResponseMessage)Await(ENotificationType.CloudRemoteConnectResponse).data;
                Console.WriteLine(response.success ? "connection request accepted" : "connection request refused: " + response.errorMessage);
                if (!response.success) return 1;

                HeadsetLocalMedia media = null;
                client.SetClientCapabilities(new ClientCapabilities(EHeadsetType.OculusQuest2, "1.0", 7, 1, 3840, 2160, 1920, 1080, 4, 1, 1, 30, 30, 0, false));
                Answer(client.ClientOpenRemote(new ClientStaticSettings(false, true, false), email, server.deviceGuid, cloud.GetLoginSessionId(), EUserRoles.Consumer,
                    (type, codec) => media = new HeadsetLocalMedia(type, codec), (clientTag, tag) => new HeadsetRemoteMedia(tag.DataType, tag.VideoCodec),
                    false, OnHeadsetEvent, 0, DateTime.Now.Ticks, Guid.NewGuid().ToString()), ENotificationType.ClientOpenRemoteAPI);
                Console.WriteLine("opened");
                // the server tells its displays once the session is open; the first is streamed
                var desktop = (PlatformCapabilities)Await(ENotificationType.GetPlatformCapabilitiesAPI).data;
                Console.WriteLine("displays: " + string.Join(", ", desktop.displays.Select(d => $"{d.monitorName} {d.monitorWidth}x{d.monitorHeight}")));

                var stream = (StreamStartEvent)Answer(client.StreamStart((uint)desktop.displays[0].captureIndex, 1.0, 1.0, 1), ENotificationType.StreamStartEvent);
                Console.WriteLine($"stream {stream.appGuid}: {stream.width}x{stream.height}");
                var frame = (ImageData)Await(ENotificationType.ImageData).data;
                Answer(client.StreamStop(0, 2), ENotificationType.StreamStopAPI);
                Console.WriteLine($"frame {frame.frameId}: {frame.width}x{frame.height} saved to {frameFile}");

                // the mouse position comes back as the mouse trail
                Answer(client.MouseTrailsEnable(1, 3), ENotificationType.MouseTrailsEnableAPI);
                client.MousePosition(0, 200, 100, 4);
                var mouse = (MouseMoveEvent)Await(ENotificationType.MouseMoveEvent, m => ((MouseMoveEvent)m).x == 200).data;
                Console.WriteLine($"mouse at {mouse.x},{mouse.y}");
                client.KeyPush(0, 0x41, EPushDirection.DownAndUp, 5);
                Console.WriteLine("key 0x41 pushed");

                string file = Path.Combine(serverDir, "albeBexExample.txt");
                byte[] text = Encoding.ASCII.GetBytes("from the headset");
                Answer(client.FileWriteAllBytes(file, text, 6), ENotificationType.FileWriteAllBytesAPI);
                var read = (FileReadAllBytesAPI)Answer(client.FileReadAllBytes(file, 7), ENotificationType.FileReadAllBytesAPI);
                Console.WriteLine($"file {file}: {text.Length} bytes written, read back {(read.fileData.SequenceEqual(text) ? "the same" : "different")}");
                var listing = (DirectoryGetFileSystemEntriesAPI)Answer(client.DirectoryGetFileSystemEntries(serverDir, "*", false, false, false, 8), ENotificationType.DirectoryGetFileSystemEntriesAPI);
                Console.WriteLine($"directory {serverDir}: {string.Join(", ", listing.names.Select(Path.GetFileName).OrderBy(n => n))}");

                // 20 ms of a 440 Hz tone from the microphone; one webcam frame
                Answer(client.VirtualMicrophoneStart(false, 1, 16, 48000, 9), ENotificationType.StartVirtualMicrophoneAPI);
                media.Microphone.HandleFrame(new ArraySegment<float>(Enumerable.Range(0, 960).Select(i => (float)Math.Sin(i * 2 * Math.PI * 440 / 48000) / 4).ToArray()));
                Console.WriteLine("microphone: 20 ms sent");
                Answer(client.VirtualWebcamStart(10, 64, 48, 30, false), ENotificationType.StartVirtualWebcamAPI);
                client.GetWebcamLocalMedia(out AlbebexLocalMediaBase webcam);
                var pixels = GCHandle.Alloc(Enumerable.Repeat((byte)0x80, 64 * 48 * 4).ToArray(), GCHandleType.Pinned);
                ((FrameVideoSource)webcam.VideoSource).HandleFrame(pixels.AddrOfPinnedObject(), 64 * 48 * 4, 64, 48);
                pixels.Free();
                Console.WriteLine("webcam: 64x48 frame sent");

                // the server's audio devices; a volume set and read back; about a second of what the default one plays (16-bit PCM)
                var devices = ((AudioDevicesListEvent)Answer(client.GetAudioDevices(13), ENotificationType.AudioDevicesListEvent)).devices;
                Console.WriteLine("audio devices: " + string.Join(", ", devices.Select(d => d.friendlyName + (d.isRecording ? " (recording)" : "") + (d.isDefaultDevice ? " (default)" : ""))));
                var speakers = devices.First(d => !d.isRecording && d.isDefaultDevice);
                Answer(client.AudioSetVolume(speakers.deviceId, 40, 14), ENotificationType.AudioSetVolumeAPI);
                var state = (AudioState)Answer(client.AudioGetState(speakers.deviceId, 15), ENotificationType.AudioGetStateAPI);
                Console.WriteLine($"volume of {speakers.friendlyName}: set to 40, read back {state.masterVolume}");
                Answer(client.AudioCaptureStreamStart(speakers.deviceId, EAudioEncoding.PCM_Integer, 16), ENotificationType.AudioCaptureStreamStartAPI);
                Thread.Sleep(1000);
                Answer(client.AudioCaptureStreamStop(17), ENotificationType.AudioCaptureStreamStopAPI);
                long received;
                lock (arrived) received = audioBytes;
                Console.WriteLine($"audio capture: {received} bytes in about 1 s");
                Thread.Sleep(500);
                lock (arrived) Console.WriteLine($"audio capture: peak {audioPeak}, {audioBytes - received} bytes after the stop");

                // a program started on the server's desktop: the server has the tray start it and passes its result on
                client.ApplicationLaunchByFilename("/bin/sleep", "30", false, 12);
                var launched = Await(ENotificationType.ApplicationLaunchByFilenameAPI);
                Console.WriteLine($"application started on the server: {launched.error}, pid {launched.data}");

                // it runs there as an application with a window of its own: listed, its window streamed (then at half its size), closed
                Answer(client.ApplicationEventsStart(0, 13), ENotificationType.ApplicationEventsStartAPI);
                ImageData last = frame;
                if (programStarted)
                {
                    var app = (AppRunningEvent)Await(ENotificationType.AppRunningEvent, a => ((AppRunningEvent)a).moduleName == "sleep").data;
                    Console.WriteLine($"running on the server: {app.caption} ({app.moduleName}, appGuid 0x{app.appGuid:X}, {app.reason})");
                    var window = (StreamStartEvent)Answer(client.StreamStart(app.appGuid, 1.0, 1.0, 14), ENotificationType.StreamStartEvent);
                    var shot = (ImageData)Await(ENotificationType.ImageData, i => ((ImageData)i).appGuid == app.appGuid).data;
                    Answer(client.StreamUpdate(app.appGuid, 0.5, 1.0, 15), ENotificationType.StreamUpdateAPI);
                    last = (ImageData)Await(ENotificationType.ImageData, i => ((ImageData)i).appGuid == app.appGuid && ((ImageData)i).width != shot.width).data;
                    Console.WriteLine($"window stream: {window.width}x{window.height} at {window.x},{window.y}, frame {shot.width}x{shot.height}, after StreamUpdate(0.5) {last.width}x{last.height}");
                    Answer(client.ApplicationClose(app.appGuid, true, 1000, 16), ENotificationType.ApplicationCloseAPI);
                    Console.WriteLine($"StreamStopEvent {Await(ENotificationType.StreamStopEvent).data}, AppClosedEvent {Await(ENotificationType.AppClosedEvent).data}");
                }
                var half = (StreamStartEvent)Answer(client.StreamStart(0, 0.5, 1.0, 17), ENotificationType.StreamStartEvent);
                var small = (ImageData)Await(ENotificationType.ImageData, i => ((ImageData)i).appGuid == 0 && ((ImageData)i).frameId > last.frameId).data;
                Answer(client.StreamStop(0, 18), ENotificationType.StreamStopAPI);
                Console.WriteLine($"desktop at scale 0.5: {half.width}x{half.height}, frame {small.width}x{small.height}");

                // clicks and keys on the server's desktop come back as events
                Answer(client.MouseEventsEnable(19), ENotificationType.MouseEventsEnableAPI);
                client.MouseClick(0, EMouseButton.Primary, EMouseClickType.SingleClick, 0, 20);
                Console.WriteLine("MouseEvent: " + Await(ENotificationType.MouseEvent).data);
                Answer(client.KeyboardEventsEnable(21), ENotificationType.KeyboardEventsEnableAPI);
                client.KeyPush(0, 0x42, EPushDirection.DownAndUp, 22);
                Console.WriteLine(((KeyboardEvent)Await(ENotificationType.KeyboardEvent).data).ToStringUnredacted());

                Console.WriteLine("press Enter to close");
                Console.ReadLine();
                Answer(client.ClientClose(11), ENotificationType.ClientCloseAPI);
                Await(ENotificationType.RemoteDisconnectedEvent);
                Console.WriteLine("closed");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("failed: " + e.Message);
                return 1;
            }
            finally
            {
                cloud.Close();
            }
        }
    }

    /// <summary>The headset app's local media: its microphone and its webcam go out to the server.</summary>
    public class HeadsetLocalMedia : AlbebexLocalMediaBase
    {
        public HeadsetLocalMedia(ELiveSwitchConnectionDataType type, EVideoCodec codec) : base(type, codec, false) { Initialize(); }
        public MicrophoneAudioSource Microphone => (MicrophoneAudioSource)AudioSource;
        protected override AudioSource CreateAudioSource(AudioConfig config) => new MicrophoneAudioSource(48000);
        protected override VideoSource CreateVideoSource() => new FrameVideoSource(VideoFormat.Bgra);
    }

    /// <summary>The headset app's remote media: the server's video comes in to a view, which hands each frame to render.</summary>
    public class HeadsetRemoteMedia : MinoNixMediaBase
    {
        readonly Action<VideoBuffer> render;
        public HeadsetRemoteMedia(ELiveSwitchConnectionDataType type, EVideoCodec codec, Action<VideoBuffer> render = null) : base(type, codec) { this.render = render; Initialize(); }
        protected override ViewSink<object> CreateViewSink() => new DesktopView(render);

        class DesktopView : ViewSink<object>
        {
            readonly Action<VideoBuffer> render;
            public DesktopView(Action<VideoBuffer> render) { this.render = render; }
            public override string Label => "view";
            public override object View => null;
            public override bool ViewMirror { get; set; }
            public override LayoutScale ViewScale { get; set; }
            protected override void RenderBuffer(VideoBuffer buffer) => render?.Invoke(buffer);
        }
    }
}
