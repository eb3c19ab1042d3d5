/*
 * Receives SignalR hub callbacks and turns them into notifications. Connection changes raise
 * connected or reconnected notifies, "Receive" and "ReceiveMeeting" payloads are parsed by opcode
 * into message or data notifies, and opcode 3 chunks are reassembled into a file under the
 * downloads folder. In threaded mode each incoming callback is stored in a locked list and run
 * later by the hub worker thread. Chunk assembly and timer-driven cleanup are queued to a second
 * worker thread, so the chunk dictionaries are only touched from that thread. Awake picks the
 * mode; in async mode callbacks run inline and chunks are rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

using Microsoft.AspNetCore.SignalR.Client;

using Newtonsoft.Json;

using albeBex.Net.Http;
using albeBex.MeetingNetworking.ServiceBus;
using albeBex.Threading;

namespace albeBex.MeetingNetworking.Hubs
{
    [Preserve]
    public class ServerHub : SingletonObject<ServerHub>
    {
        #region - Public fields/properties/methods -

        public static readonly string kLogTag = "ServerHub";

        /// <summary>
        /// Maximum number of stale transfers a cleanup pass removes before it stops and re-arms the
        /// timer at 100 ms. The cap is tested only between sessions, so one large session can push
        /// a pass past it.
        /// </summary>
        public static readonly int CHUNK_CLEANUP_LIMIT = 1000;
        /// <summary>
        /// Normal cleanup period; StartWorkerThreads arms the timer with 120 000 ms as both due
        /// time and period.
        /// </summary>
        public static readonly int CHUNK_TIMER = 120; // in seconds
        /// <summary>
        /// A partial transfer is dropped once more than this many seconds separate now from the
        /// dateReceived of the last entry in its fragment dictionary.
        /// </summary>
        public static readonly int CHUNK_TIMEOUT = 30; // in seconds

        /// <summary>
        /// Highest accepted Chunked-Fragment index; AssembleChucks rejects anything outside
        /// 0..1024.
        /// </summary>
        public static readonly int CHUNK_FRAGMENT_MAX = 1024;
        /// <summary>
        /// Largest Content-Length accepted for a single fragment, 131 072 bytes.
        /// </summary>
        public static readonly int CHUNK_SIZE_MAX = 128 * 1024;
        /// <summary>
        /// Buffer size of the BufferedStream wrapped around the file for each fragment write.
        /// </summary>
        public static readonly int BUFFER_SIZE = 4 * 1024;
        /// <summary>
        /// Bound for the Content-Range total and for a fragment's start offset plus its length, 134
        /// 217 728 bytes.
        /// </summary>
        public static readonly int MAX_FILE_SZE_ALLOWED = 1024 * 128 * 1024; // CHUNK_FRAGMENT_MAX * CHUNK_SIZE_MAX

        #endregion - Public fields/properties/methods -


        #region - Private fields/properties/methods -

        /// <summary>
        /// Runs HubProcess, which drains the received-message list; it is started only when Awake
        /// chooses threads.
        /// </summary>
        protected WorkerThread _hubThread = new WorkerThread();
        /// <summary>
        /// Guards both message lists; the receive wrapper inserts under it and both lists are
        /// passed by ref, with it, to ProcessList.
        /// </summary>
        private readonly object _rxHubMessagesLock = new object();
        protected List<Action> _rxHubMessages = new List<Action>();
        protected List<Action> _rxWorkingHubMessages = new List<Action>();

        /// <summary>
        /// Written by the connection callbacks before each notify is raised, so SignalRConnected
        /// already shows the new state when subscribers run.
        /// </summary>
        protected bool _signalRConnected = false;
        public bool SignalRConnected { get => _signalRConnected; }

        protected SignalRConnectedStateNotify _signalRConnectedStateNotify;
        protected SignalRReconnectedStateNotify _signalRReconnectedStateNotify;

        /// <summary>
        /// Partial chunked transfers keyed by login_session_id, then message_id, then fragment
        /// index.
        /// </summary>
        protected Dictionary<long, Dictionary<long, Dictionary<int, SignalRMessage>>> _chunksSession = new Dictionary<long, Dictionary<long, Dictionary<int, SignalRMessage>>>();
        /// <summary>
        /// Time of the previous cleanup pass; CleanUpChuncks uses the gap since then to tell the
        /// fast 100 ms timer period from the normal one.
        /// </summary>
        protected DateTimeOffset _lastCleanupChunksTimestamp = DateTimeOffset.Now;
        /// <summary>
        /// Session keys copied at the start of a sweep; sessions added later are not visited until
        /// the next copy is taken.
        /// </summary>
        protected long[] _cleanupChunksSession;
        protected int _cleanupChunksSessionIndex;

        /// <summary>
        /// Second worker thread that runs queued assembly and cleanup actions in FIFO order.
        /// </summary>
        protected WorkerThread _chunksWorkItemThread = new WorkerThread();
        private readonly object _chunksLock = new object();
        protected Queue<Action> _queueChunks = new Queue<Action>();
        protected Queue<Action> _workingChunks = new Queue<Action>();

        /// <summary>
        /// Created disarmed; StartWorkerThreads arms it, CleanUpChuncks switches its period between
        /// 100 ms and 120 s, and each tick only queues a cleanup.
        /// </summary>
        protected System.Threading.Timer _chunkTimer;
        /// <summary>
        /// Set by Awake; true runs receive handlers inline on the SignalR callback thread and makes
        /// AddChunk drop chunks.
        /// </summary>
        protected bool _useAsyncAwaitInsteadOfThreads;
        #endregion - Private fields/properties/methods -

        #region - MonoBehavior overrides -
        /// <summary>
        /// The timer starts with infinite due time, so no cleanup is queued before the worker
        /// threads exist. The hub handlers are wrapped by RxHubMessage, which reads the mode flag
        /// at call time, so a message arriving before Awake takes the threaded branch, since the
        /// flag defaults to false.
        /// </summary>
        protected ServerHub()
        {
            _chunkTimer = new System.Threading.Timer(ChuncksCallback, null, Timeout.Infinite, Timeout.Infinite);

            _signalRConnectedStateNotify = SignalRConnectedStateNotify.Instance;
            _signalRReconnectedStateNotify = SignalRReconnectedStateNotify.Instance;

            albeBexHttp.SignalR.OnConnectedSubscribe(OnConnected());
            albeBexHttp.SignalR.OnReconnectedSubscribe(OnReconnected());
            albeBexHttp.SignalR.OnDisconnectedSubscribe(OnDisconnected());
            albeBexHttp.SignalR.Subscribe("Receive", RxHubMessage(OnReceive()), 2);
            albeBexHttp.SignalR.Subscribe("ReceiveMeeting", RxHubMessage(OnReceiveMeeting()), 2);
        }
        /// <summary>
        /// Finalizer runs the same teardown as OnDestroy.
        /// </summary>
        ~ServerHub()
        {
            OnDestroy();
        }
        /// <summary>
        /// Teardown runs once: _hubThread is nulled on the first call, so a later call, such as the
        /// finalizer after an explicit OnDestroy, returns at the null check.
        /// </summary>
        public void OnDestroy()
        {
            if (_hubThread == null)
                return;
            StopWorkerThreads();
            _hubThread = null;
            _chunksWorkItemThread = null;

            lock (_rxHubMessagesLock)
            {
                _rxHubMessages.Clear();
                _rxWorkingHubMessages.Clear();
            }
            // StopWorkerThreads above still uses the timer, so it is disposed only after that
            // call.
            if (_chunkTimer != null)
            {
                _chunkTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _chunkTimer.Dispose();
                _chunkTimer = null;
            }

            lock (_chunksLock)
            {
                _queueChunks.Clear();
                _workingChunks.Clear();
            }
        }
        #endregion - MonoBehavior overrides -

        #region - Public methods -
        /// <summary>
        /// Must be called before messages arrive to fix the dispatch mode; threaded mode also
        /// starts both worker threads and the cleanup timer, async mode starts neither.
        /// </summary>
        public void Awake(bool useAsyncAwaitInsteadOfThreads)
        {
            _useAsyncAwaitInsteadOfThreads = useAsyncAwaitInsteadOfThreads;
            if (!_useAsyncAwaitInsteadOfThreads)
                StartWorkerThreads();
        }
        public void StartWorkerThreads()
        {
            VsLogger.LogDebug(kLogTag, "StartWorkerThreads() called");
            _hubThread.Start(HubProcess, ThreadPriority.Highest, "SignalR HubProcess");
            _chunksWorkItemThread.Start(ChunksWorkItem, ThreadPriority.BelowNormal, String.Format("Chunks WorkerItem"));
            // First cleanup tick comes 120 s after this call, then every 120 s until
            // CleanUpChuncks changes the period.
            _chunkTimer.Change(CHUNK_TIMER * 1000, CHUNK_TIMER * 1000);
            VsLogger.LogDebug(kLogTag, "StartWorkerThreads() exiting");
        }
        /// <summary>
        /// The timer is disarmed first so no new cleanup is queued to the chunk thread while it is
        /// being stopped.
        /// </summary>
        public void StopWorkerThreads()
        {
            VsLogger.LogDebug(kLogTag, "StopWorkerThreads() called");
            _chunkTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _chunksWorkItemThread.Stop();
            _hubThread.Stop();
            VsLogger.LogDebug(kLogTag, "StopWorkerThreads() exiting");
        }
        /// <summary>
        /// Async mode calls the handler on the caller's thread and writes any exception to the
        /// console. Threaded mode inserts a closure at index 0 under the lock and wakes the hub
        /// thread; HubProcess walks its list from the highest index down, so messages run in
        /// arrival order.
        /// </summary>
        public Action<object[]> RxHubMessage(Action<object[]> action)
        {
            return (objectList) =>
            {
                if (_useAsyncAwaitInsteadOfThreads)
                {
                    try
                    {
                        action(objectList);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                }
                else
                {
                    lock (_rxHubMessagesLock)
                    {
                        _rxHubMessages.Insert(0, () =>
                        {
                            action(objectList);
                        });
                    }
                    _hubThread.SignalEvent();
                }
            };
        }

        #endregion - Public methods -

        #region - Hub methods -
        /// <summary>
        /// Hub thread body, running until the thread is stopped. internalAction removes each
        /// closure before calling it, so one that throws is already gone; the exception ends that
        /// batch and is logged, and the closures not yet run are left in the list passed in.
        /// </summary>
        protected void HubProcess(object name)
        {
            VsLogger.LogDebug(kLogTag, $"{name as string} called");
            using var _ = new VsThreadInstance(name as string, "ServerHub thread that works on SignalR messages");

            Action<List<Action>> internalAction = (list) =>
            {
                int count = list.Count;
                try
                {
                    for (int i = count - 1; i >= 0; i--)
                    {
                        var doIt = list[i];
                        list.RemoveAt(i);
                        doIt();
                    }
                }
                catch (Exception ex)
                {
                    VsLogger.LogDebug(kLogTag, $"{name as string} Exception: {ex.ToString()}");
                }
            };

            _hubThread.ProcessList(name as string, _rxHubMessagesLock, ref _rxHubMessages, ref _rxWorkingHubMessages, internalAction);
            VsLogger.LogDebug(kLogTag, $"{name as string} exiting");
        }
        /// <summary>
        /// System.Threading.Timer callbacks run on a thread-pool thread, so this only queues the
        /// cleanup to keep it on the chunk thread beside AssembleChucks.
        /// </summary>
        protected void ChuncksCallback(object state)
        {
            AddCleanUpChucks();
        }
        /// <summary>
        /// Queues assembly of one opcode 3 fragment, with header and chunk captured by the closure.
        /// </summary>
        protected void AddChunk(MessageHeader header, object chunk)
        {
            if (_useAsyncAwaitInsteadOfThreads)
            {
                Console.WriteLine("Error: AddChunk not currently supported");
                return;
            }
            lock (_chunksLock)
            {
                _queueChunks.Enqueue(() =>
                {
                    AssembleChucks(header, chunk);
                });
            }
            SignalEventToChunksListener();
        }
        protected void AddCleanUpChucks()
        {
            lock (_chunksLock)
            {
                _queueChunks.Enqueue(() =>
                {
                    CleanUpChuncks();
                });
            }
            SignalEventToChunksListener();
        }
        protected void SignalEventToChunksListener()
        {
            _chunksWorkItemThread.SignalEvent();
        }
        /// <summary>
        /// Chunk thread body. internalAction runs only as many actions as the queue held when the
        /// batch began, so actions added meanwhile wait for a later pass; each action has its own
        /// try, so a failing assembly does not stop the others.
        /// </summary>
        protected void ChunksWorkItem(object name)
        {
            VsLogger.LogDebug(kLogTag, $"{name as string} called");
            using var _ = new VsThreadInstance(name as string, "ServerHub thread that works on chunks");

            Action<Queue<Action>> internalAction = (queue) =>
            {
                int queueCount = queue.Count;
                while (queueCount-- > 0)
                {
                    try
                    {
                        var doIt = queue.Dequeue();
                        doIt();
                    }
                    catch (Exception ex)
                    {
                        VsLogger.LogDebug(kLogTag, $"{name as string} Exception: {ex.ToString()}");
                    }
                }
            };

            _chunksWorkItemThread.ProcessQueue(name as string, _chunksLock, ref _queueChunks, ref _workingChunks, internalAction);
            VsLogger.LogDebug(kLogTag, $"{name as string} exiting");
        }
        /// <summary>
        /// Runs on the chunk worker thread, queued there by the timer. The snapshot index lets a
        /// sweep resume where the previous call stopped.
        /// </summary>
        protected void CleanUpChuncks()
        {
            // dateReceived is set from UtcNow in AssembleChucks, and the staleness test subtracts
            // it from this value.
            DateTimeOffset now = DateTimeOffset.UtcNow;

            // A new snapshot is taken when none exists or the last one was fully walked; otherwise
            // the sweep resumes at the saved index.
            if (_cleanupChunksSession == null || _cleanupChunksSessionIndex >= _cleanupChunksSession.Length)
            {
                _cleanupChunksSession = _chunksSession.Keys.ToArray();
                _cleanupChunksSessionIndex = 0;
            }

            if (_cleanupChunksSession.Length > 0)
            {
                int count = 0;
                // Example: 2500 stale transfers in 2500 one-transfer sessions are removed over
                // three passes of 1000, 1000 and 500.
                while (_cleanupChunksSessionIndex < _cleanupChunksSession.Length && count < CHUNK_CLEANUP_LIMIT)
                {
                    // A snapshot key may be gone if its transfer finished since the snapshot;
                    // messages is then null and only the index advances.
                    if (_chunksSession.TryGetValue(_cleanupChunksSession[_cleanupChunksSessionIndex], out Dictionary<long, Dictionary<int, SignalRMessage>> messages))
                    {
                        // The ids are copied with ToList before removal, because removing from a
                        // Dictionary while enumerating it throws.
                        var messagesToRemove = messages.Where(kvp => (now - kvp.Value.Last().Value.dateReceived).TotalSeconds > CHUNK_TIMEOUT).Select(kvp => kvp.Key).ToList();
                        foreach (long msg_id in messagesToRemove)
                        {
                            messages.Remove(msg_id);
                            count++;
                        }
                    }
                    // Sessions left empty are dropped, including ones that were already empty
                    // before this pass.
                    if (messages != null && messages.Count == 0)
                    {
                        _chunksSession.Remove(_cleanupChunksSession[_cleanupChunksSessionIndex]);
                    }
                    _cleanupChunksSessionIndex++;
                }
                // Unfinished snapshot: the timer switches to 100 ms so the rest is swept soon. It
                // stays at 100 ms through later non-empty passes until a pass finds no sessions at
                // all.
                if (_cleanupChunksSessionIndex < _cleanupChunksSession.Length)
                {
                    _chunkTimer.Change(100, 100);
                }
            }
            else if ((now - _lastCleanupChunksTimestamp).TotalSeconds < CHUNK_TIMER - 5)
            {
                _chunkTimer.Change(CHUNK_TIMER * 1000, CHUNK_TIMER * 1000);
            }
            _lastCleanupChunksTimestamp = now;
        }
        #endregion - Hub methods -

        #region - Receive OnEvent methods which uses the corresponding Notify Raise -
        public Action OnConnected()
        {
            return () =>
            {
                _signalRConnected = true;
                _signalRConnectedStateNotify.Raise(new SignalRConnectedStateModel() { connected = true });
            };
        }
        public Action OnReconnected()
        {
            return () =>
            {
                _signalRConnected = true;
                _signalRReconnectedStateNotify.Raise(new SignalRReconnectedStateModel { connected = true });
            };
        }
        /// <summary>
        /// Disconnection goes through the connected-state notify with connected false; reconnection
        /// has its own notify type.
        /// </summary>
        public Action OnDisconnected()
        {
            return () =>
            {
                _signalRConnected = false;
                _signalRConnectedStateNotify.Raise(new SignalRConnectedStateModel() { connected = false });
            };
        }
        /// <summary>
        /// Element 0 is a JSON MessageHeader, and its opcode picks the route. Opcodes 0 and 1 raise
        /// a text message from element 1, 2 decodes element 1 from Base64 into a data notify, 3
        /// hands element 1 to chunk assembly, and other opcodes are dropped. A missing element 1
        /// gives null message or data for 0 to 2 and is ignored for 3; bad JSON or Base64 is
        /// logged.
        /// </summary>
        public Action<object[]> OnReceive()
        {
            return (objectArray) =>
            {
                try
                {
                    // An empty array throws here and is caught and logged below.
                    if (objectArray[0] == null)
                        return;

                    MessageHeader header = JsonConvert.DeserializeObject<MessageHeader>(objectArray[0].ToString(), albeBexHttp._jsonSettings);
                    if (header.opcode == 1 || header.opcode == 0)
                    {
                        string message = null;
                        if (objectArray.Length > 1 && objectArray[1] != null)
                        {
                            message = objectArray[1].ToString();
                        }

                        ReceiveMessageModel model = new ReceiveMessageModel { header = header, message = message };
                        ReceiveMessageNotify.Instance.Raise(model);
                    }
                    else if (header.opcode == 2)
                    {
                        byte[] data = null;
                        if (objectArray.Length > 1 && objectArray[1] != null)
                        {
                            data = Convert.FromBase64String(objectArray[1].ToString());
                        }

                        ReceiveDataModel model = new ReceiveDataModel { header = header, data = data };
                        ReceiveDataNotify.Instance.Raise(model);
                    }
                    else if (header.opcode == 3)
                    {
                        if (objectArray.Length > 1 && objectArray[1] != null)
                        {
                            AddChunk(header, objectArray[1]);
                        }
                    }
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnReceived Exception: {ex.ToString()}");
                }
            };
        }
        /// <summary>
        /// Element 1 is a JSON list of per-user containers, each holding header and data pairs.
        /// Every header gets from and login_session_id from its container, replacing values in the
        /// header JSON. Opcode 2 is Base64-decoded into a data notify; all other opcodes, 3
        /// included, are raised as text messages, so nothing is assembled on this path. Pairs
        /// missing a header or data are skipped, and any exception ends the rest of the batch.
        /// </summary>
        public Action<object[]> OnReceiveMeeting()
        {
            return (objectArray) =>
            {
                if (objectArray.Length < 2 || objectArray[0] == null || objectArray[1] == null)
                    return;

                try
                {
                    string path = objectArray[0].ToString();
                    List<UserPayloadContainer> payloadList = JsonConvert.DeserializeObject<List<UserPayloadContainer>>(objectArray[1].ToString(), albeBexHttp._jsonSettings);

                    foreach (var userPayloadContainer in payloadList)
                    {
                        foreach (var messageContainer in userPayloadContainer._payloadList)
                        {
                            if (messageContainer._header == null || messageContainer._data == null)
                            {
                                continue;
                            }
                            MessageHeader header = JsonConvert.DeserializeObject<MessageHeader>(messageContainer._header.ToString(), albeBexHttp._jsonSettings);
                            header.from = userPayloadContainer._email;
                            header.login_session_id = userPayloadContainer._loginSessionId;

                            if (header.opcode == 2)
                            {
                                ReceiveDataModel model = new ReceiveDataModel { header = header, data = Convert.FromBase64String(messageContainer._data.ToString()) };
                                ReceiveDataNotify.Instance.Raise(model);
                            }
                            else
                            {
                                ReceiveMessageModel model = new ReceiveMessageModel { header = header, message = messageContainer._data.ToString() };
                                ReceiveMessageNotify.Instance.Raise(model);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    VsLogger.LogError(albeBexWebRequest.kLogTag, $"OnReceiveMeeting Exception: {ex.ToString()}");
                }
            };
        }
        #endregion - Receive OnEvent methods which uses the corresponding Notify Raise -

        #region - Private methods -
        /// <summary>
        /// Checks one fragment's http headers, stores it under session, message and fragment,
        /// writes its bytes at the Content-Range start, and raises a data notify with the file path
        /// once a zero-length final fragment is stored and every lower index is present. Every
        /// failed check returns without notice.
        /// </summary>
        protected void AssembleChucks(MessageHeader header, object chunk)
        {
            // Without CanSaveFile, a header, or its http map, the fragment is dropped.
            if (!albeBexSignalR.CanSaveFile || header == null || header.http == null)
                return;

            Dictionary<string, string> http = header.http;
            if (http.TryGetValue("Chunked-Fragment", out string chunkResponse) && int.TryParse(chunkResponse, out int fragment))
            {
                if (fragment < 0 || fragment > CHUNK_FRAGMENT_MAX)
                    return;
            }
            else
            {
                return;
            }
            if (http.TryGetValue("Content-Length", out chunkResponse) && int.TryParse(chunkResponse, out int contentLength))
            {
                // A positive length needs data and a zero length needs none; fragment 0 may not be
                // empty, so an empty fragment can only end a transfer at index 1 or higher.
                if (contentLength < 0 || contentLength > CHUNK_SIZE_MAX || (contentLength > 0 && chunk == null) || (contentLength == 0 && chunk != null) || (contentLength == 0 && fragment == 0))
                    return;
            }
            else
            {
                return;
            }
            int total, chunkStart;
            if (http.TryGetValue("Content-Range", out chunkResponse))
            {
                string[] splitRangeAndTotal = chunkResponse.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // there should be two items, e.g. "bytes", "0-1022/1023"
                if (splitRangeAndTotal.Length != 2)
                    return;

                // there should be two items, e.g. "1-1024", "4179"
                string[] splitRange = splitRangeAndTotal[1].Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (splitRange.Length != 2)
                    return;

                // then split the range
                string[] endRange = splitRange[0].Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                // Only the range start and the total are used; the range end and the unit word are
                // not checked. With total 6265 and Content-Length 234, start 3500 passes because
                // 3500 is at most 134 217 728 minus 234.
                if (endRange.Length == 2 && int.TryParse(splitRange[1], out total) && total <= MAX_FILE_SZE_ALLOWED && int.TryParse(endRange[0], out chunkStart) && chunkStart <= MAX_FILE_SZE_ALLOWED - contentLength)
                {
                    // Array: ["3500-3733", "6265"] for example
                    // Array: ["0-1022", "1023"] for example
                }
                else
                {
                    return;
                }
            }
            else
            {
                return;
            }

            // dateReceived drives the CHUNK_TIMEOUT expiry in CleanUpChuncks.
            SignalRMessage signalRMessage = new SignalRMessage()
            {
                dateReceived = DateTimeOffset.UtcNow,
                data = chunk,
                fragment = fragment,
                contentLength = contentLength
            };

            // this group of messages belongs to a specific login session (same device). Needed to determine download directory since message_ids are not random
            Dictionary<int, SignalRMessage> fragments;
            if (_chunksSession.TryGetValue(header.login_session_id, out Dictionary<long, Dictionary<int, SignalRMessage>> fragLoginSessionMessages))
            {
                // If login_session_id is present, then message_id is present
                if (fragLoginSessionMessages.TryGetValue(header.message_id, out fragments))
                {
                    // duplicate frag should not be added
                    if (fragments.Keys.Contains(fragment))
                        return;

                    fragments.Add(fragment, signalRMessage);
                }
                else
                {
                    fragments = new Dictionary<int, SignalRMessage>() { { fragment, signalRMessage } };
                    fragLoginSessionMessages.Add(header.message_id, fragments);
                }
            }
            else
            {
                fragments = new Dictionary<int, SignalRMessage>() { { fragment, signalRMessage } };
                fragLoginSessionMessages = new Dictionary<long, Dictionary<int, SignalRMessage>>() { { header.message_id, fragments } };
                _chunksSession.Add(header.login_session_id, fragLoginSessionMessages);
            }

            // ensure save file exists. If messages were lost during shutdown, then always do the following in order to save
            string filePath;
            string http_filename = null;
            // Without a File-Name header the name is built from login_session_id and message_id.
            // If the resolved path is null or outside DownloadsPath, the method returns with the
            // fragment still stored until cleanup expires it.
            if (!http.TryGetValue("File-Name", out http_filename))
            {
                http_filename = albeBexHttp.CreateFileName(null, header.login_session_id.ToString(), header.message_id.ToString(), null);
            }
            filePath = albeBexHttp.CreateFilePath(albeBexSignalR.DownloadsPath, http_filename);
            if (filePath == null || !IsInsideFolder(albeBexSignalR.DownloadsPath, filePath))
                return;
            signalRMessage.filePath = filePath;

            // A data fragment is taken back out when fragment 0 is not stored, or when the write
            // reports zero bytes, so a resend is accepted instead of being rejected as a
            // duplicate. Example: fragment 2 arriving before fragment 0 is removed again. Fragment
            // 0 always reaches the write, and zero-length fragments skip writing and go straight
            // to the completion test.
            if (contentLength != 0 && ((fragment != 0 && !fragments.ContainsKey(0)) || WriteSignalRMessage(signalRMessage, filePath, chunkStart) == 0))
            {
                fragments.Remove(fragment);
                if (fragments.Count == 0)
                {
                    fragLoginSessionMessages.Remove(header.message_id);
                    if (fragLoginSessionMessages.Count == 0)
                        _chunksSession.Remove(header.login_session_id);
                }
                return;
            }

            // Completion test: with keys 0, 1, 2 and 3 where fragment 3 has length 0, Range(0, 3)
            // gives 0, 1 and 2, none is missing, so the entry is removed and the notify carries
            // the file path with null data.
            var sortedFragments = fragments.OrderBy(d => d.Key).ToList();
            var dictKeys = sortedFragments.Select(d => d.Key).ToList();
            int[] missingFragments = Enumerable.Range(0, dictKeys.Last()).Except(dictKeys).ToArray();
            if (sortedFragments.Last().Value.contentLength == 0 && missingFragments.Length == 0)
            {
                fragLoginSessionMessages.Remove(header.message_id);
                if (fragLoginSessionMessages.Count == 0)
                    _chunksSession.Remove(header.login_session_id);

                ReceiveDataModel model = new ReceiveDataModel { header = header, data = null, filePath = filePath };
                ReceiveDataNotify.Instance.Raise(model);
            }
        }
        /// <summary>
        /// Writes the stored fragments that still have data, in key order, through the list
        /// overload, and returns the bytes written. With missing indices, fragments below the first
        /// missing one are written only if Range(0, firstMissing - 1) minus allFragments is empty;
        /// otherwise it returns 0. Example: missing [3] and fragments {0, 1, 2, 4} give Range(0, 2)
        /// = 0, 1, nothing missing, so 0, 1 and 2 are written.
        /// </summary>
        protected int WriteSignalRMessageByOrder(List<KeyValuePair<int, SignalRMessage>> orderedFragmentDict, List<int> allFragments, int[] missingFragments, string filePath)
        {
            int firstMissingFragment = -1;
            List<KeyValuePair<int, SignalRMessage>> sortedFragments;
            if (missingFragments.Length > 0)
            {
                firstMissingFragment = missingFragments[0];
                missingFragments = Enumerable.Range(0, firstMissingFragment - 1).Except(allFragments).ToArray();
                if (missingFragments.Length == 0)
                    sortedFragments = orderedFragmentDict.Where(d => d.Value.data != null && d.Key < firstMissingFragment).ToList();
                else
                    return 0;

            }
            else
            {
                sortedFragments = orderedFragmentDict.Where(d => d.Value.data != null).ToList();
            }

            if (sortedFragments.Count > 0)
                return WriteSignalRMessage(sortedFragments, filePath);

            return 0;
        }
        /// <summary>
        /// Writes one fragment at byte offset filePostion and returns the bytes written, 0 on any
        /// failure. Fragment 0 deletes any existing file and opens with CreateNew; later fragments
        /// need the file to exist and open it in place. data is Base64 text: it is decoded,
        /// contentLength bytes are written, then it is set to null. A decoded buffer shorter than
        /// contentLength makes Write throw, which is logged and returns 0.
        /// </summary>
        protected static int WriteSignalRMessage(SignalRMessage msg, string filePath, int filePostion)
        {
            int length = 0;
            FileMode fileCreateMode;
            if (msg.fragment == 0)
            {
                try
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch (Exception)
                {
                    return 0;
                }
                fileCreateMode = FileMode.CreateNew;
            }
            else
            {
                if (!File.Exists(filePath))
                    return 0;
                fileCreateMode = FileMode.Open;
            }

            try
            {
                using (FileStream fileStream = File.Open(filePath, fileCreateMode))
                {
                    fileStream.Seek(filePostion, SeekOrigin.Begin);
                    using (BufferedStream bufferStream = new BufferedStream(fileStream, BUFFER_SIZE))
                    {
                        byte[] rawFragData = Convert.FromBase64String(msg.data.ToString());
                        bufferStream.Write(rawFragData, 0, msg.contentLength);
                        msg.data = null;
                        length += msg.contentLength;

                        bufferStream.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                VsLogger.LogErrorException(kLogTag, $"WriteSignalRMessage Exception: {ex.ToString()}", ex);
            }
            return length;
        }
        /// <summary>
        /// Writes the given fragments one after another without seeking, appending after fragment
        /// 0, so the list must already be in fragment order. Fragments with null data are skipped,
        /// and an exception stops the loop and returns the bytes written so far.
        /// </summary>
        protected static int WriteSignalRMessage(List<KeyValuePair<int, SignalRMessage>> fragments, string filePath)
        {
            int length = 0;
            FileMode fileCreateMode;
            var firstMsg = fragments[0];
            if (firstMsg.Value.fragment == 0)
            {
                try
                {
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                }
                catch (Exception)
                {
                    return 0;
                }
                fileCreateMode = FileMode.CreateNew;
            }
            else
            {
                if (!File.Exists(filePath))
                    return 0;
                fileCreateMode = FileMode.Append;
            }

            foreach (var fragment in fragments)
            {
                try
                {
                    using (FileStream fileStream = File.Open(filePath, fileCreateMode))
                    {
                        SignalRMessage msg = fragment.Value;
                        if (msg.data == null)
                            continue;
                        using (BufferedStream bufferStream = new BufferedStream(fileStream, BUFFER_SIZE))
                        {
                            byte[] rawFragData = Convert.FromBase64String(msg.data.ToString());
                            bufferStream.Write(rawFragData, 0, msg.contentLength);
                            msg.data = null;
                            length += msg.contentLength;

                            bufferStream.Flush();
                        }
                    }
                }
                catch (Exception ex)
                {
                    VsLogger.LogErrorException(kLogTag, $"WriteSignalRMessage Exception: {ex.ToString()}", ex);
                    return length;
                }
            }
            return length;
        }
        /// <summary>
        /// Both paths are made absolute and the base gets exactly one trailing separator, so "/dl"
        /// does not match "/dl2/x". An empty base stands for the current directory, the comparison
        /// ignores case, and any path error counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string filePath)
        {
            try
            {
                string baseFull = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fileFull = Path.GetFullPath(filePath);
                return fileFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static bool ParseEmail(string email, out string[] emailArray)
        {
            emailArray = null;
            if (!string.IsNullOrEmpty(email) && email.Count(c => c == '@') == 1)
            {
                emailArray = email.Split(new char[] { '@' }, StringSplitOptions.RemoveEmptyEntries);
                if (emailArray.Length == 2)
                {
                    return emailArray[1].Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Length >= 2;
                }
            }
            return false;
        }
        #endregion - Private methods -
    }

    /// <summary>
    /// Has no members beyond a public parameterless constructor.
    /// </summary>
    public class SignalRMethod
    {
        public SignalRMethod()
        {
        }
    }
}
