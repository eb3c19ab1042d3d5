using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Names of the threads that registered themselves (Add, or a VsThreadInstance scope), for the
/// log lines and the threadStart/threadStop metadata records.
/// </summary>
public static class VsThreadManager
{
    private static readonly Dictionary<int, string> threadNames = new Dictionary<int, string>();
    private static volatile bool threadNamingAllowed;

    /// <summary>
    /// When allowed, registering also sets Thread.Name (once per thread; never on pool threads,
    /// which would keep the name after the work item).
    /// </summary>
    public static void SetThreadNamingAllowed(bool allowed)
    {
        threadNamingAllowed = allowed;
    }

    /// <summary>
    /// Registers the calling thread for the rest of its life. description, stop and autoAllocate
    /// are taken for the callers' sake and not used.
    /// </summary>
    public static void Add(string name, string description, stopDelegate stop, bool autoAllocate)
    {
        Register(name);
    }

    /// <summary>
    /// Registers the calling thread under name; returns the name it had before (null if none).
    /// </summary>
    internal static string Register(string name)
    {
        Thread thread = Thread.CurrentThread;
        string previousName;
        lock (threadNames)
        {
            threadNames.TryGetValue(thread.ManagedThreadId, out previousName);
            threadNames[thread.ManagedThreadId] = name;
        }
        if (threadNamingAllowed && thread.Name == null && !thread.IsThreadPoolThread)
        {
            try
            {
                thread.Name = name;
            }
            catch (System.InvalidOperationException)
            {
                // Named meanwhile; the registered name is still used in the log.
            }
        }
        VsLoggerMetadata.LogThreadStart(thread.ManagedThreadId, name);
        return previousName;
    }

    /// <summary>
    /// Ends a registration of threadId, putting back the name it had before (if any).
    /// </summary>
    internal static void Unregister(int threadId, string previousName)
    {
        lock (threadNames)
        {
            if (previousName == null)
                threadNames.Remove(threadId);
            else
                threadNames[threadId] = previousName;
        }
        VsLoggerMetadata.LogThreadStop(threadId);
    }

    /// <summary>
    /// The registered name of the thread, else its Thread.Name (may be null).
    /// </summary>
    internal static string GetThreadName(Thread thread)
    {
        lock (threadNames)
        {
            if (threadNames.TryGetValue(thread.ManagedThreadId, out string name))
                return name;
        }
        return thread.Name;
    }
}
