/*
 * Buffers notifications for a client application in four bounded queues and hands them to one
 * callback delegate. QueueEvent sends each event by type into the audio, control, image or
 * flushable queue, or into a single latest-wins slot for cursor-select-from-cache events.
 * ProcessQueue drains these and invokes the delegate, either when the caller polls or from a
 * background thread that the constructor starts. ProcessQueue and QueueEvent share a poll counter:
 * if the counter stalls for more than two seconds, the audio, image and flushable queues are
 * disabled and flushed, and the next poll enables them again.
 */
namespace albeBex.Messaging
{
    using System;
    using System.Threading;
    using System.Runtime.InteropServices;
    using System.Collections.Concurrent; // for BlockingCollection
    using static albeBex.ClientDataTypes;
    using Newtonsoft.Json;

    public class EventManager
    {
        private const string LOGTAG = "PAPI-EventManager";

        /// <summary>
        /// Only the background thread reads this token, and it checks it after each ProcessQueue
        /// batch, so cancelling never interrupts a batch already running.
        /// </summary>
        private readonly CancellationTokenSource cancellationToken = new CancellationTokenSource();
        private readonly AppEventDelegate eventCallbackDelegate;
        private readonly Int32 callerCallbackId;
        private readonly MetricsMessages metricsMessages;
        /// <summary>
        /// When true, no thread is created and events reach the delegate only when the caller
        /// itself calls ProcessQueue; when false, the constructor starts EventHandlerThread to
        /// drain continuously.
        /// </summary>
        private readonly bool fOnlyCallbackDuringUnityPoll = true;
        /// <summary>
        /// Once set, QueueEvent drops every event that lacks the override flag and reports success;
        /// nothing in this class clears it again.
        /// </summary>
        private bool fSilentlyDiscardNewEvents = false;

        private const Int32 QUEUE_AUDIO_IDX = 0;
        private const Int32 QUEUE_CONTROL_IDX = 1;
        private const Int32 QUEUE_IMAGE_IDX = 2;
        private const Int32 QUEUE_FLUSHABLE_IDX = 3;
        /// <summary>
        /// Array order is delivery priority: ProcessQueue restarts its scan at index 0 for every
        /// event, so audio is always emptied before control, image and flushable. A full queue
        /// makes TryAdd return false instead of blocking.
        /// </summary>
        private readonly vQueue[] eventQueues = new vQueue[]
        {
            new vQueue("Audio", 200),            // audio data
            new vQueue("Control", 1000),         // most/all messages
            new vQueue("Image", 400),            // video data
            new vQueue("Flushable", 5)
        };
        
        //cursor select form cache is high volume and high priority (discard all other mouse events)
        private ClientEvents pendingCursorSelectFromCacheEvent = null; //the *last* one - stale ones are purposely lost
        /// <summary>
        /// Guards the single pending slot above; a new event overwrites the previous one, so only
        /// the newest survives until the next drain.
        /// </summary>
        private readonly object pendingCursorSelectFromCacheEventLock = new object();

        /// <summary>
        /// Kept only for GetDebugHtml; mouse events are stored as their MouseEvent payload,
        /// everything else as the whole event.
        /// </summary>
        private ClientEvents lastNonMouseEventProcessed = null;
        private MouseEvent lastMouseEventProcessed = null;

        private bool isClientPolling = true;
        /// <summary>
        /// Incremented on every ProcessQueue call and compared by UpdateIsUnityClientPolling to
        /// detect a client that has stopped polling.
        /// </summary>
        private long numberClientPolls = 0;
        private Thread eventThread = null;

