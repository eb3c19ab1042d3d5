/*
 * Manages at most one dedicated thread at a time and gives it a quit flag and a ManualResetEvent
 * to wait on. Start launches a work item on a new thread, first asking any running thread to quit
 * and joining it, with Abort after 5 s. It re-launches the work item 3 s after it throws. The
 * Process, ProcessQueue and ProcessList loops run on that thread; they check _quitThread each pass
 * and sleep on _threadEvent, which SignalEvent, Start and Stop set. Stop ends the thread the same
 * way and clears the flag, so the object can be started again.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace albeBex.Threading
{
    public class WorkerThread : IDisposable
    {
        /// <summary>
        /// Jitter range for the wait when the lock is busy; Next excludes the maximum, so waits are
        /// 30–59 ms.
        /// </summary>
        public static readonly int RANDOM_WAIT_TIMEOUT_MIN = 30;
        public static readonly int RANDOM_WAIT_TIMEOUT_MAX = 60;

        /// <summary>
        /// A work item that fails at once is restarted at most about every 3 s, not in a tight
        /// loop.
        /// </summary>
        public static readonly int THREAD_RESTART_TIMEOUT = 3 * 1000;         // milliseconds
        /// <summary>
        /// How long Start and Stop wait for a signalled thread to finish before aborting it.
        /// </summary>
        public static readonly int THREAD_JOIN_TIMEOUT    = 5 * 1000;         // milliseconds
        /// <summary>
        /// 5 minutes: an unsignalled idle loop still re-checks its work and _quitThread at this
        /// interval.
        /// </summary>
        public static readonly int IDLE_WAIT_TIME         = 5 * 60 * 1000;    // milliseconds

        protected static Random _random = new Random();

        /// <summary>
        /// Makes Start and Stop exclusive, so only one of them replaces or ends _thread at a time.
        /// </summary>
        private readonly object _threadLock = new object();
        /// <summary>
        /// Start and Stop set this only while ending a thread and clear it afterwards; Start
        /// launches nothing while it is set.
        /// </summary>
        protected bool _quitThread = false;
        protected Thread _thread = null;
        /// <summary>
        /// Counts launches, including restarts after an exception; the first launch logs 0.
        /// </summary>
        protected int _threadRestartCount = 0;
        /// <summary>
        /// Manual reset: a Set stays signalled until a loop calls Reset at the top of its next
        /// pass.
        /// </summary>
        protected volatile ManualResetEvent _threadEvent = new ManualResetEvent(false);

        public WorkerThread() {}

        ~WorkerThread()
        {
            Dispose(false);
        }

        protected virtual void Dispose(bool disposing) 
        {
            Stop();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void SignalEvent()
        {
            _threadEvent.Set();
        }

        public bool IsAlive()
        {
            return _thread != null && _thread.IsAlive;
        }

        /// <summary>
        /// Wraps a parameterless work item so it goes through the main Start with normal priority
        /// and no state.
        /// </summary>
        public void Start(ThreadStart workItem)
        {
            // delegate to the parameterized Start
            ParameterizedThreadStart workItemDelegate = (state)=>
            {
                workItem.Invoke();
            };

            Start(workItemDelegate);
        }

        /// <summary>
        /// The thread body runs workItem(state); on an exception it logs, waits
        /// THREAD_RESTART_TIMEOUT and calls Start again from the failing thread. If workItem
        /// returns normally, the thread ends and is not restarted.
        /// </summary>
        public void Start(ParameterizedThreadStart workItem, ThreadPriority priority = ThreadPriority.Normal, object state = null)
        {
            int threadStartCount;
            lock (_threadLock)
            {
                if (!_quitThread)
                {
                    // Copied to a local, so the closure logs the number of this launch.
                    threadStartCount = _threadRestartCount++;
                    ThreadStart threadStart = ()=>
                    {
                        if (state != null)
                        {
                            Console.WriteLine($"Worker thread {state.ToString()} ({threadStartCount}) called");
                        }
                        else
                        {
                            Console.WriteLine($"Worker thread {threadStartCount} called");
                        }
                        
                        // swallow exceptions and attempt to re-launch thread if it crashes
                        try
                        {
                            workItem.Invoke(state);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Worker thread {threadStartCount} Exception: {ex.ToString()}");
                            
                            // Neglect to throw it up, attempt to restart the thread
                            Thread.Sleep(THREAD_RESTART_TIMEOUT);
                            
                            // Re-Launch
                            Start(workItem, priority, state);
                        }
                        if (state != null)
                        {
                            Console.WriteLine($"Worker thread {state.ToString()} ({threadStartCount}) exiting");
                        }
                        else
                        {
                            Console.WriteLine($"Worker thread {threadStartCount} exiting");
                        }
                    };

                    // When the failing worker re-launches itself, _thread is the current thread,
                    // and joining it would wait on itself. So the old thread is not joined; it
                    // logs and exits after the new one starts.
                    if (IsAlive() && _thread != Thread.CurrentThread)
                    {
                        // let running thread clean-up
                        _quitThread = true;
                        SignalEvent();
                        if (!_thread.Join(THREAD_JOIN_TIMEOUT))
                        {
                            // hard exit
                            _thread.Abort();
                            _thread.Join(); // wait to make sure it's completely dead
                        }
                        // Cleared so the new thread's loop does not see the quit request meant for
                        // the old one.
                        _quitThread = false;
                    }

                    _thread = new Thread(threadStart);
                    _thread.Priority = priority;
                    _thread.Start();
                }
            }
        }

        /// <summary>
        /// Sets the quit flag, then wakes and joins the thread, aborting it after
        /// THREAD_JOIN_TIMEOUT; it then clears the flag so a later Start works. With no thread
        /// running, it only resets the fields.
        /// </summary>
        public void Stop()
        {
            lock (_threadLock)
            {
                _quitThread = true;
                if (IsAlive())
                {
                    // let running thread clean-up
                    SignalEvent();
                    if (!_thread.Join(THREAD_JOIN_TIMEOUT))
                    {
                        // hard exit
                        _thread.Abort();
                        _thread.Join(); // wait to make sure it's completely dead
                    }
                }
                _thread = null;
                _quitThread = false;
            }
        }

        /// <summary>
        /// Runs doWork once per pass and then waits for SignalEvent or IDLE_WAIT_TIME. Because
        /// Reset comes before doWork, a signal raised during doWork makes the wait return at once.
        /// </summary>
        public void Process(string name, Action doWork)
        {
            Console.WriteLine($"Running {name} worker thread");
            while (!_quitThread)
            {
                // reset
                _threadEvent.Reset();

                // do work
                doWork.Invoke();

                // Wait time, avoid infinite spin as we wait for Event hook
                _threadEvent.WaitOne(IDLE_WAIT_TIME);
            }
            Console.WriteLine($"Exiting {name} worker thread");
        }

        /// <summary>
        /// doWork is called again while sink holds items, so each call must remove at least one
        /// item; otherwise the inner loop never ends and _quitThread is never checked.
        /// </summary>
        public void ProcessQueue<T>(string name, QueueScheduler queueScheduler, Queue<T> sink, Action<Queue<T>> doWork)
        {
            Console.WriteLine($"Running {name} worker thread");
            while (!_quitThread)
            {
                // reset
                _threadEvent.Reset();

                // check if it's time to Enqueue
                queueScheduler.Invoke();

                while (sink.Count > 0)
                {
                    // do work
                    doWork.Invoke(sink);

                    // check if it's time to Enqueue
                    queueScheduler.Invoke();
                }

                // Wait time, avoid infinite spin as we wait for Event hook
                _threadEvent.WaitOne(IDLE_WAIT_TIME);
            }
            Console.WriteLine($"Exiting {name} worker thread");
        }

        /// <summary>
        /// Same double-buffer loop as albeBexHttp.ProcessQueue, but it stops on _quitThread, wakes
        /// on _threadEvent and idles for IDLE_WAIT_TIME. Producers add to source under sourceLock,
        /// then call SignalEvent; the ref swap changes the caller's fields.
        /// </summary>
        public void ProcessQueue<T>(string name, object sourceLock, ref Queue<T> source, ref Queue<T> sink, Action<Queue<T>> doWork)
        {
            // setup
            int elementCountSink = sink.Count;
            int sleepTimeout;

            bool haveWork;
            bool lockFailed = false;

            Console.WriteLine($"Running {name} worker thread");
            while (!_quitThread)
            {
                // reset
                _threadEvent.Reset();

                bool didWork = false;

                // Swaps only after doWork has emptied sink, so leftover items are retried before
                // new ones; lockFailed below holds TryEnter's result, so true means the lock was
                // taken.
                if (elementCountSink == 0 && source.Count > 0)
                {
                    haveWork = true;

                    // check if sink is empty, if true, swap source queue with sink queue
                    if (lockFailed = Monitor.TryEnter(sourceLock))
                    {
                        try
                        {
                            if (source.Count > 0)
                            {
                                // swap
                                Queue<T> swap = sink;
                                sink = source;
                                source = swap;
                            }
                        }
                        finally
                        {
                            Monitor.Exit(sourceLock);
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
                    doWork.Invoke(sink);

                    // check for more work, we did work
                    elementCountSink = sink.Count;
                    didWork = true;
                }

                // Wait time, avoid infinite spin as we wait for Event hook
                int elementCountSource = source.Count;
                if (elementCountSink == 0 && elementCountSource == 0)
                {
                    // both idle
                    sleepTimeout = IDLE_WAIT_TIME;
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
                        // Items reached source after the unlocked check, so loop at once; only a
                        // busy lock leads to the jittered wait below.
                        continue;
                    }
                    sleepTimeout = _random.Next(RANDOM_WAIT_TIMEOUT_MIN, RANDOM_WAIT_TIMEOUT_MAX); // milliseconds
                }

                _threadEvent.WaitOne(sleepTimeout);
            }
            Console.WriteLine($"Exiting {name} worker thread");
        }

        /// <summary>
        /// List form: a swap is tried whenever source has items, any leftovers in sink are moved
        /// behind the new items first, and the retry after work waits 100 ms instead of 50.
        /// </summary>
        public void ProcessList<T>(string name, object sourceLock, ref List<T> source, ref List<T> sink, Action<List<T>> doWork)
        {
            // setup
            int elementCountSink = sink.Count;
            int sleepTimeout;

            bool haveWork;
            bool lockFailed = false;

            Console.WriteLine($"Running {name} worker thread");
            while (!_quitThread)
            {
                // reset
                _threadEvent.Reset();

                bool didWork = false;

                if (source.Count > 0)
                {
                    haveWork = true;

                    // check if sink is empty, if true, swap source queue with sink queue
                    if (lockFailed = Monitor.TryEnter(sourceLock))
                    {
                        try
                        {
                            if (source.Count > 0)
                            {
                                // there might already be something in the sink-p, if so, add it to the source queue
                                if (elementCountSink > 0)
                                {
                                    // Example: sink [a], source [b, c] gives source [b, c, a];
                                    // after the swap, sink is [b, c, a] and source is the emptied
                                    // list.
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
                            Monitor.Exit(sourceLock);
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
                    doWork.Invoke(sink);

                    // check for more work, we did work
                    elementCountSink = sink.Count;
                    didWork = true;
                }

                // Wait time, avoid infinite spin as we wait for Event hook
                int elementCountSource = source.Count;
                if (elementCountSink == 0 && elementCountSource == 0)
                {
                    // both idle
                    sleepTimeout = IDLE_WAIT_TIME;
                }
                else if (didWork)
                {
                    if (elementCountSource > 0)
                    {
                        // we did work and there's more work to do, loop again
                        continue;
                    }
                    // shorter timeout
                    sleepTimeout = 100; // milliseconds
                }
                else
                {
                    // shorter timeout and we're just here because we have work but our lock failed
                    if (!haveWork || lockFailed)
                    {
                        continue;
                    }
                    sleepTimeout = _random.Next(RANDOM_WAIT_TIMEOUT_MIN, RANDOM_WAIT_TIMEOUT_MAX); // milliseconds
                }

                _threadEvent.WaitOne(sleepTimeout);
            }
            Console.WriteLine($"Exiting {name} worker thread");
        }

    }
}
