namespace albeBex.Threading
{
    /// <summary>
    /// Called by WorkerThread.ProcessQueue to check whether it's time to enqueue.
    /// </summary>
    public delegate void QueueScheduler();
}
