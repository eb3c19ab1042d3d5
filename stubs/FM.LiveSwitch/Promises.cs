// Stand-in for the LiveSwitch SDK (FM.LiveSwitch), which can't be had here: its promises.
using System;
using System.Collections.Generic;
using System.Threading;

namespace FM.LiveSwitch
{
    /// <summary>A result that arrives later. Callbacks run on the thread that completes it, or at once if it is already complete.</summary>
    public class Future<T>
    {
        private readonly object gate = new object();
        private List<Action> waiting = new List<Action>();
        private bool done, failed;
        private T result;
        private Exception error;

        internal Future() { }

        internal bool Resolve(T value) { return Complete(false, value, null); }

        internal bool Reject(Exception exception) { return Complete(true, default(T), exception ?? new Exception("The promise was rejected.")); }

        internal static Future<T> Resolved(T value) { var f = new Future<T>(); f.Resolve(value); return f; }

        internal static Future<T> Rejected(Exception exception) { var f = new Future<T>(); f.Reject(exception); return f; }

        private bool Complete(bool fail, T value, Exception exception)
        {
            List<Action> callbacks;
            lock (gate)
            {
                if (done) return false;
                done = true; failed = fail; result = value; error = exception;
                callbacks = waiting; waiting = null;
                Monitor.PulseAll(gate);
            }
            foreach (var callback in callbacks) callback();
            return true;
        }

        /// <summary>Calls resolve or reject once the result is known. The returned future completes after the callback.</summary>
        public Future<object> Then(Action<T> resolve, Action<Exception> reject)
        {
            var next = new Future<object>();
            Action run = () =>
            {
                try
                {
                    if (failed) { reject?.Invoke(error); next.Reject(error); }
                    else { resolve?.Invoke(result); next.Resolve(null); }
                }
                catch (Exception exception)
                {
                    // a callback cut short because its process exits (its thread aborted) did not fail
                    if (!(exception is ThreadAbortException)) Log.Write(LogLevel.Error, "A promise callback threw.", exception);
                    next.Reject(exception);
                }
            };
            lock (gate)
            {
                if (!done) { waiting.Add(run); return next; }
            }
            run();
            return next;
        }

        /// <summary>Blocks until the result is known; throws the rejection, or TimeoutException.</summary>
        public T WaitForResult(int timeoutMilliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            lock (gate)
            {
                while (!done)
                {
                    var left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) throw new TimeoutException("The promise did not complete in " + timeoutMilliseconds + " ms.");
                    Monitor.Wait(gate, left);
                }
                if (failed) throw error;
                return result;
            }
        }
    }

    public class PromiseBase<T> : Future<T>
    {
        internal PromiseBase() { }

        public static Future<T> ResolveNow()
        {
            var promise = new PromiseBase<T>();
            promise.Resolve(default(T));
            return promise;
        }
    }
}
