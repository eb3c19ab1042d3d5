/*
 * Accepts video frames from callers on any thread, either as one copied buffer or as separate Y, U
 * and V buffers, and raises them from a single background thread. Callers enqueue into a bounded
 * concurrent queue and signal a ManualResetEvent, and the thread drains the queue on each signal.
 * When a resend interval is given, a one-shot timer re-raises the last frame if no new one arrives
 * in time. Buffers are released once raised, except the frame kept for resending. DoDestroy stops
 * the thread and releases what is left.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using FM.LiveSwitch;

namespace albeBex.LiveSwitch
{
    public class FrameVideoSource : VideoSource
    {
        public override string Label { get { return null; } } // Only for use in MediaUI implementations
        /// <summary>
        /// Signalled by both frame handlers, the resend timer and DoDestroy. The encode thread
        /// resets it before draining, so a frame enqueued during a drain is either drained then or
        /// sets the event again.
        /// </summary>
        readonly ManualResetEvent resetEvent = new ManualResetEvent(false);
        readonly ConcurrentQueue<FrameInfo> framesWaitingToEncode = new ConcurrentQueue<FrameInfo>();
        Thread encodeThread;
        /// <summary>
        /// Volatile because DoDestroy writes it on one thread while the encode thread, timer
        /// callback and frame handlers read it on others.
        /// </summary>
        volatile bool destroyed;
        readonly int maxFramesInQueue;
        /// <summary>
        /// Touched only by the encode thread and never reset, so the first-frame double raise
        /// happens once per instance, not once per start.
        /// </summary>
        bool raisedFirstFrame;
        /// <summary>
        /// Null when no resend interval is given; otherwise created idle and armed only by the
        /// encode thread.
        /// </summary>
        readonly Timer resendLastFrameTimer;
        readonly float? timeWithoutFrameToResendLast;
        /// <summary>
        /// Set by the timer callback and cleared by the encode thread once it acts on it.
        /// </summary>
        volatile bool resendLastFrameRequested;
        const string kLogTag = "FrameVideoSource";

        public FrameVideoSource(VideoFormat format, int maxFramesInQueueWaitingForEncode = 1, float? timeWithoutNewFrameToResendLast = null) : base(format)
        {
            // Values below 1 become 1; with 1, RemoveExcessFramesFromQueue empties the queue
            // before each enqueue, so only the newest frame waits.
            this.maxFramesInQueue = Math.Max(maxFramesInQueueWaitingForEncode, 1);
            timeWithoutFrameToResendLast = timeWithoutNewFrameToResendLast;
            if (timeWithoutNewFrameToResendLast != null)
            {
                // Due time and period are both infinite, so the timer stays idle until the encode
                // thread calls Change after raising a frame.
                resendLastFrameTimer = new Timer(ResendLastFrameTimerCallback, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        public void HandleFrame(IntPtr dataPtr, int dataLength, int width, int height)
        {
            if (destroyed)
            {
                VsLogger.LogWarning(kLogTag, "HandleFrame() ignored since destroyed.");
                return;
            }
            // Drops the oldest waiting frames, which are then never raised, to make room for this
            // one.
            RemoveExcessFramesFromQueue();

            // Use DataBufferPool rather than DataBuffer.Free() after receiving frame. Creating new Frames each time proved too unstable.
            var dataBuffer = DataBufferPool.Instance?.Take(dataLength);
            // Falls back to a plain allocation when the pool is absent or returns null;
            // FreeDataBuffers later logs a warning for such a buffer instead of freeing it.
            if (dataBuffer == null)
            {
                VsLogger.LogWarning(kLogTag, "DataBufferPool.Instance.Take() failed. Going to allocated new buffer");
                dataBuffer = DataBuffer.Allocate(dataLength);
            }

            // The bytes are copied here, so the caller's pointer only has to stay valid for the
            // duration of this call.
            Marshal.Copy(dataPtr, dataBuffer.Data, dataBuffer.Index, dataLength);
            framesWaitingToEncode.Enqueue(new FrameInfo(width, height, dataBuffer));

            resetEvent.Set();
        }

        public void HandleYUVFrame(DataBuffer yBuffer, DataBuffer uBuffer, DataBuffer vBuffer, int width, int height)
        {
            if (destroyed)
            {
                VsLogger.LogWarning(kLogTag, "HandleYUVFrame() ignored since destroyed.");
                return;
            }
            RemoveExcessFramesFromQueue();

            // Keep holds these caller-supplied buffers for the queue; each is released later
            // through FreeDataBuffers, which frees only pooled buffers.
            yBuffer.Keep();
            uBuffer.Keep();
            vBuffer.Keep();
            framesWaitingToEncode.Enqueue(new FrameInfo(width, height, yBuffer, uBuffer, vBuffer));
            resetEvent.Set();
        }

        void RemoveExcessFramesFromQueue()
        {
            // Count is checked before each dequeue; with maxFramesInQueue 2 and three frames
            // waiting, two are removed and one stays, leaving room for the new frame.
            while (framesWaitingToEncode.Count >= maxFramesInQueue && framesWaitingToEncode.TryDequeue(out FrameInfo oldFrameInfo))
            {
                oldFrameInfo.FreeDataBuffers();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread when the interval elapses; it only flags the request and
        /// wakes the encode thread, which does the actual raise.
        /// </summary>
        void ResendLastFrameTimerCallback(object obj)
        {
            if (destroyed)
            {
                VsLogger.LogWarning(kLogTag, "ResendLastFrameTimerCallback() ignored since destroyed.");
                return;
            }
            resendLastFrameRequested = true;
            resetEvent.Set();
        }

        protected override Future<object> DoStart()
        {
            // A second start while the thread is alive adds no thread; a new one is created only
            // after the previous thread has ended.
            if (encodeThread != null && encodeThread.IsAlive)
            {
                return PromiseBase<object>.ResolveNow();
            }
            encodeThread = new Thread(() =>
            {
                // After a 10 ms pause the loop polls every 10 ms, logging each extra wait, until
                // State reads Started or the source is destroyed.
                Thread.Sleep(TimeSpan.FromMilliseconds(10));
                while (!destroyed && State != MediaSourceState.Started)
                {
                    VsLogger.LogWarning(kLogTag, $"FrameVideoSource in unexpected state: {State}. Going to wait another 10ms.");
                    Thread.Sleep(TimeSpan.FromMilliseconds(10));
                }

                FrameInfo lastReceivedFrame = null; // Used to store last frame so it can be resent if time passed without receiving new frame

                while (!destroyed)
                {
                    resetEvent.WaitOne(); // Wait to be signalled when client sends new frame via HandleFrame()
                    resetEvent.Reset(); // To wait for next frame

                    // Drains everything queued, so several frames that arrived between wake-ups
                    // are all raised here in order.
                    while (framesWaitingToEncode.TryDequeue(out FrameInfo frameInfo))
                    {
                        try
                        {
                            // Each call builds a new VideoFrame around the same buffers, which is
                            // why one FrameInfo can be raised again for the first-frame repeat and
                            // for resends.
                            RaiseFrame(frameInfo.ToLiveSwitchVideoFrame(OutputFormat));
                            if (!raisedFirstFrame)
                            {
                                raisedFirstFrame = true;
                                 
                                // HACK Without this when a LocalMedia stream was stopped without StopRecording() (due to source not terminating)
                                // and then started again (after something like Joining a new chat) we would see the new video Track be paused on the receiver end (after about 5 seconds).
                                // This is likely due to a SyncReceiver issue with the OnKeyFrameRequested failing to trigger.
                                // We would see D3D failed to update MediaPlayerElement or a "ReferenceFrame not found" issue in FM.LiveSwitch.BaseDecoder.ProcessFrame()
                                if (framesWaitingToEncode.Count == 0) // If frame is followed by another frame there is no need for this
                                {
                                    RaiseFrame(frameInfo.ToLiveSwitchVideoFrame(OutputFormat));
                                }
                            }

                            // With resending on, the frame just raised is kept and the previously
                            // kept one is released, and each new frame pushes the timer deadline
                            // further out.
                            if (timeWithoutFrameToResendLast != null)
                            {
                                lastReceivedFrame?.FreeDataBuffers();
                                lastReceivedFrame = frameInfo;
                                resendLastFrameTimer.Change(TimeSpan.FromSeconds(timeWithoutFrameToResendLast.Value), Timeout.InfiniteTimeSpan); // Don't resent last frame while we have frames to encode
                            }
                            else
                            {
                                // Without resending, buffers are released as soon as the frame has
                                // been raised.
                                frameInfo.FreeDataBuffers();
                            }
                        }
                        catch (Exception e)
                        {
                            // Logs and continues with the next queued frame, so one failing frame
                            // does not end the loop.
                            VsLogger.LogErrorException(kLogTag, "Could not encode frame", e);
                        }
                    }
                    
                    // Checked after draining, so the frame resent is the newest one just raised
                    // and kept.
                    if (resendLastFrameRequested && !destroyed)
                    {
                        resendLastFrameRequested = false;
                        if (lastReceivedFrame != null)
                        {
                            RaiseFrame(lastReceivedFrame.ToLiveSwitchVideoFrame(OutputFormat));
                            // Not freeing lastReceivedFrame.DataBuffers since UserMedia stop did not remove them from video track, so they will not return to pool if freed here.
                        }
                        // Value is non-null here because only the timer sets the flag, and the
                        // timer exists only when an interval was given; re-arming keeps resends
                        // repeating at that interval while input stays idle.
                        resendLastFrameTimer.Change(TimeSpan.FromSeconds(timeWithoutFrameToResendLast.Value), Timeout.InfiniteTimeSpan);
                    }
                }

                if (timeWithoutFrameToResendLast != null)
                {
                    // Releases the kept frame once the loop ends.
                    lastReceivedFrame?.FreeDataBuffers();
                    lastReceivedFrame = null;
                }
                // Else not freeing lastReceivedFrame.DataBuffers since UserMedia stop did not remove them from video track
            })
            {
                // Background, so a running encode thread does not keep the process from exiting.
                Priority = ThreadPriority.Highest,
                IsBackground = true
            };
            encodeThread.Start();
            return PromiseBase<object>.ResolveNow();
        }

        protected override Future<object> DoStop()
        {
            return PromiseBase<object>.ResolveNow();
        }

        #region IDisposable
        protected override void DoDestroy()
        {
            base.DoDestroy();
            // Setting destroyed before signalling the event lets the woken thread see it and leave
            // its loop; the queue is emptied first so no waiting frame is raised afterwards.
            destroyed = true;
            while (framesWaitingToEncode.TryDequeue(out FrameInfo frameInfo))
            {
                frameInfo.FreeDataBuffers();
            }
            resetEvent.Set(); // Wake the encode thread so it can exit
            // encodeThread is null if the source never started; otherwise this waits up to one
            // second, and if the thread is still running it only logs before disposing the timer.
            if (encodeThread != null && !encodeThread.Join(1000))
            {
                VsLogger.LogError(kLogTag, "Could not stop encoder thread");
            }
            resendLastFrameTimer?.Dispose();
        }

        /// <summary>
        /// Holds one frame either as a single buffer or as separate Y, U and V planes; the fields
        /// for the other form stay null.
        /// </summary>
        class FrameInfo
        {
            public int width;
            public int height;
            public DataBuffer singleBuffer;
            public DataBuffer yBuffer;
            public DataBuffer uBuffer;
            public DataBuffer vBuffer;

            FrameInfo(int width, int height)
            {
                this.width = width;
                this.height = height;
            }

            public FrameInfo(int width, int height, DataBuffer singleBuffer) : this(width, height)
            {
                this.singleBuffer = singleBuffer;
            }

            public FrameInfo(int width, int height, DataBuffer yBuffer, DataBuffer uBuffer, DataBuffer vBuffer) : this(width, height)
            {
                this.yBuffer = yBuffer;
                this.uBuffer = uBuffer;
                this.vBuffer = vBuffer;
            }

            /// <summary>
            /// The output format must match how the frame was supplied: frames from HandleYUVFrame
            /// need I420, and frames from HandleFrame need any other format.
            /// </summary>
            public VideoFrame ToLiveSwitchVideoFrame(VideoFormat videoFormat)
            {
                VideoBuffer videoBuffer;
                if (videoFormat.IsI420)
                {
                    videoBuffer = new VideoBuffer(width, height, new[] { yBuffer, uBuffer, vBuffer }, videoFormat);
                }
                else
                {
                    videoBuffer = new VideoBuffer(width, height, singleBuffer, videoFormat);
                }
                return new VideoFrame(videoBuffer);
            }


            /// <summary>
            /// Null buffers are skipped, non-pooled ones are only logged, and an exception from one
            /// buffer is logged without stopping the others from being freed.
            /// </summary>
            public void FreeDataBuffers()
            {
                void FreeIfPooled(DataBuffer dataBuffer)
                {
                    try
                    {
                        if (dataBuffer != null)
                        {
                            if (dataBuffer.IsPooled)
                            {
                                dataBuffer.Free();
                            }
                            else
                            {
                                VsLogger.LogWarning(kLogTag, "DataBuffer.IsPooled returned false.");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        VsLogger.LogErrorException(kLogTag, "Error freeing data buffer.", e);
                    }
                }

                FreeIfPooled(singleBuffer);
                FreeIfPooled(yBuffer);
                FreeIfPooled(uBuffer);
                FreeIfPooled(vBuffer);
            }
        }
        #endregion
    }
}