        /// <summary>
        /// Poll count seen at the previous timeout check, plus the time at which a stalled count
        /// was first observed; 0 means no stall is being timed.
        /// </summary>
        private long previousEventManagerPollCount = 0;
        private long lastPollTimeInTicks = 0;
        /// <summary>
        /// 10 * 1000 * 1000 * 2 = 20,000,000 ticks; at 100 ns per DateTime tick this is 2 seconds.
        /// </summary>
        private const long timeoutInTicks = (10L * 1000L * 1000L * 2); /* 2 seconds */
        public EventManager(bool fOnlyCallbackDuringUnityPoll_, 
                            AppEventDelegate eventCallbackDelegate_, Int32 callerCallbackId_,
                            MetricsMessages metricsMessages_)
        {
            fOnlyCallbackDuringUnityPoll = fOnlyCallbackDuringUnityPoll_;
            eventCallbackDelegate = eventCallbackDelegate_;
            callerCallbackId = callerCallbackId_;
            metricsMessages = metricsMessages_;

            // The fields above are assigned first because the thread may call ProcessQueue before
            // the constructor returns.
            if (fOnlyCallbackDuringUnityPoll == false)
            {
                eventThread = new Thread(() => EventHandlerThread());
                eventThread.Start();
            }
        }

        /// <summary>
        /// Builds an HTML snapshot of the poll state, one table row per queue from
        /// vQueue.ToHtmlTableRow, and the last mouse and non-mouse events delivered.
        /// </summary>
        public string GetDebugHtml()
        {
            string html = "<div id=\"EventManager-content\" style=\"background-color:lavender\">";
            html += "<h3>Event Manager</h3>";
            html += String.Format("numberClientPolls: {0}, isClientPolling: {1}, fOnlyCallbackDuringUnityPoll: {2}, SilentlyDiscardNewEvents: {3}<br>",
                                numberClientPolls, isClientPolling, fOnlyCallbackDuringUnityPoll, fSilentlyDiscardNewEvents);
            html += "<table style=\"width:100%\"><tr><th>Name</th><th>Depth</th><th>Capacity</th><th>Disabled</th><th>HiWaterMark</th><th>events</th><th>discards</th></tr>";
            foreach (var q in eventQueues)
            {
                html += q.ToHtmlTableRow();
            }
            html += "</tr></table>";
            if (lastNonMouseEventProcessed != null)
                html += String.Format("lastNonMouseEvent - type: {0}  data: {1}<br>",
                                        lastNonMouseEventProcessed.eEventType, 
                                        (lastNonMouseEventProcessed.eventSpecificData == null ? "null" : lastNonMouseEventProcessed.eventSpecificData.ToString()));
            html += String.Format("lastMouseEvent: {0}<br>",
                                        (lastMouseEventProcessed == null ? "null" : lastMouseEventProcessed.ToString()));
            html += "</div>";
            return html;
        }
        
        /// <summary>
        /// Cancels the token and, in thread mode, optionally waits for the thread to finish its
        /// current batch; in poll-only mode cancelling has no effect on later ProcessQueue calls.
        /// </summary>
        public void Stop(bool fWaitForThreadToStop)
        {
            VsLogger.LogDebug(LOGTAG, String.Format("Stop(fWaitForThreadToStop: {0}) called", fWaitForThreadToStop));

            if (cancellationToken != null)
                cancellationToken.Cancel();

            if (fOnlyCallbackDuringUnityPoll == false)
            {
                if (eventThread != null)
                {
                    // Without waiting, the reference is still cleared, so a later Stop cannot join
                    // the thread.
                    if (fWaitForThreadToStop)
                        eventThread.Join();
                }
                eventThread = null;
            }
            VsLogger.LogDebug(LOGTAG, String.Format("Stop(fWaitForThreadToStop: {0}) complete", fWaitForThreadToStop));
        }

        /// <summary>
        /// Disabling before flushing means events that arrive during the flush are counted as
        /// discards instead of landing in a queue that was just emptied. The control queue and the
        /// pending cursor slot are left running.
        /// </summary>
        public void onHeadsetOff()
        {
            eventQueues[QUEUE_AUDIO_IDX].Disable();
            eventQueues[QUEUE_IMAGE_IDX].Disable();
            eventQueues[QUEUE_FLUSHABLE_IDX].Disable();

            eventQueues[QUEUE_AUDIO_IDX].Flush();
            eventQueues[QUEUE_IMAGE_IDX].Flush();
            eventQueues[QUEUE_FLUSHABLE_IDX].Flush();
        }

