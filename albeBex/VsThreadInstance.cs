using System;
using System.Threading;

/// <summary>
/// Registers the constructing thread with VsThreadManager for the scope of a using block; Dispose
/// ends the registration (and logs threadStop). Nested scopes on one thread restore the outer name.
/// </summary>
public sealed class VsThreadInstance : IDisposable
{
    private readonly int threadId;
    private readonly string previousName;
    private bool disposed;

    /// <summary>
    /// description, stop and autoAllocate are taken for the callers' sake and not used.
    /// </summary>
    public VsThreadInstance(string name, string description, stopDelegate stop = null, bool autoAllocate = false)
    {
        threadId = Thread.CurrentThread.ManagedThreadId;
        previousName = VsThreadManager.Register(name);
    }

    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        VsThreadManager.Unregister(threadId, previousName);
    }
}
