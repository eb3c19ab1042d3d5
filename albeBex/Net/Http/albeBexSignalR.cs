/*
 * Wraps an ASP.NET Core SignalR HubConnection to a meeting server hub, covering connect,
 * reconnection with backoff, idle pinging, and helpers for outgoing messages and files. Work goes
 * through two queues: AddRequest carries connection operations and sends, and AddAction carries
 * callbacks to subscribers. In thread mode each queue has its own worker thread; in async mode
 * both run inline on the caller. The connection lifecycle lives in the integer _state
 * (Disconnected, Connecting, Connected), guarded by _stateLock or changed with Interlocked, and
 * StartConnection, ConnectionMonitorThread and StartConnectionThread cooperate to move it forward
 * while StopConnection tears it down. Awake must run before Start so the mode, transport and
 * worker threads are set up; hub methods registered with Subscribe are bound to each new
 * HubConnection before it starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Serialization;
using albeBex.MeetingNetworking;
using albeBex.MeetingNetworking.Clients;
using albeBex.MeetingNetworking.Hubs;

namespace albeBex.Net.Http
{
	/// <summary>
	/// SignalR client
	/// </summary>
	public class albeBexSignalR
	{
		#region inner classes

		/// <summary>
		/// Adapter that routes the HubConnection's Microsoft.Extensions.Logging output into
		/// VsLogger; one instance acts as both provider and logger for every category.
		/// </summary>
		private class VsLoggerLogProvider : ILoggerProvider, ILogger
        {
            ILogger ILoggerProvider.CreateLogger(string categoryName)
            {
                return this;
            }

            void IDisposable.Dispose()
            {
                // Nothing to dispose.
            }

            /// <summary>
            /// Scopes are ignored; callers get null instead of a disposable scope object.
            /// </summary>
            IDisposable ILogger.BeginScope<TState>(TState state) {
                return null;
            }

            /// <summary>
            /// Reports every level as enabled, so filtering is left to SetMinimumLevel in
            /// StartConnectionThread, which keeps Trace and Debug from arriving here.
            /// </summary>
            bool ILogger.IsEnabled(LogLevel logLevel)
            {
                return true;
            }

            void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) {
                // The formatter builds the text from state and exception; when there is none, only
                // the prefix is logged.
                String message = "HubConnection: " + (formatter == null ? null : formatter(state, exception));
                // Trace, Debug and Information collapse to debug output, while Error, Critical and
                // any other value, including LogLevel.None, fall through to error output.
                switch (logLevel) {
                    case LogLevel.Trace:   
                    case LogLevel.Debug:   
                    case LogLevel.Information:   
                        VsLogger.LogDebug(albeBexSignalR.kLogTag, message);
                        break;

                    case LogLevel.Warning:
                        VsLogger.LogWarning(albeBexSignalR.kLogTag, message);
                        break;

                    case LogLevel.Error:
                    case LogLevel.Critical:
                    default:
                        VsLogger.LogError(albeBexSignalR.kLogTag, message);
                        break;
                }
            }
        }

		#endregion
		#region Constants
		#region Public and Protected

        /// <summary>
        /// Tag passed with each VsLogger call from this class and from its logger adapter.
        /// </summary>
        public static readonly String kLogTag = "SignalR";
        
        /// <summary>
        /// Becomes true only after Awake has made sure the Downloads folder exists, and keeps its
        /// earlier value if that fails. It is static, so it is shared by all instances.
        /// </summary>
        public static bool CanSaveFile { get; private set; } = false;
		/// <summary>
		/// Folder where SendChunks copies outgoing files before uploading them; it is null until
		/// Awake sets it.
		/// </summary>
		public static string DownloadsPath {get; private set; } = null;
		/// <summary>
		/// When true, AddRequest and AddAction run work inline on the caller and the connection
		/// start is awaited. When false, dedicated worker threads drain the two queues.
		/// </summary>
		protected bool _useAsyncAwaitInsteadOfThreads;

		#endregion
		#region Private

		private static readonly TimeSpan START_CONNECTION_TIMEOUT = TimeSpan.FromSeconds(40);				// How long to wait for the HubConnection to start
		private static readonly TimeSpan STOP_CONNECTION_TIMEOUT = TimeSpan.FromSeconds(20);				// How long to wait for the HubConnection to stop
		private static readonly TimeSpan PING_SERVER_TIMEOUT = TimeSpan.FromSeconds(10);					// How long wait to get a reply from the server after sending a ping
		/// <summary>
		/// Not readonly because Awake shortens it to 60 seconds when running from Unity; since it
		/// is static, that change applies to every instance.
		/// </summary>
		private static TimeSpan IDLE_TIMEOUT = TimeSpan.FromMinutes(15);									// How long of an inactivity period before pinging the server
		/// <summary>
		/// Reached after an idle period as three pings sent PING_SERVER_TIMEOUT apart, so a silent
		/// server is detected about 30 seconds after pinging starts.
		/// </summary>
		private static readonly int ALLOWED_PING_SERVER_CONSECUTIVE_TIMEOUT = 3;							// How many ping timeouts consecutively before starting a new connection.  The time set for IDLE_TIMEOUT does not matter here.
		/// <summary>
		/// Limit for each Thread.Join on the worker, connection and reconnection threads.
		/// </summary>
		private static readonly TimeSpan THREAD_JOIN_TIMEOUT = TimeSpan.FromSeconds(5);

		#endregion
		#endregion


		#region Variables

		#region Public and protected

        public bool IsConnected
        {
            // Connecting counts as not connected, so Invoke drops sends made while a start is
            // still in progress.
            get { return _state == (int)ConnectionState.Connected; }
        }

        public String ConnectionId
        {
            // Null whenever no HubConnection is held, for example between StopConnectionProxy and
            // the next successful start.
            get { return _connection?.ConnectionId; }
        }

        /// <summary>
        /// Keys are case-insensitive, so method names that differ only in case share one entry.
        /// Entries outlive connections and are bound again to each new HubConnection by
        /// Subscribe(HubConnection).
        /// </summary>
        protected readonly Dictionary<string, Action<object[]>> _methodSubscriptions = new Dictionary<string, Action<object[]>>(StringComparer.OrdinalIgnoreCase);               // method name to callback map
        /// <summary>
        /// Selects which HubConnection.On overload SubscribeStateLock registers; only counts 0 to 5
        /// are handled.
        /// </summary>
        protected readonly Dictionary<string, int> _methodSubscriptionsParameterCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);                         // method name to callback expected parameter count map
        protected readonly String _hubName = "server";                                                                                                                         // Name of the SignalR hub to connect to (must be lowercase)
        
		/// <summary>
		/// Refreshed on connect, on reconnect and on each received hub message; KeepAliveCallback
		/// compares its age with IDLE_TIMEOUT to decide whether to ping.
		/// </summary>
		protected DateTimeOffset _lastReceivedActionUtc = DateTimeOffset.UtcNow;
		private bool _runningFromUnity;

		// Variables for ping server
		protected Int64 _pingIndex = 0;
		/// <summary>
		/// _pingIndex counts pings sent and _lastPingIndexReply holds the last echoed id, so their
		/// difference is the number of unanswered pings.
		/// </summary>
		protected Int64 _lastPingIndexReply = 0;
		/// <summary>
		/// Used as a one-shot timer: every Change call passes an infinite period, so
		/// KeepAliveCallback re-arms it for each next check.
		/// </summary>
		protected System.Threading.Timer _keepAliveTimer;

		// Connection monitoring variables
		private readonly object _stateLock = new object();
		/// <summary>
		/// Kept as an int so Interlocked.CompareExchange can switch it between ConnectionState
		/// values; plain writes happen under _stateLock.
		/// </summary>
		protected int _state = (int)ConnectionState.Disconnected;
		/// <summary>
		/// Volatile so lock-free readers, such as the Closed handler and the first null check in
		/// StopConnectionProxy, see the latest reference.
		/// </summary>
		protected volatile HubConnection _connection;
        private readonly object reconnectionThreadLock = new object();
		/// <summary>
		/// Used only in thread mode; in async mode the retry wait runs as an unawaited task and
		/// this stays null.
		/// </summary>
		private Thread reconnectionThread = null;
        private readonly Random randomNumberGenerator = new Random();
        /// <summary>
        /// Drives the exponential backoff in StartReconnectionThread and is reset to zero after a
        /// successful start.
        /// </summary>
        private volatile uint consecutiveFailedConnections = 0;
        /// <summary>
        /// Counts start failures whose message mentions 401 Unauthorized; at three, the thread-mode
        /// monitor forces the access token to expire.
        /// </summary>
        private volatile uint consecutiveUnauthorizedErrors = 0;
        /// <summary>
        /// Cleared by StopReconnectionThread to cancel a pending retry. It is checked during the
        /// wait, before queuing, and again when the queued request runs.
        /// </summary>
        private volatile bool waitingForReconnection = false;
		#endregion
		#region Private

		/// <summary>
		/// True allows WebSockets with Server-Sent Events as a fallback; false limits the transport
		/// to Server-Sent Events.
		/// </summary>
		private bool _useWebSockets = true;

		// Queue processing worker thread variables
		protected bool _quitWorkerThread = false;
		private readonly object _threadLock = new object();
		protected Thread _requestsWorkItemThread = null;
		/// <summary>
		/// Each start increments the counter, and the new thread reads it to label its own thread
		/// name.
		/// </summary>
		protected int _requestsWorkItemThreadStartCount = 0;
		protected Thread _actionsWorkItemThread = null;
		protected int _actionsWorkItemThreadStartCount = 0;

		// Connection monitoring thread stop variables
		protected int _stopConnectionMonitorThread = 1;
		/// <summary>
		/// _stopConnectionMonitorThread is 1 when a stop is requested and 0 while monitoring runs.
		/// This event wakes the monitor's wait early when a start attempt ends or a stop is
		/// requested.
		/// </summary>
		protected ManualResetEvent _monitorThreadResetEvent = new ManualResetEvent(false);

		// Request queue variables
		private readonly object _requestsLock = new object();
		/// <summary>
		/// Producers append to _queueRequests under _requestsLock; _workingRequests is passed with
		/// it by reference to albeBexHttp.ProcessQueue on the requests worker.
		/// </summary>
		protected Queue<Action> _queueRequests = new Queue<Action>();
		protected Queue<Action> _workingRequests = new Queue<Action>();
		protected volatile ManualResetEvent _requestsListenerEvent = new ManualResetEvent(false);

		// Action queue variables
		private readonly object _actionsLock = new object();
		/// <summary>
		/// Subscriber callbacks have their own queue so that slow handlers do not hold up
		/// connection work and sends in thread mode.
		/// </summary>
		protected Queue<Action> _queueActions = new Queue<Action>();
		protected Queue<Action> _workingActions = new Queue<Action>();
		protected volatile ManualResetEvent _actionsListenerEvent = new ManualResetEvent(false);

		// Event handlers (all handlers called happen off the main thread)
		protected event Action _onStart;																// Connection has been started 
		protected event Action _onStop;																	// Connection has stopped
		protected event Action _onConnected;                                                            // Connection to the SignalR Hub succeeded
		protected event Action _onReceived;                                                             // Message received from the SignalR server
		protected event Action _onReconnected;                                                          // Connection to the SignalR Hub succeeded after originally failing
		protected event Action _onDisconnected;                                                         // Connection to the SignalR Hub was lost, or connection failed
		protected event Action<Exception> _onError;                                                     // Connection error.  May not always have a better connection state after this is called.

		// Locks
		private readonly object _startLock = new object();
		/// <summary>
		/// _startLock serializes StartConnection and lets StopConnectionMonitorThread wait for it
		/// to finish; _stopLock keeps two StopConnection calls from running at once.
		/// </summary>
		private readonly object _stopLock = new object();

		/// <summary>
		/// Shared message id source. Each helper takes the next value with Interlocked.Increment,
		/// so ids start at 1.
		/// </summary>
		protected Int64 _messageId = 0;
		/// <summary>
		/// Incremented by Send after each Invoke returns, whether or not Invoke found a live
		/// connection; helpers that call Invoke directly leave it unchanged.
		/// </summary>
		protected Int64 _sentTotal = 0;

		// Connection monitoring variables
		protected Int64 _sendToMessageCount = 0;
        /// <summary>
        /// Per-kind tallies, each bumped once per helper call; several helpers share
        /// _sendToMessageCount.
        /// </summary>
        protected Int64 _sendToTeamMemberMessageCount = 0;
        protected Int64 _broadcastToAllMessageCount = 0;
		protected Int64 _broadcastToMyTeamMessageCount = 0;
		protected Int64 _broadcastToAllMyTeamsMessageCount = 0;
		protected Int64 _sendToDataCount = 0;
		protected Int64 _sendToTeamMemberDataCount = 0;
		protected Int64 _broadcastToAllDataCount = 0;
		protected Int64 _broadcastToMyTeamDataCount = 0;
		protected Int64 _broadcastToAllMyTeamsDataCount = 0;
		#endregion
		#endregion


		#region Functions

		#region Initialization and destruction

		/// <summary>
		/// A null or empty name keeps the default hub. The keep-alive timer is created disarmed,
		/// pinging is tied to the connected and disconnected events, and the ping reply is
		/// registered with four parameters although only the first, the ping id, is read.
		/// </summary>
		public albeBexSignalR(String overriddenHubName = null)
		{
			if(!String.IsNullOrEmpty(overriddenHubName))
			{
                VsLogger.LogNotice(kLogTag, $"Overriding hub name with {overriddenHubName}");
				_hubName = overriddenHubName;
			}

			_keepAliveTimer = new Timer(KeepAliveCallback, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

			OnConnectedSubscribe(() => {StartPingingServer();});
			OnDisconnectedSubscribe(() => {StopPingingServer();});
			Subscribe("PingServerReply", OnPingServerReply(), 4);
		}

        ~albeBexSignalR()
		{
			OnDestroy();
		}

		/// <summary>
		/// Stops and joins the worker threads, which also stops the connection. It then disarms and
		/// disposes the timer, nulls it, and discards anything still queued.
		/// </summary>
		public void OnDestroy()
		{
			StopWorkerThreads();

			if(_keepAliveTimer != null)
			{
				StopPingingServer();
				_keepAliveTimer.Dispose();
				_keepAliveTimer = null;
			}

			lock(_requestsLock)
			{
				_queueRequests.Clear();
				_workingRequests.Clear();
			}

			lock(_actionsLock)
			{
				_queueActions.Clear();
				_workingActions.Clear();
			}
		}

		public void Awake(String temporaryCachePath, bool useWebSockets, bool useAsyncAwaitInsteadOfThreads, bool runningFromUnity)
		{
			try
			{
				// A null cache path falls back to the system temp folder, giving <temp>/Downloads.
				DownloadsPath = Path.Combine(temporaryCachePath ?? Path.GetTempPath(), "Downloads");

				if (!Directory.Exists(DownloadsPath))
				{
					Directory.CreateDirectory(DownloadsPath);
				}

				// Reached only when the folder exists or was just created; on failure the
				// exception is logged and the flag keeps its earlier value.
				CanSaveFile = true;
			}
			catch (Exception e)
			{
				VsLogger.LogErrorException(kLogTag, $"albeBexSignalR failed to create directory {DownloadsPath}", e);
			}

			_useWebSockets = useWebSockets;
			_useAsyncAwaitInsteadOfThreads = useAsyncAwaitInsteadOfThreads;
			_runningFromUnity = runningFromUnity;

			// The shorter idle period makes pings, and so the detection of dead connections, start
			// after one minute of silence instead of fifteen.
			if(_runningFromUnity)
			{
				IDLE_TIMEOUT = TimeSpan.FromSeconds(60);
			}

			// In async mode no worker threads exist, because AddRequest and AddAction run the work
			// inline.
			if (!_useAsyncAwaitInsteadOfThreads)
			{
				StartWorkerThreads();
			}
		}

		#endregion

		#region Event handling

		/// <summary>
		/// Handlers are delivered through AddAction, so in thread mode they run on the actions
		/// worker thread, not on the thread that raised the event.
		/// </summary>
		public void OnStartSubscribe(Action onStart)
		{
            _onStart += onStart;
        }

		public void OnStopSubscribe(Action onStop)
		{
            _onStop += onStop;
        }

		public void OnConnectedSubscribe(Action onConnected)
        {
            _onConnected += onConnected;
        }

        public void OnReceivedSubscribe(Action onReceived)
        {
            _onReceived += onReceived;
        }

		public void OnReconnectedSubscribe(Action onReconnected)
        {
            _onReconnected += onReconnected;
        }

		public void OnDisconnectedSubscribe(Action onDisconnected)
        {
            _onDisconnected += onDisconnected;
        }

		public void OnErrorSubscribe(Action<Exception> onError)
		{
            _onError += onError;
        }

		/// <summary>
		/// Removing a handler does not cancel an invocation already queued, since AddAction
		/// captured the delegate instance that was current at that time.
		/// </summary>
		public void OnStartUnsubscribe(Action onStart)
		{
            _onStart -= onStart;
        }

		public void OnStopUnsubscribe(Action onStop)
		{
            _onStop -= onStop;
        }

		public void OnConnectedUnsubscribe(Action onConnected)
        {
            _onConnected -= onConnected;
        }

        public void OnReceivedUnsubscribe(Action onReceived)
        {
            _onReceived -= onReceived;
        }

		public void OnReconnectedUnsubscribe(Action onReconnected)
        {
            _onReconnected -= onReconnected;
        }

		public void OnDisconnectedUnsubscribe(Action onDisconnected)
        {
            _onDisconnected -= onDisconnected;
        }

		public void OnErrorUnsubscribe(Action<Exception> onError)
		{
            _onError -= onError;
        }

        #endregion

        #region Connection handling

        #region WorkerThread
        protected void SignalEventToRequeststListener()
		{
			_requestsListenerEvent.Set();
		}

		protected void SignalEventToActionsListener()
		{
			_actionsListenerEvent.Set();
		}

		/// <summary>
		/// Cuts short the monitor's 5-second wait so it rechecks _state or the stop flag at once.
		/// </summary>
		protected void SignalEventToMonitorThread()
		{
			_monitorThreadResetEvent.Set();
		}

		/// <summary>
		/// In async mode the request runs synchronously on the caller, so a blocking request blocks
		/// the caller, and exceptions are written to the console and dropped. In thread mode the
		/// request is only enqueued and signalled, and it runs later on the requests worker in FIFO
		/// order.
		/// </summary>
		protected void AddRequest(Action req)
		{
			if (_useAsyncAwaitInsteadOfThreads)
			{
				try
				{
					req?.Invoke();
				}
				catch (Exception e)
				{
					Console.Write(e.ToString());
				}				
			}
			else
			{
				lock (_requestsLock)
				{
					_queueRequests.Enqueue(req);
				}

				SignalEventToRequeststListener();
			}
		}

		/// <summary>
		/// Same two modes as AddRequest, applied to subscriber callbacks and their queue.
		/// </summary>
		protected void AddAction(Action action)
		{
			if (_useAsyncAwaitInsteadOfThreads)
			{
				try
				{
					action?.Invoke();
				}
				catch (Exception e)
				{
					Console.Write(e.ToString());
				}
			}
			else
			{
				lock (_actionsLock)
				{
					_queueActions.Enqueue(action);
				}

				SignalEventToActionsListener();
			}
		}

		/// <summary>
		/// Both threads start under _threadLock so StopWorkerThreads cannot interleave; nothing
		/// starts while _quitWorkerThread is set.
		/// </summary>
		public void StartWorkerThreads()
		{
            VsLogger.LogDebug(kLogTag, "StartWorkerThreads() called");

			lock (_threadLock)
			{
				StartRequestsWorkItemThread();
				StartActionsWorkItemThread();
			}
		}

		protected void StartRequestsWorkItemThread()
		{
			// Skipped during StopWorkerThreads, which also stops a failed worker from starting its
			// replacement while shutdown is in progress.
			if(!_quitWorkerThread)
			{
				_requestsWorkItemThreadStartCount++;
				_requestsWorkItemThread = new Thread(() => RequestsWorkItem(_requestsWorkItemThreadStartCount));
				_requestsWorkItemThread.Start();
			}
		}

		protected void StartActionsWorkItemThread()
		{
			if(!_quitWorkerThread)
			{
				_actionsWorkItemThreadStartCount++;
				_actionsWorkItemThread = new Thread(() => ActionsWorkItem(_actionsWorkItemThreadStartCount));
				_actionsWorkItemThread.Start();
			}
		}

		/// <summary>
		/// The order matters. _quitWorkerThread is raised before StopConnection, so
		/// StopConnectionProxy disposes without waiting and restarts are suppressed. Each worker is
		/// then woken through its event so it can see the flag, joined for up to 5 seconds, and
		/// aborted only if it does not exit. The flag is lowered at the end so StartWorkerThreads
		/// can run again.
		/// </summary>
		public void StopWorkerThreads()
		{
			lock (_threadLock)
			{
				_quitWorkerThread = true;
				StopConnection();

				if(_requestsWorkItemThread != null)
				{
					if (_requestsWorkItemThread.IsAlive)
					{
						SignalEventToRequeststListener();

						if (!_requestsWorkItemThread.Join(THREAD_JOIN_TIMEOUT))
						{
							VsLogger.LogDebug(kLogTag, "Failed to join _requestsWorkItemThread. Going to abort and retry.");

							_requestsWorkItemThread.Abort();

							if (!_requestsWorkItemThread.Join(THREAD_JOIN_TIMEOUT))
							{
								VsLogger.LogError(kLogTag, "Failed to join _requestsWorkItemThread after abort.");
							}
						}
					}

					_requestsWorkItemThread = null;
				}

				if(_actionsWorkItemThread != null)
				{
					if (_actionsWorkItemThread.IsAlive)
					{
						SignalEventToActionsListener();

						if (!_actionsWorkItemThread.Join(THREAD_JOIN_TIMEOUT))
						{
							VsLogger.LogDebug(kLogTag, "Failed to join _actionsWorkItemThread. Going to abort and retry.");

							_actionsWorkItemThread.Abort();

							if (!_actionsWorkItemThread.Join(THREAD_JOIN_TIMEOUT))
							{
								VsLogger.LogError(kLogTag, "Failed to join _actionsWorkItemThread after abort.");
							}
						}
					}

					_actionsWorkItemThread = null;
				}

				_quitWorkerThread = false;
			}
		}

		/// <summary>
		/// Body of the requests worker; state holds the start count, which is used only for the
		/// thread name.
		/// </summary>
		protected void RequestsWorkItem(Object state)
		{
			String threadName = $"RequestsWorkItem({(int) state})";
			VsLogger.LogDebug(kLogTag, $"{threadName} called");

			using(new VsThreadInstance(threadName, "SignalR thread that requests work items"))
			{
				Action<Queue<Action>> requestProcessHandler = (queue) =>
				{
					// Counts entries once up front so only the items present now are run; an
					// exception from one item is logged and the rest still run.
					int queueCount = queue.Count;

					while (queueCount-- > 0)
					{
						try
						{
							queue.Dequeue()();
						}
						catch(Exception e)
						{
                            VsLogger.LogDebug(kLogTag, $"{threadName} Exception: {e.ToString()}");
                        }
					}
				};

				try
				{
					// Blocks in albeBexHttp.ProcessQueue until it returns. An exception out of it
					// leads to a 3-second pause and a replacement worker, after which this thread
					// exits.
					albeBexHttp.ProcessQueue<Action>(state as string, ref _quitWorkerThread, _requestsListenerEvent, _requestsLock, ref _queueRequests, ref _workingRequests, requestProcessHandler);
				}
				catch (Exception e)
                {
                    VsLogger.LogDebug(kLogTag, $"{threadName} Exception: {e.ToString()}");

                    // Restart this thread
                    Thread.Sleep(3000);
                    StartRequestsWorkItemThread();
                }

                VsLogger.LogDebug(kLogTag, $"{threadName} exiting");
			}
		}

		/// <summary>
		/// Counterpart of RequestsWorkItem for the actions queue, its event and its lock.
		/// </summary>
		protected void ActionsWorkItem(Object state)
		{
			String threadName = $"ActionsWorkItem({(int) state})";
			VsLogger.LogDebug(kLogTag, $"{threadName} called");

			using(new VsThreadInstance(state as string, "SignalR thread that process work items"))
			{
				Action<Queue<Action>> processHandler = (queue) =>
				{
					int queueCount = queue.Count;

					while (queueCount-- > 0)
					{
						try
						{
							queue.Dequeue()();
						}
						catch(Exception e)
						{
                            VsLogger.LogDebug(kLogTag, $"{threadName} Exception: {e.ToString()}");
                        }
					}
				};

				try
				{
					albeBexHttp.ProcessQueue<Action>(state as string, ref _quitWorkerThread, _actionsListenerEvent, _actionsLock, ref _queueActions, ref _workingActions, processHandler);
				}
				catch (Exception e)
                {
                    VsLogger.LogDebug(kLogTag, $"{threadName} Exception: {e.ToString()}");

                    // Restart this thread
                    Thread.Sleep(3000);
                    StartActionsWorkItemThread();
                }

                VsLogger.LogDebug(kLogTag, $"{threadName} exiting");
			}
		}

		/// <summary>
		/// Builds, subscribes and starts one HubConnection, and publishes it only if _state is
		/// still Connecting. In thread mode it runs on the thread created by
		/// ConnectionMonitorThread and blocks on StartAsync; in async mode the monitor awaits it.
		/// </summary>
		protected async Task StartConnectionThread()
		{
			using(new VsThreadInstance("signalrConnection", "SignalR thread that starts a connection"))
			{
				HubConnection connection = null;

				try
				{
					// The one-second grace period lets a token refresh complete. Without a valid
					// token it returns with _state still Connecting, and the monitor treats that
					// exit as a failed attempt and schedules a retry.
					if(!OauthToken.Instance.HasValidAccessToken())
					{
						Thread.Sleep(TimeSpan.FromSeconds(1));

						if (!OauthToken.Instance.HasValidAccessToken())
						{
							VsLogger.LogError(kLogTag, $"StartConnectionThread() called without valid access token");
							return;
						}
					}
                    
					// The URL is the configured root followed by /api/v1.3/signalr/ and the hub
					// name.
					connection = new HubConnectionBuilder()
						.WithUrl(MeetingSettings.SignalrRootUrl + "/api/v1.3/signalr/" + _hubName, _useWebSockets ? HttpTransportType.WebSockets | HttpTransportType.ServerSentEvents : HttpTransportType.ServerSentEvents, options =>
						{
							// The provider reads OauthToken.Instance.AccessToken each time the
							// client asks for a token, so a refreshed token is picked up.
							options.AccessTokenProvider = () => Task.FromResult(OauthToken.Instance.AccessToken);
						})
						.AddNewtonsoftJsonProtocol(options =>
						{
							// DefaultContractResolver keeps member names as declared, instead of
							// the camel-casing the SignalR Newtonsoft protocol applies by default.
							options.PayloadSerializerSettings.ContractResolver = new DefaultContractResolver();
						})
						.ConfigureLogging(options =>
						{
							options.AddProvider(new VsLoggerLogProvider());
							options.SetMinimumLevel(LogLevel.Information);
						})
						.Build();

					// The client pings the server every 2 minutes and closes the connection,
					// raising Closed, if nothing arrives from the server for 4.5 minutes.
					connection.KeepAliveInterval = TimeSpan.FromMinutes(2);
					connection.ServerTimeout = TimeSpan.FromMinutes(4.5);

					// Subscribe to server event handlers before calling Start
					Subscribe(connection);

					// Start the connection
					var startWatch = new Stopwatch();
					startWatch.Start();

                    if(_useAsyncAwaitInsteadOfThreads)
                    {
                        await connection.StartAsync();
                    }
                    else
                    {
					    // Blocks this thread until the handshake ends or fails; in thread mode the
					    // monitor stops waiting for it after START_CONNECTION_TIMEOUT.
					    connection.StartAsync().Wait();
                    }

					startWatch.Stop();
					VsLogger.LogDebug(kLogTag, $"Connection.Start() took {startWatch.ElapsedMilliseconds.ToString()} milliseconds.  Connection id is {connection.ConnectionId}");

					// If the monitor timed out and moved _state to Disconnected, or a stop
					// intervened, the finished connection is dropped; returning leaves the local
					// variable set, so the finally block stops it.
					lock(_stateLock)
					{
						// Return if it appears the hubconnection failed or the connection was disposed.
						if(_state != (int)ConnectionState.Connecting)
						{
							return;
						}

						// HubConnection already has built in reconnection
						_connection = connection;
						// Clearing the local variable hands ownership to _connection, so the
						// finally block does not stop the published connection.
						connection = null;

						_connection.Reconnecting += error =>
						{
                            VsLogger.LogErrorException(kLogTag, "HubConnection attempting automatic reconnection after error", error);

							return Task.CompletedTask;
						};

						// Refreshes the idle clock and queues the reconnected notice through
						// ReconnectedAction.
						_connection.Reconnected += newConnectionId =>
						{
							VsLogger.LogDebug(kLogTag, $"HubConnection automatically reconnected with connection id: {newConnectionId}");
                            ReconnectedAction();

							return Task.CompletedTask;
						};

						// The captured reference lets Closed tell an unexpected drop from a
						// deliberate stop. StopConnectionProxy nulls _connection before disposing,
						// so after a deliberate stop the references differ and only a debug line
						// is logged.
						var connectionToCompareToWhenClosed = _connection;
						_connection.Closed += error =>
						{
							if(object.ReferenceEquals(_connection, connectionToCompareToWhenClosed))
							{
								VsLogger.LogError(kLogTag, "Signalr disconnected while still logged in.  Going to start a new connection");

								if(error != null)
								{
									VsLogger.LogErrorException(kLogTag, "Connection closed unexpectedly", error);
									ErrorAction(error);
								}
								
								// Waits at most one second and only logs on failure, so the state
								// change and the reconnection below proceed even if _stateLock
								// stays held.
								if(Monitor.TryEnter(_stateLock, TimeSpan.FromSeconds(1)))
								{
									try
									{
										var tempConnection = _connection;
										_connection = null;

										tempConnection?.DisposeAsync();
									}
									catch(Exception e)
									{
										VsLogger.LogErrorException(kLogTag, "Error disposing failed connection", e);
									}
									finally
                                    {
                                        Monitor.Exit(_stateLock);
                                    }
								}
								else
                                {
                                    VsLogger.LogWarning(kLogTag, "Could not enter _stateLock");
                                }

								// Only a Connected state moves to Disconnected, which leaves a
								// Connecting state from a newer start untouched.
								Interlocked.CompareExchange(ref _state, (int)ConnectionState.Disconnected, (int)ConnectionState.Connected);
								ClosedAction();
								StartReconnectionThread();
							}
							else
							{
								VsLogger.LogDebug(kLogTag, "Signalr disconnected");
							}
							
							return Task.CompletedTask;
						};

						// Set last, after the handlers are attached, so IsConnected turns true
						// only for a fully wired connection.
						_state = (int)ConnectionState.Connected;
					}

					// A success resets both counters, so the next drop restarts the backoff at
					// about 5 seconds.
					consecutiveFailedConnections = 0;
                    consecutiveUnauthorizedErrors = 0;

					ConnectedAction();
					return;
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);

					VsLogger.LogErrorException(kLogTag, "StartConnectionThread exception", e);

					String message = e?.Message;

					// A failure counts as unauthorized only when its message contains both 401 and
					// Unauthorized (in any case); any other failure resets the streak.
					if (!String.IsNullOrEmpty(message) && message.Contains("401") && message.IndexOf("Unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						consecutiveUnauthorizedErrors++;
						VsLogger.LogError(kLogTag, $"Consecutive unauthorized errors count: {consecutiveUnauthorizedErrors}.");
					}
					else
					{
						consecutiveUnauthorizedErrors = 0;
					}
				}
				finally
				{
					// Stops a connection that started but was never published, for example because
					// the monitor gave up. The state is read without the lock, and StopAsync is
					// not awaited.
					if(_state != (int)ConnectionState.Connected) 
					{
						if (connection != null)
						{
							try
							{
								connection.StopAsync();
							}
							catch (Exception e)
							{
								VsLogger.LogErrorException(kLogTag, "connection.Stop failed", e);
							}
						}
					}

					// Wakes the thread-mode monitor so it reacts now instead of at its next
					// 5-second check.
					SignalEventToMonitorThread();
				}
			}
		}
		
		/// <summary>
		/// Supervises one start attempt for at most START_CONNECTION_TIMEOUT and schedules a retry
		/// if it fails. The thread-mode path contains no await, so StartConnection runs it to the
		/// end; in async mode StartConnection gets back a task at the first await and returns.
		/// </summary>
		protected async Task ConnectionMonitorThread()
		{
			var startTime = DateTime.UtcNow;

            if(_useAsyncAwaitInsteadOfThreads)
            {
                // Whichever task finishes first ends the wait. A start still running after 40
                // seconds keeps going, but its result is discarded because _state will no longer
                // be Connecting.
                await Task.WhenAny(
                    StartConnectionThread(),
				    Task.Delay(START_CONNECTION_TIMEOUT));

                // Moves a stuck Connecting state to Disconnected, so a late success is rejected
                // and StartConnection can run again.
                Interlocked.CompareExchange(ref _state, (int) ConnectionState.Disconnected, (int) ConnectionState.Connecting);

                if(_state != (int) ConnectionState.Connected)
                {
					StartReconnectionThread();
                }
            }
            else
            {
			    Thread connectionThread = new Thread(() => 
			    {
				    StartConnectionThread().Wait();
			    });

			    try
			    {
				    connectionThread.Start();

				    // The loop exits when a stop is requested or _state has left Connecting, for
				    // example once StartConnectionThread publishes as Connected.
				    while(_stopConnectionMonitorThread == 0)
				    {
					    if(_state != (int) ConnectionState.Connecting)
					    {
						    break;
					    }

					    // Waits in slices of up to 5 seconds while the start thread is alive and
					    // 40 seconds have not passed; the event can cut a slice short.
					    if (connectionThread.IsAlive && DateTime.UtcNow - startTime < START_CONNECTION_TIMEOUT)
					    {
						    // Wait for the thread to exit
						    _monitorThreadResetEvent.Reset();
						    _monitorThreadResetEvent.WaitOne(5000);
					    }
					    else
					    {
						    // Example: three starts in a row fail with 401 Unauthorized. When the
						    // third thread exits, the token is forced to expire instead of
						    // scheduling a retry here, and the counter restarts at zero.
						    if(consecutiveUnauthorizedErrors >= 3)
						    {
                                VsLogger.LogError(kLogTag, $"Forcing access token expiration callback since had too many consecutive unauthorized errors. Did server certificate change?");

						        consecutiveUnauthorizedErrors = 0;
							    OauthToken.Instance.ForceAccessTokenExpiration();
						    }
						    else
						    {
							    VsLogger.LogError(kLogTag, $"connectionThread {(connectionThread.IsAlive ? "timed out" : "exited")}. Going to start a new connection");
							    StartReconnectionThread();
						    }

						    break;
					    }
				    }
			    }
			    catch (Exception e)
			    {
					VsLogger.LogErrorException(kLogTag, "ConnectionMonitorThread exception", e);
				}
				finally
				{
					// Just in case StartConnectionThread didn't exit from a timeout, try aborting the thread.  Note that StartConnectionThread might still succeed afterwards
					Interlocked.CompareExchange(ref _state, (int) ConnectionState.Disconnected, (int) ConnectionState.Connecting);

					// A late StartConnectionThread gets up to 5 seconds, then one abort and
					// another 5-second join.
					if(connectionThread.IsAlive)
					{
						if(!connectionThread.Join(THREAD_JOIN_TIMEOUT))
						{
							VsLogger.LogDebug(kLogTag, "Failed to join connectionThread. Going to abort and retry.");

							connectionThread.Abort();

							if(!connectionThread.Join(THREAD_JOIN_TIMEOUT))
							{
								VsLogger.LogError(kLogTag, "Failed to join connectionThread after abort.");
							}
						}
					}
                }
            }
		}


		/// <summary>
		/// Clears any previous connection, moves Disconnected to Connecting under _stateLock, then
		/// runs the monitor. It returns 0 once the attempt is launched, and -1 if another start
		/// holds _startLock, the state was not Disconnected, or an exception occurred.
		/// </summary>
		protected int StartConnection()
		{
			VsLogger.LogDebug(kLogTag, "StartConnection() called");

			// -1 means another thread is inside StopConnection; the empty lock waits for it to
			// finish.
			if(StopConnection() == -1)
			{
				// This likely won't ever be reached since StopConnection uses TryLock
				lock(_stopLock) {}
			}

			if(Monitor.TryEnter(_startLock))
			{
				// Cleared inside _startLock so the monitor about to run is not stopped by a
				// leftover flag; StopConnectionMonitorThread sets it back to 1.
				Interlocked.Exchange(ref _stopConnectionMonitorThread, 0);
				
				try
				{
					lock(_stateLock)
					{
						if(_state != (int) ConnectionState.Disconnected)
						{
							VsLogger.LogError(kLogTag, $"_state is {_state} instead of ConnectionState.DISCONNECTED");
							return -1;
						}

						_state = (int) ConnectionState.Connecting;
					}
					
					// onStart is queued before monitoring begins, so in thread mode subscribers
					// hear of the start before any connected or disconnected notice.
					StartAction();
					// Not awaited: in thread mode this call returns only after the monitor loop
					// ends, and in async mode it returns at the monitor's first await.
					ConnectionMonitorThread();
					
					return 0;
				}
				catch (Exception e)
				{
					VsLogger.LogErrorException(kLogTag, "StartConnection exception", e);
				}
				finally
				{
					Monitor.Exit(_startLock);
				}
			}

			return -1;
		}

		/// <summary>
		/// Tears down in this order: stop the monitor so it cannot schedule a retry, disarm
		/// pinging, close and drop the connection, queue onStop, then cancel any pending
		/// reconnection. It returns -1 without doing anything when another thread is already
		/// stopping.
		/// </summary>
		protected int StopConnection()
		{
            VsLogger.LogDebug(kLogTag, "StopConnection() called");
            
			if(Monitor.TryEnter(_stopLock))
			{
				try
				{
					StopConnectionMonitorThread();
					StopPingingServer();
					StopConnectionProxy();
					StopAction();
					StopReconnectionThread();

					return 0;
				}
				catch (Exception e)
				{
					VsLogger.LogErrorException(kLogTag, "StopConnection exception", e);
					return -1;
				}
				finally
				{
					Monitor.Exit(_stopLock);
				}
			}

			// Don't log this as an error since the stop thread could have already completed
            return -1;
		}

		/// <summary>
		/// When TryEnter succeeds, no other thread is inside StartConnection (Monitor is reentrant,
		/// so this also covers a caller that already holds the lock), and there is no monitor to
		/// stop.
		/// </summary>
		protected void StopConnectionMonitorThread()
		{
			// This may be locked if single-threaded
			if(Monitor.TryEnter(_startLock))
			{
				// _startLock was already locked
				Monitor.Exit(_startLock);
				return;
			}

			// Raising the flag and signalling lets the monitor loop leave its wait at once; the
			// empty lock then blocks until StartConnection releases _startLock.
			Interlocked.Exchange(ref _stopConnectionMonitorThread, 1);
			SignalEventToMonitorThread();
				
			// Wait for StartConnection to exit if needed
			lock(_startLock){}
		}

		/// <summary>
		/// Takes _connection out under _stateLock before disposing it, which makes the Closed
		/// handler see a different reference and skip its reconnection path.
		/// </summary>
		protected void StopConnectionProxy()
		{
			if(_connection != null)
            {
                lock(_stateLock)
                {
                    if(_connection != null)
                    {
						HubConnection tempProxy = _connection;
						_connection = null;
						
						try
						{
							// In async mode, or while the worker threads are shutting down,
							// disposal is fire-and-forget. Otherwise the caller waits up to 20
							// seconds and logs the resulting connection state.
							if(_useAsyncAwaitInsteadOfThreads || _quitWorkerThread)
							{
								tempProxy.DisposeAsync();
							}
							else
							{
								var startWatch = new Stopwatch();
								startWatch.Start();
								
								Task.WhenAny(
										tempProxy.DisposeAsync().AsTask(),	
										Task.Delay(STOP_CONNECTION_TIMEOUT)).Wait();

								startWatch.Stop();

								if(tempProxy.State == HubConnectionState.Disconnected)
								{
									VsLogger.LogDebug(kLogTag, $"Connection.Stop() took {startWatch.ElapsedMilliseconds} milliseconds.");
								}
								else
								{
									VsLogger.LogWarning(kLogTag, $"Connection still in state {tempProxy.State} after attempting disconnection.");
								}
							}
						}
						catch (Exception e)
                        {
                            VsLogger.LogErrorException(kLogTag, "_connection.Stop failed", e);
                        }
						
						// The state and the disconnected notice are applied even if disposal threw
						// or timed out; nothing is raised when no connection was held.
						_state = (int) ConnectionState.Disconnected;
						ClosedAction();
                    }
                }
            }
		}

		/// <summary>
		/// Queued rather than run directly, so in thread mode the connection work happens on the
		/// requests worker, in order with other requests.
		/// </summary>
		public void Start()
		{
			VsLogger.LogDebug(kLogTag, "Start() called");
			AddRequest(() => StartConnection());
		}

		public void Stop()
		{
			VsLogger.LogDebug(kLogTag, "Stop() called");
			AddRequest(() => StopConnection());
		}

		/// <summary>
		/// Schedules one delayed StartConnection with capped exponential backoff and random jitter.
		/// Any earlier pending retry is cancelled first, so in thread mode at most one reconnection
		/// wait exists.
		/// </summary>
		private void StartReconnectionThread()
		{
			lock(reconnectionThreadLock)
			{
				if(reconnectionThread != null)
				{
					VsLogger.LogDebug(kLogTag, "StartReconnectionThread() called while reconnectionThread still alive.");
					StopReconnectionThread();
				}

				waitingForReconnection = true;
				consecutiveFailedConnections++;
				int timeInSecondsToWait = 5;

				// The 5-second base doubles for each extra consecutive failure and is capped at
				// 80: failures 1, 2, 3, 4 and 5 give 5, 10, 20, 40 and 80 seconds.
				for(UInt32 i = 1; i < consecutiveFailedConnections; i++)
				{
					timeInSecondsToWait = timeInSecondsToWait * 2;

					if(timeInSecondsToWait >= 80)
					{
						timeInSecondsToWait = 80;
						break;
					}
				}

				// Vary the exact wait time by up to 50%
				timeInSecondsToWait = timeInSecondsToWait + randomNumberGenerator.Next(0, timeInSecondsToWait / 2);

				// The jitter adds from 0 up to, but not including, half the base: 5 becomes 5 or 6
				// seconds, and 80 becomes 80 to 119.
				VsLogger.LogDebug(kLogTag, $"Consecutive failed connections: {consecutiveFailedConnections}  Next retry: {timeInSecondsToWait} seconds");
				var timeToRetry = DateTime.UtcNow.AddSeconds(timeInSecondsToWait);

				if(_useAsyncAwaitInsteadOfThreads)
                {					
					Func<Task> reconnectionTask = async () =>
                    {
                        // Polls once a second instead of sleeping the whole delay, so clearing
                        // waitingForReconnection ends the wait within about a second.
                        while (waitingForReconnection && DateTime.UtcNow < timeToRetry)
						{
							await Task.Delay(TimeSpan.FromSeconds(1));
						}

						if(waitingForReconnection)
						{
							// Goes through AddRequest, so the retry waits behind requests already
							// queued; the flag is checked again when it runs, in case a stop came
							// in meanwhile.
							AddRequest(() =>
							{
								if(waitingForReconnection)
								{
									VsLogger.LogDebug(kLogTag, "Attempting reconnection");
									StartConnection();
								}
								else
								{
									VsLogger.LogDebug(kLogTag, "waitingForReconnection set to false during AddRequest() wait.");
								}
							});
						}
						else
						{
							VsLogger.LogDebug(kLogTag, "reconnectionThread exiting since StopReconnectionThread() called");
						}
					};

					// Started without await; the task runs on its own, and StopReconnectionThread
					// cancels it only through the flag.
					reconnectionTask();
                }
                else
                {
					reconnectionThread = new Thread(() =>
					{
						using(new VsThreadInstance("signalrReconnection", "Handles reconnecting after dropped connection or if previous attempt failed"))
						{
							while (waitingForReconnection && DateTime.UtcNow < timeToRetry)
							{
								Thread.Sleep(TimeSpan.FromSeconds(1));
							}

							// If this thread hasn't been killed, add StartConnection to the work queue (this delays the next connection start attempt if there are currently queued items)
							if (waitingForReconnection)
							{
								AddRequest(() =>
								{
									if (waitingForReconnection)
									{
										VsLogger.LogDebug(kLogTag, "Attempting reconnection");
										StartConnection();
									}
									else
									{
										VsLogger.LogDebug(kLogTag, "waitingForReconnection set to false during AddRequest() wait.");
									}
								});
							}
							else
							{
								VsLogger.LogDebug(kLogTag, "reconnectionThread exiting since StopReconnectionThread() called");
							}
						}
					});

					reconnectionThread.Start();
                }
			}
		}

		/// <summary>
		/// Clearing the flag is enough to cancel either form of wait. In thread mode the thread is
		/// then joined for up to 5 seconds, and only an error is logged if it is still running.
		/// </summary>
		private void StopReconnectionThread()
		{
			lock(reconnectionThreadLock)
			{
				waitingForReconnection = false;

				if(reconnectionThread != null)
				{
					if(reconnectionThread.IsAlive)
					{					
						if(!reconnectionThread.Join(THREAD_JOIN_TIMEOUT))
						{
                            VsLogger.LogError(kLogTag, "StopReconnectionThread failed to join reconnectThread");
						}
					}

					reconnectionThread = null;
				}
            }
		}

		#endregion

		#region Client-Server connection

		/// <summary>
		/// Binds every stored subscription to a new connection; holding _stateLock keeps Subscribe
		/// and Unsubscribe from changing the dictionaries during the loop.
		/// </summary>
		protected void Subscribe(HubConnection hubConnection)
		{
			lock (_stateLock)
			{
				foreach (var methodCallbackEntry in _methodSubscriptions)
				{
					SubscribeStateLock(hubConnection, methodCallbackEntry.Key, methodCallbackEntry.Value);
				}
			}
		}

		/// <summary>
		/// Registration is by name. A name that is already present is ignored, so the first
		/// callback and parameter count stay, and a new name is also bound to the live connection
		/// when one is connected.
		/// </summary>
		public void Subscribe(String methodName, Action<object[]> callback, int expectedParameterCount)
		{
			if (!String.IsNullOrEmpty(methodName) && callback != null)
			{
				lock(_stateLock)
				{
					if (!_methodSubscriptions.ContainsKey(methodName))
					{
						// Subscribe for future connects
						_methodSubscriptions.Add(methodName, callback);
						_methodSubscriptionsParameterCount[methodName] = expectedParameterCount;

						if (IsConnected && _connection != null)
						{
							VsLogger.LogWarning(kLogTag, $"Subscribing to method {methodName} after connection established. This may not work.");
							SubscribeStateLock(_connection, methodName, callback);
						}
					}
				}
			}
		}

		/// <summary>
		/// The caller holds _stateLock. The On overload is chosen from the stored parameter count
		/// with object-typed arguments, so the callback receives the raw deserialized values in an
		/// object array. Each arrival queues the callback through AddAction and then marks the
		/// connection as active through ReceivedAction.
		/// </summary>
		protected void SubscribeStateLock(HubConnection hubConnection, String methodName, Action<object[]> callback)
		{
			if (hubConnection != null)
			{
				if(!_methodSubscriptionsParameterCount.TryGetValue(methodName, out int parameterCount))
				{
					VsLogger.LogError(kLogTag, $"Method {methodName} missing expectedParameterCount");
					return;
				}

				switch (parameterCount)
				{
					case 0:
						hubConnection.On(methodName, () =>
						{
							AddAction(() => callback(new object[0] {}));
							ReceivedAction();
						});
						break;

					case 1:
						hubConnection.On<object>(methodName, (arg1) =>
						{
							AddAction(() => callback(new object[1] { arg1 }));
							ReceivedAction();
						});
						break;

					case 2:
						// Example: a count of 2 for a hub method sending two arguments yields
						// callback(new object[] { arg1, arg2 }) on the actions path.
						hubConnection.On<object, object>(methodName, (arg1, arg2) =>
						{
							AddAction(() => callback(new object[2] { arg1, arg2 }));
							ReceivedAction();
						});
						break;

					case 3:
						hubConnection.On<object, object, object>(methodName, (arg1, arg2, arg3) =>
						{
							AddAction(() => callback(new object[3] { arg1, arg2, arg3 }));
							ReceivedAction();
						});
						break;

					case 4:
						hubConnection.On<object, object, object, object>(methodName, (arg1, arg2, arg3, arg4) =>
						{
							AddAction(() => callback(new object[4] { arg1, arg2, arg3, arg4 }));
							ReceivedAction();
						});
						break;

					case 5:
						hubConnection.On<object, object, object, object, object>(methodName, (arg1, arg2, arg3, arg4, arg5) =>
						{
							AddAction(() => callback(new object[5] { arg1, arg2, arg3, arg4, arg5 }));
							ReceivedAction();
						});
						break;

					// Counts outside 0 to 5 bind nothing for this connection and only log an
					// error.
					default:
						VsLogger.LogError(kLogTag, $"Paramater count of {parameterCount} not supported");
						break;
				}
			}
		}

		/// <summary>
		/// Removes only the stored callback, so handlers already bound on the current HubConnection
		/// keep firing until a new connection is built; the parameter count entry is kept.
		/// </summary>
		public void Unsubscribe(String methodName)
		{
			if (!String.IsNullOrEmpty(methodName))
			{
				lock(_stateLock)
				{
					if (_methodSubscriptions.ContainsKey(methodName))
					{
						_methodSubscriptions.Remove(methodName);
					}
				}
			}
		}

		public delegate void Callback(object state);
        /// <summary>
        /// Calls a hub method without waiting for a server result, under _stateLock and only while
        /// Connected. Otherwise the call is dropped without notice and the callback never runs;
        /// when the call is sent, the callback runs after the SendAsync task finishes, whatever its
        /// outcome.
        /// </summary>
        public void Invoke(String methodName, Callback? callback, object? callbackState, params object[] args)
        {
			lock(_stateLock)
			{
				if (IsConnected)
				{
					var connection = _connection;
					if (connection != null)
					{
						SSignalRCallbackInfo info = new SSignalRCallbackInfo { callback = callback, state = callbackState };
						// Null and empty args both use the no-argument overload; five or more
						// arguments are logged and not sent.
						switch (args?.Length)
						{
							case null:
							case 0:
								connection.SendAsync(methodName).ContinueWith(InvokeCallbackOnFinished, info);
								break;

							case 1:
								connection.SendAsync(methodName, args[0]).ContinueWith(InvokeCallbackOnFinished, info);
								break;

							case 2:
								connection.SendAsync(methodName, args[0], args[1]).ContinueWith(InvokeCallbackOnFinished, info);
								break;

							case 3:
								connection.SendAsync(methodName, args[0], args[1], args[2]).ContinueWith(InvokeCallbackOnFinished, info);
								break;

							case 4:
								connection.SendAsync(methodName, args[0], args[1], args[2], args[3]).ContinueWith(InvokeCallbackOnFinished, info);
								break;

							default:
								VsLogger.LogError(kLogTag, $"Paramater count of {args.Length} not supported");
								break;
						}
					}
				}
			}
		}

		#endregion

		#region Ping timeout

		/// <summary>
		/// Passes the delegate instance that is current now, so handlers added after queuing do not
		/// run for this event.
		/// </summary>
		protected void StartAction()
		{
			if(_onStart != null)
			{
                AddAction(_onStart);
			}
		}

		protected void StopAction()
		{
			if(_onStop != null)
			{
                AddAction(_onStop);
			}
		}

		/// <summary>
		/// Resetting the idle clock here means the first ping check comes a full IDLE_TIMEOUT after
		/// connecting.
		/// </summary>
		protected void ConnectedAction()
		{
			_lastReceivedActionUtc = DateTimeOffset.UtcNow;

			if(_onConnected != null)
			{
                AddAction(_onConnected);
			}
		}

		protected void ReconnectedAction()
		{
			_lastReceivedActionUtc = DateTimeOffset.UtcNow;

			if(_onReconnected != null)
			{
                AddAction(_onReconnected);
			}
		}

		/// <summary>
		/// Called for each bound hub message, so any incoming traffic, not just ping replies,
		/// postpones pinging.
		/// </summary>
		protected void ReceivedAction()
		{
			_lastReceivedActionUtc = DateTimeOffset.UtcNow;

			if(_onReceived != null)
			{
                AddAction(_onReceived);
			}
		}

		protected void ErrorAction(Exception e)
		{
			if(_onError != null)
			{
                // The closure carries the exception along, and _onError is read again when the
                // queued action runs.
                AddAction(() => _onError?.Invoke(e));
			}
		}

		protected void ClosedAction()
		{
			// Inform subscribers on the main thread
			if(_onDisconnected != null)
			{
                AddAction(_onDisconnected);
			}
		}
		
		protected TimeSpan IdleTime()
		{
			return DateTimeOffset.UtcNow - _lastReceivedActionUtc;
		}

		/// <summary>
		/// Making the two indexes equal clears unanswered pings from an earlier connection before
		/// the first check, which comes IDLE_TIMEOUT later.
		/// </summary>
		protected void StartPingingServer()
		{
			_lastPingIndexReply = _pingIndex;
			_keepAliveTimer.Change(IDLE_TIMEOUT, Timeout.InfiniteTimeSpan);
		}

		protected void StopPingingServer()
		{
			_keepAliveTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
		}

		/// <summary>
		/// Each tick has three outcomes: too many unanswered pings forces a new connection, recent
		/// traffic re-arms the timer for IDLE_TIMEOUT, and otherwise a ping is queued with the next
		/// check PING_SERVER_TIMEOUT later. Example with a silent server after the idle period:
		/// pings 1, 2 and 3 go out 10 seconds apart, and the tick 10 seconds after the third sees 3
		/// - 0 = 3 and reconnects.
		/// </summary>
		protected void KeepAliveCallback(object state)
		{
            VsLogger.LogDebug(kLogTag, "KeepAliveCallback() called");

			Int64 pingsWithoutResponseCount = _pingIndex - _lastPingIndexReply;

			if(pingsWithoutResponseCount >= ALLOWED_PING_SERVER_CONSECUTIVE_TIMEOUT)
			{
				if(IsConnected)
				{
					VsLogger.LogError(kLogTag, $"Sent {pingsWithoutResponseCount.ToString()} pings, but received no replies. Going to start a new connection");
					StopPingingServer();

                    // Checked again inside the queued request because the connection may change
                    // before it runs; the timer stays disarmed, and StopConnection disarms it as
                    // well.
                    AddRequest(() =>
                    {
						if(IsConnected)
						{
							StopConnection();
							StartReconnectionThread();
						}
					});
				}
				else
				{
					VsLogger.LogError(kLogTag, "KeepAliveCallback() called while not connected");
                }
			}
			else if(IdleTime() < IDLE_TIMEOUT)
			{
				// Check back again later
				_lastPingIndexReply = _pingIndex;
				// Forgives pings whose replies never came, as long as other traffic arrived
				// recently.
				_keepAliveTimer.Change(IDLE_TIMEOUT, Timeout.InfiniteTimeSpan);
			}
			else
			{
				Int64 id = Interlocked.Increment(ref _pingIndex);
                VsLogger.LogDebug(kLogTag, $"Sending ping to server with id {id}");

                AddRequest(() =>
				{
					// The timer is re-armed only after Invoke returns. The ping carries its id,
					// the local time as text and a keepalive tag.
					Invoke("PingServer", null, null, new object[] { id, DateTimeOffset.Now.ToString(), "keepalive" });
					_keepAliveTimer.Change(PING_SERVER_TIMEOUT, Timeout.InfiniteTimeSpan);
				});
			}
		}

		/// <summary>
		/// Returns the callback bound to PingServerReply. The first argument, whatever its runtime
		/// type, is turned into text with ToString and parsed as the ping id; a non-numeric value
		/// is logged and ignored.
		/// </summary>
		protected Action<object[]> OnPingServerReply()
		{
			return (objectArray) =>
			{
				Int64 id;

				if (!Int64.TryParse(objectArray[0].ToString(), out id))
				{
					VsLogger.LogError(kLogTag, "OnPingServerReply() called with invalid object list");
					return;
				}

                VsLogger.LogDebug(kLogTag, $"OnPingServerReply() called with id {id}");

				// Stores the echoed id as it is: with ids 1 to 3 sent and 3 echoed,
				// KeepAliveCallback sees zero unanswered pings.
				_lastPingIndexReply = id;
			};
		}

		/// <summary>
		/// With now=true, Invoke runs on the calling thread immediately; otherwise the send waits
		/// its turn in the request queue. The header and data reach the hub's Send method as two
		/// arguments.
		/// </summary>
		public void Send(MessageHeader header, Object data, bool now = false, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			Action request = () =>
            {
				Invoke("Send", callback, state, new object[] { header, data });
				Interlocked.Increment(ref _sentTotal);
			};

			if(now)
			{
				request();
			}
			else
			{
				AddRequest(request);
			}
		}

		public void Send(Int64 id, SendType sendType, List<string> toList, Object data, string subject = null, bool now = false, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			// opcode 2 marks a byte[] payload and 1 marks any other type, including null;
			// SendChunks uses 3 for file fragments.
			MessageHeader header = new MessageHeader{ message_id = id, send_type = sendType, to_list = toList, subject = subject, opcode = (data?.GetType() == typeof(byte[])) ? 2 : 1 };
			Send(header, data, now, callback, state);
		}

		public void SendText(Int64 id, SendType sendType, String to, String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			// A null or empty recipient becomes a null list, the same form the broadcast helpers
			// send.
			var toList = (!String.IsNullOrEmpty(to)) ? new List<String>() {to} : null;
			SendText(id, sendType, toList, message, subject, callback, state);
		}

		public void SendText(Int64 id, SendType sendType, List<String> toList, String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			MessageHeader header = new MessageHeader{ message_id = id, send_type = sendType, to_list = toList, subject = subject, opcode = 1 };
			Send(header, message, false, callback, state);
		}

		public void SendTo(String toEmail, String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			// The id and the counter are taken on the caller's thread, so ids follow call order
			// even though the send itself is queued.
			var messageId = Interlocked.Increment(ref _messageId);
            Interlocked.Increment(ref _sendToMessageCount);

            SendText(messageId, SendType.SEND_TO, toEmail, message, subject, callback, state);
		}

		public void SendToTeamMember(String toEmail, String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
			Interlocked.Increment(ref _sendToTeamMemberMessageCount);

			SendText(messageId, SendType.SEND_TO_TEAM_MEMBER, toEmail, message, subject, callback, state);
		}

		public void BroadcastToAll(String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
            Interlocked.Increment(ref _broadcastToAllMessageCount);

            SendText(messageId, SendType.BROADCAST_TO_ALL, (List<String>)null, message, subject, callback, state);
		}

		public void BroadcastToMyTeam(String toTeamName, String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
            Interlocked.Increment(ref _broadcastToMyTeamMessageCount);

            SendText(messageId, SendType.BROADCAST_TO_MY_TEAM, toTeamName, message, subject, callback, state);
		}

		public void BroadcastToAllMyTeams(String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
            Interlocked.Increment(ref _broadcastToAllMyTeamsMessageCount);

            SendText(messageId, SendType.BROADCAST_TO_ALL_MY_TEAMS, (List<String>) null, message, subject, callback, state);
		}

		public void SendToEmailList(List<String> emailList, String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			// A null or empty list sends nothing and uses no message id.
			if (emailList != null && emailList.Count > 0)
			{
				var messageId = Interlocked.Increment(ref _messageId);
				Interlocked.Increment(ref _sendToMessageCount);

				SendText(messageId, SendType.SEND_TO_EMAIL_LIST, emailList, message, subject, callback, state);
			}
		}

		public void SendToMeetingParticipants(String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			// Without a current meeting session nothing is sent and no id is used; otherwise the
			// session id itself is the recipient.
			var meetingSessionId = MeetingApi.SessionId;
			if (!String.IsNullOrEmpty(meetingSessionId))
			{
				var messageId = Interlocked.Increment(ref _messageId);
				Interlocked.Increment(ref _sendToMessageCount);

				SendText(messageId, SendType.SEND_TO_MEETING_PARTICIPANTS, meetingSessionId, message, subject, callback, state);
			}
		}

		public void BroadcastToDirectoryContacts(String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
			Interlocked.Increment(ref _sendToMessageCount);

			SendText(messageId, SendType.BROADCAST_TO_DIRECTORY_CONTACTS, (List<String>) null, message, subject, callback, state);
		}

		public void BroadcastToDirectoryOwners(String message, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
			Interlocked.Increment(ref _sendToMessageCount);

			SendText(messageId, SendType.BROADCAST_TO_DIRECTORY_OWNERS, (List<String>) null, message, subject, callback, state);
		}

		public void SendBinary(Int64 id, SendType sendType, String to, byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var toList = (!String.IsNullOrEmpty(to)) ? new List<String>() {to} : null;
			SendBinary(id, sendType, toList, bytes, subject, callback, state);
		}

		public void SendBinary(Int64 id, SendType sendType, List<String> toList, byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			MessageHeader header = new MessageHeader{ message_id = id, send_type = sendType, to_list = toList, subject = subject, opcode = 2 };
			Send(header, bytes, false, callback, state);
		}

		public void SendTo(String toEmail, byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
            Interlocked.Increment(ref _sendToMessageCount);

            SendBinary(messageId, SendType.SEND_TO, toEmail, bytes, subject, callback, state);
		}

		/// <summary>
		/// Send to the connectionIds, which is an otherwise undocumented feature of vMeeting's SignalR service
		/// </summary>
		public void SendToConnectionIds(List<String> connectionIds, Object data, string subject, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			// The id is taken while the header is built, and the counter is bumped after the send
			// has been queued or made.
			MessageHeader header = new MessageHeader {
                send_type = SendType.SEND_TO_SIGNALR_CONNECTION_ID,
                to_list = connectionIds,
                subject = subject,
                message_id = Interlocked.Increment(ref _messageId),
                opcode = (data?.GetType() == typeof(byte[])) ? 2 : 1
			};

			Send(header, data, false, callback, state);
			Interlocked.Increment(ref _sendToMessageCount);
		}

		public void SendToTeamMember(String toEmail, byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
			Interlocked.Increment(ref _sendToTeamMemberMessageCount);

			SendBinary(messageId, SendType.SEND_TO_TEAM_MEMBER, toEmail, bytes, subject, callback, state);
		}

		public void BroadcastToAll(byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
            Interlocked.Increment(ref _broadcastToAllMessageCount);

            SendBinary(messageId, SendType.BROADCAST_TO_ALL, (List<String>)null, bytes, subject, callback, state);
		}

		public void BroadcastToMyTeam(String toTeamName, byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
            Interlocked.Increment(ref _broadcastToMyTeamMessageCount);

            SendBinary(messageId, SendType.BROADCAST_TO_MY_TEAM, toTeamName, bytes, subject, callback, state);
		}

		public void BroadcastToAllMyTeams(byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
            Interlocked.Increment(ref _broadcastToAllMyTeamsMessageCount);

            SendBinary(messageId, SendType.BROADCAST_TO_ALL_MY_TEAMS, (List<String>) null, bytes, subject, callback, state);
		}

		public void SendToEmailList(List<String> emailList, byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			if (emailList != null && emailList.Count > 0)
			{
				var messageId = Interlocked.Increment(ref _messageId);
				Interlocked.Increment(ref _sendToMessageCount);

				SendBinary(messageId, SendType.SEND_TO_EMAIL_LIST, emailList, bytes, subject, callback, state);
			}
		}

		public void SendToMeetingParticipants(byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var meetingSessionId = MeetingApi.SessionId;
			if (!String.IsNullOrEmpty(meetingSessionId))
			{
				var messageId = Interlocked.Increment(ref _messageId);
				Interlocked.Increment(ref _sendToMessageCount);
				SendBinary(messageId, SendType.SEND_TO_MEETING_PARTICIPANTS, meetingSessionId, bytes, subject, callback, state);
			}
		}

		public void BroadcastToDirectoryContacts(byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
			Interlocked.Increment(ref _sendToMessageCount);

			SendBinary(messageId, SendType.BROADCAST_TO_DIRECTORY_CONTACTS, (List<String>) null, bytes, subject, callback, state);
		}

		public void BroadcastToDirectoryOwners(byte[] bytes, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			var messageId = Interlocked.Increment(ref _messageId);
			Interlocked.Increment(ref _sendToMessageCount);

			SendBinary(messageId, SendType.BROADCAST_TO_DIRECTORY_OWNERS, (List<String>) null, bytes, subject, callback, state);
		}

		/// <summary>
		/// A null path returns at once, and SendChunks also drops missing, empty or oversized
		/// files, so the callback does not run in those cases.
		/// </summary>
		public void SendFile(SendType sendType, String to, String pathName, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			if(pathName == null)
			{
				return;
			}

			SendChunks(sendType, to, pathName, subject, callback, state);
		}

		/// <summary>
		/// Validation runs on the caller, while the copy and upload run in a background task. The
		/// file is first copied into DownloadsPath under a name built from the login session id and
		/// the message id. It is then read in fragments of CHUNK_SIZE_MAX minus 1024 bytes, each
		/// sent at once with opcode 3, and a zero-length trailer that alone carries the callback
		/// closes the upload.
		/// </summary>
		protected void SendChunks(SendType sendType, String to, String srcPathName, string subject = null, albeBexSignalR.Callback? callback = null, object? callbackState = null)
		{
			FileInfo fileInfo = new FileInfo(srcPathName);
        	if (!fileInfo.Exists || (fileInfo.Length == 0) || (fileInfo.Length > ServerHub.MAX_FILE_SZE_ALLOWED))
        	{
            	return;
        	}

			// All chunks share the same message_id
			var messageId = Interlocked.Increment(ref _messageId);

			Task.Run(() =>
			{
				try
				{
					String fileName = Path.GetFileName(srcPathName);
					fileName = albeBexHttp.CreateFileName(fileName, OauthToken.Instance.LoginSessionId.ToString(), messageId.ToString());

					String dstPathName = albeBexHttp.CreateFilePath(DownloadsPath, fileName);
					if (dstPathName == null)
					{
						return;
					}

					File.Copy(srcPathName, dstPathName, true);

					using FileStream fs = fileInfo.OpenRead();
					using BinaryReader br = new BinaryReader(fs);
					
					Int64 totalLength = fs.Length;
					Int64 totalWritten = 0;
					Int64 globalIndex = 0;
					int fragmentIndex = 0;

					Int64 CHUNK_SIZE = ServerHub.CHUNK_SIZE_MAX - 1024;

					Int64 left = totalLength;
					byte[] buffer = null;
					while (left > 0)
					{
						// Shrinking CHUNK_SIZE for the last piece also makes that fragment's
						// Content-Length match the bytes left.
						if (left < CHUNK_SIZE)
						{
							CHUNK_SIZE = left;
						}

						buffer = br.ReadBytes((int)CHUNK_SIZE);
						int count = buffer.Length;
						globalIndex += count;

						// Example with a 1000-byte chunk size and a 2500-byte file: fragments 0, 1
						// and 2 carry bytes 0-1000/2500, 1000-2000/2500 and 2000-2500/2500, with
						// lengths 1000, 1000 and 500. The range end is the offset just after the
						// fragment.
						MessageHeader header = new MessageHeader { 
                            message_id = messageId, 
                            send_type = sendType, 
                            to_list = new List<string>() { to }, 
                            subject = subject, 
                            opcode = 3,
							http = new Dictionary<string, string>() 
							{
								{ "File-Name", fileName },
								{ "Content-Length", CHUNK_SIZE.ToString() },
								{ "Content-Range", String.Format("bytes {0}-{1}/{2}", totalWritten, globalIndex, totalLength) },
								{ "Chunked-Fragment", fragmentIndex.ToString() }
							}
                        };

						// Rate limit the task. Otherwise, the uploader will timeout for lack of streaming
						Send(header, buffer, true);

						totalWritten += count;
						fragmentIndex++;

						left -= count;
					}

					// End fragment with 0-byte trailer
					MessageHeader headerEnd = new MessageHeader { 
                        message_id = messageId, 
                        send_type = sendType, 
                        to_list = new List<String>() { to }, 
                        subject = subject, 
                        opcode = 3,
						http = new Dictionary<string, string>() { 
							{ "File-Name", fileName },
							{ "Content-Length", "0" },
							{ "Content-Range", String.Format("bytes {0}-{1}/{2}", totalWritten, globalIndex, totalLength) },
							{ "Chunked-Fragment", fragmentIndex.ToString() } }
                    };

					// For the example above, the trailer is fragment 3 with length 0 and range
					// 2500-2500/2500; it is the only send that carries the caller's callback.
					Send(headerEnd, null, true, callback, callbackState);
				}
				catch (Exception e)
                {
                    // A failure while copying, reading or sending ends the upload and is only
                    // logged at debug level, so no callback runs.
                    VsLogger.LogDebug(kLogTag, $"SendChunks Exception: {e.ToString()}");
                }
			});
		}

		/// <summary>
		/// Send data to all clients connected to a specific meeting. Used by albebex meeting mobile apps.
		/// </summary>
		public void SendToMeeting(SendType sendType, Object data, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			// Unlike the other helpers, the message id and counter are taken when the queued
			// request runs, and Invoke is called directly, so _sentTotal is not updated. Nothing
			// is queued when there is no meeting session.
			var meetingSessionId = MeetingApi.SessionId;

			if (!String.IsNullOrEmpty(meetingSessionId))
			{
				var request = new Action(() =>
				{
                    // Only need one message id
					MessageHeader header = new MessageHeader
					{
						send_type = sendType,
						to_list = new List<String>() { meetingSessionId },
						subject = subject,
						message_id = Interlocked.Increment(ref _messageId),
						opcode = (data?.GetType() == typeof(byte[])) ? 2 : 1
					};

					Interlocked.Increment(ref _sendToMessageCount);
					Invoke("Send", callback, state, new object[] { header, data });
				});

				AddRequest(request);

				return;
			}
		}

		/// <summary>
		/// Send audio data to all clients connected to a specific meeting. Used by albebex meeting mobile apps.
		/// </summary>
		public void SendMeetingAudio(Object data, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			SendToMeeting(SendType.SEND_TO_MEETING_AUDIO, data, subject, callback, state);
		}

		/// <summary>
		/// Send data (audio or video) to all clients connected to a specific meeting. Used by albebex meeting mobile apps.
		/// </summary>
		public void SendMeetingData(Object data, string subject = null, albeBexSignalR.Callback? callback = null, object? state = null)
		{
			SendToMeeting(SendType.SEND_TO_MEETING_DATA, data, subject, callback, state);
		}

		#endregion

		/// <summary>
		/// Continuation for SendAsync. The task status is not checked, so the callback cannot tell
		/// success from failure; an exception thrown by the callback is logged.
		/// </summary>
		protected void InvokeCallbackOnFinished(Task task, object state)
        {
            if (state is SSignalRCallbackInfo)
            {
                SSignalRCallbackInfo callbackState = (SSignalRCallbackInfo)state;
                try
                {
                    callbackState.callback?.Invoke(callbackState.state);
                }
                catch (Exception e)
                {
                    VsLogger.LogErrorException(kLogTag, "InvokeCallbackOnFinished() failed", e);
                }
            }
            else
            {
                VsLogger.LogError(kLogTag, "InvokeCallbackOnFinished() called with invalid state");
            }
        }

		// albeBex Meeting SignalR Hub methods

		// Used by the vMeetingMvc server instead of using send
		public void MeetingSharedFileNotify(String toEmail, String meetingSessionId, String url, int state, Dictionary<string, string> sharedData)
		{
			AddRequest(() => Invoke("MeetingSharedFileNotify", null, null, new object[] {toEmail, meetingSessionId, url, state, sharedData}));
		}

		public void DirectoryContactsNotify(String data, albeBexSignalR.Callback? callback = null, object? state = null)
        {
			// Queued; the payload goes to the hub method as its single argument.
			AddRequest(() => Invoke("DirectoryContactsNotify", callback, state, new object[] { data }));
		}

		public void DirectoryOwnersNotify(String data, albeBexSignalR.Callback? callback = null, object? state = null)
        {
			AddRequest(() => Invoke("DirectoryOwnersNotify", callback, state, new object[] { data }));
		}

		#endregion

		#endregion
	}
}