        /// <summary>
        /// Re-enables the same three queues whatever the current polling state is.
        /// </summary>
        public void onHeadsetOn()
        {
            eventQueues[QUEUE_AUDIO_IDX].Enable();
            eventQueues[QUEUE_IMAGE_IDX].Enable();
            eventQueues[QUEUE_FLUSHABLE_IDX].Enable();
        }

        /// <summary>
        /// Reached from UpdateIsUnityClientPolling after a two-second stall; it applies the same
        /// disable-then-flush sequence as onHeadsetOff and also records that the client is not
        /// polling.
        /// </summary>
        public void onClientPollingStopped()
        {
            VsLogger.LogError(LOGTAG, "no polls from client - timeout");

            isClientPolling = false;
            eventQueues[QUEUE_AUDIO_IDX].Disable();
            eventQueues[QUEUE_IMAGE_IDX].Disable();
            eventQueues[QUEUE_FLUSHABLE_IDX].Disable();

            eventQueues[QUEUE_AUDIO_IDX].Flush();
            eventQueues[QUEUE_IMAGE_IDX].Flush();
            eventQueues[QUEUE_FLUSHABLE_IDX].Flush();
        }

        /// <summary>
        /// Called from ProcessQueue on the first poll after a stall, so one late poll is enough to
        /// accept media again.
        /// </summary>
        public void onClientPollingResumed()
        {
            VsLogger.LogInformation(LOGTAG, "client has resumed polling");

            isClientPolling = true;
            eventQueues[QUEUE_AUDIO_IDX].Enable();
            eventQueues[QUEUE_IMAGE_IDX].Enable();
            eventQueues[QUEUE_FLUSHABLE_IDX].Enable();
        }

        public bool IsClientPolling()
        {
            return isClientPolling;
        }

        /// <summary>
        /// Used when delivery should end without throwing into a listener; the background thread
        /// sets the same flag itself when cancelled.
        /// </summary>
        public void SilentlyDiscardNewEvents()
        {
            fSilentlyDiscardNewEvents = true;
        }

        /// <summary>
        /// Checks the combined depth every 10 ms until it reaches zero or the budget runs out. With
        /// 35 the loop runs at 35, 25, 15 and 5, so it sleeps at most four times; with 0 or less it
        /// returns without checking. The cursor slot is not counted.
        /// </summary>
        public void SpinAndWaitForQueuesToEmpty(int maxMillisecondsToWait)
        {
            for (int lp = maxMillisecondsToWait; lp > 0; lp -= 10)
            {
                int totalAtLoopStart = 0;
                for (int ii = 0; ii < eventQueues.Length; ii++)
                {
                    totalAtLoopStart += eventQueues[ii].GetCount();
                }

                if (totalAtLoopStart == 0)
                {
                    return;
                }
                Thread.Sleep(10);
            }
        }

        public long GetNumberPolls()
        {
            return numberClientPolls;
        }

        /// <summary>
        /// Returns false only when the target queue is full. A silent discard, a disabled queue and
        /// a cursor-select event all return true, so callers cannot tell a drop from a successful
        /// enqueue.
        /// </summary>
        public bool QueueEvent(ENotificationType eEventType_, EErrorCode errorCode_, object eventSpecificObject_, int requestId_, bool fOverrideSilentDiscard = false)
        {
            if (fSilentlyDiscardNewEvents && fOverrideSilentDiscard == false)
            {
                // client has not polled us in two seconds - we are no longer processing events received from the server
                // headset might throw us events (headset off when user took it off)

                // we don't want to throw the event as it could throw an exception in the listener
                return true;
            }

            // check timeout, resume if needed
            if (fOnlyCallbackDuringUnityPoll == true)
                UpdateIsUnityClientPolling();

            // Routing by type: audio, image and restart requests go to their own bounded queues,
            // cursor-select-from-cache goes to the single slot, and every other type goes to the
            // control queue.
            if (eEventType_ == ENotificationType.AudioDataOpus)
                return eventQueues[QUEUE_AUDIO_IDX].TryAdd(eEventType_, errorCode_, eventSpecificObject_, requestId_);

            if (eEventType_ == ENotificationType.ImageData)
                return eventQueues[QUEUE_IMAGE_IDX].TryAdd(eEventType_, errorCode_, eventSpecificObject_, requestId_);

            if (eEventType_ == ENotificationType.ENotificationType_RestartRequest)
                return eventQueues[QUEUE_FLUSHABLE_IDX].TryAdd(eEventType_, errorCode_, eventSpecificObject_, requestId_);

            //check for special event flooding case for cursor select form cache calls
            //put a flag instead - and merge them manually when polled for (only put this one pending request in the queue - not all of them)
            if (eEventType_ == ENotificationType.CursorSelectFromCacheEvent)
            {
                // If three cursor-select events arrive between drains, only the third is
                // delivered; the earlier two are overwritten here without being counted anywhere.
                lock (pendingCursorSelectFromCacheEventLock)
                {
                    pendingCursorSelectFromCacheEvent = new ClientEvents(ENotificationType.CursorSelectFromCacheEvent,
                            errorCode_, eventSpecificObject_, requestId_);
                }
                return true;
            }

            // everything else
            return eventQueues[QUEUE_CONTROL_IDX].TryAdd(eEventType_, errorCode_, eventSpecificObject_, requestId_);
        }

