using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Collections.Concurrent;

using albeBex;
using albeBex.Messaging;
using albeBex.LiveSwitch;
using static albeBex.ClientDataTypes;
using albeBex.BaseLibrary;

namespace albeBex
{
	public class RemoteRequestManager
	{
		private const string LOGTAG = "PAPI-RemoteRequest";

		#region Fields
		private readonly ClientMessageMetrics clientMetrics;
		private readonly EventManager eventManager;
		private readonly BlockingCollection<Messages> requestQueue;
		private readonly ClientCapabilities          clientCaps;
		private readonly ClientStaticSettings        clientStaticSettings;
		public WebRtcInterface.SLiveSwitchTokens webRtcTokens;
		private readonly string email;
		private readonly string channel;
		private readonly string loginSessionId;
		private readonly ClientInterfaceStateChangeDelegate interfaceStateChangeDelegate;
		private readonly CancellationTokenSource cancellationToken = new CancellationTokenSource();

		private bool isClientPolling = true;	// start by assuming we are being polled and udpates will be sent
		private uint lastFrameIdSentToRemote = 0;
		private int metrics_jpegsInARow = 0;
		private long lastMessageTime = 0;

		private Thread sendThread = null;
		private int sendThreadId = 0;

		private ArraySegment<byte> EmptyArraySegment = new ArraySegment<byte>(new byte[0]);
		#endregion

		#region API
		public delegate void ClientInterfaceStateChangeDelegate(bool isOpen_);

