/*
 * Sends HTTP requests wrapped in WebRequestContainer objects and hands their results back as
 * callbacks, over one of three paths that Add picks: a caller-supplied processor installed by
 * InitializeUnityWebRequestProcessor, HttpClient through ProcessRequestUsingHttpClient when Awake
 * was given useHttpClient, or HttpWebRequest driven from a worker thread. On the worker path, Add
 * puts the request in _listWebRequest under _webRequestLock and sets an event. The worker passes
 * lists to ProcessWebRequest, which moves each request from IDLE to SENT or READ_ASYNC and finally
 * to ERROR or RECEIVED, then removes and disposes it. QueueRequestSuccess and QueueRequestError
 * set that final state and queue the request's callback, and Update later runs queued callbacks
 * after swapping queues under _resultActionLock; in HttpClient mode the callback runs at once
 * instead. Static helpers build URIs, query strings and multipart bodies, and Awake has to run
 * before Add because it sets the mode and starts the worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using albeBex.MeetingNetworking;
using albeBex.MeetingNetworking.Models;

namespace albeBex.Net.Http
{
    /// <summary>
    /// One instance owns both request lists, both result queues, the worker threads and the shared
    /// HttpClient, so two instances keep separate queues but share the process-wide
    /// ServicePointManager settings made in SetupCertificates.
    /// </summary>
    public class albeBexWebRequest
    {
        public static readonly string kLogTag = "albeBexWebRequest";

        /// <summary>
        /// Five method names in a fixed order, so an index picks a name by position.
        /// </summary>
        public static readonly string[] HttpMethodString = new string[] {
            "POST",
            "GET",
            "GET_ASYNC",
            "PUT",
            "DELETE"
        };

        /// <summary>
        /// Expiry window in seconds: HttpSend and ProcessRequestUsingHttpClient set _expiresUtc to
        /// send time plus this. ProcessWebRequest fails a request still SENT after that with 504.
        /// It is longer than the 40-second socket timeouts and is also handed to the external
        /// processor.
        /// </summary>
        public static readonly int HTTP_REQUEST_TIMEOUT = 120; //seconds

        /// <summary>
        /// Size of the receive buffer allocated for each GET_ASYNC download, and the largest chunk
        /// asked for in one BeginRead.
        /// </summary>
        public static readonly int RX_BUFFER_SIZE = 256 * 1024; //256K
        /// <summary>
        /// Chunk size used by both CopyStream overloads and by WriteAsyncCallback; each CopyStream
        /// call allocates a fresh buffer of this size.
        /// </summary>
        public static readonly int TX_BUFFER_SIZE = 1024 * 1024; //1M

        /// <summary>
        /// {0} is the boundary, {1} the field name and {2} the value. For boundary B, key "a" and
        /// value "1" it gives CRLF, "--B", CRLF, the Content-Disposition line, a blank line, then
        /// "1". The leading CRLF means every part, the first included, starts on a new line after
        /// the previous content.
        /// </summary>
        public static readonly string FormDataTemplate = "\r\n--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}";
        /// <summary>
        /// {0} is the boundary, {1} the field name (callers pass the file description), {2} the
        /// file name and {3} its content type. The text ends in a blank line, so the file bytes
        /// written next become the part body with nothing in between.
        /// </summary>
        public static readonly string FileHeaderTemplate = "\r\n--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n";

        //worker thread
        protected bool _quitWorkerThread = false;
        /// <summary>
        /// Kept so StopWorkerThreads can signal, join and clear the running thread.
        /// </summary>
        protected Thread _webRequestWorkItemThread;
        /// <summary>
        /// Incremented before each start and used to number the thread's name, so a thread
        /// restarted after an exception shows a higher number in the log.
        /// </summary>
        protected int _webRequestWorkItemThreadCount = 0;
        protected Thread _resultActionWorkItemThread;
        protected int _resultActionWorkItemThreadCount = 0;

        protected string _buildVersion = null;
        protected bool _useHttpClient = false;
        protected string _dataDirectory = null;

        public string DataDirectory
        {
            get
            {
                return _dataDirectory;
            }
        }

        //Overrides used to send and process unity web requests espcially for platform which don't support http client
        protected Action<WebRequestContainer> placeOnUnityWebRequestProcessorAction = null;

        //Http Client
        protected HttpClient httpClient = null;

        /// <summary>
        /// The finalizer runs OnDestroy on the finalizer thread, so an instance that is never
        /// explicitly destroyed still stops its worker and drops its queues when it is collected.
        /// </summary>
        ~albeBexWebRequest()
        {
            OnDestroy();
        }

        /// <summary>
        /// Serialises StopWorkerThreads and StartWorkerThreads, so a stop cannot interleave with a
        /// start made through those two methods.
        /// </summary>
        readonly object _threadLock = new object();

        /// <summary>
        /// Guards _listWebRequest and _workingWebRequest; it is passed to albeBexHttp.ProcessList
        /// together with both lists by ref.
        /// </summary>
        readonly object _webRequestLock = new object();

        //Use to queue requests.
        protected List<WebRequestContainer> _listWebRequest = new List<WebRequestContainer>();
        //Working list that gets swaped with _listWebRequest.
        protected List<WebRequestContainer> _workingWebRequest = new List<WebRequestContainer>();
        //Request event handle
        protected volatile ManualResetEvent _webRequestListenerEvent = new ManualResetEvent(false);

        /// <summary>
        /// Guards both result-action queues; Update takes it only briefly to swap them, and
        /// QueueActionForMainThread takes it to enqueue.
        /// </summary>
        readonly object _resultActionLock = new object();

        //Use to queue requests results in from the worker thread. A request can have zero or more actions to be processed on the main thread
        protected Queue<Action> _queueResultActions = new Queue<Action>();
        //Working queue that gets swaped with _queueResultActions.
        protected Queue<Action> _workingResultActions = new Queue<Action>();
        //Result action event handle
        protected volatile ManualResetEvent _resultActionListenerEvent = new ManualResetEvent(false);


        /// <summary>
        /// All setup happens in Awake, so an instance built here has no mode and no worker until
        /// Awake runs.
        /// </summary>
        public albeBexWebRequest()
        {

        }

        /// <summary>
        /// Threads are stopped before the lists are cleared, so no worker is walking a list while
        /// it is emptied. Clearing only drops references: queued requests get no callback from here
        /// and are not disposed.
        /// </summary>
        public void OnDestroy()
        {
            VsLogger.LogDebug(kLogTag, "OnDestroy() called");

            StopWorkerThreads();

            lock (_webRequestLock)
            {
                _listWebRequest.Clear();
                _workingWebRequest.Clear();
            }

            lock (_resultActionLock)
            {
                _queueResultActions.Clear();
                _workingResultActions.Clear();
            }

            VsLogger.LogDebug(kLogTag, "OnDestroy() exiting");
        }

        /// <summary>
        /// The build version becomes part of the User-Agent on the HttpWebRequest path.
        /// SetupCertificates changes ServicePointManager settings for the whole process. The worker
        /// thread is started only in HttpWebRequest mode, because in HttpClient mode Add never
        /// touches the lists.
        /// </summary>
        public void Awake(String buildVersion, bool useHttpClient)
        {
            VsLogger.LogDebug(kLogTag, "Awake() called");

            _buildVersion = buildVersion;
            _useHttpClient = useHttpClient;

            SetupCertificates();
            if (!_useHttpClient)
            {
                StartWorkerThreads();
            }
        }

        /// <summary>
        /// Once this runs, Add hands every request to the supplied action, ahead of both built-in
        /// paths. The out values give that processor this class's own result queueing, timeout,
        /// boundary, form-data and stream-copy helpers, so its results come back through
        /// QueueRequestSuccess and QueueRequestError like any other.
        /// </summary>
        public void InitializeUnityWebRequestProcessor(
            Action<WebRequestContainer> placeOnUnityWebRequestProcessorAction,
            out Action<WebRequestContainer> queueRequestSuccessAction,
            out Action<WebRequestContainer, string, int> queueRequestErrorAction,
            out int webRequestTimeoutSeconds,
            out Func<string> createFormDataBoundaryAction,
            out Func<IDictionary<string, string>, string, byte[]> multipartFormDataGetBytesAction,
            out string fileHeaderTemplate,
            out Action<Stream, Stream> copyStreamAction)
        {
            this.placeOnUnityWebRequestProcessorAction = placeOnUnityWebRequestProcessorAction;
            queueRequestSuccessAction = QueueRequestSuccess;
            queueRequestErrorAction = QueueRequestError;
            webRequestTimeoutSeconds = HTTP_REQUEST_TIMEOUT;
            createFormDataBoundaryAction = CreateFormDataBoundary;
            multipartFormDataGetBytesAction = MultipartFormDataGetBytes;
            fileHeaderTemplate = FileHeaderTemplate;
            copyStreamAction = CopyStream;
        }

        //Process any pending result actions on the main thread. Because actions were added to the queue by the worker
        // thread, by checking against zero first there is no need for a thread lock.
        public void Update()
        {
            if (_queueResultActions.Count > 0)
            {
                // TryEnter keeps the calling thread from ever blocking on a worker that holds the
                // lock; if the lock is busy, the pending actions just wait for the next Update.
                if (Monitor.TryEnter(_resultActionLock))
                {
                    int count = 0;

                    try
                    {
                        // After the swap, workers enqueue into the emptied queue while this thread
                        // drains the one it just took, outside the lock.
                        if ((count = _queueResultActions.Count) > 0)
                        {
                            Queue<Action> queueTemp = _workingResultActions;
                            _workingResultActions = _queueResultActions;
                            _queueResultActions = queueTemp;
                        }
                    }
                    finally
                    {
                        Monitor.Exit(_resultActionLock);
                    }

                    // Only the count taken under the lock is dequeued. Actions run in enqueue
                    // order, and an exception from one leaves Update, with the later actions still
                    // in the working queue.
                    while (count-- > 0)
                    {
                        _workingResultActions.Dequeue().Invoke();
                    }
                }
            }
        }

        public static String HttpUri(String server, String requestUri = null)
        {
            var httpuri = (new StringBuilder());
            httpuri.Append(server);

            if (requestUri != null)
            {
                if (!requestUri.StartsWith("/"))
                    httpuri.Append("/");

                httpuri.Append(requestUri);
            }

            return httpuri.ToString();
        }

        /// <summary>
        /// ServicePointManager values are process-wide. Ten is the default connection limit per
        /// endpoint, and turning off Expect100Continue sends POST bodies without waiting for a 100
        /// Continue reply.
        /// </summary>
        protected static void SetupCertificates()
        {
            ServicePointManager.DefaultConnectionLimit = 10;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
        }


        /// <summary>
        /// Despite its name, the callback returns true only when there are no SSL policy errors, so
        /// any certificate that fails the standard checks is rejected, just as with no callback.
        /// </summary>
        protected static bool AcceptAllCertifications(object sender, X509Certificate x509Certificate, X509Chain x509Chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// A ManualResetEvent stays set until something resets it, so a signal sent before the
        /// worker waits is not lost.
        /// </summary>
        protected void SignalEventToWebRequestListener()
        {
            _webRequestListenerEvent.Set();
        }

        protected void SignalEventToResultActionListener()
        {
            _resultActionListenerEvent.Set();
        }

        /// <summary>
        /// A null request is ignored. The external processor wins over HttpClient mode, which wins
        /// over the worker queue. Inserting at index 0 while ProcessWebRequest walks from the last
        /// index down means that, in a list built this way, older requests are handled before newer
        /// ones.
        /// </summary>
        public void Add(WebRequestContainer req)
        {
            if (req != null)
            {
                if (placeOnUnityWebRequestProcessorAction != null)
                {
                    placeOnUnityWebRequestProcessorAction(req);
                }
                else if (_useHttpClient)
                {
                    // The returned Task is not awaited. The call runs on this thread up to its
                    // first await, then Add returns, and the rest continues on whichever thread
                    // resumes the await, which is also where the callback runs in this mode.
                    ProcessRequestUsingHttpClient(req);
                }
                else
                {
                    lock (_webRequestLock)
                    {
                        _listWebRequest.Insert(0, req);
                    }
                    // Setting the event wakes the worker waiting on it; the insert is done first,
                    // under the lock, so the worker finds the request when it looks.
                    SignalEventToWebRequestListener();
                }
            }
        }

        /// <summary>
        /// Starts only the web request thread; queued result actions are drained by Update on the
        /// caller's thread.
        /// </summary>
        public void StartWorkerThreads()
        {
            VsLogger.LogDebug(kLogTag, "StartWorkerThreads() called");

            lock (_threadLock)
            {
                StartWebRequestWorkItemThread();
            }
        }

        /// <summary>
        /// The quit flag blocks a restart from a worker's catch block while StopWorkerThreads is
        /// running.
        /// </summary>
        protected void StartWebRequestWorkItemThread()
        {
            if (!_quitWorkerThread)
            {
                _webRequestWorkItemThreadCount++;
                _webRequestWorkItemThread = new Thread(() => WebRequestWorkItem(_webRequestWorkItemThreadCount));
                _webRequestWorkItemThread.Start();
            }
        }

        protected void StartResultActionItemThread()
        {
            if (!_quitWorkerThread)
            {
                _resultActionWorkItemThreadCount++;
                _resultActionWorkItemThread = new Thread(() => ResultActionWorkItem(_resultActionWorkItemThreadCount));
                _resultActionWorkItemThread.Start();
            }
        }

        /// <summary>
        /// The quit flag is set and the event signalled so a waiting worker wakes and sees it. A
        /// thread that does not finish within 5 seconds is aborted and then joined without a limit.
        /// The flag is cleared at the end, under the same lock, so later starts are allowed again.
        /// </summary>
        public void StopWorkerThreads()
        {
            VsLogger.LogDebug(kLogTag, "StopWorkerThreads() called");

            lock (_threadLock)
            {
                _quitWorkerThread = true;

                if (_webRequestWorkItemThread != null)
                {
                    if (_webRequestWorkItemThread.IsAlive)
                    {
                        SignalEventToWebRequestListener();

                        if (!_webRequestWorkItemThread.Join(5000))
                        {
                            _webRequestWorkItemThread.Abort();
                            _webRequestWorkItemThread.Join();
                        }
                    }
                    _webRequestWorkItemThread = null;
                }

                if (_resultActionWorkItemThread != null)
                {
                    if (_resultActionWorkItemThread.IsAlive)
                    {
                        SignalEventToResultActionListener();

                        if (!_resultActionWorkItemThread.Join(5000))
                        {
                            _resultActionWorkItemThread.Abort();
                            _resultActionWorkItemThread.Join();
                        }
                    }
                    _resultActionWorkItemThread = null;
                }

                _quitWorkerThread = false;
            }

            VsLogger.LogDebug(kLogTag, "StopWorkerThreads() exiting");
        }

        /// <summary>
        /// state is the thread number, used for the thread name. The lists and quit flag go by ref
        /// to albeBexHttp.ProcessList, together with the event and lock, and its callback passes a
        /// list to ProcessWebRequest.
        /// </summary>
        protected void WebRequestWorkItem(object state)
        {
            String threadName = String.Format("WebRequestWorkItem({0})", (int)state);
            VsLogger.LogDebug(kLogTag, String.Format("{0} called", threadName));

            using (var vsThread = new VsThreadInstance(threadName, "Web request work item thread"))
            {
                try
                {
                    albeBexHttp.ProcessList(state as String, ref _quitWorkerThread, _webRequestListenerEvent, _webRequestLock, ref _listWebRequest, ref _workingWebRequest, (list) =>
                    {
                        ProcessWebRequest(list);
                    });
                }
                catch (Exception e)
                {
                    VsLogger.LogDebug(kLogTag, String.Format("{0} Exception: {1}", threadName, e.ToString()));

                    //don't just keep keep popping an exception
                    Thread.Sleep(3000);

                    // The replacement thread gets the next number and starts only if no stop is in
                    // progress; this thread then logs and exits.
                    StartWebRequestWorkItemThread();
                }

                VsLogger.LogDebug(kLogTag, String.Format("{0} exiting", threadName));
            }
        }

        /// <summary>
        /// Built like WebRequestWorkItem but over the result-action queues, passing them and their
        /// lock and event to albeBexHttp.ProcessQueue.
        /// </summary>
        protected void ResultActionWorkItem(object state)
        {
            String threadName = String.Format("ResultActionWorkItem({0})", (int)state);
            VsLogger.LogDebug(kLogTag, String.Format("{0} called", threadName));

            using (var vsThread = new VsThreadInstance(threadName, "Web request result action work item thread"))
            {
                // The count is read once, so actions queued while this runs wait for the next
                // call. Each action has its own try, so one failing callback is logged and the
                // rest still run, unlike in Update.
                Action<Queue<Action>> processQueueAction = (queue) =>
                {
                    int count = queue.Count;
                    while (count-- > 0)
                    {
                        try
                        {
                            queue.Dequeue().Invoke();
                        }
                        catch (Exception e)
                        {
                            VsLogger.LogDebug(kLogTag, String.Format("{0} Exception: {1}", threadName, e.ToString()));
                        }
                    }
                };

                try
                {
                    albeBexHttp.ProcessQueue(state as String, ref _quitWorkerThread, _resultActionListenerEvent, _resultActionLock, ref _queueResultActions, ref _workingResultActions, processQueueAction);
                }
                catch (Exception e)
                {
                    VsLogger.LogDebug(kLogTag, String.Format("{0} Exception: {1}", threadName, e.ToString()));

                    //don't just keep keep popping an exception
                    Thread.Sleep(3000);

                    StartResultActionItemThread();
                }

                VsLogger.LogDebug(kLogTag, String.Format("{0} exiting", threadName));
            }
        }

        /// <summary>
        /// Walks the list from the end, so RemoveAt(i) never shifts an entry not yet visited. curr
        /// tracks the request being handled, so the catch block can drop just that one.
        /// </summary>
        protected void ProcessWebRequest(List<WebRequestContainer> list)
        {
            WebRequestContainer req;
            WebRequestContainer curr = null;

            int count = list.Count;

            try
            {
                for (int i = count - 1; i >= 0; i--)
                {
                    req = list[i];

                    // _loop counts how many passes have seen this request.
                    req._loop++;

                    curr = req;

                    // Expiry is checked only for SENT. A request sent at time T is failed with 504
                    // once T + 120 s has passed, and continue leaves it in the list until the next
                    // pass removes it as ERROR.
                    if (req._httpState == HttpRequestState.SENT && req.IsExpired())
                    {
                        QueueRequestError(req, "gateway timeout", (int)HttpStatusCode.GatewayTimeout);
                        continue;
                    }

                    switch (req._httpState)
                    {
                        // HttpSend can leave the request SENT, READ_ASYNC or ERROR.
                        case HttpRequestState.IDLE:
                            {
                                HttpSend(req);
                            }
                            break;
                        // The response, or its body, is read on the pass after the send.
                        case HttpRequestState.SENT:
                            {
                                ProcessHttpResponse(req);
                            }
                            break;
                        // READ_ASYNC has no case, so a download in progress stays in the list
                        // untouched until its callbacks set RECEIVED or ERROR. Finished requests
                        // are removed and disposed here, and curr is cleared so the catch block
                        // will not dispose this one a second time.
                        case HttpRequestState.ERROR:
                        case HttpRequestState.RECEIVED:
                            {
                                list.RemoveAt(i);
                                curr = null;
                                req.Dispose();
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // An exception ends the rest of this pass. The request that threw is removed and
                // disposed without a callback from here, and requests not yet visited wait for the
                // next call.
                String uri = String.Empty;

                if (curr != null)
                {
                    list.Remove(curr);
                    uri = curr._fullUrl;
                    curr.Dispose();
                }
                VsLogger.LogDebug(kLogTag, String.Format("ProcessWebRequest({0}) Exception: {1}", uri, e.ToString()));
            }
        }

        /// <summary>
        /// A new HttpWebRequest is created on every send. A bearer request with no valid token is
        /// failed with 401 before any network work. Otherwise the state and expiry are set before
        /// the body or response is handled, so a later QueueRequestError there still overrides
        /// SENT.
        /// </summary>
        protected void HttpSend(WebRequestContainer req)
        {
            var webreq = req._webRequest = (HttpWebRequest)WebRequest.Create(req._fullUrl);

            if (req._authType == HttpAuthType.BEARER)
            {
                if (!OauthToken.Instance.HasValidAccessToken())
                {
                    req.LogDebug(kLogTag, "HttpSend", "did not send: unauthorized");
                    QueueRequestError(req, "unauthorized", (int)HttpStatusCode.Unauthorized);
                    return;
                }
                webreq.Headers.Add(OauthToken.Instance.BuildAuthorizationHeader());
            }

            // A null build version gives "Version: " with nothing after it.
            webreq.UserAgent = "Version: " + _buildVersion;
            // Timeout covers GetResponse and GetRequestStream, and ReadWriteTimeout covers each
            // stream read or write. Both are 40 s, well inside the 120-second expiry.
            webreq.Timeout = 40000;//40 seconds
            webreq.ReadWriteTimeout = 40000;//40 seconds
            // With buffering off, the body goes straight to the socket, so ContentLength must be
            // set before GetRequestStream; HttpPost and both WriteMultipartFormData overloads do
            // that.
            webreq.AllowWriteStreamBuffering = false;
            // With no proxy, requests go directly to the host, whatever the system proxy settings.
            webreq.Proxy = null; //optimization on iOS

            req._httpState = HttpRequestState.SENT;
            req._requestTimeUtc = DateTime.UtcNow;
            req._expiresUtc = req._requestTimeUtc.AddSeconds(HTTP_REQUEST_TIMEOUT);

            switch (req._method)
            {
                case HttpMethod.POST:
                    {
                        webreq.Method = "POST";

                        switch (req._contextType)
                        {
                            case HttpContextType.APP_JSON:
                                // The JSON text is encoded as UTF-8 into _payload, and HttpPost
                                // sends it with a length equal to its byte count.
                                req._payload = Encoding.UTF8.GetBytes(req._apiRequest.ToJson());
                                webreq.ContentType = "application/json";
                                HttpPost(req);
                                break;
                            case HttpContextType.APP_X_WWW_FORM_URLENCODED:
                                req._payload = Encoding.UTF8.GetBytes(req._apiRequest.ToFormUrlEncoded());
                                webreq.ContentType = "application/x-www-form-urlencoded";
                                HttpPost(req);
                                break;
                            // Multipart builds its own body and Content-Type, including the
                            // boundary, in WriteMultipartFormData.
                            case HttpContextType.MULTIPART_FORM_DATA:
                                HttpPostMultiPartFormData(req);
                                break;
                        }
                        break;
                    }
                // Method is left unset, so HttpWebRequest sends its default GET. Progress fields
                // are reset, and READ_ASYNC keeps ProcessWebRequest from expiring or re-sending
                // the request while the async reads run.
                case HttpMethod.GET_ASYNC:
                    {
                        req._payload = new Byte[RX_BUFFER_SIZE];
                        req._bytesRead = 0;
                        req._precentageComplete = 0;
                        req._downloadRateKBPerSecond = 0;
                        req._httpState = HttpRequestState.READ_ASYNC;

                        try
                        {
                            // A write stream supplied by the caller is used as is. Otherwise an
                            // old file at the download path is deleted and a new one created, and
                            // _closeWriteStream records that this class opened it.
                            if ((req._writeStream == null) && !String.IsNullOrEmpty(req._downloadFilePath))
                            {
                                if (File.Exists(req._downloadFilePath))
                                {
                                    File.Delete(req._downloadFilePath);
                                }
                                req._writeStream = File.Open(req._downloadFilePath, FileMode.CreateNew);

                                req._closeWriteStream = true;
                            }

                            if (req._writeStream != null)
                            {
                                // Returns at once; HttpGetAsyncCallback finishes the response on a
                                // thread-pool thread, with the request itself as the async state.
                                webreq.BeginGetResponse(new AsyncCallback(HttpGetAsyncCallback), req);
                            }
                            else
                            {
                                req.LogDebug(kLogTag, "HttpSend", "did not get async: no write stream available");
                                // With neither a stream nor a path there is nowhere to write, so
                                // the request fails with NoWritePermission.
                                QueueRequestError(req, "no write stream available", albeBex.Error.NoWritePermission);
                            }
                        }
                        catch (Exception e)
                        {
                            // Any exception in this block, whether from deleting or opening the
                            // file or from BeginGetResponse, is reported as CannotCreateDirectory.
                            req.LogDebug(kLogTag, "HttpSend", String.Format("cannot create directory exception: {0}", e.ToString()));
                            QueueRequestError(req, "cannot create directory", albeBex.Error.CannotCreateDirectory);
                        }
                        break;
                    }
                case HttpMethod.GET:
                    {
                        webreq.Method = "GET";
                        // GET and DELETE fetch the response synchronously here;
                        // ProcessHttpResponse reads the body on the next pass.
                        HttpGetResponse(req);
                        break;
                    }
                case HttpMethod.DELETE:
                    {
                        webreq.Method = "DELETE";
                        HttpGetResponse(req);
                        break;
                    }
                // Any other method value fails with HttpMethodNotSupported and sends nothing.
                default:
                    {
                        req.LogDebug(kLogTag, "HttpSend", String.Format("http method not supported: {0}", req._method.ToString()));
                        QueueRequestError(req, "http method not supported: " + req._method.ToString(), albeBex.Error.HttpMethodNotSupported);
                        break;
                    }
            }
        }

        /// <summary>
        /// Blocks for up to Timeout. On success the response is stored and the state stays SENT, so
        /// the next pass of ProcessWebRequest reads the body.
        /// </summary>
        protected void HttpGetResponse(WebRequestContainer req)
        {
            try
            {
                if (albeBexHttp.kLogEveryWebRequest)
                {
                    switch (req._method)
                    {
                        case HttpMethod.GET:
                            {
                                req.LogDebug(kLogTag, "HttpGet", "getting");
                                break;
                            }
                        case HttpMethod.DELETE:
                            {
                                req.LogDebug(kLogTag, "HttpDelete", "deleting");
                                break;
                            }
                        default:
                            {
                                VsLogger.LogWarning(kLogTag, String.Format("HttpGetResponse had unexpected method: {0}.", req._method));
                                break;
                            }
                    }
                }
                req._webResponse = (HttpWebResponse)req._webRequest.GetResponse();
            }
            catch (WebException e)
            {
                // ProtocolError means the server answered with an error status. That response is
                // kept on the request, and no message or code is passed.
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    req._webResponse = (HttpWebResponse)e.Response;
                    QueueRequestError(req);
                }
                else
                {
                    // For transport failures the WebExceptionStatus value is used as the error
                    // number, so a timeout reports the Timeout enum value, not an HTTP code.
                    QueueRequestError(req, e.Message, (int)e.Status);
                }
            }
            catch (Exception e)
            {
                QueueRequestError(req, e.Message, albeBex.Error.UnhandledException);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. A ContentLength of 0 is reported as success with
        /// file_length 0 and no body is read. With -1, when the server sends no length, the body
        /// is read until the stream ends.
        /// </summary>
        protected void HttpGetAsyncCallback(IAsyncResult asynchronousResult)
        {
            WebRequestContainer req = (WebRequestContainer)asynchronousResult.AsyncState;
            HttpWebRequest webreq = req._webRequest;

            try
            {
                // EndGetResponse throws a WebException for HTTP error statuses as well, which
                // lands in the ProtocolError branch below.
                req._webResponse = (HttpWebResponse)webreq.EndGetResponse(asynchronousResult);
                req._readStream = req._webResponse.GetResponseStream();
                req._contentLength = req._webResponse.ContentLength;

                if (req._contentLength != 0)
                {
                    // Starts the read chain with up to RX_BUFFER_SIZE bytes; ReadAsyncCallback
                    // writes each chunk and asks for the next.
                    req._readStream.BeginRead(req._payload, 0, RX_BUFFER_SIZE, new AsyncCallback(ReadAsyncCallback), req);
                }
                else
                {
                    req._apiResult = new DownloadFileResult { ok = true, file_path = req._downloadFilePath, file_length = 0, rate_kbper_second = 0.0d };
                    QueueRequestSuccess(req);
                }
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    req._webResponse = (HttpWebResponse)e.Response;
                    QueueRequestError(req);
                }
                else
                {
                    QueueRequestError(req, e.Message, (int)e.Status);
                }
                // The error is queued first, then the partly written file is removed.
                req.DeleteDownloadFile();
            }
            catch (Exception e)
            {
                QueueRequestError(req, e.Message, albeBex.Error.UnhandledException);
                req.DeleteDownloadFile();
            }
        }

        /// <summary>
        /// Each call completes one read, writes that chunk to _writeStream, updates progress, and
        /// starts the next read, so the download is a chain of callbacks on pool threads. The
        /// buffer can be reused because the write finishes before the next BeginRead.
        /// </summary>
        protected void ReadAsyncCallback(IAsyncResult asynchronousResult)
        {
            WebRequestContainer req = (WebRequestContainer)asynchronousResult.AsyncState;

            try
            {


                int count = req._readStream.EndRead(asynchronousResult);

                if (count > 0)
                {
                    req._writeStream.Write(req._payload, 0, count);

                    req._bytesRead += count;
                    // Percent of the declared length: 1024 of 4096 bytes gives 25.0.
                    req._precentageComplete = ((double)req._bytesRead / (double)req._contentLength) * 100.0;
                    // KB per second since the request was sent: 524288 bytes after 2000 ms gives
                    // 524288000 / 2048000 = 256.
                    req._downloadRateKBPerSecond = (req._bytesRead * 1000.0f) / ((DateTime.UtcNow - req._requestTimeUtc).TotalMilliseconds * 1024.0);
                }

                // Done when a read returns 0, which is how a download with length -1 ends, or when
                // a known length has been reached. For a 300000-byte body with a 262144-byte
                // buffer, the second read brings the total to 300000 and completes it.
                if (count == 0 || ((req._contentLength > 0) && (req._bytesRead >= req._contentLength)))
                {
                    req._apiResult = new DownloadFileResult { ok = true, file_path = req._downloadFilePath, file_length = req._bytesRead, rate_kbper_second = req._downloadRateKBPerSecond };
                    // the file is closed before the caller hears that it is complete
                    req.Dispose();
                    QueueRequestSuccess(req);
                }
                else
                {
                    req._readStream.BeginRead(req._payload, 0, RX_BUFFER_SIZE, new AsyncCallback(ReadAsyncCallback), req);
                }
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    req._webResponse = (HttpWebResponse)e.Response;
                    QueueRequestError(req);
                }
                else
                {
                    QueueRequestError(req, e.Message, (int)e.Status);
                }
                req.DeleteDownloadFile();
            }
            catch (Exception e)
            {
                QueueRequestError(req, e.Message, albeBex.Error.UnhandledException);
                req.DeleteDownloadFile();
            }
        }

        protected void HttpPost(WebRequestContainer req)
        {
            // The write is wrapped in an action so HttpAction turns any exception into an error
            // result in one place.
            var action = new Action(() =>
            {
                // ContentLength comes from the payload's byte count. An empty payload sends length
                // 0 and never opens the request stream.
                req._webRequest.ContentLength = req._payload.Length;

                if (req._payload != null)
                {
                    int length;
                    if ((length = req._payload.Length) > 0)
                    {
                        // Disposing the request stream finishes the body; the response is read on
                        // a later pass because HttpSend has already set SENT.
                        using (var stream = req._webRequest.GetRequestStream())
                        {
                            stream.Write(req._payload, 0, length);
                            stream.Flush();
                        }
                    }
                }
            });
            HttpAction(action, req);
        }

        protected void HttpPostMultiPartFormData(WebRequestContainer req)
        {
            // Only an UploadFile model can be sent as multipart; anything else fails with
            // InvalidOrMissingInput before any network work.
            UploadFile model = req._apiRequest as UploadFile;

            if (model == null)
            {
                QueueRequestError(req, "missing input", albeBex.Error.InvalidOrMissingInput);
                return;
            }

            var action = new Action(() =>
            {
                WriteMultipartFormData(req, model);
            });
            HttpAction(action, req);
        }

        /// <summary>
        /// GetResponse blocks until headers arrive, and the body is then read to a string. Only a
        /// 200 with a non-empty body is deserialized; a 200 with an empty body, or another success
        /// status such as 201, gets a default success result with content length 0.
        /// </summary>
        protected void ProcessHttpResponse(WebRequestContainer req)
        {
            try
            {
                req._webResponse = (HttpWebResponse)req._webRequest.GetResponse();
                req._jsonResponse = ResponseToString(req._webResponse);

                if ((req._webResponse.StatusCode == HttpStatusCode.OK) && (!String.IsNullOrEmpty(req._jsonResponse)))
                {
                    req._deserializeResultJson();
                }
                else
                {
                    req._contentLength = 0;
                    req.CreateApiResultInstance(true);
                }

                if (albeBexHttp.kLogEveryWebRequest)
                {
                    req.LogDebug(kLogTag, "ProcessHttpResponse", "received OK");
                }

                QueueRequestSuccess(req);
            }
            catch (WebException e)
            {
                // Errors are logged here whether or not every-request logging is on.
                req.LogDebug(kLogTag, "ProcessHttpResponse", String.Format("received exception: {0}", e.ToString()));

                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    req._webResponse = (HttpWebResponse)e.Response;
                    QueueRequestError(req);
                }
                else
                {
                    QueueRequestError(req, e.Message, (int)e.Status);
                }
            }
            catch (Exception e)
            {
                req.LogDebug(kLogTag, "ProcessHttpResponse", String.Format("received exception: {0}", e.ToString()));
                QueueRequestError(req, e.Message, albeBex.Error.UnhandledException);
            }
        }

        /// <summary>
        /// Returns null when readNow is false or when there is no response. A failed read throws.
        /// The body is decoded with StreamReader's default UTF-8 detection.
        /// </summary>
        protected static string ResponseToString(WebResponse webResponse, bool readNow = true)
        {
            if (webResponse != null && readNow)
            {
                try
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        if (responseStream != null && readNow)
                        {
                            using (StreamReader reader = new StreamReader(responseStream))
                            {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
                catch (WebException e)
                {
                    // If reading the body throws a WebException, the body of the exception's own
                    // response is read instead. If that also fails, the first exception is thrown
                    // again to the caller.
                    try
                    {
                        using (Stream responseStream = e.Response.GetResponseStream())
                        {
                            if (responseStream != null && readNow)
                            {
                                using (StreamReader reader = new StreamReader(responseStream))
                                {
                                    return reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        throw e;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs one send step and turns any exception into an error result, so nothing from the
        /// send escapes to ProcessWebRequest.
        /// </summary>
        protected void HttpAction(Action action, WebRequestContainer req)
        {
            try
            {
                if (albeBexHttp.kLogEveryWebRequest)
                {
                    req.LogDebug(kLogTag, "HttpAction", "posting");
                }

                action();
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    req._webResponse = (HttpWebResponse)e.Response;
                    QueueRequestError(req);
                }
                else
                {
                    QueueRequestError(req, e.Message, (int)e.Status);
                }
            }
            catch (Exception e)
            {
                QueueRequestError(req, e.Message, albeBex.Error.UnhandledException);
            }
        }

        /// <summary>
        /// RECEIVED lets the next pass of ProcessWebRequest remove and dispose the request. The
        /// result has to be on the request already, since the callback reads it later. A request
        /// with no callback only changes state.
        /// </summary>
        protected void QueueRequestSuccess(WebRequestContainer req)
        {
            req._httpState = HttpRequestState.RECEIVED;

            if (req._callback != null)
            {
                EnqueueCallback(req);
            }
        }

        /// <summary>
        /// The error result is built only when a callback exists to read it; with no arguments,
        /// error is null and errno 0, and a kept server response is left on the request.
        /// </summary>
        protected void QueueRequestError(WebRequestContainer req, string error = null, int errno = 0)
        {
            req._httpState = HttpRequestState.ERROR;

            if (req._callback != null)
            {
                req.CreateApiResultInstance(false, error, errno);
                EnqueueCallback(req);
            }
        }

        protected void EnqueueCallback(WebRequestContainer req)
        {
            QueueActionForMainThread(req._callback);
        }

        /// <summary>
        /// In HttpClient mode the action runs at once on the current thread and any exception is
        /// printed to the console. Otherwise it is queued under the lock for Update; a null action
        /// is ignored.
        /// </summary>
        public void QueueActionForMainThread(Action action)
        {
            if (action != null)
            {
                if (_useHttpClient)
                {
                    try
                    {
                        //Call the action
                        action();
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e);
                    }
                }
                else
                {
                    lock (_resultActionLock)
                    {
                        _queueResultActions.Enqueue(action);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the whole request with a single HttpClient created on first use, with a 40-second
        /// timeout that applies to every later request. Every failure path here ends in
        /// QueueRequestError, and results go straight to the callback because of the mode check in
        /// QueueActionForMainThread.
        /// </summary>
        protected async Task ProcessRequestUsingHttpClient(WebRequestContainer req)
        {
            try
            {
                //Create an HttpClien if we need one
                if (httpClient == null)
                {
                    httpClient = new HttpClient();
                    httpClient.Timeout = TimeSpan.FromMilliseconds(40000);//40 seconds
                }

                //Create request message
                System.Net.Http.HttpRequestMessage requestMessage = new System.Net.Http.HttpRequestMessage();
                requestMessage.RequestUri = new Uri(req._fullUrl);

                // Same token check as HttpSend: with no valid token, the request fails with 401
                // and nothing is sent.
                if (req._authType == HttpAuthType.BEARER)
                {
                    if (!OauthToken.Instance.HasValidAccessToken())
                    {
                        req.LogDebug(kLogTag, "HttpSend", "did not send: unauthorized");
                        QueueRequestError(req, "unauthorized", (int)HttpStatusCode.Unauthorized);
                        return;
                    }
                    // The header value is whatever GetBearerToken returns; without validation it
                    // is added as is.
                    requestMessage.Headers.TryAddWithoutValidation(
                        "Authorization",
                        OauthToken.Instance.GetBearerToken());
                }

                // State and expiry are set as in HttpSend, before the body is built.
                req._httpState = HttpRequestState.SENT;
                req._requestTimeUtc = DateTime.UtcNow;
                req._expiresUtc = req._requestTimeUtc.AddSeconds(HTTP_REQUEST_TIMEOUT);

                switch (req._method)
                {
                    case HttpMethod.POST:
                        {
                            requestMessage.Method = System.Net.Http.HttpMethod.Post;

                            switch (req._contextType)
                            {
                                case HttpContextType.APP_JSON:
                                    requestMessage.Content = new StringContent(req._apiRequest.ToJson(), Encoding.UTF8, "application/json");
                                    break;
                                case HttpContextType.APP_X_WWW_FORM_URLENCODED:
                                    requestMessage.Content = new StringContent(req._apiRequest.ToFormUrlEncoded(), Encoding.UTF8, "application/x-www-form-urlencoded");
                                    break;
                                case HttpContextType.MULTIPART_FORM_DATA:
                                    // A request whose model is not an UploadFile gets null here;
                                    // the next use of model throws, and the outer catch reports
                                    // it.
                                    UploadFile model = req._apiRequest as UploadFile;

                                    string filename = null;
                                    string mimetype = null;
                                    string discription = null;

                                    String mimeBoundary = CreateFormDataBoundary();

                                    byte[] fileheaderbytes = null;
                                    FileInfo fileinfo = null;

                                    var formdataheadrbytes = MultipartFormDataGetBytes(model.file_data, mimeBoundary);

                                    // ok stays false when the stream is missing or the file does
                                    // not exist; then no content is set and the POST goes out with
                                    // no body.
                                    bool ok = false;

                                    if (model.upload_from_stream)
                                    {
                                        if (model.read_stream != null)
                                        {
                                            filename = model.filename;
                                            mimetype = model.file_mime_type;
                                            discription = model.file_discription;
                                            ok = true;
                                        }
                                    }
                                    else
                                    {
                                        if (!String.IsNullOrEmpty(model.file_pathname))
                                        {
                                            fileinfo = new FileInfo(model.file_pathname);

                                            if (fileinfo.Exists)
                                            {
                                                filename = model.filename ?? fileinfo.Name;
                                                mimetype = model.file_mime_type;
                                                discription = model.file_discription;
                                                ok = true;
                                            }
                                        }
                                    }
                                    if (ok)
                                    {
                                        // The file part header needs all three values non-empty, a
                                        // stricter test than the non-null check in
                                        // WriteMultipartFormData.
                                        if (!String.IsNullOrEmpty(filename) && !String.IsNullOrEmpty(mimetype) && !String.IsNullOrEmpty(discription))
                                        {
                                            fileheaderbytes = Encoding.UTF8.GetBytes(String.Format(FileHeaderTemplate, mimeBoundary, discription, filename, mimetype));
                                        }

                                        var footerbytes = Encoding.UTF8.GetBytes("\r\n--" + mimeBoundary + "--");

                                        // The whole body, file included, is built in memory and
                                        // copied into one array, so the upload size is limited by
                                        // memory.
                                        using (MemoryStream test = new MemoryStream())
                                        {
                                            try
                                            {
                                                test.Write(formdataheadrbytes, 0, formdataheadrbytes.Length);

                                                if (fileheaderbytes != null)
                                                {
                                                    test.Write(fileheaderbytes, 0, fileheaderbytes.Length);
                                                }
                                                if (fileinfo != null)
                                                {
                                                    using (var file = System.IO.File.OpenRead(fileinfo.FullName))
                                                    {
                                                        CopyStream(file, test);
                                                    }
                                                }
                                                else
                                                {
                                                    CopyStream(model.read_stream, test);
                                                }
                                                test.Write(footerbytes, 0, footerbytes.Length);

                                                var arr = test.ToArray();

                                                requestMessage.Content = new System.Net.Http.ByteArrayContent(arr);
                                                // The content header is set by hand so it carries
                                                // the boundary used inside the body.
                                                requestMessage.Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=" + mimeBoundary);
                                            }
                                            catch (Exception e)
                                            {
                                                // If building the body throws, the error is only
                                                // logged and the request is still sent without
                                                // content.
                                                VsLogger.LogErrorException(kLogTag, "Error getting multipart form data", e);
                                            }

                                        }
                                    }

                                    break;
                            }
                        }
                        break;
                    // Both kinds of GET send a plain GET; they differ only in how the response is
                    // handled below.
                    case HttpMethod.GET:
                    case HttpMethod.GET_ASYNC:
                        {
                            requestMessage.Method = System.Net.Http.HttpMethod.Get;
                        }
                        break;
                    case HttpMethod.DELETE:
                        {
                            requestMessage.Method = System.Net.Http.HttpMethod.Delete;
                        }
                        break;
                    default:
                        {
                            QueueRequestError(req, "http method not supported: " + req._method.ToString(), albeBex.Error.HttpMethodNotSupported);
                            return;
                        }
                }

                //Send request
                var response = await httpClient.SendAsync(requestMessage);

                // A non-success status is reported with its response body, or the reason phrase if
                // that is empty, and the numeric status code as errno.
                if (response.IsSuccessStatusCode)
                {
                    switch (req._method)
                    {
                        case HttpMethod.POST:
                        case HttpMethod.GET:
                        case HttpMethod.DELETE:
                            {
                                // Any success status with a non-empty body is deserialized, unlike
                                // ProcessHttpResponse, which needs exactly 200.
                                req._jsonResponse = await response.Content.ReadAsStringAsync();

                                if (!String.IsNullOrEmpty(req._jsonResponse))
                                {
                                    req._deserializeResultJson();
                                }
                                else
                                {
                                    req._contentLength = 0;
                                    req.CreateApiResultInstance(true);
                                }
                                break;
                            }
                        case HttpMethod.GET_ASYNC:
                            {
                                // The whole download is buffered in memory and then written in
                                // one call, with no progress updates, to the caller's stream or,
                                // as in HttpSend, to a file opened here at the download path.
                                var bytes = await response.Content.ReadAsByteArrayAsync();
                                // FileMode.Create overwrites an existing file, where HttpSend
                                // deletes it first and uses CreateNew. With neither a stream nor a
                                // path, the Write below throws and the outer catch reports the
                                // error.
                                if ((req._writeStream == null) && !String.IsNullOrEmpty(req._downloadFilePath))
                                {
                                    req._writeStream = File.Open(req._downloadFilePath, FileMode.Create);
                                    req._closeWriteStream = true;
                                }
                                req._writeStream.Write(bytes, 0, bytes.Length);
                                // Same KB-per-second formula as ReadAsyncCallback, here over the
                                // whole transfer at once.
                                req._downloadRateKBPerSecond = (bytes.Length * 1000.0f) / ((DateTime.UtcNow - req._requestTimeUtc).TotalMilliseconds * 1024.0);
                                req._apiResult = new DownloadFileResult { ok = true, file_path = req._downloadFilePath, file_length = bytes.Length, rate_kbper_second = req._downloadRateKBPerSecond };
                                // the file is closed before the caller hears that it is complete
                                req.Dispose();
                                break;
                            }
                        default:
                            {
                                // Other method values get an error with no message.
                                QueueRequestError(req);
                                return;
                            }
                    }
                    QueueRequestSuccess(req);
                }
                else
                {
                    String json = await response.Content?.ReadAsStringAsync();

                    if (String.IsNullOrEmpty(json))
                    {
                        json = response.ReasonPhrase;
                    }
                    QueueRequestError(req, json, (int)response.StatusCode);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                QueueRequestError(req, e.ToString());
            }
        }

        /// <summary>
        /// Reads from the input's current position until Read returns 0 and flushes after every
        /// chunk; neither stream is closed or rewound.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            var buffer = new Byte[TX_BUFFER_SIZE];
            int read;

            while ((read = input.Read(buffer, 0, TX_BUFFER_SIZE)) > 0)
            {
                output.Write(buffer, 0, read);
                output.Flush();
            }
        }

        /// <summary>
        /// Stops after copyLength bytes or at the end of the input, whichever comes first. For
        /// 2621440 bytes it reads 1048576, 1048576 and then 524288.
        /// </summary>
        public static void CopyStream(Stream input, Stream output, long copyLength)
        {
            var buffer = new Byte[TX_BUFFER_SIZE];

            while (copyLength > 0)
            {
                int count;
                // The cast to int happens only when the remainder is at most TX_BUFFER_SIZE, so it
                // always fits.
                int bytesToRead = (copyLength > TX_BUFFER_SIZE) ? TX_BUFFER_SIZE : (int)copyLength;

                if ((count = input.Read(buffer, 0, bytesToRead)) > 0)
                {
                    output.Write(buffer, 0, count);
                    output.Flush();
                    copyLength -= count;
                    continue;
                }
                break;
            }
        }

        //This is going to write the bytes after the file. Better than reading whole stream into memory!
        //   Could throw if no stream length, if data length doesn't match, or slow to upload.
        protected static void WriteAsyncCallback(IAsyncResult asynchronousResult)
        {
            // Each finished write starts the next BeginWrite with up to TX_BUFFER_SIZE bytes from
            // _readStream, taken off _writeLength. When the length reaches zero or the input ends,
            // _lastWriteData is written synchronously and the chain stops. Exceptions are
            // swallowed, and the request state is not changed here.
            WebRequestContainer req = (WebRequestContainer)asynchronousResult.AsyncState;
            Stream stream = req._writeStream;
            int writelength = (int)req._writeLength;

            try
            {
                stream.EndWrite(asynchronousResult);
                stream.Flush();

                if (writelength > 0)
                {
                    int bytesToRead = (writelength > TX_BUFFER_SIZE) ? TX_BUFFER_SIZE : writelength;

                    int count;
                    if ((count = req._readStream.Read(req._payload, 0, bytesToRead)) > 0)
                    {
                        req._writeLength -= count;
                        stream.BeginWrite(req._payload, 0, count, new AsyncCallback(WriteAsyncCallback), req);
                        return;
                    }
                }
                if (req._lastWriteData != null)
                {
                    stream.Write(req._lastWriteData, 0, req._lastWriteData.Length);
                    stream.Flush();
                }
            }
            catch (Exception)
            {
                //it may throw on create or a exception in the middle of the writing
            }
        }

        public static String CreateFormDataBoundary()
        {
            // Hex of the local clock's ticks, so ticks 255 give "--albeBex_boundary_ff". Two
            // boundaries made within one tick are the same.
            return "--albeBex_boundary_" + DateTime.Now.Ticks.ToString("x");
        }

        /// <summary>
        /// One part per entry, in the dictionary's enumeration order, with keys and values inserted
        /// as is. An empty dictionary gives zero bytes, and the result is encoded as UTF-8.
        /// </summary>
        public static byte[] MultipartFormDataGetBytes(IDictionary<string, string> dictionary, string mimeBoundary)
        {
            StringBuilder sb = new StringBuilder();

            foreach (KeyValuePair<string, string> item in dictionary)
            {
                sb.Append(String.Format(FormDataTemplate, mimeBoundary, item.Key, item.Value));
            }
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// The total length is added up before anything is written, because buffering is off and
        /// ContentLength must be right before GetRequestStream. For example, 120 bytes of fields, a
        /// 150-byte file header, a 1000-byte file and a 40-byte footer (6 bytes plus a 34-character
        /// boundary) give 1310.
        /// </summary>
        public static void WriteMultipartFormData(WebRequestContainer req, IDictionary<string, string> dictionary, FileInfo fileInfo = null, string fileMimeType = null, string fileDiscription = null)
        {
            var webreq = req._webRequest;

            long totallength = 0;
            String mimeBoundary = CreateFormDataBoundary();
            byte[] fileheaderbytes = null;
            byte[] formdataheadrbytes = MultipartFormDataGetBytes(dictionary, mimeBoundary);

            totallength += formdataheadrbytes.Length;

            if ((fileInfo != null) && (fileMimeType != null) && (fileDiscription != null))
            {
                fileheaderbytes = Encoding.UTF8.GetBytes(String.Format(FileHeaderTemplate, mimeBoundary, fileDiscription, fileInfo.Name, fileMimeType));
                totallength += fileheaderbytes.Length + fileInfo.Length;
            }

            // The closing delimiter is the boundary with "--" on both sides; it ends the body.
            var footerbytes = Encoding.UTF8.GetBytes("\r\n--" + mimeBoundary + "--");

            totallength += footerbytes.Length;

            webreq.ContentType = "multipart/form-data; boundary=" + mimeBoundary;
            webreq.ContentLength = totallength;

            // Parts are written in the order their lengths were added, and the using block closes
            // the stream, which completes the body.
            using (var requestStream = webreq.GetRequestStream())
            {
                requestStream.Write(formdataheadrbytes, 0, formdataheadrbytes.Length);
                requestStream.Flush();

                if (fileInfo != null)
                {
                    requestStream.Write(fileheaderbytes, 0, fileheaderbytes.Length);
                    requestStream.Flush();

                    using (var file = System.IO.File.OpenRead(fileInfo.FullName))
                    {
                        CopyStream(file, requestStream);
                    }
                }

                requestStream.Write(footerbytes, 0, footerbytes.Length);
                requestStream.Flush();
            }
        }

        /// <summary>
        /// Same layout as the other overload, but the file comes from the model, either a path or a
        /// caller's stream. A missing stream or missing file returns before the request stream is
        /// opened, so nothing is written and no error is queued here.
        /// </summary>
        public static void WriteMultipartFormData(WebRequestContainer req, UploadFile model)
        {
            var webreq = req._webRequest;

            string filename = null;
            string mimetype = null;
            string discription = null;

            long filelength = 0;
            long totallength = 0;
            String mimeBoundary = CreateFormDataBoundary();
            byte[] fileheaderbytes = null;
            FileInfo fileinfo = null;

            byte[] formdataheadrbytes = MultipartFormDataGetBytes(model.file_data, mimeBoundary);

            totallength += formdataheadrbytes.Length;

            if (model.upload_from_stream)
            {
                if (model.read_stream != null)
                {
                    filename = model.filename;
                    mimetype = model.file_mime_type;
                    discription = model.file_discription;
                    // In stream mode the declared read_length goes into ContentLength, so the
                    // stream must deliver exactly that many bytes.
                    filelength = model.read_length;
                }
                else
                {
                    return;
                }
            }
            else
            {
                if (model.file_pathname != null)
                {
                    fileinfo = new FileInfo(model.file_pathname);
                }
                if (!fileinfo.Exists)
                {
                    return;
                }
                // An explicit model filename takes precedence over the file's own name.
                filename = model.filename ?? fileinfo.Name;
                mimetype = model.file_mime_type;
                discription = model.file_discription;
                filelength = fileinfo.Length;
            }

            // The file part header is written only when name, type and description are all
            // non-null; the file bytes still count toward the length either way.
            if ((filename != null) && (mimetype != null) && (discription != null))
            {
                fileheaderbytes = Encoding.UTF8.GetBytes(String.Format(FileHeaderTemplate, mimeBoundary, discription, filename, mimetype));
                totallength += fileheaderbytes.Length;
            }

            totallength += filelength;

            var footerbytes = Encoding.UTF8.GetBytes("\r\n--" + mimeBoundary + "--");

            totallength += footerbytes.Length;

            webreq.ContentType = "multipart/form-data; boundary=" + mimeBoundary;
            webreq.ContentLength = totallength;

            var writestream = webreq.GetRequestStream();
            bool bClose = true;

            try
            {
                writestream.Write(formdataheadrbytes, 0, formdataheadrbytes.Length);
                writestream.Flush();

                if (fileheaderbytes != null)
                {
                    writestream.Write(fileheaderbytes, 0, fileheaderbytes.Length);
                    writestream.Flush();
                }

                // File path mode copies the file, writes the footer, and lets the finally block
                // close the stream, which completes the request body.
                if (fileinfo != null)
                {
                    using (var file = System.IO.File.OpenRead(fileinfo.FullName))
                    {
                        CopyStream(file, writestream);
                    }
                    writestream.Write(footerbytes, 0, footerbytes.Length);
                    writestream.Flush();
                }
                else
                {
                    // In stream mode the request stream stays open and is stored on the request,
                    // with _closeWriteStream flagging it for closing later. The caller's read
                    // stream is marked as not owned here.
                    bClose = false;

                    req._closeWriteStream = true;
                    req._writeStream = writestream;
                    req._writeLength = model.read_length;

                    req._closeReadStream = false;
                    req._readStream = model.read_stream;

                    // The footer and buffer are stored in the fields WriteAsyncCallback uses, but
                    // the copy and the footer write here are both synchronous.
                    req._lastWriteData = footerbytes;
                    req._payload = new Byte[TX_BUFFER_SIZE];

                    CopyStream(req._readStream, writestream);

                    writestream.Write(footerbytes, 0, footerbytes.Length);
                    writestream.Flush();
                }
            }
            finally
            {
                if (bClose)
                {
                    if (writestream != null)
                    {
                        writestream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Pairs are joined with '&amp;' and no leading '?'. With escaping on, {"a b": "1&amp;2"}
        /// gives "a%20b=1%262". A null dictionary is logged and gives an empty string.
        /// </summary>
        public static String CreateQueryString(IDictionary<string, string> queryParameters, bool escape = true)
        {
            if (queryParameters != null)
            {
                return String.Join("&", queryParameters.Select(kvp => (escape ? Uri.EscapeDataString(kvp.Key) : kvp.Key) + "=" + (escape ? Uri.EscapeDataString(kvp.Value) : kvp.Value)));
            }
            VsLogger.LogError(kLogTag, "CreateQueryString passed null dictionary.");

            return String.Empty;
        }

        /// <summary>
        /// An empty or null key is logged and returns false with a null value. Otherwise the lookup
        /// uses the comparer chosen by caseSensitive.
        /// </summary>
        public static bool TryGetQueryParameterValue(string url, string key, out String value, bool unescape = true, bool caseSensitive = true)
        {
            if (!String.IsNullOrEmpty(key))
            {
                return GetQueryParametersFromUrl(url, unescape, caseSensitive).TryGetValue(key, out value);
            }
            VsLogger.LogError(kLogTag, "TryGetQueryParameterValue passed empty key");
            value = null;
            return false;
        }

        public static Dictionary<string, string> GetQueryParametersFromUrl(string url, bool unescape = true, bool caseSensitive = true)
        {
            // The comparer set here decides whether keys differing only in case collide; on a
            // duplicate key, the last occurrence wins.
            Dictionary<string, string> queryParameters = new Dictionary<string, string>(caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

            try
            {
                if (!String.IsNullOrEmpty(url))
                {
                    // A URL needs exactly one '?': "h/p?a=1&b=x%20y" gives a = "1" and b = "x y".
                    // No '?' or a second '?' is only logged, and the result is empty.
                    string[] queryStringSplit = url.Split('?');

                    if (queryStringSplit.Length == 2)
                    {
                        string[] args = queryStringSplit[1].Split('&');

                        foreach (string arg in args)
                        {
                            // A pair needs exactly one '='. "flag" or "t=a=b" is logged and
                            // skipped. A fragment stays in the last value, so "b=2#top" gives
                            // "2#top".
                            string[] split = arg.Split('=');

                            if (split.Length == 2)
                            {
                                // UnescapeDataString decodes percent escapes but leaves '+' as is,
                                // so "a+b" stays "a+b".
                                queryParameters[unescape ? Uri.UnescapeDataString(split[0]) : split[0]] = unescape ? Uri.UnescapeDataString(split[1]) : split[1];
                            }
                            else
                            {
                                VsLogger.LogError(kLogTag, String.Format("split had unexpected length: {0}", split.Length));
                            }
                        }
                    }
                    else
                    {
                        VsLogger.LogError(kLogTag, String.Format("queryStringSplit had unexpected length: {0}", queryStringSplit.Length));
                    }
                }
                else
                {
                    VsLogger.LogError(kLogTag, "GetQueryParametersFromUrl passed empty url");
                }
            }
            catch (Exception e)
            {
                // Any exception is logged, and the pairs parsed before it stay in the returned
                // dictionary.
                VsLogger.LogErrorException(kLogTag, "GetQueryParametersFromUrl failed", e);
            }
            return queryParameters;
        }
    }
}