        /// <summary>
        /// Delivers up to maxEventsToProcess events and returns how many were taken, including any
        /// taken while the delegate is null. Each event comes from the first non-empty queue in
        /// array order. The cursor slot is used only when all queues are empty, so it always goes
        /// last. Every call counts as a poll, even when the limit is 0.
        /// </summary>
        public int ProcessQueue(int maxEventsToProcess)
        {
            int total = 0;

            // check timeout
            numberClientPolls++;

            // Undoes onClientPollingStopped, since a poll proves the client is alive again.
            if (isClientPolling == false)
                // client has resumed polling - need to resume in case the timeout was a false alarm
                onClientPollingResumed();

            try
            {
                while (total < maxEventsToProcess)
                {
                    ClientEvents eventToProcess = null;
                    // The count check skips empty queues cheaply; TryTake can still return null if
                    // another consumer emptied the queue in between, and the scan then moves on.
                    for (int ii = 0; ii < eventQueues.Length; ii++)
                    {
                        if (eventQueues[ii].GetCount() > 0)
                        {
                            eventToProcess = eventQueues[ii].TryTake();
                            if (eventToProcess != null)
                            {
                                ++total;
                                break;
                            }
                        }
                    }

                    // no data was found
                    if (eventToProcess == null)
                    {
                        // check for the special data cache events
                        if (pendingCursorSelectFromCacheEvent != null)
                        {
                            // Reads and clears the slot under the lock so an event written by
                            // QueueEvent between these two steps is not lost.
                            lock (pendingCursorSelectFromCacheEventLock)
                            {
                                eventToProcess = pendingCursorSelectFromCacheEvent;
                                pendingCursorSelectFromCacheEvent = null;
                                ++total;
                            }
                        }
                        else
                        {
                            // Every queue and the slot are empty, so the batch ends early.
                            return total;
                        }
                    }

                    // save debug information
                    if (eventToProcess.eEventType != ENotificationType.MouseEvent)
                        lastNonMouseEventProcessed = eventToProcess;
                    else
                        lastMouseEventProcessed = (MouseEvent)eventToProcess.eventSpecificData;

                    // this should only log events that made it to the client
                    // (metrics for messages received should be in MessagingSystem.cs - aka "home plate")
                    this.metricsMessages.eventDelivered(eventToProcess.eEventType);

                    // send to client
                    if (eventCallbackDelegate != null)
                    {
                        try
                        {
                            // High-volume types such as mouse, media, sound position and actor
                            // updates are left out of the debug log; all types are still delivered
                            // below.
                            if (eventToProcess.eEventType != ENotificationType.ENotificationType_SoundPosition &&
                                eventToProcess.eEventType != ENotificationType.MouseEvent &&
                                eventToProcess.eEventType != ENotificationType.CursorSelectFromCacheEvent &&
                                eventToProcess.eEventType != ENotificationType.ENotificationType_ActorInfo &&
                                eventToProcess.eEventType != ENotificationType.ENotificationType_ActorState &&
                                eventToProcess.eEventType != ENotificationType.MouseMoveEvent &&
                                eventToProcess.eEventType != ENotificationType.ImageData &&
                                eventToProcess.eEventType != ENotificationType.AudioDataOpus)
                            {
                                String debugMsg = String.Format("ClientEvent(notifyType: {0}, errorCode: {1}, object: {2})",
                                                eventToProcess.eEventType, eventToProcess.eErrorCode,
                                                (eventToProcess.eventSpecificData == null ? "null" : eventToProcess.eventSpecificData.ToString()));
                                VsLogger.LogDebug(LOGTAG, debugMsg);
                            }

                            // An exception from the delegate is logged per event and the loop
                            // continues with the next one, so one failing handler does not stop
                            // the batch.
                            eventCallbackDelegate(
                                                  eventToProcess.eErrorCode,
                                                  eventToProcess.eEventType,
                                                  eventToProcess.eventSpecificData,
                                                  callerCallbackId,
                                                  eventToProcess.requestId);
                        }
                        catch (Exception e)
                        {
                            VsLogger.LogErrorException(LOGTAG, "Exception caught from client callback - notifyType: " + eventToProcess.eEventType +
                                                                                ", errorCode: " + eventToProcess.eErrorCode +
                                                                                ", object: " + (eventToProcess.eventSpecificData == null ? "null" : eventToProcess.eventSpecificData.ToString()) + " ", e);
                        }
                    }

                }
            }
            // usually stop() being called and cancelling the token
            catch (InvalidOperationException) { }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // Any other exception ends this batch; the events already taken are still counted
                // in the return value.
                VsLogger.LogError(LOGTAG, "EventHandler - Exception caught: "+e.ToString());
            }
            return total;
        }