		[DllImport("jpeg", CallingConvention = CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		public static extern IntPtr JpegDecompressAndroidArrayOffset(byte[] jpegBuffer, int jpegBufferOffset, int jpegBufferIntLength, IntPtr dstBuf, int width, int height, EPixelFormat dstPixelFormat, [MarshalAs(UnmanagedType.U1)]bool fSourceImageIsUpsideDown);
		[DllImport("jpeg", EntryPoint = "JpegDecompress", CallingConvention = CallingConvention.StdCall, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
		public static extern IntPtr JpegDecompressAndroid(byte[] jpegBuffer, int jpegBufferIntLength, IntPtr dstBuf, int width, int height, EPixelFormat dstPixelFormat, [MarshalAs(UnmanagedType.U1)]bool fSourceImageIsUpsideDown);
	
		public IWebRtcAPI WebRtcAPI = new WebRtcInterface();
        
		#endregion
		#region Methods

		/// <summary>
		/// Queues static settings and capabilities first, so they are the first requests sent once
		/// the channel opens. It then starts the asynchronous chain Initialize, then
		/// GetTokenParameters, then GetTokens. Any failure here reports a failed opening and
		/// returns early, leaving no connection.
		/// </summary>
		public RemoteRequestManager(ClientCapabilities clientCaps_,
									ClientStaticSettings clientStaticSettings_,
									EventManager eventManager_, 
									BlockingCollection<Messages> requestQueue_,
									string email_, string channel_, string loginSessionId_,
									LiveSwitchManager.LocalMediaCreatorDelegate localMediaCreator,
									LiveSwitchManager.RemoteMediaCreatorDelegate remoteMediaCreator,
									ClientInterfaceStateChangeDelegate stateChangeCallback, ClientMessageMetrics clientMetrics_)
		{
            // get our clientCaps
            clientCaps = clientCaps_;
			clientStaticSettings = clientStaticSettings_;

            // set our event manager
            eventManager   = eventManager_;
			clientMetrics  = clientMetrics_;

			// START - notify the remote system of our local client capabilities
			requestQueue   = requestQueue_;
			isClientPolling = true;

			email = email_;
			channel = channel_;
			loginSessionId = loginSessionId_;

			requestQueue.TryAdd(Messages.MessageData.ClientStaticSettings.Build(0, clientStaticSettings));
			requestQueue.TryAdd(Messages.MessageData.ClientCapabilities.Build(0, clientCaps));
			
			interfaceStateChangeDelegate = stateChangeCallback;

			long start = clientMetrics.GetElapsedMilliseconds();

			EErrorCode rc;
			rc = WebRtcAPI.Initialize(ELiveSwitchClientProcessType.Client, clientCaps.headsetType, channel, email, loginSessionId,
				  localMediaCreator, remoteMediaCreator,
				 TransportApiEventHandler, CallbackMessageReceived,
				  null, null,0,0,0);


			if (rc != EErrorCode.Success)
			{
				VsLogger.LogError(LOGTAG, string.Format("Error calling WebRtcAPI.Initialize.  rc: {0}", rc));
				OnPreConnectFailure(rc, null);
				return;
			}

			LiveSwitchManager.SLiveSwitchTokenGenerationArgs webRtcTokenGenerationArgs = default(LiveSwitchManager.SLiveSwitchTokenGenerationArgs);
			rc = WebRtcAPI.GetTokenParameters(out webRtcTokenGenerationArgs);
			if (rc != EErrorCode.Success)
			{
				VsLogger.LogError(LOGTAG, string.Format("Error calling WebRtcAPI.GetTokenParameters.  rc: {0}", rc));
				OnPreConnectFailure(rc, null);
				return;
			}

			rc = WebRtcAPI.GetTokens(webRtcTokenGenerationArgs, 0);
			// GetTokens is asynchronous, so RESULT_ASYNC_CALL_PENDING is the success value here.
			// Even NO_ERROR counts as a failure.
			if (rc != EErrorCode.RequestQueued)
			{
				VsLogger.LogError(LOGTAG, string.Format("Error calling WebRtcAPI.GetTokens.  rc: {0}", rc));
				OnPreConnectFailure(rc, null);
				return;
			}
		}
        /// <summary>
        /// Turns transport notifications into connection steps in this order: GET_TOKENS leads to
        /// Connect, and OPEN from the server process starts the send thread. A CONNECT error,
        /// CONNECTION_FAILURE or a token failure ends in Stop(false). The callback does not Join
        /// because it may be running on the transport's own thread.
        /// </summary>
        public void TransportApiEventHandler(EErrorCode errorCode, ENotificationType eventType, object eventObject, int callerCallbackId, int requestId)
		{
			// SEND_MESSAGE fires for every outgoing message, so it is left out of the logs to
			// avoid flooding them.
			if (eventType != ENotificationType.WebRtcMessageSentAPI)
			{
				Console.WriteLine($"WebRtc Event Received: eventType: {eventType}, errorCode: {errorCode}");
				VsLogger.LogDebug(LOGTAG, $"WebRtc Event Received: eventType: {eventType}, errorCode: {errorCode}");
			}
			
			switch (eventType)
			{
				case ENotificationType.WebRtcConnectAPI:
					if (errorCode != EErrorCode.Success)
					{
						VsLogger.LogError(LOGTAG, $"Error callback - API: WebRtcAPI.WebRtcConnectAPI, errorCode: {errorCode}");
						Stop(false, eventObject as ConnectionFailureInfo);
					}
					break;
				case ENotificationType.WebRtcDataStreamOpen:
					// eventObject is cast without a check, so it must be an
					// ELiveSwitchClientProcessType for OPEN. Only the server process type has any
					// effect here.
					switch ((ELiveSwitchClientProcessType)eventObject)
					{
						case ELiveSwitchClientProcessType.RemoteServerWindowsUserMode:
							if (errorCode != EErrorCode.Success)
							{
								VsLogger.LogError(LOGTAG, $"Error callback - API: WebRtcAPI.WebRtcDataStreamOpen, errorCode: {errorCode}");
								Stop(false);
								return;
							}

							// start the thread which sends data
							sendThread = new Thread(() => { SendThread(); });
							sendThread.Start();
							break;
					}
					break;
				case ENotificationType.WebRtcMessageSentAPI:
					if (errorCode != EErrorCode.Success)
					{
						VsLogger.LogError(LOGTAG, $"Error callback - API: WebRtcAPI.SendMessage, errorCode: {errorCode}");
					}
					break;
				case ENotificationType.WebRtcDisconnected:
					Stop(false, eventObject as ConnectionFailureInfo);
					break;
				case ENotificationType.WebRtcGetTokensApi:

					// Only a successful call that actually carries an SLiveSwitchTokens value
					// moves on to Connect. Success with any other payload is treated as invalid
					// tokens.
					if (errorCode == EErrorCode.Success && eventObject is WebRtcInterface.SLiveSwitchTokens)
					{
						WebRtcInterface.SLiveSwitchTokens receivedTokens = (WebRtcInterface.SLiveSwitchTokens)eventObject;
						webRtcTokens = receivedTokens;
						
						//Remote user so create the channel
						//Now, connect for real asynchronously
						const int LS_ONPREM_TIMEOUT_MS_NONE = 0; // no timeout

						WebRtcAPI.Connect(webRtcTokens.clientRegistrationToken, webRtcTokens.joinChannelToken, LS_ONPREM_TIMEOUT_MS_NONE);
					}
					else if (errorCode != EErrorCode.Success)
					{
						VsLogger.LogError(LOGTAG, $"Error callback - API: WebRtcAPI.GetTokens, errorCode: {errorCode}");
						Stop(false, eventObject as ConnectionFailureInfo);
					}
					else
					{
						VsLogger.LogError(LOGTAG, "Error callback:  API:  WebRtcAPI.GetTokens, error: invalid tokens");
						Stop(false);
					}
					break;
				default:
					// we discard the event
					break;
			}
		}
		
		/// <summary>
		/// Stops new events, pushes one opening event that carries the error, and waits up to 2000
		/// ms for it to be delivered before telling the owner the interface is closed.
		/// </summary>
		private void OnPreConnectFailure(EErrorCode errorCode, SocketConnectErrorInformation optionalEvent)
		{
			eventManager.SilentlyDiscardNewEvents();
			eventManager.QueueEvent(ENotificationType.ClientOpenRemoteAPI, errorCode, optionalEvent, 0, true);
			eventManager.SpinAndWaitForQueuesToEmpty(2000);
			interfaceStateChangeDelegate.Invoke(false);
		}

		/// <summary>
		/// This may run from a transport callback, from the send thread or from outside. It only
		/// Joins when fWaitForThreadToStop is true and the caller is not the send thread. New
		/// events are discarded before closed_event is queued, so closed_event is the last thing
		/// delivered.
		/// </summary>
		public void Stop(bool fWaitForThreadToStop, ConnectionFailureInfo connectionFailureInfo = null)
		{
			// close webrtc
			WebRtcAPI.Disconnect(0);

			// cancel thread
			if (cancellationToken != null)
				cancellationToken.Cancel();

			// wait for threads to end
			if ((sendThreadId != Thread.CurrentThread.ManagedThreadId) && (sendThread != null) && fWaitForThreadToStop)
			{
				sendThread.Join();
			}
			sendThread = null;

			// quickly push to let clients know we are done
			eventManager.SilentlyDiscardNewEvents();
			eventManager.QueueEvent(ENotificationType.RemoteDisconnectedEvent, EErrorCode.Success, connectionFailureInfo, 0, true);
			eventManager.SpinAndWaitForQueuesToEmpty(2000);
			
			// stop all blocking operations for sending and receiving event threads
			eventManager.Stop(false);

			interfaceStateChangeDelegate.Invoke(false);
		}

		private void SendThread()
		{
			bool displayedWaitForIDRFrameError = false;
			using (var ti = new VsThreadInstance("SendThread", "Sends Requests to Remote Computer"))
			{
				// Recorded before anything else, so that Stop can tell whether it is being called
				// from this thread.
				sendThreadId = Thread.CurrentThread.ManagedThreadId;

				// start the threads which send and receive messages
				interfaceStateChangeDelegate.Invoke(true);

				eventManager.QueueEvent(ENotificationType.ClientOpenRemoteAPI, EErrorCode.Success, null, 0, true);

				while(true)
				{
					try
					{
						Messages request;
						// The 100 ms timeout makes the else branch run about ten times a second
						// when idle, and that is where polling changes get noticed. Cancelling the
						// token makes TryTake throw OperationCanceledException, which is the only
						// way this loop exits apart from an exit request.
						if (requestQueue.TryTake(out request, 100, cancellationToken.Token) == true)
						{
							bool isReliable = true;
							// Video, player input, sensor, phase and audio requests go out
							// unreliable. Everything else is sent reliable and is logged as it
							// leaves the queue.
							if (request.eMessageType == Messages.EMessageType.C2RVideoserverdataRequest ||
								request.eMessageType == Messages.EMessageType.C2RPlayerinputdataRequest ||
								request.eMessageType == Messages.EMessageType.C2RSensordataRequest ||
								request.eMessageType == Messages.EMessageType.C2RClientphasedataRequest ||
								request.eMessageType == Messages.EMessageType.C2RAudioserverdataRequest)
							{
								isReliable = false;
							} else {
								VsLogger.LogDebug(LOGTAG, $"request taken off queue [type: {request.eMessageType}]");
							}
							switch (request.eMessageType)
							{
								// The closing event is queued before Stop runs. Stop then discards
								// new events and spins until the queues drain, so closing is
								// delivered ahead of closed_event.
								case Messages.EMessageType.Close:
									eventManager.QueueEvent(ENotificationType.ClientCloseAPI, EErrorCode.Success, null, request.requestId, false);
									// don't stop right away or we won't send up the queued message...
									Stop(true);
									return;
								default:
									{
										// serialize the message to JSON.  This will use our custom serializer which is aware of the
										// Messages class and so can serialize and deserialize the messageSpecificData field correctly
										string jsonData = null;

										// jsons data could be null in cases when message does not carry jsons file (e.g. RequestReceivedFrameInfo)
										if (request.messageSpecificData != null)
										{
											if (Helpers.ObjectToJson(request.messageSpecificData, out jsonData) == false)
											{
												VsLogger.LogError(LOGTAG, $"Error sending message.  eRequestType: {request.eMessageType}"); 
												// This break leaves only the switch, so a message
												// that fails to serialize is dropped and the loop
												// carries on.
												break;
											}
										}
										
										EErrorCode rc = WebRtcAPI.SendMessage(ELiveSwitchClientProcessType.RemoteServerWindowsUserMode, request.eMessageType, request.requestId,
											  jsonData, EmptyArraySegment, isReliable, "", 0, WebRtcInterface.EMessagePriority.Medium);
										
										// write the message to the stream
										if (EErrorCode.RequestQueued == rc)
										{
											// Count the messages being sent to remote
											clientMetrics.messageMetrics.txMessages++;
										}
										else
										{
											// EC_INVALID_STATE is logged only the first time it
											// occurs in this thread. Every other error code is
											// logged every time.
											if((rc != EErrorCode.NotConnected || !displayedWaitForIDRFrameError))
												VsLogger.LogError(LOGTAG, $"Error sending message on socket.  eRequestType: {request.eMessageType}, eErrorCode: {rc}");

											if (rc == EErrorCode.NotConnected)
												displayedWaitForIDRFrameError = true;
										}
									}
									break;
							}
						} else {
							// nothing to send out
							// see if polling state has changed
							bool isPolling =  eventManager.IsClientPolling();
							// A message is queued only when the polling state flips.
							// isClientPolling starts true, so nothing is sent until polling first
							// stops.
							if(isPolling != isClientPolling)
							{
								// it has changed - push new message to remote to notify
								isClientPolling = isPolling;
								if(isClientPolling)
								{
									requestQueue.TryAdd(Messages.MessageData.ClientPollingResumed.Build(0));
								} else {
									requestQueue.TryAdd(Messages.MessageData.ClientPollingStopped.Build(0));
								}
							}
						}
					}
					catch (InvalidOperationException)
					{
					}
					catch (OperationCanceledException)
					{
						VsLogger.LogDebug(LOGTAG, "thread ending");
						// Cleared so that a later Stop called from another thread knows it may
						// Join.
						sendThreadId = 0;
						return;
					}
					catch (Exception ex)
					{
						VsLogger.LogWarning(LOGTAG, $"Exception by client while sending messages to remote:  Exception: {ex}");
					}
				}	// while (true)
			}
		}

		/// <summary>
		/// Accepts only S2CClientEvent messages. Network event types are rewritten to their local
		/// forms: AudioPacket becomes AudioPacketOpus, AppRunningNetwork becomes app_running,
		/// AppLaunchableNetwork becomes app_launchable, and FrameAvailable becomes image_frame. An
		/// exception drops only the current message.
		/// </summary>
		void CallbackMessageReceived(int callbackId, Messages.EMessageType messageType, int requestIdFromMessage, ArraySegment<byte> jsonData, ArraySegment<byte> binaryData)
		{
			if (messageType != Messages.EMessageType.ClientEvent)
			{
				VsLogger.LogError(LOGTAG, $"Invalid message received - unknown message type (expected ClientEvent): messageType: {messageType}");
				return;
			}

			if (jsonData.Array == null)
			{
				VsLogger.LogError(LOGTAG, $"Invalid message received - jsonData.Array was null: messageType: {messageType}");
				return;
			}

			try
			{
				// the only messages coming from remote are ClientEvent messages
				// this callback should only be called with the Messages.EMessageType.ClientEvent_e
				
				Messages.MessageData.ClientEvent clientEvent = (Messages.MessageData.ClientEvent)Messages.JSONToObject(Messages.EMessageType.ClientEvent, jsonData);

				ENotificationType  eventType    = (ENotificationType)clientEvent.notificationType;
				EErrorCode         errorCode    = (EErrorCode)         clientEvent.errorCode;
				int                requestId    =                      clientEvent.requestId;

				// we don't want to see all the update messages, so don't log them
				if( (eventType != ENotificationType.focus_item_changed) &&
					(eventType != ENotificationType.filter_text_changed) &&
					(eventType != ENotificationType.highlighted_item_changed) &&
					(eventType != ENotificationType.profile_set_changed) &&
					(eventType != ENotificationType.profile_changed) &&
					(eventType != ENotificationType.dirty_rect_complete) &&
					(eventType != ENotificationType.NetworkImageData) &&
					(eventType != ENotificationType.NetworkAudioDataOpus)
				)
				{
					VsLogger.LogDebug(LOGTAG, string.Format("Received ClientEvent from remote:  NotificationType: {0}, status: {1}, rid: {2}", eventType, errorCode, requestId));
				}
				
				// deserialize the event data
				object eventData = ClientEvents.JSONToObject(clientEvent.notificationType, clientEvent.objectDataAsJson);
				
				// Count the Messages being received from remote
				clientMetrics.messageMetrics.rxMessages++;

				// Reset Jpeg metric counter
				if(eventType != ENotificationType.NetworkImageData)
				{
					metrics_jpegsInARow = 0;
				}

				// if we are audio data marshal the binary data and store it in our AudioDataOpus event
				if(eventType == ENotificationType.NetworkAudioDataOpus)
				{
					// get the network audio data
					NetworkAudioDataOpus    netAudioData = (NetworkAudioDataOpus)eventData;
					// convert to client audio data
					AudioDataOpus    		audioDataOpus = new AudioDataOpus(netAudioData, binaryData); // pass in our binary data which goes to the 'rawData'

					// update the metrics
					clientMetrics.audioMetrics.setFrameTime(audioDataOpus.samplesPerFrame/48);
					clientMetrics.audioReceived(audioDataOpus.sequenceNumber, (ulong)audioDataOpus.dataLength);

					// post the client audio data upstream
					eventData = audioDataOpus;
					// the only thing that matters is that this is a new event type (but whatever we do here needs to make sense for that event type)
					eventType = ENotificationType.AudioDataOpus; 
				} else if(eventType == ENotificationType.NetworkAppRunningEvent)
				{
					// get the network app running data
					NetworkAppRunningEvent   netAppRunning = (NetworkAppRunningEvent)eventData;
					// convert to client app running data
					AppRunningEvent    		 appRunning = new AppRunningEvent(netAppRunning, binaryData); // pass in our binary data which goes to the 'rawData'

					// post the client event upstream
					eventData = appRunning;
					// the only thing that matters is that this is a new event type (but whatever we do here needs to make sense for that event type)
					eventType = ENotificationType.AppRunningEvent; 
				} else if(eventType == ENotificationType.NetworkAppLaunchableEvent)
				{
					NetworkAppLaunchableEvent appLaunchable = (NetworkAppLaunchableEvent)eventData;
					// A zero means "no duplicate" and is replaced with uint.MaxValue.
					if(appLaunchable.duplicateOfAppGuid == 0)
						appLaunchable.duplicateOfAppGuid = uint.MaxValue; // blank out the value for simplicity

					AppLaunchableEvent appLaunchableEvent = new AppLaunchableEvent(appLaunchable, binaryData); // pass in our binary data which goes to the 'rawData'
				
					// post the client event upstream
					eventData = appLaunchableEvent;
					// the only thing that matters is that this is a new event type (but whatever we do here needs to make sense for that event type)
					eventType = ENotificationType.AppLaunchableEvent; 
				} else if(eventType == ENotificationType.NetworkImageData)
				{
					// get the network image data
					NetworkImageData    netImgData = (NetworkImageData)eventData;
					ImageData 			outImage;

					// Count the Jpegs being received from remote
					long metrics_jpegDecompressStart = clientMetrics.GetElapsedMilliseconds();
					uint metrics_sizeJpeg = 0;
					uint metrics_sizeDecompressed = 0;
					EImageEncoding metrics_format = netImgData.imageEncoding;

					if (netImgData.imageEncoding == EImageEncoding.JPG)
					{
						// we need to decompress the jpeg into raw DDS texture format
						metrics_jpegsInARow++;
						uint compressedSize = (uint)binaryData.Count;
						metrics_sizeJpeg = (uint) binaryData.Count;
						IntPtr imageDataPtr;

						
					    // On Windows the JPEG is decoded to A8R8G8B8. The LEAP_MOTION headset
					    // keeps the compressed bytes as they are, and every other platform decodes
					    // to A8B8G8R8 through the native jpeg library.
					    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
					    {
							// These fields are set before the size check and the ImageData
							// construction, because both read the decoded format rather than the
							// one received.
							netImgData.pixelFormat = EPixelFormat.BGRA;
							netImgData.pixelSize  = 4;
							netImgData.imageEncoding = EImageEncoding.RAW;

							// Windows path
							if (!IsDecodableImageSize(netImgData.width, netImgData.height, netImgData.pixelSize))
							{
								VsLogger.LogError(LOGTAG, $"Invalid image size received from network: width: {netImgData.width}, height: {netImgData.height}");
								return;
							}
							imageDataPtr = AlbeBexDLL.JpegDecompressArrayOffset(binaryData.Array, binaryData.Offset, compressedSize, IntPtr.Zero, netImgData.width, netImgData.height, EPixelFormat.BGRA, false);
							if(imageDataPtr != IntPtr.Zero)
							{
								outImage = new ImageData(	netImgData.appGuid,
															netImgData.frameId,
															netImgData.dirtyBlockId,
															netImgData.offsetX,
															netImgData.offsetY,
															netImgData.width,
															netImgData.height,
															netImgData.imageType,
															netImgData.imageEncoding,
															netImgData.pixelFormat,
															netImgData.pixelSize,

															netImgData.rotation,
															netImgData.isFlipVertical,
															netImgData.isFlipHorizontal,
															netImgData.isFullFrame,
															netImgData.isDesktop,

															(netImgData.width * netImgData.height * netImgData.pixelSize),

															false, // this is set as negative because this is a pointer
															null,
															imageDataPtr,
															true);
								metrics_sizeDecompressed = (uint)outImage.dataLength;
							} else {
								VsLogger.LogError(LOGTAG,  $"Unable to decode jpeg received from network");
								return;
							}
						}
						else if (clientCaps.headsetType == EHeadsetType.LeapMotion)
						{
							// This path passes the JPEG bytes through undecoded, so the encoding
							// stays JPEG and the decompressed-size metric stays 0.
							imageDataPtr = IntPtr.Zero; // CSharp does not support pointers as inputs, 

							// copy the data into our managed memory
							byte[] rawImageData = new byte[binaryData.Count];
							Array.Copy(binaryData.Array, binaryData.Offset, rawImageData, 0, binaryData.Count);

							// store in result
							outImage = new ImageData(netImgData.appGuid,
										netImgData.frameId,
										netImgData.dirtyBlockId,
										netImgData.offsetX,
										netImgData.offsetY,
										netImgData.width,
										netImgData.height,
										netImgData.imageType,
										netImgData.imageEncoding,
										netImgData.pixelFormat,
										netImgData.pixelSize,

										netImgData.rotation,
										netImgData.isFlipVertical,
										netImgData.isFlipHorizontal,
										netImgData.isFullFrame,
										netImgData.isDesktop,

										rawImageData.Length,

										true,
										rawImageData,
										System.IntPtr.Zero,
										false
									);
						} else {

							// Android path
						
							netImgData.pixelFormat = EPixelFormat.RGBA;
							netImgData.pixelSize  = 4;
							netImgData.imageEncoding = EImageEncoding.RAW;
							if (!IsDecodableImageSize(netImgData.width, netImgData.height, netImgData.pixelSize))
							{
								VsLogger.LogError(LOGTAG, $"Invalid image size received from network: width: {netImgData.width}, height: {netImgData.height}");
								return;
							}
							imageDataPtr = RemoteRequestManager.JpegDecompressAndroidArrayOffset(binaryData.Array, binaryData.Offset, (int)compressedSize, IntPtr.Zero, netImgData.width, netImgData.height, EPixelFormat.RGBA, false);
							if(imageDataPtr != IntPtr.Zero)
							{
								outImage = new ImageData(	netImgData.appGuid,
															netImgData.frameId,
															netImgData.dirtyBlockId,
															netImgData.offsetX,
															netImgData.offsetY,
															netImgData.width,
															netImgData.height,
															netImgData.imageType,
															netImgData.imageEncoding,
															netImgData.pixelFormat,
															netImgData.pixelSize,

															netImgData.rotation,
															netImgData.isFlipVertical,
															netImgData.isFlipHorizontal,
															netImgData.isFullFrame,
															netImgData.isDesktop,

															(netImgData.width * netImgData.height * netImgData.pixelSize),

															false, // this is set as negative because this is a pointer
															null,
															imageDataPtr,
															true);
								metrics_sizeDecompressed = (uint)outImage.dataLength;
							} else {
								VsLogger.LogError(LOGTAG,  $"Unable to decode jpeg received from network");
								return;
							}
						}
					} else if(netImgData.imageEncoding == EImageEncoding.PNG) {
						// we don't need any decompression from png to dds - we store and send png as dds, so this client can decode it
						metrics_jpegsInARow = 0;
						// A null result means the bytes could not be converted. In that case they
						// are copied as they are, and the received encoding and pixel format are
						// kept.
						byte[] imageDataManaged = Helpers.ConvertByteStreamToRaw(binaryData);
						if(imageDataManaged != null)
						{
							// convert type
							netImgData.imageEncoding = EImageEncoding.RAW;
							netImgData.pixelFormat = EPixelFormat.RGBA;
							netImgData.pixelSize  = 4;
						} else {
							// raw image data stored in a jpg
							imageDataManaged = new byte[binaryData.Count];
							Array.Copy(binaryData.Array, binaryData.Offset, imageDataManaged, 0, binaryData.Count);
						}
						outImage = new ImageData(	netImgData.appGuid,
													netImgData.frameId,
													netImgData.dirtyBlockId,
													netImgData.offsetX,
													netImgData.offsetY,
													netImgData.width,
													netImgData.height,
													netImgData.imageType,
													netImgData.imageEncoding,
													netImgData.pixelFormat,
													netImgData.pixelSize,

													netImgData.rotation,
													netImgData.isFlipVertical,
													netImgData.isFlipHorizontal,
													netImgData.isFullFrame,
													netImgData.isDesktop,

													imageDataManaged.Length,

													true,
													imageDataManaged,
													System.IntPtr.Zero, false);
					} else {
						// copy the data into our managed memory
						metrics_jpegsInARow = 0;
						byte[] imageDataManaged = new byte[binaryData.Count];
						Array.Copy(binaryData.Array, binaryData.Offset, imageDataManaged, 0, binaryData.Count);

						outImage = new ImageData(	netImgData.appGuid,
													netImgData.frameId,
													netImgData.dirtyBlockId,
													netImgData.offsetX,
													netImgData.offsetY,
													netImgData.width,
													netImgData.height,
													netImgData.imageType,
													netImgData.imageEncoding,
													netImgData.pixelFormat,
													netImgData.pixelSize,

													netImgData.rotation,
													netImgData.isFlipVertical,
													netImgData.isFlipHorizontal,
													netImgData.isFullFrame,
													netImgData.isDesktop,

													imageDataManaged.Length,

													true,
													imageDataManaged,
													System.IntPtr.Zero, false);
					}

					eventData = outImage;

					// Convert the type to image_frame as a local client can only assume it is an image_frame update
					eventType = ENotificationType.ImageData;

					// Count the time it takes to decompress/convert the image
					long metrics_jpegDecompressTimeMs = clientMetrics.GetElapsedMilliseconds() - metrics_jpegDecompressStart;

					// Update the metrics
					clientMetrics.videoMetrics.videoReceived(
						(netImgData.dirtyBlockId == uint.MaxValue),
						netImgData.frameId,
						netImgData.dirtyBlockId,
						netImgData.imageType,
						metrics_format,
						(uint)netImgData.width,
						(uint)netImgData.height,
						(uint)netImgData.dataLength,
						metrics_sizeJpeg,
						metrics_sizeDecompressed,
						(ulong)metrics_jpegDecompressTimeMs,
						(metrics_jpegsInARow>0)
					);

					// Periodically let remote know our latest frame number
					if(netImgData.frameId % 10 == 0 && netImgData.frameId != lastFrameIdSentToRemote)
					{
						lastFrameIdSentToRemote = netImgData.frameId;
						requestQueue.TryAdd(Messages.MessageData.NetworkReceivedFrameInfo.Build(0, netImgData.frameId, netImgData.dirtyBlockId));
					}
				}

				// put off the event
				eventManager.QueueEvent(eventType, errorCode, eventData, requestId, false);

				// Periodically upload metrics
				long nowMs = clientMetrics.GetElapsedMilliseconds();
				// Measured across incoming messages, so metrics are sent at most once every 10 s,
				// and only while messages keep arriving.
				if(nowMs-lastMessageTime > 10000)
				{
					requestQueue.TryAdd(Messages.MessageData.ClientMetrics.Build(0, nowMs, clientMetrics.messageMetrics, clientMetrics.videoMetrics, clientMetrics.audioMetrics));
					lastMessageTime = nowMs;
				}
			}
			catch (System.Exception e)
			{
				VsLogger.LogDebug(LOGTAG, $"CallbackMessageReceived(): messageType: {messageType}, jsonLength: {jsonData.Count}, binaryLength: {binaryData.Count}");
				VsLogger.LogWarning(LOGTAG, $"Exception by client while processing received message:  Exception: {e}");
			}
		}

		/// <summary>
		/// Says whether a decoded buffer of width * height * pixelSize bytes is non-empty and fits
		/// in an int. The decoded size handed to ImageData is computed as that int product, so a
		/// frame that fails this check must be dropped before decoding.
		/// </summary>
		private static bool IsDecodableImageSize(long width, long height, long pixelSize)
		{
			if (width <= 0 || height <= 0 || pixelSize <= 0)
				return false;
			if (width > int.MaxValue || height > int.MaxValue || pixelSize > int.MaxValue)
				return false;
			// Both factors are at least 1 here, so width * height * pixelSize fits in an int
			// exactly when width <= int.MaxValue / (height * pixelSize). For example, 1920 x 1080
			// x 4 is 8,294,400 and passes, while 40000 x 20000 x 4 fails. height * pixelSize
			// cannot overflow a long because both are at most int.MaxValue.
			return width <= int.MaxValue / (height * pixelSize);
		}

		#endregion
	}
}
