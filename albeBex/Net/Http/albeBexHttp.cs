/*
 * Static entry point for the client's networking: it owns one HTTP request queue, one SignalR
 * object and the server hub, and forwards Awake, start, stop and Update calls to them. The
 * RequestApiCall overloads build a URL, validate the request, attach a deferred JSON deserialize
 * step and a callback, then hand a WebRequestContainer to the request queue. ProcessQueue and
 * ProcessList are double-buffer consumer loops: producers fill a source collection under a lock,
 * while the consumer thread swaps it with its own sink and works on the sink outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using albeBex.Threading;
using Newtonsoft.Json;
using albeBex.MeetingNetworking;
using albeBex.MeetingNetworking.Models;
using static VsLogger;

namespace albeBex.Net.Http
{
    /// <summary>
    /// Wire form of one message part with one-letter keys; a null header or data is left out of the
    /// JSON, and the two length fields stay in memory only.
    /// </summary>
    public class PayloadContainer
    {
        [JsonProperty("h", NullValueHandling = NullValueHandling.Ignore)]  public object _header = null;
        [JsonProperty("d", NullValueHandling = NullValueHandling.Ignore)]  public object _data = null;
        [JsonIgnore] public int _headerLen = 0;
        [JsonIgnore] public int _dataLen = 0;
    }

    /// <summary>
    /// The session id is dropped from the JSON when it is 0, and the connection id is never
    /// serialized.
    /// </summary>
    public class UserPayloadContainer 
    { 
        [JsonProperty("l", DefaultValueHandling = DefaultValueHandling.Ignore)] public long _loginSessionId = 0;
        [JsonProperty("e", NullValueHandling = NullValueHandling.Ignore)]       public string _email = null;
        [JsonProperty("p", NullValueHandling = NullValueHandling.Ignore)]       public List<PayloadContainer> _payloadList = null;
        [JsonIgnore]                                                 public string _connectionId = null;
    }

    /// <summary>
    /// Every field marked DefaultValueHandling.Ignore is omitted when it is 0, so a reader must
    /// treat a missing key as 0.
    /// </summary>
    public class MessageHeader
    {
        [JsonProperty("l", DefaultValueHandling = DefaultValueHandling.Ignore)] public long login_session_id = 0;
        [JsonProperty("f", NullValueHandling = NullValueHandling.Ignore)]       public string from = null;
        [JsonProperty("t", NullValueHandling = NullValueHandling.Ignore)]       public List<string> to_list = null;
        [JsonProperty("s", NullValueHandling = NullValueHandling.Ignore)]       public string subject = null;
        [JsonProperty("x", DefaultValueHandling = DefaultValueHandling.Ignore)] public Int32 timestamp = 0;
        [JsonProperty("o", DefaultValueHandling = DefaultValueHandling.Ignore)] public int ordinal_mask = 0;  // 0 means "not multipart", 1 is "part 1 of unknown", 3 "part 1 of 3", 6 "part 2 of 3", etc.
        [JsonProperty("v", DefaultValueHandling = DefaultValueHandling.Ignore)] public int version = 0;
        /// <summary>
        /// Also omitted when it equals the enum's zero value, so that value never appears on the
        /// wire.
        /// </summary>
        [JsonProperty("k", DefaultValueHandling = DefaultValueHandling.Ignore)] public SendType send_type;
        [JsonProperty("c", DefaultValueHandling = DefaultValueHandling.Ignore)] public int opcode = 0;
        [JsonProperty("i", DefaultValueHandling = DefaultValueHandling.Ignore)] public long message_id = 0;
        [JsonProperty("h", NullValueHandling = NullValueHandling.Ignore)]       public Dictionary<String, String> http = null;
    }

    /// <summary>
    /// All state lives in static fields created once by the static constructor, so every caller
    /// shares the same request queue, SignalR object and hub.
    /// </summary>
    public static class albeBexHttp
    {
        // configuration
        public static readonly string kLogTag = nameof(albeBexHttp);
        public static readonly bool kLogEveryWebRequest = false;

        /// <summary>
        /// Used to deserialize API results: no $type metadata is honoured, DateTime values are
        /// converted to local time, and date strings read into untyped targets become
        /// DateTimeOffset.
        /// </summary>
        public static readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings {
            TypeNameHandling = TypeNameHandling.None,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            DateTimeZoneHandling = DateTimeZoneHandling.Local,
            DateParseHandling =  DateParseHandling.DateTimeOffset
        };

        // SimpleWebRequest for http API calls
        private static albeBexWebRequest _webRequest = null;
        public static albeBexWebRequest WebRequest { get { return _webRequest; } }

        // SignalR for Realtime and back-end communication
        private static albeBexSignalR _signalR = null;
        public static albeBexSignalR SignalR { get { return _signalR; } }

        private static MeetingNetworking.Hubs.ServerHub _serverHub = null;
        public static MeetingNetworking.Hubs.ServerHub ServerHub { get { return _serverHub; } }

        /// <summary>
        /// Shared source of the 30–59 ms back-off in the loops below; Next excludes its upper bound
        /// of 60.
        /// </summary>
        public static Random _random = new Random();

        //////////////////////////////////////////////////////////////////////////
        // 

        private static volatile bool isManagingUpdate = false;

        static albeBexHttp()
        {
            LogDebug(kLogTag, $"{nameof(albeBexHttp)}() constructor");

            _webRequest = new albeBexWebRequest();
            _signalR = new albeBexSignalR(null);
            // The hub is the process-wide singleton, so code that reaches it through
            // SingletonObject gets this same object.
            _serverHub = SingletonObject<MeetingNetworking.Hubs.ServerHub>.Instance;

            // force the static constructor to create these objects because if we fail to create them in the right
            // order, we will cause a threads deadlock (occasional). 
            MeetingNetworking.Hubs.AccountSignalR.InitClass();
            MeetingNetworking.Hubs.PresenceSignalR.InitClass();
            MeetingNetworking.Hubs.MeetingSignalR.InitClass();
        }

        //////////////////////////////////////////////////////////////////////////
        // StartWebRequestThread

        public static void StartWebRequestThread()
        {
            // Starts the workers in the order request queue, SignalR, hub; StopWebRequestThread
            // stops them in the reverse order.
            LogDebug(kLogTag, $"{nameof(StartWebRequestThread)}() called");

            if (_webRequest != null)
            {
                _webRequest.StartWorkerThreads();
            }
            if (_signalR != null)
            {
                _signalR.StartWorkerThreads();
            }
            if (_serverHub != null)
            {
                _serverHub.StartWorkerThreads();
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // StopWebRequestThread

        public static void StopWebRequestThread()
        {
            LogDebug(kLogTag, $"{nameof(StopWebRequestThread)}() called");

            // order of destruction is important.  the output web request queue
            // must be worked after the input result queue has been stopped.  once stopped
            // we can clean up the remaining web request result queue.
            if (_serverHub != null)
            {
                _serverHub.StopWorkerThreads();
            }
            if (_signalR != null)
            {
                _signalR.StopWorkerThreads();
            }
            if (_webRequest != null)
            {
                _webRequest.StopWorkerThreads();
            }

            LogDebug(kLogTag, $"{nameof(StopWebRequestThread)}() exiting");
        }

        //////////////////////////////////////////////////////////////////////////
        // Awake

        public static void Awake(
            string buildVersion,
            string temporaryCachePath,
            bool useWebSocketsForSignalR = true, 
            bool useAsyncAwaitInsteadOfThreads = false,
            bool runningFromUnity = false)
        {
            // buildVersion goes both to the request queue and to OauthToken, and the async/await
            // choice is passed to all three objects.
            if (_webRequest != null)
            {
                _webRequest.Awake(buildVersion, useAsyncAwaitInsteadOfThreads);
            }
            if (_signalR != null)
            {
                _signalR.Awake(temporaryCachePath, useWebSocketsForSignalR, useAsyncAwaitInsteadOfThreads, runningFromUnity);
            }
            if (_serverHub != null)
            {
                _serverHub.Awake(useAsyncAwaitInsteadOfThreads);
            }
            OauthToken.Instance.SetBuildVersion(buildVersion);
        }

        /// <summary>
        /// With the default of 50 ms, the poller runs about 20 Update calls a second, plus whatever
        /// time Update itself takes.
        /// </summary>
        public static void StartManagingUpdate(int sleepTimeInMilliSeconds = 50)
        {
            // The flag is set before the thread starts, so the thread's first check passes. Each
            // call starts another thread, and one StopManagingUpdate ends all of them after their
            // current sleep.
            isManagingUpdate = true;

            new Thread(() =>
            {
                using (new VsThreadInstance($"{nameof(albeBexHttp)}Updater", "Polls albeBexHttp API", null, autoAllocate: true))
                {
                    while (isManagingUpdate)
                    {
                        Update();
                        Thread.Sleep(sleepTimeInMilliSeconds);
                    }
                }
            }).Start();
        }

        /// <summary>
        /// Returns at once; a poller that is mid-sleep may still run one more Update.
        /// </summary>
        public static void StopManagingUpdate()
        {
            isManagingUpdate = false;
        }

        ////////////////////////////////////////////////////////////////
        // Update

        public static void Update()
        {
            // Only the request queue is pumped; SignalR and the hub are not touched here.
            if (_webRequest != null)
            {
                _webRequest.Update();
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // 

        public static void ProcessQueue<T>(
            string name, 
            ref bool quit, 
            ManualResetEvent resetEvent, 
            object lockObject, 
            ref Queue<T> source, 
            ref Queue<T> sink, 
            Action<Queue<T>> action)
        {
            // setup
            int elementCountSink = sink.Count;
            // Consumer loop run on its own thread until the caller sets quit. Producers add to
            // source while holding lockObject, then set resetEvent. Because source and sink are
            // passed by ref, the swap also changes the caller's fields, so a producer must re-read
            // the source field under the lock on every add.
            int sleepTimeout;

            bool haveWork;
            bool lockFailed = false;

            LogDebug(kLogTag, $"{nameof(ProcessQueue)}() starting ({name}) thread");

            while (!quit)
            {
                // reset
                resetEvent.Reset();

                bool didWork = false;

                // A swap is tried only when the last action left sink empty; items an action
                // leaves behind are handed back to it before any new ones.
                if (elementCountSink == 0 && source.Count > 0)
                {
                    // TryEnter's result is stored in lockFailed, so that flag is true when the
                    // lock was taken and false when another thread held it; the loop never blocks
                    // on the lock.
                    haveWork = true;

                    // check if sink is empty, if true, swap source queue with sink queue
                    if (lockFailed = Monitor.TryEnter(lockObject))
                    {
                        try
                        {
                            if (source.Count > 0)
                            {
                                // swap
                                Queue<T> swap = sink;
                                // Example: source holds 3 items and sink is empty. After the swap,
                                // sink holds the 3 items and source is the old empty queue, so
                                // producers keep adding while action drains the 3.
                                sink = source;
                                source = swap;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(lockObject);
                        }
                    }

                }
                else
                {
                    haveWork = false;
                }

                // check for work
                elementCountSink = sink.Count;
                if (elementCountSink > 0)
                {
                    // do work
                    action.Invoke(sink);

                    // check for more work, we did work
                    elementCountSink = sink.Count;
                    didWork = true;
                }

                // Wait time, avoid infinite spin as we wait for Event hook
                int elementCountSource = source.Count;
                // Both queues are empty, so wait up to 60 s; a producer's Set ends the wait early,
                // and because Reset ran at the top of the pass, a Set made during action is not
                // lost.
                if (elementCountSink == 0 && elementCountSource == 0)
                {
                    // both idle
                    sleepTimeout = 60000; // Wait for something to do!
                }
                else if (didWork)
                {
                    // Items arrived while action ran, so loop at once; if action left items in
                    // sink but source is empty, retry them after 50 ms.
                    if (elementCountSource > 0)
                    {
                        // we did work and there's more work to do, loop again
                        continue;
                    }
                    // shorter timeout
                    sleepTimeout = 50; // milliseconds
                }
                else
                {
                    // shorter timeout and we're just here because we have work but our lock failed
                    if (!haveWork || lockFailed)
                    {
                        // Here sink is empty but source has items. If the unlocked check saw none,
                        // or the lock was taken while source was still empty, the items have just
                        // arrived, so loop at once; only a busy lock leads to the wait below.
                        continue;
                    }
                    sleepTimeout = _random.Next(30, 60); // milliseconds
                }

                resetEvent.WaitOne(sleepTimeout);
            }

            LogDebug(kLogTag, $"{nameof(ProcessQueue)}() exiting ({name}) thread");
        }

        public static void ProcessList<T>(
            string name,
            ref bool quit,
            ManualResetEvent resetEvent,
            object lockObject,
            ref List<T> source,
            ref List<T> sink,
            Action<List<T>> action)
        {
            // setup
            int elementCountSink = sink.Count;
            // List variant of the loop: a swap is tried whenever source has items, even while sink
            // still holds some, and the wait rules match ProcessQueue.
            int sleepTimeout;

            bool haveWork;
            bool lockFailed = false;

            LogDebug(kLogTag, $"{nameof(ProcessList)}() starting ({name}) thread");

            while (!quit)
            {
                // reset
                resetEvent.Reset();

                bool didWork = false;

                if (source.Count > 0)
                {
                    haveWork = true;

                    // check if sink is empty, if true, swap source queue with sink queue
                    if (lockFailed = Monitor.TryEnter(lockObject))
                    {
                        try
                        {
                            if (source.Count > 0)
                            {
                                // there might already be something in the sink-p, if so, add it to the source queue
                                if (elementCountSink > 0)
                                {
                                    // Leftovers go behind the new items. Example: sink [a], source
                                    // [b, c] gives source [b, c, a] and an empty sink; after the
                                    // swap, sink is [b, c, a] and source is the emptied list.
                                    source.AddRange(sink);
                                    sink.Clear();
                                }

                                // swap
                                List<T> swap = sink;
                                sink = source;
                                source = swap;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(lockObject);
                        }
                    }

                }
                else
                {
                    haveWork = false;
                }

                // check for work
                elementCountSink = sink.Count;
                if (elementCountSink > 0)
                {
                    // do work
                    action.Invoke(sink);

                    // check for more work, we did work
                    elementCountSink = sink.Count;
                    didWork = true;
                }

                // Wait time, avoid infinite spin as we wait for Event hook
                int elementCountSource = source.Count;
                if (elementCountSink == 0 && elementCountSource == 0)
                {
                    // both idle
                    sleepTimeout = 60000; // Wait for something to do!
                }
                else if (didWork)
                {
                    if (elementCountSource > 0)
                    {
                        // we did work and there's more work to do, loop again
                        continue;
                    }
                    // shorter timeout
                    sleepTimeout = 50; // milliseconds
                }
                else
                {
                    // shorter timeout and we're just here because we have work but our lock failed
                    if (!haveWork || lockFailed)
                    {
                        continue;
                    }
                    sleepTimeout = _random.Next(30, 60); // milliseconds
                }

                resetEvent.WaitOne(sleepTimeout);
            }

            LogDebug(kLogTag, $"{nameof(ProcessList)}() exiting ({name}) thread");
        }

        //////////////////////////////////////////////////////////////////////////
        // helper methods

        public static void BeginInvokeAsync(Action action)
        {
            // Runs action on a thread-pool thread through the delegate BeginInvoke pattern and
            // returns at once; EndInvoke in the callback rethrows on that thread any exception
            // action threw.
            AsyncReturnVoid a = () =>
            {
                action();
            };
            AsyncCallback cb = (IAsyncResult ar) =>
            {
                // The delegate is recovered from the AsyncResult, so EndInvoke is called on the
                // same delegate that began the call.
                AsyncReturnVoid c = (AsyncReturnVoid)((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate;
                c.EndInvoke(ar);
            };
            a.BeginInvoke(cb, null);
        }

        /// <summary>
        /// Targets MeetingSettings.ServerUrl; otherwise the same as the overload that takes a
        /// server.
        /// </summary>
        public static void RequestApiCall<TResult>(
            string apiEndpoint,
            HttpMethod method,
            HttpContextType contextType,
            HttpAuthType authType,
            RequestApiModel model,
            Action<TResult> callback,
            object state = null,
            string token = null) where TResult : ResultApiModel
        {
            RequestApiCall<TResult>(MeetingSettings.ServerUrl, apiEndpoint, method, contextType, authType, model, callback, state, token);
        }

        /// <summary>
        /// Joins server and endpoint with HttpUri and passes every other argument on unchanged.
        /// </summary>
        public static void RequestApiCall<TResult>(
            string apiServer,
            string apiEndpoint,
            HttpMethod method,
            HttpContextType contextType,
            HttpAuthType authType,
            RequestApiModel model,
            Action<TResult> callback,
            object state = null,
            string token = null) where TResult : ResultApiModel
        {
            string url = albeBexWebRequest.HttpUri(apiServer, apiEndpoint);

            RequestUrlCall<TResult>(url, method, contextType, authType, model, callback, state, token);
        }


        /// <summary>
        /// Does no network work itself. When validation fails, callback runs synchronously on the
        /// caller's thread with a failed result, and nothing is queued. Otherwise the callback is
        /// stored on the container and the request is queued.
        /// </summary>
        public static void RequestUrlCall<TResult>(
            string url,
            HttpMethod method,
            HttpContextType contextType,
            HttpAuthType authType,
            RequestApiModel model,
            Action<TResult> callback,
            object state = null,
            string token = null) where TResult : ResultApiModel
        {
            // create JSON http request and send to API via SimpleWebRequest object
            WebRequestContainer req = new WebRequestContainer
            {
                _apiRequest = model,
                _apiResultType = typeof(TResult),

                _fullUrl = url,
                _method = method,

                _contextType = contextType,
                _authType = authType,
                _token = token,
                _state = state,
            };

            // sanity check
            if ((int)method < (int)HttpMethod.POST || (int)method > (int)HttpMethod.DELETE)
            {
                // Relies on enum declaration order: only values numerically from POST to DELETE
                // inclusive pass.
                req.CreateApiResultInstance(success: false, message: $"invalid http method {method.ToString()}", error: Error.HttpMethodNotSupported);
                callback?.Invoke(req._apiResult as TResult);
                return;
            }

            if (string.IsNullOrEmpty(url))
            {
                req.CreateApiResultInstance(success: false, message: "missing url", error: Error.InvalidOrMissingInput);
                callback?.Invoke(req._apiResult as TResult);
                return;
            }

            if (model == null && method == HttpMethod.POST)  // since we're a POST request, we'll always need an apiRequest, even if we're an empty class
            {
                // Unlike the checks above, no result is built when callback is null; the request
                // is just dropped.
                if (callback != null)
                {
                    req.CreateApiResultInstance(success: false, message: "missing input", error: Error.InvalidOrMissingInput);
                    callback(req._apiResult as TResult);
                }
                return;
            }

            if (method == HttpMethod.GET_ASYNC)
            {
                // check if caller would like to download file to stream or path name
                if (model is DownloadFileRequest downloadModel)
                {
                    // The stream is used only when download_to_stream is set and write_stream is
                    // not null; in every other case file_pathname is used, even when it is null.
                    if (downloadModel.download_to_stream && downloadModel.write_stream != null)
                    {
                        req._writeStream = downloadModel.write_stream;
                    }
                    else
                    {
                        req._downloadFilePath = downloadModel.file_pathname;
                    }
                }
            }

            // Deserialization is deferred: when invoked, the closure reads req._jsonResponse into
            // a TResult, or on any exception stores a failed result with JsonDeserializeFailed.
            req._deserializeResultJson = () =>
            {
                try
                {
                    req._apiResult = JsonConvert.DeserializeObject<TResult>(
                        req._jsonResponse,
                        _jsonSettings);
                }
                catch (Exception e)
                {
                    req.LogDebug(albeBexWebRequest.kLogTag, nameof(RequestUrlCall), $"result JSON deserialize exception: {e.ToString()}");
                    req.CreateApiResultInstance(success: false, message: $"result JSON deserialize failed: {req._apiResultType.ToString()}", error: Error.JsonDeserializeFailed);
                }
            };

            if (callback != null)
            {
                // as TResult yields null when _apiResult is not a TResult, so callbacks can
                // receive null.
                req._callback = () =>
                {
                    callback(req._apiResult as TResult);
                };
            }
            else
            {
                req._callback = null;
            }

            // send it
            if (kLogEveryWebRequest)
            {
                req.LogDebug(kLogTag, nameof(RequestUrlCall), "adding to web request");
            }
            _webRequest.Add(req);
        }

        //////////////////////////////////////////////////////////////////////////
        // geneic helpers to create paths and file names

        public static string CreateFilePath(string path, string fileName, bool overwrite = true)
        {
            // Ensures the directory exists, then joins path and fileName with '/'; logs and
            // returns null when the directory cannot be created.
            string fullFilePath;

            // create the directory if it doesn't exist
            try
            {
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
            }
            catch (Exception ex)
            {
                LogErrorException(kLogTag, $"Failed to create directory {path}: {ex.ToString()}", ex);
                return null;
            }

            fullFilePath = new StringBuilder().Append(path).Append("/").Append(fileName).ToString();

            // prevent file overwrite
            if (!overwrite)
            {
                // rename the file until it doesn't exist
                int index = 0;
                string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(fileName);
                string ext = System.IO.Path.GetExtension(fileName);
                // Example: with overwrite false, and report.pdf and report(1).pdf both present,
                // this returns path/report(2).pdf; it only checks for existing files and creates
                // none.
                while (System.IO.File.Exists(fullFilePath))
                {
                    index++;
                    fullFilePath = new StringBuilder().Append(path).Append("/").Append(fileNameWithoutExtension).Append('(').Append(index.ToString()).Append(')').Append(ext).ToString();
                }
            }

            return fullFilePath;
        }

        public static string CreateFileName(string fileName, string s1, string s2 = null, string s3 = null)
        {
            // calculate unique file name
            if (string.IsNullOrEmpty(fileName))
            {
                // A null or empty name becomes a new GUID string, so each such call yields a
                // different name.
                fileName = System.Guid.NewGuid().ToString();
            }
            else
            {
                // trim whitespace and trailing starting double-quote
                fileName = fileName.Trim();
                // Every double quote is removed, not only the leading and trailing ones.
                fileName = fileName.Replace("\"", string.Empty);
            }

            // A null s2 or s3 is skipped; a null s1 appends nothing but still leaves the leading
            // '_'. Example: (" \"a.txt\" ", "u1", "m2") gives u1_m2_a.txt.
            StringBuilder b = new StringBuilder().Append(s1).Append("_");
            if (s2 != null)
            {
                b.Append(s2).Append("_");
            }
            if (s3 != null)
            {
                b.Append(s3).Append("_");
            }
            return b.Append(fileName).ToString();
        }

        //////////////////////////////////////////////////////////////////////////
        // async results

        private delegate int AsyncReturnInt();
        private delegate long AsyncReturnInt64();
        private delegate void AsyncReturnVoid();
    }
}