        /// <summary>
        /// Runs on each QueueEvent in poll-only mode. Timing starts at the first event seen after
        /// the poll count stops changing, not at the last poll. Example: count stays at 5; an event
        /// at t=0 starts the timer, at t=1 s nothing happens, and at t=2.5 s the 2.5 s elapsed
        /// exceeds the 2 s limit, so polling is marked stopped.
        /// </summary>
        private void UpdateIsUnityClientPolling()
        {
            // see if client has polled us in the last two seconds
            long numberPolls = numberClientPolls;
            if (numberPolls == previousEventManagerPollCount)
            {
                // Once the client is marked as not polling, no further checks run until
                // ProcessQueue resumes it.
                if (isClientPolling == true)
                {
                    long now = DateTime.UtcNow.Ticks;
                    if (lastPollTimeInTicks != 0)
                    {
                        if ((now - lastPollTimeInTicks) > timeoutInTicks)
                        {
                            onClientPollingStopped();
                        }
                    }
                    else
                    {
                        lastPollTimeInTicks = now;
                    }
                }
            }
            else
            {
                // A changed count means the client polled since the last check, so any stall being
                // timed is discarded.
                lastPollTimeInTicks = 0;
            }
            previousEventManagerPollCount = numberPolls;
        }

        /// <summary>
        /// Drains batches of 100 until Stop cancels the token, then sets the silent discard flag so
        /// producers calling QueueEvent keep getting true instead of filling the queues.
        /// </summary>
        private void EventHandlerThread()
        {
            using (new VsThreadInstance("EventHandler", "Thread that processes client application events", null, true))
            {
                VsLogger.LogDebug(LOGTAG, "EventHandler - thread starting");
                while (true)
                {
                    int total = ProcessQueue(100);
                    if (cancellationToken.Token.IsCancellationRequested == true)
                    {
                        // the event handler did not use the proper pattern for cancelling (so we're throwing away events so that messaging system won't block)
                        fSilentlyDiscardNewEvents = true;
                        return;
                    }
                    else if (total != 100)
                    {
                        Thread.Sleep(1);  // dont spin if queue is empty
                    }
                }
            }
        }

        /// <summary>
        /// Wraps a bounded BlockingCollection with an enable switch and counters for the debug
        /// page; callers use only the non-blocking TryAdd and TryTake.
        /// </summary>
        public class vQueue
        {
            private BlockingCollection<ClientEvents> queue;
            private readonly int capacity;
            /// <summary>
            /// Largest depth seen right after a successful add.
            /// </summary>
            private long hiWaterMark;
            private long eventsProcessed;
            /// <summary>
            /// Counts only adds refused while disabled; adds refused because the queue is full are
            /// not counted here.
            /// </summary>
            private long eventsDiscarded;
            private bool isDisabled;
            private String friendlyName = "";

