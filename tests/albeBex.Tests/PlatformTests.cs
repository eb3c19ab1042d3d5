using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using albeBex.BaseLibrary;
using albeBex.Messaging;
using albeBex.Platform;
using Xunit;
using static albeBex.ClientDataTypes;
using MessageData = albeBex.Messaging.Messages.MessageData;

namespace albeBex.Tests
{
    public class LocalRequestManagerTests : IDisposable
    {
        readonly BlockingCollection<(ENotificationType type, EErrorCode error, object data, int requestId)> events = new BlockingCollection<(ENotificationType, EErrorCode, object, int)>();
        readonly BlockingCollection<Messages> requests = new BlockingCollection<Messages>(1000);
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "albebex-lrm-" + Guid.NewGuid().ToString("N"))).FullName;
        readonly EventManager eventManager;
        readonly LocalRequestManager manager;

        // as the remote server's ClientManager does when the client's capabilities arrive
        public LocalRequestManagerTests()
        {
            var caps = new ClientCapabilities(EHeadsetType.OculusQuest2, "1.0", 7, 1, 3840, 2160, 1920, 1080, 4, 1, 1, 30, 30, 0, false);
            eventManager = new EventManager(false, (error, type, data, callerId, requestId) => events.Add((type, error, data, requestId)), 0, new MetricsMessages());
            manager = new LocalRequestManager(caps, new ClientStaticSettings(false, true, false), true, false, eventManager, null, requests,
                open => { }, (type, file, args, admin, requestId) => false, AppDomain.CurrentDomain.BaseDirectory, 0xDEADBEEF, "SESSIONGUID");
            requests.Add(MessageData.OpenLocal.Build());
            manager.DLLCallback_SendCapabilitiesEvent();
            Expect(ENotificationType.ClientOpenAPI, 0);
        }

        public void Dispose()
        {
            manager.Stop(true);
            eventManager.Stop(true);
            Directory.Delete(folder, true);
        }

        // a request as it reaches ClientManager: its data as JSON, decoded again
        void Send(Messages request)
        {
            byte[] json = Encoding.ASCII.GetBytes(Messages.ObjectToJSON(request.messageSpecificData));
            requests.Add(new Messages(request.eMessageType, json.Length > 0 ? Messages.JSONToObject(request.eMessageType, json, json.Length) : null, request.requestId));
        }

        (ENotificationType type, EErrorCode error, object data, int requestId) Expect(ENotificationType type, int requestId)
        {
            while (true)
            {
                Assert.True(events.TryTake(out var e, 10000), $"no {type} answered request {requestId}");
                if (e.type == type && e.requestId == requestId)
                    return e;
            }
        }

        [Fact]
        public void StreamStartAnswersWithDesktopFramesThatMakeJpegsOfTheStatedSize()
        {
            Send(MessageData.StreamStart.Build(5, 0, 1.0, 1.0));
            Assert.Equal(EErrorCode.Success, Expect(ENotificationType.StreamStartAPI, 5).error);
            var start = (StreamStartEvent)Expect(ENotificationType.StreamStartEvent, 5).data;
            var frame = (ImageData)Expect(ENotificationType.ImageData, 0).data;
            Assert.Equal((0u, EImageEncoding.RAW, start.width, start.height), (frame.appGuid, frame.imageEncoding, frame.width, frame.height));

            // ClientManager's part: a RAW frame goes out as JPEG at quality 70; it decodes to the stated size
            byte[] jpeg = new byte[AlbeBexDLL.JpegGetMaxCompressBufferSize(frame.width, frame.height)];
            uint jpegSize = (uint)jpeg.Length;
            Assert.NotEqual(IntPtr.Zero, AlbeBexDLL.JpegCompress(frame.dataAsArray, frame.width, frame.height, frame.pixelFormat, jpeg, ref jpegSize, 70));
            IntPtr pixels = AlbeBexDLL.JpegDecompressArrayOffset(jpeg, 0, jpegSize, IntPtr.Zero, start.width, start.height, EPixelFormat.BGRA, false);
            Assert.NotEqual(IntPtr.Zero, pixels);
            AlbeBexDLL.MemoryRelease(pixels, true);
        }

        [Fact]
        public void FramesWaitForTheClientsAcknowledgement()
        {
            Send(MessageData.StreamStart.Build(8, 0, 1.0, 1.0));
            Expect(ENotificationType.StreamStartAPI, 8);
            uint last = 0;
            while (last < 100 && events.TryTake(out var e, 1000))
                if (e.type == ENotificationType.ImageData) last = ((ImageData)e.data).frameId;
            Assert.Equal(30u, last);    // none acknowledged: 30 frames, then no more
            Send(MessageData.NetworkReceivedFrameInfo.Build(0, 30, uint.MaxValue));
            Assert.Equal(31u, ((ImageData)Expect(ENotificationType.ImageData, 0).data).frameId);
        }

        [Fact]
        public void MouseMoveIsGivenBackByGetLastMousePosition()
        {
            Send(MessageData.MouseSetPosition.Build(6, 0, 321, 123));
            Send(MessageData.GetPlatformCapabilities.Build(7));     // answered once the move is carried out
            Expect(ENotificationType.GetPlatformCapabilitiesAPI, 7);
            int display = -1, x = -1, y = -1;
            manager.GetLastMousePosition(ref display, ref x, ref y);
            Assert.Equal((0, 321, 123), (display, x, y));
        }

        [Fact]
        public void FileWriteReadExistsAndDeleteRoundTrip()
        {
            string file = Path.Combine(folder, "note.bin");
            byte[] bytes = { 1, 2, 3, 250 };
            Send(MessageData.FileWriteAllBytes.Build(10, file, bytes));
            Assert.Equal(EErrorCode.Success, Expect(ENotificationType.FileWriteAllBytesAPI, 10).error);
            Send(MessageData.FileReadAllBytes.Build(11, file));
            Assert.Equal(bytes, ((FileReadAllBytesAPI)Expect(ENotificationType.FileReadAllBytesAPI, 11).data).fileData);
            Send(MessageData.FileExists.Build(12, file));
            Assert.True(((FileExistsAPI)Expect(ENotificationType.FileExistsAPI, 12).data).fileExists);
            Send(MessageData.FileDelete.Build(13, file));
            Assert.Equal(EErrorCode.Success, Expect(ENotificationType.FileDeleteAPI, 13).error);
            Send(MessageData.FileExists.Build(14, file));
            Assert.False(((FileExistsAPI)Expect(ENotificationType.FileExistsAPI, 14).data).fileExists);
        }

        [Fact]
        public void DirectoryListingNamesFilesAndFolders()
        {
            File.WriteAllText(Path.Combine(folder, "a.txt"), "a");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            Send(MessageData.DirectoryGetFileSystemEntries.Build(20, folder, "*", false, false, false));
            var listing = (DirectoryGetFileSystemEntriesAPI)Expect(ENotificationType.DirectoryGetFileSystemEntriesAPI, 20).data;
            Assert.Equal(new[] { Path.Combine(folder, "a.txt"), Path.Combine(folder, "sub") }, listing.names.OrderBy(n => n));
        }

        [Fact]
        public void ReadingAMissingFileAnswersFileNotFound()
        {
            Send(MessageData.FileReadAllText.Build(30, Path.Combine(folder, "missing.txt")));
            var answer = Expect(ENotificationType.FileReadAllTextAPI, 30);
            Assert.Equal(EErrorCode.FileNotFoundException, answer.error);
            Assert.Null(answer.data);
        }

        [Fact]
        public void PerformanceMetricsComeEachIntervalWithThisMachinesCpuAndProcessFigures()
        {
            Send(MessageData.MetricsStart.Build(43, 1, true, false));
            Assert.Equal(EErrorCode.Success, Expect(ENotificationType.MetricsStartAPI, 43).error);
            var metrics = new[] { Expect(ENotificationType.MetricsEvent, 0), Expect(ENotificationType.MetricsEvent, 0) }.Select(e => ((MetricsEvent)e.data).data).ToArray();
            Assert.Equal(Environment.ProcessorCount, metrics[1].numberProcessors);
            long workingSetKB = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 / 1024;
            Assert.InRange(metrics[1].processMemoryUsedKB, workingSetKB / 2, workingSetKB * 2);
            Assert.True(metrics.Max(m => m.systemCpuPct) > 0 && metrics.Max(m => m.processorsCpuPct.Max()) > 0, "no CPU figures");
        }

        [Fact]
        public void AnUnknownAudioDeviceIsNotFoundAndStartsNoCapture()
        {
            const string unknown = "{0.0.0.00000000}.{00000000-0000-0000-0000-000000000000}";
            Send(MessageData.AudioGetState.Build(40, unknown));
            Assert.Equal(EErrorCode.AudioDeviceNotFound, Expect(ENotificationType.AudioGetStateAPI, 40).error);
            Send(MessageData.AudioCaptureStreamStart.Build(41, unknown, EAudioEncoding.PCM_Integer));
            Assert.Equal(EErrorCode.AudioDeviceNotFound, Expect(ENotificationType.AudioCaptureStreamStartAPI, 41).error);
            Send(MessageData.AudioCaptureStreamStop.Build(42));
            Assert.Equal(EErrorCode.AudioNotStreaming, Expect(ENotificationType.AudioCaptureStreamStopAPI, 42).error);
        }

        [Fact]
        public void AnApplicationStartedLaterIsReportedThenItsEndAndItCanNoLongerBeClosed()
        {
            Send(MessageData.ApplicationEventsStart.Build(40));
            Expect(ENotificationType.AppRunningInitialCompleteEvent, 0);
            using (var sleep = System.Diagnostics.Process.Start("/bin/sleep", "30"))
            {
                // as ClientManager passes on the tray's result of a launch
                manager.SendClientLaunchApplicationResults(ENotificationType.ApplicationLaunchByFilenameAPI, EErrorCode.Success, sleep.Id, 41);
                var running = (AppRunningEvent)Expect(ENotificationType.AppRunningEvent, 0).data;
                Assert.Equal(((uint)sleep.Id, "sleep", EReasonRunning.UserStarted), (running.pid, running.moduleName, running.reason));
                sleep.Kill();
                Assert.Equal(running.appGuid, ((AppClosedEvent)Expect(ENotificationType.AppClosedEvent, 0).data).appGuid);
                Send(MessageData.ApplicationClose.Build(42, running.appGuid, true, 0));
                Assert.Equal(EErrorCode.AppNotFound, Expect(ENotificationType.ApplicationCloseAPI, 42).error);
            }
        }

        [Fact]
        public void DebugPageOnLocalhostShowsTheRequestManagersHtml()
        {
            string page = null;
            for (int i = 0; page == null; i++, Thread.Sleep(100))
            {
                try { page = new WebClient().DownloadString("http://127.0.0.1:8889/"); }
                catch (WebException) when (i < 50) { }
            }
            Assert.Contains("<h1>DebugHelper Requests: 1</h1>", page);
            Assert.Contains("<h3>Local Request Manager</h3>", page);
            Assert.Contains("applicationSessionGuid: SESSIONGUID", page);
        }
    }

    public class LaunchableApplicationsTests
    {
        [Fact]
        public void NativeApplicationsAreListedWithIconsAndTheStoreListStaysEmptyWithoutPowerShell()
        {
            var launchables = new VLaunchableApplicationsManagement(true);
            var listed = new BlockingCollection<AppLaunchableEvent>();
            launchables.Update((type, error, data, requestId, log) => listed.Add((AppLaunchableEvent)data), new CancellationTokenSource());
            var apps = new List<AppLaunchableEvent>();
            for (int i = 0; i < 2; i++) { Assert.True(listed.TryTake(out var app, 10000)); apps.Add(app); }
            Assert.Equal(new[] { "Calculator", "Notepad" }, apps.Select(a => a.description).OrderBy(d => d));
            Assert.All(apps, a => Assert.Equal((EImageEncoding.PNG, 32, 32, (byte)0x89), (a.iconEncoding, a.iconWidth, a.iconHeight, a.icon[0])));
            string filename = null, parameters = null;
            Assert.True(launchables.GetApplicationStartInformation(apps[0].appGuid, ref filename, ref parameters));
            Assert.Equal(apps[0].launchFilename, filename);

            // the Store list comes from PowerShell (cmd /c powershell.exe ...); without it the list stays empty
            var storeApps = new List<VStoreApplication>();
            uint nextGuid = FIRST_LAUNCHABLE_STORE_APPGUID;
            new StoreApplications().UpdateWindowsStoreApplications(ref nextGuid, new CancellationTokenSource(), storeApps.Add);
            Assert.Empty(storeApps);
            Assert.Equal(FIRST_LAUNCHABLE_STORE_APPGUID, nextGuid);
        }
    }
}
