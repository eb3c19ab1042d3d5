/*
 * Validates each client API call and turns it into a message on a bounded request queue, to be
 * handled by either a local or a remote request manager. Opening follows a fixed order:
 * SetClientCapabilities once per AppDomain, then ClientOpen (local, Windows only) or
 * ClientOpenRemote, which move the channel to OpenPending and create the EventManager and one
 * request manager. The managers report the real open or closed outcome back through the
 * SetInterfaceState callback, and until it reports Open every request method returns
 * ChannelNotOpen. OnUnityUpdate drains queued events to the caller, and a few local input calls
 * skip the queue and run at once.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using albeBex.LiveSwitch;
using albeBex.Messaging;
using static albeBex.Messaging.Messages;
using albeBex.Platform;
using static albeBex.ClientDataTypes;

namespace albeBex
{
    /// <summary>
    /// Holds per-instance channel state, the request queue and the two managers, while the
    /// capability set is shared by all instances through a static field. Most request methods have
    /// the same shape: return ChannelNotOpen unless the state is Open, check arguments, then TryAdd
    /// a built message and return RequestQueued, or UnableToQueueRequest_QueueFull when the queue
    /// is at capacity.
    /// </summary>
    public class ClientInterface : IClientAPI
    {
        /// <summary>
        /// Because the field is static and only written while null, a second SetClientCapabilities
        /// call from any instance in the same AppDomain is refused. A newly created ClientInterface
        /// can open without setting capabilities again.
        /// </summary>
        private static ClientCapabilities clientCaps = null; //class static - retained in AppDomain global memory
        /// <summary>
        /// Moves from Closed to OpenPending only in CommonOpen, and from OpenPending to Open or
        /// Closed only through SetInterfaceState, which the request managers receive as a callback.
        /// Every request method compares against Open, so requests made while an open is pending
        /// are refused.
        /// </summary>
        private EChannelState channelState = EChannelState.Closed;
        private readonly MessageData.ClientEvent dummyCE = new MessageData.ClientEvent(ENotificationType.ApplicationNotificationError, EErrorCode.NotImplemented, "", 0, 0);
        /// <summary>
        /// Created anew by each successful CommonOpen and not cleared on close, so OnUnityUpdate
        /// keeps draining any remaining events after the channel closes. It stays null until the
        /// first open attempt, which makes OnUnityUpdate do nothing before then.
        /// </summary>
        private EventManager eventManager = null;
        /// <summary>
        /// Set only by ClientOpen. The input methods that skip the queue call it directly when
        /// isLocal is true, so they depend on it being non-null whenever a local session is Open.
        /// </summary>
        private LocalRequestManager localRequestManager = null;
        /// <summary>
        /// Set only by ClientOpenRemote, and read directly by the WebRTC metrics and webcam media
        /// getters when isLocal is false.
        /// </summary>
        private RemoteRequestManager remoteRequestManager = null;
        /// <summary>
        /// Does nothing: all state comes from field initializers and the open methods.
        /// </summary>
        public ClientInterface() { }
        /// <summary>
        /// OpenPending covers the span between an open call returning RequestQueued and the manager
        /// reporting its outcome. CommonOpen treats it like Open and refuses a second open during
        /// it.
        /// </summary>
        private enum EChannelState
        { 
            Closed,
            OpenPending,
            Open,
        }

        /// <summary>
        /// Callback handed to both request managers. It sets the state to Open or Closed only, so
        /// it can never put the channel back into OpenPending. On close it drops both managers so
        /// the next open builds new ones, while eventManager and the request queue are kept.
        /// </summary>
        private void SetInterfaceState(bool isOpen_)
        {
            channelState = isOpen_ ? EChannelState.Open : EChannelState.Closed;
            if (channelState == EChannelState.Closed)
            {
                localRequestManager = null;
                remoteRequestManager = null;
            }
        }

        /// <summary>
        /// Returns a fixed interface version number; nothing in this class compares against it.
        /// </summary>
        int IClientAPI.GetRemoteInterfaceVersion()
        {
            return 7;
        }

        /// <summary>
        /// The first caller wins: a later call with different capabilities returns
        /// ClientCapsAlreadySet and leaves the stored value unchanged. If null is passed first, the
        /// field stays null, so the open methods still return ClientCapsNotSet and a later call can
        /// still succeed.
        /// </summary>
        EErrorCode IClientAPI.SetClientCapabilities(ClientCapabilities clientCaps_)
        {
            if (clientCaps != null)
            {
                return EErrorCode.ClientCapsAlreadySet;
            }
            clientCaps = clientCaps_;
            return EErrorCode.Success;
        }

        /// <summary>
        /// Calls the native exit hook only on a Windows NT platform. On any other platform the call
        /// does nothing, and there is no return value to report that.
        /// </summary>
        void IClientAPI.ClientProcessExit()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                AlbeBexDLL.ProcessExit();
            }
        }

        /// <summary>
        /// Pumps queued events through the EventManager and, only for an open local session,
        /// reports the last mouse position. In every other case the three outs stay at -1, and the
        /// return value is always 0.
        /// </summary>
        int IClientAPI.OnUnityUpdate(int maxEventsToProcess, out int mouseDisplayIndex, out int mouseX, out int mouseY)
        {
            // Out parameters must be assigned on every path, so they start at -1 as the
            // no-position marker that remains when no local session is open.
            mouseDisplayIndex = -1;
            mouseX = -1;
            mouseY = -1;
            if (eventManager != null)
            {
                // Only remote sessions count update calls, in the message metrics object that the
                // EventManager and the remote manager also hold.
                if (!isLocal)
                {
                    clientMessageMetrics.messageMetrics.updateCalled++;
                }
                // A limit of 0 means no practical limit because it becomes 999999. So a caller
                // passing 0 drains the whole queue in one call, while one passing 5 processes at
                // most five events.
                eventManager.ProcessQueue(maxEventsToProcess == 0 ? 999999 : maxEventsToProcess);
                // The Open check is needed because SetInterfaceState(false) nulls
                // localRequestManager while eventManager survives, so reading the mouse position
                // after close would dereference null.
                if (isLocal && channelState == EChannelState.Open)
                {
                    localRequestManager.GetLastMousePosition(ref mouseDisplayIndex, ref mouseX, ref mouseY);
                }
            }
            return 0;
        }

        void IClientAPI.SetDebugParameters(string jsonParameters_)
        {

        }

        void IClientAPI.SetUserWhiteList(bool isWhiteListed)
        {

        }

        /// <summary>
        /// Shared first step of both open paths. It refuses while an open is pending or done, then
        /// replaces the EventManager, so any earlier one is no longer pumped, and marks the channel
        /// pending. The caller must then build its request manager, since only that manager's
        /// callback moves the state out of OpenPending.
        /// </summary>
        private EErrorCode CommonOpen(bool fOnlyCallbackDuringUnityPoll, AppEventDelegate eventCallbackDelegate_, int callerCallbackId_)
        {
            if (channelState == EChannelState.OpenPending)
            {
                return EErrorCode.ChannelOpenInProcess;
            }
            if (channelState == EChannelState.Open)  
            {
                return EErrorCode.ChannelAlreadyOpen;
            }
            // The metrics object is the same one the remote manager later receives, so update
            // counts and message counts are kept in one place.
            eventManager = new EventManager(fOnlyCallbackDuringUnityPoll, eventCallbackDelegate_, callerCallbackId_, clientMessageMetrics.messageMetrics);
            // Set only after the EventManager exists, so a pending or open channel always has one
            // to pump.
            channelState = EChannelState.OpenPending;
            return EErrorCode.Success;

        }

        /// <summary>
        /// Returns before any state or capability check, so the result is the same whether or not a
        /// channel is open.
        /// </summary>
        EErrorCode IClientAPI.ClientOpenVNC(ClientStaticSettings clientStaticSettings, string RemoteIPAddress, string username, string password, bool fOnlyCallbackDuringUnityPoll, AppEventDelegate eventCallbackDelegate, int callerCallbackId)
        {
            return EErrorCode.NotImplemented; //not implemented in Standard version
        }

        /// <summary>
        /// Checks run in a fixed order: missing capabilities come before bad arguments, which come
        /// before channel state. For example, an empty email with capabilities unset reports
        /// ClientCapsNotSet, not InvalidParameter. Unlike ClientOpen, no open message is queued
        /// here; the remote manager receives the queue and the state callback instead.
        /// </summary>
        EErrorCode IClientAPI.ClientOpenRemote(ClientStaticSettings clientStaticSettings, string email, string channel, string loginSessionId, EUserRoles userRoles, LiveSwitchManager.LocalMediaCreatorDelegate localMediaCreator, LiveSwitchManager.RemoteMediaCreatorDelegate remoteMediaCreator, bool fOnlyCallbackDuringUnityPoll, AppEventDelegate eventCallbackDelegate_, int callerCallbackId_, long applicationStartTimeInTicks_, string applicationSessionGuid_)
        {
            if (clientCaps == null)
            {
                return EErrorCode.ClientCapsNotSet;
            }
            else if (email == null || email.Length == 0 || channel == null || channel.Length == 0)
            {
                return EErrorCode.InvalidParameter;
            }
            else
            {
                EErrorCode errorCode = CommonOpen(fOnlyCallbackDuringUnityPoll, eventCallbackDelegate_, callerCallbackId_);
                if (errorCode != EErrorCode.Success)
                {
                    return errorCode;
                }
                // isLocal selects the remote branches in OnUnityUpdate and in the input, metrics
                // and media methods for the rest of this session.
                isLocal = false;
                remoteRequestManager = new RemoteRequestManager(clientCaps, clientStaticSettings, eventManager, requestQueue, email, channel, loginSessionId, localMediaCreator, remoteMediaCreator, SetInterfaceState, clientMessageMetrics);
                // RequestQueued here means the manager exists and the state is pending, not that
                // the connection is open yet.
                return EErrorCode.RequestQueued;
            }
        }

        /// <summary>
        /// Local sessions exist only on Windows NT platforms, and elsewhere the call reports
        /// NotImplemented before capabilities are checked. The platform check comes first, then
        /// capabilities, then channel state.
        /// </summary>
        EErrorCode IClientAPI.ClientOpen(ClientStaticSettings clientStaticSettings, bool fOnlyCallbackDuringUnityPoll, AppEventDelegate eventCallbackDelegate_, int callerCallbackId_, string streamingAssetsPath_, long applicationStartTimeInTicks_, string applicationSessionGuid_)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return EErrorCode.NotImplemented;  //not implemented in Standard version
            }
            else if (clientCaps == null)
            {
                return EErrorCode.ClientCapsNotSet;
            }
            else
            {
                var errorCode = CommonOpen(fOnlyCallbackDuringUnityPoll, eventCallbackDelegate_, callerCallbackId_);
                if (errorCode != EErrorCode.Success)
                {
                    return errorCode;
                }
                isLocal = true;
                // The local manager is built, holding the queue, before OpenLocal is placed on
                // that queue.
                localRequestManager = new LocalRequestManager(clientCaps, clientStaticSettings, false, false, eventManager, null, requestQueue,
                SetInterfaceState, null, streamingAssetsPath_, applicationStartTimeInTicks_, applicationSessionGuid_);
                // OpenLocal is the first message queued for this session. If 1000 requests are
                // already waiting, the call fails with QueueFull.
                if (!requestQueue.TryAdd(MessageData.OpenLocal.Build()))
                {
                    return EErrorCode.UnableToQueueRequest_QueueFull;
                }
                return EErrorCode.RequestQueued;
            }
        }

        /// <summary>
        /// Closing is only requested here. The state stays Open until a manager calls
        /// SetInterfaceState(false), so requests made in between are still accepted and queued
        /// behind Close.
        /// </summary>
        EErrorCode IClientAPI.ClientClose(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.Close.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// All ten payload values go into the message unchecked; how they are read is up to the
        /// handler of the debug command.
        /// </summary>
        EErrorCode IClientAPI.SendDebugCommand(int type, bool bool0, bool bool1, int int0, int int1, float float0, float float1, string string0, string string1, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.DebugCommand.Build(requestId, type, bool0, bool1, int0, int1, float0, float1, string0, string1)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }
        /// <summary>
        /// The settings object is placed in the message as given, with no validation here.
        /// </summary>
        EErrorCode IClientAPI.UpdateClientDynamicSettings(ClientDynamicSettings clientDynamicSettings, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ClientDynamicSettings.Build(requestId, clientDynamicSettings)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// One metrics holder per instance. It is shared by the EventManager and the remote request
        /// manager, and OnUnityUpdate increments it directly.
        /// </summary>
        private readonly ClientMessageMetrics clientMessageMetrics = new ClientMessageMetrics();

        /// <summary>
        /// metrics is assigned before the checks because an out parameter must be set on every
        /// return path. Callers get an empty WebRtcMetrics along with ChannelNotOpen or
        /// NotImplemented.
        /// </summary>
        EErrorCode IClientAPI.GetMetricsWebRTCLocal(out WebRtcMetrics metrics)
        {
            metrics = new WebRtcMetrics();
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            // WebRTC metrics exist only in a remote session: in a local session remoteRequestManager is null.
            if (isLocal)
            {
                return EErrorCode.NotImplemented;
            }
            // Unlike most methods here, this one answers at once from the remote manager instead
            // of queuing a request.
            return remoteRequestManager.WebRtcAPI.GetMetrics(out metrics);
        }

        /// <summary>
        /// The audio format values are forwarded without range checks, unlike AudioSetVolume, which
        /// rejects out-of-range input.
        /// </summary>
        EErrorCode IClientAPI.VirtualMicrophoneStart(bool isFloat, int channelCount, int bitsPerSample, int samplesPerSecond, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.VirtualMicrophoneStart.Build(requestId, isFloat, channelCount, bitsPerSample, samplesPerSecond)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.VirtualMicrophoneStop(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.VirtualMicrophoneStop.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Reused across VirtualWebcamSendData calls and reallocated only when the frame size
        /// changes, so frames of the same size cause no new allocation.
        /// </summary>
        private byte[] virtualWebcamRGBDataBuffer = null;

        /// <summary>
        /// Width, height, frame rate and flip flag are queued without validation.
        /// </summary>
        EErrorCode IClientAPI.VirtualWebcamStart(int requestId, int width_, int height_, int targetFPS_, bool flipVertically_)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.VirtualWebcamStart.Build(requestId, width_, height_, targetFPS_, flipVertically_)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Runs at once rather than through the queue. In a local session it packs a frame of 4
        /// bytes per pixel into 3 bytes per pixel and hands it to VirtualWebcam, while in a remote
        /// session it only logs an error. Both branches return Success once the channel is open.
        /// </summary>
        EErrorCode IClientAPI.VirtualWebcamSendData(IntPtr dataPtr, int dataLength, int width, int height)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (isLocal)
            {
                // The destination holds 3 bytes per pixel: a 640x480 frame needs 921600 bytes,
                // while the source spans 1228800 bytes at 4 bytes per pixel.
                int byteLength = (width * height * 3);
                if (virtualWebcamRGBDataBuffer == null || virtualWebcamRGBDataBuffer.Length != byteLength)
                {
                    virtualWebcamRGBDataBuffer = new byte[byteLength];
                }
                for (int rowIndex = 0; rowIndex < height; rowIndex++)
                {
                    for (int columnIndex = 0; columnIndex < width; columnIndex++)
                    {
                        // The pixel index counts row by row, so the source offset is index*4 and
                        // the destination offset is index*3, and the fourth source byte of each
                        // pixel is skipped. For width 2, the pixel at row 1, column 1 has index 3,
                        // is read from byte 12 and is written to byte 9.
                        int index1 = rowIndex * width + columnIndex;
                        // The three copied bytes keep their source order, so no channel swapping
                        // happens here.
                        Marshal.Copy(IntPtr.Add(dataPtr, index1 * 4), virtualWebcamRGBDataBuffer, index1 * 3, 3);
                    }
                }

                VirtualWebcam.SendRGBData(virtualWebcamRGBDataBuffer, width, height);
            }
            else
            {
                VsLogger.LogError("ClientInterface", "VirtualWebcamSendData() should not be called when connected to remote");
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Returns at once. In a local session it returns Success with localMedia still null, so
        /// callers must read null as no media rather than as an error.
        /// </summary>
        EErrorCode IClientAPI.GetWebcamLocalMedia(out AlbebexLocalMediaBase localMedia)
        {
            localMedia = null;
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!isLocal)
            {
                // The media object comes straight from the remote manager's WebRTC API, and this
                // class keeps no reference to it.
                localMedia = remoteRequestManager.WebRtcAPI.GetWebcamLocalMedia();
            }
            return EErrorCode.Success;
        }

        /// <summary>
        /// Stopping is queued just like starting, so it is handled after any start still waiting in
        /// the first-in, first-out queue.
        /// </summary>
        EErrorCode IClientAPI.VirtualWebcamStop(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.VirtualWebcamStop.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The window requests (minimize, maximize, show) carry only the request id and go through
        /// the queue in both local and remote sessions.
        /// </summary>
        EErrorCode IClientAPI.ClientMinimize(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ClientMinimize.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }
        EErrorCode IClientAPI.ClientMaximize(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ClientMaximize.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }
        EErrorCode IClientAPI.ClientShow(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ClientShow.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Both ids are passed through unchanged; only the channel state is checked.
        /// </summary>
        EErrorCode IClientAPI.NetworkReceivedFrameInfo(uint frameId, uint dirtyBlockId, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.NetworkReceivedFrameInfo.Build(requestId, frameId, dirtyBlockId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The return value only says whether the request was queued and carries no capability
        /// data.
        /// </summary>
        EErrorCode IClientAPI.GetPlatformCapabilities(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.GetPlatformCapabilities.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// At least one of the two metric kinds must be enabled, so passing both as false returns
        /// InvalidParameter. intervalInSeconds is forwarded without a range check, including zero
        /// or negative values.
        /// </summary>
        EErrorCode IClientAPI.MetricsStart(int intervalInSeconds, bool enablePerformanceMetrics, bool enableMessagingMetrics, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return EErrorCode.ChannelNotOpen;
            }
            if (!enablePerformanceMetrics && !enableMessagingMetrics)
            {
                return EErrorCode.InvalidParameter;
            }
            if (!requestQueue.TryAdd(MessageData.MetricsStart.Build(requestId, intervalInSeconds, enablePerformanceMetrics, enableMessagingMetrics)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.MetricsStop(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.MetricsStop.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The channel check runs first, so a closed channel reports ChannelNotOpen and an open one
        /// NotImplemented; nothing is queued in either case.
        /// </summary>
        EErrorCode IClientAPI.SetSlotResolution(ESlotResolution slotResolution, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            return EErrorCode.NotImplemented; //not implemented in Standard version
        }

        EErrorCode IClientAPI.ApplicationEventsStart(int messageCallbackId, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ApplicationEventsStart.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.ApplicationEventsStop(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ApplicationEventsStop.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Accepts any appGuid below 0xFFF00000, small values included, then requires
        /// scalePercentage from 0.1 to 1.0 and aspectRatio from 0.1 to 10.0, both inclusive. For
        /// example, a scale of 0.05 or an aspect of 12.0 returns InvalidParameter, while a scale of
        /// 1.0 with an aspect of 0.1 is queued.
        /// </summary>
        EErrorCode IClientAPI.StreamStart(uint appGuid, double scalePercentage, double aspectRatio, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (appGuid >= 0xFFF00000u)
            {
                return (EErrorCode.InvalidParameter);
            }
            if ((scalePercentage > 1.0) || (scalePercentage < 0.1))
            {
                return (EErrorCode.InvalidParameter);
            }
            if ((aspectRatio < 0.1) || (aspectRatio > 10.0))
            {
                return (EErrorCode.InvalidParameter);
            }
            if (!requestQueue.TryAdd(MessageData.StreamStart.Build(requestId, appGuid, scalePercentage, aspectRatio)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Stricter than StreamStart on the id: appGuid must also be at least 4096, so an id of 100
        /// that StreamStart accepts is rejected here. The scale and aspect bounds are the same as
        /// in StreamStart.
        /// </summary>
        EErrorCode IClientAPI.StreamUpdate(uint appGuid, double scalePercentage, double aspectRatio, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (appGuid < 4096 || appGuid >= 0xFFF00000u)
            {
                return (EErrorCode.InvalidParameter);
            }
            if ((scalePercentage > 1.0) || (scalePercentage < 0.1))
            {
                return (EErrorCode.InvalidParameter);
            }
            if ((aspectRatio < 0.1) || (aspectRatio > 10.0))
            {
                return (EErrorCode.InvalidParameter);
            }
            if (!requestQueue.TryAdd(MessageData.StreamUpdate.Build(requestId, appGuid, scalePercentage, aspectRatio)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Checks only the upper bound, like StreamStart, so ids below 4096 are accepted here even
        /// though StreamUpdate rejects them.
        /// </summary>
        EErrorCode IClientAPI.StreamStop(uint appGuid, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (appGuid >= 0xFFF00000u)
            {
                return (EErrorCode.InvalidParameter);
            }
            if (!requestQueue.TryAdd(MessageData.StreamStop.Build(requestId, appGuid)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Applies to all streams, so no appGuid is involved; stopRendering is forwarded as given.
        /// </summary>
        EErrorCode IClientAPI.StreamPauseAll(bool stopRendering, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.StreamPauseAll.Build(requestId, stopRendering)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }
        EErrorCode IClientAPI.StreamResumeAll(bool restoreApps, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.StreamResumeAll.Build(requestId, restoreApps)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Carries only the request id, while the matching HeadsetOn below also carries the
        /// restoreApps flag.
        /// </summary>
        EErrorCode IClientAPI.HeadsetOff(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.HeadsetOff.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.HeadsetOn(bool restoreApps, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.HeadsetOn.Build(requestId, restoreApps)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Carries only the request id and goes through the queue even in a local session, unlike
        /// the direct local input calls further down.
        /// </summary>
        EErrorCode IClientAPI.SendSAS(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.SendSAS.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Enable and disable share one message type, told apart by the boolean flag. The same
        /// pairing is used for the passthru, trails and keyboard controls below.
        /// </summary>
        EErrorCode IClientAPI.MouseEventsEnable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.MouseEventsControl.Build(requestId, true)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.MouseEventsDisable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.MouseEventsControl.Build(requestId, false)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.MouseButtonPassthruEnable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.MousePassthruControl.Build(requestId, true)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.MouseButtonPassthruDisable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.MousePassthruControl.Build(requestId, false)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// numberTrails is forwarded unchecked, and MouseTrailsDisable sends 0 in its place.
        /// </summary>
        EErrorCode IClientAPI.MouseTrailsEnable(int numberTrails, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.MouseTrailsControl.Build(requestId, true, numberTrails)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.MouseTrailsDisable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.MouseTrailsControl.Build(requestId, false, 0)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.KeyboardEventsEnable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.KeyboardEventsControl.Build(requestId, true)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.KeyboardEventsDisable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.KeyboardEventsControl.Build(requestId, false)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.KeyboardPassthruEnable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.KeyboardPassthruControl.Build(requestId, true)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.KeyboardPassthruDisable(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.KeyboardPassthruControl.Build(requestId, false)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// In a local session this call skips the queue and is handled at once by the local
        /// manager, returning Success instead of RequestQueued. The message is still built first so
        /// both paths carry the same payload. MouseClick, MousePositionClick and KeyPush follow the
        /// same pattern.
        /// </summary>
        EErrorCode IClientAPI.MousePosition(uint appGuid, int x, int y, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            Messages messages = MessageData.MouseSetPosition.Build(requestId, appGuid, x, y);
            if (isLocal)
            {//for local implementation, this should immediately go directly to Windows
                // Runs on the caller's thread, so it is not ordered behind requests still waiting
                // in the queue.
                localRequestManager.ProcessRequest_MouseSetPosition(messages);
                return EErrorCode.Success;
            }
            else if (!requestQueue.TryAdd(messages))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Scrolling always goes through the queue, even in a local session. A scroll requested
        /// before a direct local MousePosition can therefore be handled after it.
        /// </summary>
        EErrorCode IClientAPI.MouseScroll(uint appGuid, EScrollAxis direction, int amount, int bitmaskModifierKeys, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            Messages messages = MessageData.MouseScroll.Build(requestId, appGuid, direction, amount, bitmaskModifierKeys);
            if (!requestQueue.TryAdd(messages))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Combines the position and the scroll in one queued message; unlike MousePosition, it has
        /// no direct local path.
        /// </summary>
        EErrorCode IClientAPI.MousePositionScroll(uint appGuid, int x, int y, EScrollAxis direction, int amount, int bitmaskModifierKeys, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            Messages messages = MessageData.MousePositionScroll.Build(requestId, appGuid, x, y, direction, amount, bitmaskModifierKeys);
            if (!requestQueue.TryAdd(messages))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.MouseClick(uint appGuid, EMouseButton button, EMouseClickType clickType, int bitmaskModifierKeys, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            Messages messages = MessageData.MouseClick.Build(requestId, appGuid, button, clickType, bitmaskModifierKeys);
            if (isLocal)
            {//for local implementation, this should immediately go directly to Windows
                localRequestManager.ProcessRequest_MouseClick(messages);
                return EErrorCode.Success;
            }
            else if (!requestQueue.TryAdd(messages))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.MousePositionClick(uint appGuid, int x, int y, EMouseButton button, EMouseClickType clickType, int bitmaskModifierKeys, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            Messages messages = MessageData.MousePositionClick.Build(requestId, appGuid, x, y, button, clickType, bitmaskModifierKeys);
            if (isLocal)
            {//for local implementation, this should immediately go directly to Windows
                localRequestManager.ProcessRequest_MousePositionClick(messages);
                return EErrorCode.Success;
            }
            else if (!requestQueue.TryAdd(messages))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// virtualKeyCode is not range-checked here, on either the local or the queued path.
        /// </summary>
        EErrorCode IClientAPI.KeyPush(uint appGuid, int virtualKeyCode, EPushDirection upDown, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            Messages messages = MessageData.KeyPush.Build(requestId, appGuid, virtualKeyCode, upDown);
            if (isLocal)
            {//for local implementation, this should immediately go directly to Windows
                localRequestManager.ProcessRequest_KeyPush(messages);
                return EErrorCode.Success;
            }
            else if (!requestQueue.TryAdd(messages))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The id range is the reverse of the stream methods: only ids at or above 0xFFF00000 are
        /// accepted. Any id StreamStart would take is rejected here, and the reverse also holds.
        /// </summary>
        EErrorCode IClientAPI.ApplicationLaunchByGuid(uint appGuid, bool runAsAdmin, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (appGuid < 0xFFF00000u)
            {
                return (EErrorCode.InvalidParameter);
            }
            if (!requestQueue.TryAdd(MessageData.ApplicationLaunchByGuid.Build(requestId, appGuid, runAsAdmin)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// No checks are made on filename or parameters; an empty filename is queued as it is.
        /// </summary>
        EErrorCode IClientAPI.ApplicationLaunchByFilename(string filename, string parameters, bool runAsAdmin, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ApplicationLaunchByFilename.Build(requestId, filename, parameters, runAsAdmin)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Accepts ids from 4096 (1 &lt;&lt; 12) up to but not including 0xFFF00000, the same
        /// window as StreamUpdate. waitTimeBeforeForceCloseMS is forwarded without checks.
        /// </summary>
        EErrorCode IClientAPI.ApplicationClose(uint appGuid, bool forceClose, int waitTimeBeforeForceCloseMS, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (appGuid < (1 << 12) || appGuid >= 0xFFF00000u)
            {
                return (EErrorCode.InvalidParameter);
            }
            if (!requestQueue.TryAdd(MessageData.ApplicationClose.Build(requestId, appGuid, forceClose, waitTimeBeforeForceCloseMS)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.GetAudioDevices(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.GetAudioDevices.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// deviceId is queued as given. AudioCaptureStreamStart is the only audio method that
        /// replaces a null id.
        /// </summary>
        EErrorCode IClientAPI.SetAudioDevice(string deviceId, bool isDefaultDevice, bool isDefaultCommunicationsDevice, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.SetAudioDevice.Build(requestId, deviceId, isDefaultDevice, isDefaultCommunicationsDevice)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.AudioGetState(string deviceId, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.AudioGetState.Build(requestId, deviceId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// value is unsigned, so the single upper check limits it to 0 through 100 inclusive: 100
        /// is queued and 101 returns InvalidParameter.
        /// </summary>
        EErrorCode IClientAPI.AudioSetVolume(string deviceId, uint value, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (value > 100)
            {
                return (EErrorCode.InvalidParameter);
            }
            if (!requestQueue.TryAdd(MessageData.AudioSetVolume.Build(requestId, deviceId, value)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.AudioSetMuteState(string deviceId, bool newMuteState, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.AudioSetMuteState.Build(requestId, deviceId, newMuteState)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Only PCM_Integer passes. Any other encoding returns NotImplemented, but only after the
        /// channel check, so a closed channel still reports ChannelNotOpen first.
        /// </summary>
        EErrorCode IClientAPI.AudioCaptureStreamStart(string deviceId, EAudioEncoding audioEncoding, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (audioEncoding != EAudioEncoding.PCM_Integer)
            {
                return EErrorCode.NotImplemented;
            }
            // A null device id is sent as an empty string, so this message never carries null for
            // it.
            if (!requestQueue.TryAdd(MessageData.AudioCaptureStreamStart.Build(requestId, deviceId == null ? "" : deviceId, audioEncoding)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.AudioCaptureStreamStop(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.AudioCaptureStreamStop.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The clipboard text is not part of the return value, which only reports whether the
        /// request was queued.
        /// </summary>
        EErrorCode IClientAPI.ClipboardGetText(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ClipboardGetText.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// text is not checked here before it is placed in the message.
        /// </summary>
        EErrorCode IClientAPI.ClipboardSetText(string text, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.ClipboardSetText.Build(requestId, text)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The file and directory requests from here on do no path validation on this side. They
        /// return only whether the request was queued, never the file data or status.
        /// </summary>
        EErrorCode IClientAPI.FileExists(string filename, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileExists.Build(requestId, filename)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileCopy(string existingFilename, string copyFilename, bool overwrite, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileCopy.Build(requestId, existingFilename, copyFilename, overwrite)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileDelete(string filename, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileDelete.Build(requestId, filename)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileMove(string oldFilename, string newFilename, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileMove.Build(requestId, oldFilename, newFilename)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileInformation(string filename, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileInformation.Build(requestId, filename)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileThumbnail(string filename, int width, int height, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileThumbnail.Build(requestId, filename, width, height)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileSize(string filename, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileSize.Build(requestId, filename)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileReadAllBytes(string filename, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileReadAllBytes.Build(requestId, filename)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileReadAllLines(string filename, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileReadAllLines.Build(requestId, filename)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.FileReadAllText(string filename, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileReadAllText.Build(requestId, filename)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// array is passed to the message builder unchecked, and its length is not validated here.
        /// </summary>
        EErrorCode IClientAPI.FileWriteAllBytes(string filename, byte[] array, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileWriteAllBytes.Build(requestId, filename, array)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The FileMode, FileAccess and FileShare values come from System.IO and are forwarded
        /// without checking how they combine, for example FileMode.Append with FileAccess.Read.
        /// </summary>
        EErrorCode IClientAPI.FileOpen(string filename, FileMode mode, FileAccess access, FileShare share, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileOpen.Build(requestId, filename, mode, access, share)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// offset and origin are not validated here, and filestreamId is a plain integer that this
        /// class does not check against any record of open streams.
        /// </summary>
        EErrorCode IClientAPI.FileSeek(int filestreamId, long offset, SeekOrigin origin, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileSeek.Build(requestId, filestreamId, offset, origin)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// array, offset and count are forwarded without bounds checks, so an offset plus count
        /// beyond the array length is not caught here.
        /// </summary>
        EErrorCode IClientAPI.FileRead(int filestreamId, byte[] array, int offset, int count, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileRead.Build(requestId, filestreamId, array, offset, count)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// The same unchecked array, offset and count as FileRead are placed in a write message.
        /// </summary>
        EErrorCode IClientAPI.FileWrite(int filestreamId, byte[] array, int offset, int count, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileWrite.Build(requestId, filestreamId, array, offset, count)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Nothing in this class tracks which filestream ids are open, so closing an unknown id is
        /// still queued.
        /// </summary>
        EErrorCode IClientAPI.FileClose(int filestreamId, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.FileClose.Build(requestId, filestreamId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Takes only the request id; the drive list is not returned by this call.
        /// </summary>
        EErrorCode IClientAPI.DirectoryGetDrives(int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.DirectoryGetDrives.Build(requestId)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.DirectoryExists(string directoryPath, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.DirectoryExists.Build(requestId, directoryPath)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// fDirectoriesOnly and fFilesOnly are forwarded independently, and setting both is not
        /// rejected here.
        /// </summary>
        EErrorCode IClientAPI.DirectoryGetFileSystemEntries(string path, string searchPattern, bool fDirectoriesOnly, bool fFilesOnly, bool fSearchSubdirectories, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.DirectoryGetFileSystemEntries.Build(requestId, path, searchPattern, fDirectoriesOnly, fFilesOnly, fSearchSubdirectories)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        EErrorCode IClientAPI.DirectoryCreate(string path, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.DirectoryCreate.Build(requestId, path)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Only the path is sent; this request has no recursion flag.
        /// </summary>
        EErrorCode IClientAPI.DirectoryDelete(string path, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.DirectoryDelete.Build(requestId, path)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// folder is a standard Environment.SpecialFolder value sent unresolved, so no path lookup
        /// happens on this side.
        /// </summary>
        EErrorCode IClientAPI.DirectoryGetSpecialFolderPath(Environment.SpecialFolder folder, int requestId)
        {
            if (channelState != EChannelState.Open)
            {
                return (EErrorCode.ChannelNotOpen);
            }
            if (!requestQueue.TryAdd(MessageData.DirectoryGetSpecialFolderPath.Build(requestId, folder)))
            {
                return EErrorCode.UnableToQueueRequest_QueueFull;
            }
            return EErrorCode.RequestQueued;
        }

        /// <summary>
        /// Defaults to true and is overwritten by each open method. It chooses between the direct
        /// local input paths and the remote-only metrics, counting and media branches.
        /// </summary>
        private bool isLocal = true;
        /// <summary>
        /// Bounded at kMaxRequestRecordsToQueue. TryAdd without a timeout returns false at once
        /// when 1000 requests are waiting, and every method maps that to
        /// UnableToQueueRequest_QueueFull. The queue is created once per instance, handed to
        /// whichever manager is built, and not replaced on close.
        /// </summary>
        private BlockingCollection<Messages> requestQueue = new BlockingCollection<Messages>(kMaxRequestRecordsToQueue); //client-to-server
        /// <summary>
        /// As a const, it is usable in the field initializer above regardless of declaration order.
        /// </summary>
        private const int kMaxRequestRecordsToQueue = 1000; //max requests to queue
    }
}