            /// <summary>
            /// Native release routine that Flush uses for image buffers the queue owns when their
            /// events are dropped.
            /// </summary>
            [DllImport("vWindows.dll")]
            public static extern void MemoryRelease(IntPtr memoryPointer, [MarshalAs(UnmanagedType.U1)]Boolean fFreeRequested);

            public vQueue(string friendlyName_, int capacity_)
            {
                this.capacity = capacity_;
                this.friendlyName = friendlyName_;
                this.queue = new BlockingCollection<ClientEvents>(this.capacity);
                this.hiWaterMark = 0;
                this.eventsProcessed = 0;
                this.eventsDiscarded = 0;
                this.isDisabled = false;
            }

            /// <summary>
            /// Empties the queue without counting the removed items as processed or discarded. On
            /// Windows, image events flagged dataAsIntPtrFreeWhenDone have their non-zero buffer
            /// passed to MemoryRelease; other events are simply dropped.
            /// </summary>
            public void Flush()
            {
                // On other platforms nothing is released; items are only drained.
                if (System.Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    ClientEvents unused;
                    while (queue.TryTake(out unused))
                    {
                    };
                    return;
                }

                while (true)
                {
                    ClientEvents removedItem;
                    if (!queue.TryTake(out removedItem))
                        break;

                    if (removedItem.eEventType == ENotificationType.ImageData)
                    {
                        ImageData dataObject = (ImageData)removedItem.eventSpecificData;
                        if (dataObject == null)
                        {
                            // nothing to free
                            continue;
                        }

                        if (dataObject.dataAsIntPtr == (IntPtr)0)
                        {
                            // nothing to free
                            continue;
                        }

                        if (dataObject.dataAsIntPtrFreeWhenDone == true)
                            MemoryRelease(dataObject.dataAsIntPtr, true);
                    }
                }
            }

            public void Disable()
            {
                this.isDisabled = true;
            }

            public void Enable()
            {
                this.isDisabled = false;
            }

            public int GetCount()
            {
                return this.queue.Count;
            }

            /// <summary>
            /// While disabled, the event is counted as a discard and reported as accepted.
            /// Otherwise the non-blocking add fails when the queue already holds capacity items,
            /// e.g. the 201st audio event when none have been taken.
            /// </summary>
            public Boolean TryAdd(ENotificationType eEventType_, EErrorCode errorCode_, object eventSpecificObject_, int requestId_)
            {
                if (this.isDisabled)
                {
                    this.eventsDiscarded++;
                    return true;
                }

                bool retValue = this.queue.TryAdd(new ClientEvents(eEventType_,
                                                                    errorCode_,
                                                                    eventSpecificObject_,
                                                                    requestId_));
                if (retValue == true)
                {
                    long count = queue.Count;
                    if (count > hiWaterMark)
                        hiWaterMark = count;
                }
                return retValue;
            }

            /// <summary>
            /// Returns null when the queue is empty, which lets ProcessQueue treat null as "try the
            /// next queue".
            /// </summary>
            public ClientEvents TryTake()
            {
                ClientEvents retValue;
                if (this.queue.TryTake(out retValue))
                {
                    this.eventsProcessed++;
                    return retValue;
                }
                return null;
            }

            /// <summary>
            /// Column order matches the header row built in GetDebugHtml.
            /// </summary>
            public string ToHtmlTableRow()
            {
                //                          Name                    Depth            Capacity                Disabled          HiWaterMark                         events              discards
                return String.Format("<tr><td>{0}</td><td>{1}</td><td>{2}</td><td>{3}</td><td>{4}</td><td>{5}</td><td>{6}</tr>",
                            this.friendlyName,
                            this.queue.Count,
                            this.capacity,
                            this.isDisabled,
                            this.hiWaterMark,
                            this.eventsProcessed,
                            this.eventsDiscarded);

            }
        }
    }
}
