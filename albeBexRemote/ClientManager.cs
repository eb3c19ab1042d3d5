/*
 * Connects this remote machine to one client over a WebRtc transport and moves requests, events
 * and media between them. ConnectToWebRtcServerAndRequestTokens creates the transport and
 * registers the callbacks. TransportApiEventHandler passes connect, token and stream results on to
 * RemoteSystemMain.fsm. CallbackMessageReceived builds the EventManager and LocalRequestManager
 * when a ClientCapabilities message arrives, and queues every other message on requestQueue.
 * Outgoing events come back through SendEventCallbackFunction, which writes their metadata as JSON
 * and can add a binary payload. Client microphone audio and webcam frames are sent to the DLL
 * playback stream and the virtual webcam, and Stop tears down all per-connection state.
 */
using System;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using albeBex.LiveSwitch;
using albeBex.Messaging;

using static albeBex.ClientDataTypes;

using VideoBuffer = FM.LiveSwitch.VideoBuffer;

namespace albeBex.Remote
{
	/// <summary>
	/// Per-connection state lives in fields and is reset by Stop, so one instance serves one client
	/// connection after another.
	/// </summary>
	public class ClientManager
	{
		private const String LOGTAG = "ClientManager";

		public readonly IManagerAPI managerAPI = new ManagerInterface();
		private albeBex.Messaging.EventManager eventManager;
		private albeBex.Platform.LocalRequestManager localRequestManager = null;
		private readonly ClientMessageMetrics clientMetrics = new ClientMessageMetrics();
		/// <summary>
		/// Bounded to 1000 entries and shared with LocalRequestManager, which reads from it.
		/// CallbackMessageReceived uses TryAdd, which returns false at once when the queue is full,
		/// and its result is not checked, so such a message is not queued.
		/// </summary>
		private readonly BlockingCollection<albeBex.Messaging.Messages> requestQueue = new BlockingCollection<albeBex.Messaging.Messages>(1000);

		/// <summary>
		/// Stays at these defaults until a ClientStaticSettings message replaces it. It is handed
		/// to LocalRequestManager when ClientCapabilities arrives, so settings received after that
		/// do not reach the current manager.
		/// </summary>
		private ClientStaticSettings clientStaticSettings= new ClientStaticSettings(false, true, false);

		/// <summary>
		/// Set on each connection attempt and read only by GetDiagnostics here.
		/// </summary>
		EVideoCodec lastRemotePreferredVideoCodec = EVideoCodec.Vp8;
		public IWebRtcAPI WebRtcAPI = null;

		/// <summary>
		/// Reused JPEG output buffer. It grows when JpegGetMaxCompressBufferSize asks for more and
		/// never shrinks. After compression ImageData.dataAsArray points at this shared array, so
		/// the next compressed image overwrites the bytes.
		/// </summary>
		private byte[] jpegEncodedDataBuffer = new byte[26804224];

		/// <summary>
		/// Shared zero-length payload, passed whenever a message carries no binary data.
		/// </summary>
		ArraySegment<byte> EmptyArraySegment = new ArraySegment<byte>(new byte[0]);

		/// <summary>
		/// Cache of store applications. It also serves as the lock that guards
		/// sendNewAppsImmediately and the fSentToClient flags.
		/// </summary>
		private readonly List<VStoreApplication> myStoreApplications = new List<VStoreApplication>();


		private const Int32 kMaxRequestRecordsToQueue = 1000;

		/// <summary>
		/// Builds an HTML fragment with the current connection state for a diagnostics page, and
		/// appends the LocalRequestManager debug HTML when a client is connected.
		/// </summary>
		public String GetDiagnostics()
		{
			String a = "<div id=\"ClientManager-content\" style=\"background-color:LavenderBlush\">" +    //Pink for ClientManager
				 $"<h3>Client Manager</h3>" + $"Client Static Settings:<blockquote>{clientStaticSettings.ToString()}</blockquote>" +
				(clientCaps != null ? $"Client Capabilities:<blockquote>{clientCaps.ToHtml()}</blockquote>": "ClientCapabilities is null<br>") +
				$"isChannelOpen: {isChannelOpen}, lastRequestedCodec: {lastRemotePreferredVideoCodec}" +
				$"<br>cameraDataReceivedCount: {cameraDataReceivedCount}, audioDataReceivedCount: {audioDataReceivedCount}" +
				$"<br>sendNewAppsImmediately: {sendNewAppsImmediately}, myStoreApplications.Count: {myStoreApplications.Count}"
				+ "</div><br>" + (localRequestManager != null ? localRequestManager.GetDebugHtml() : "localRequestManager is null");
			return a;
		}

		private ClientDataTypes.ClientCapabilities clientCaps = null;

		/// <summary>
		/// Both counters go back to zero in Stop and DisconnectUser.
		/// </summary>
		private UInt64 cameraDataReceivedCount = 0;
		private UInt64 audioDataReceivedCount = 0;
		
		/// <summary>
		/// Written only through SetInterfaceState, which is handed to LocalRequestManager as a
		/// callback. In this class it is read only by GetDiagnostics.
		/// </summary>
		private bool isChannelOpen = false;
		/// <summary>
		/// False until SendCachedStoreApplications runs. Until then, new applications are cached
		/// and not forwarded.
		/// </summary>
		private bool sendNewAppsImmediately = false;
		private void SetInterfaceState(bool isOpen_)
		{
			isChannelOpen = isOpen_;
		}

		/// <summary>
		/// Linear search that matches the key "PackageFamilyName!Id", for example family "Pkg_x"
		/// with Id "App" gives "Pkg_x!App". Returns the first match's appGuid, or UInt32.MaxValue
		/// as the not-found sentinel. Callers inside this class hold the myStoreApplications lock.
		/// </summary>
		public UInt32 FindAppGuidForStoreApplication(String storeApplicationId)
		{
			foreach (VStoreApplication sa in myStoreApplications)
			{
				if ((sa.packageInfo.PackageFamilyName + '!' + sa.packageInfo.Id) == storeApplicationId)
				{
					return sa.appGuid;
				}
			}
			return UInt32.MaxValue;
		}

		/// <summary>
		/// Runs when an ApplicationEventsStartAPI event is sent. It forwards every cached
		/// application, but only while a LocalRequestManager exists. It turns on immediate sending
		/// even when no manager exists.
		/// </summary>
		public void SendCachedStoreApplications()
		{
			VsLogger.LogDebug(LOGTAG, $"ClientManager-SendCachedStoreApplications()");
			lock (myStoreApplications)
			{
				foreach (VStoreApplication sa in myStoreApplications)
				{
					if (localRequestManager != null)
					{
						sa.fSentToClient = true;
						localRequestManager.OnNewStoreApplication(sa);
					}
				}
				sendNewAppsImmediately = true;   //new apps we get will be sent immediately
			}
		}

		/// <summary>
		/// Called from Stop, so the next client that connects gets the full cached list again.
		/// </summary>
		public void ResetSentStoreApplications()
		{
			VsLogger.LogDebug(LOGTAG, $"ClientManager-ResetSentStoreApplications()");
			lock (myStoreApplications)
			{
				sendNewAppsImmediately = false;
				foreach (VStoreApplication sa in myStoreApplications)
				{
					sa.fSentToClient = false;
				}
			}
		}

		/// <summary>
		/// Adds an application once per "PackageFamilyName!Id" key. It is forwarded right away only
		/// after the client has started application events; otherwise it waits for
		/// SendCachedStoreApplications.
		/// </summary>
		public void OnNewStoreApplication(VStoreApplication sa)
		{
			VsLogger.LogDebug(LOGTAG, $"ClientManager-OnNewStoreApplication()");
			try
			{
				lock (myStoreApplications)
				{
					//keep the list free of duplicates
					if (FindAppGuidForStoreApplication(sa.packageInfo.PackageFamilyName + '!' + sa.packageInfo.Id) != UInt32.MaxValue)
						return;   //already in cached list, so don't do anything

					// Both conditions are needed: the flag says the client asked for application
					// events, and the manager must still exist to deliver them.
					if (sendNewAppsImmediately && localRequestManager != null)
					{
						localRequestManager.OnNewStoreApplication(sa);
						sa.fSentToClient = true;
					}
					else
					{
						sa.fSentToClient = false;
					}
					myStoreApplications.Add(sa);
				}
			}
			catch (Exception e)
			{
				VsLogger.LogErrorException(LOGTAG, $"Exception in ClientManager.OnNewStoreApplication()", e);
			}
		}

		/// <summary>
		/// On .NET Framework this attribute lets the catch blocks below also receive
		/// corrupted-state exceptions raised by the native DLL calls. The method is the
		/// EventManager send callback: each event becomes a ClientEvent whose JSON holds the
		/// metadata and whose optional binary segment holds the bulk data.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		[SecurityCritical]


		private void SendEventCallbackFunction(EErrorCode errorCode, ENotificationType eventType, object eventObject,
			Int32 callerCallbackId, Int32 requestId)
		{
			// Keep-alive events are consumed here and never reach the transport.
			if (eventType == ENotificationType.KeepALive)
				return;

			// With no transport, for example after Stop, the event is dropped.
			if (WebRtcAPI == null)
				return;

			// Stays empty unless a branch below attaches audio, icon or image bytes.
			ArraySegment<byte> activeData = EmptyArraySegment;

			try
			{
				if (eventType == ENotificationType.AudioDataOpus)
				{
					AudioDataOpus ad = (AudioDataOpus)eventObject;
					// The network form holds only metadata. The bytes travel separately in
					// activeData, and the JSON is built with requestId 0 and Success rather than
					// the values passed in.
					NetworkAudioDataOpus nAD = new NetworkAudioDataOpus(ad); //does not have the [] array field 
					String nAD_string = Messages.ObjectToJSON(Messages.MessageData.ClientEvent.Build(0, ENotificationType.NetworkAudioDataOpus, EErrorCode.Success, nAD, callerCallbackId).messageSpecificData);
					if (nAD_string == null)
					{
						VsLogger.LogError(LOGTAG, $"Error encoding NetworkAudioDataOpus message");
						return;
					}
					// A zero length sends the message with an empty payload.
					if (ad.dataLength > 0)
					{
						//the buffer is reused and bigger than the filled portion, so slice it and send it
						activeData = new ArraySegment<byte>(ad.dataAsArray, 0, (int)ad.dataLength );
					}
					// Anything other than RequestQueued is logged and the audio packet is lost.
					// The false argument is the flag that the generic branch calls
					// fSendBufferedAmount.
					if (WebRtcAPI.SendMessage(ELiveSwitchClientProcessType.Client,
							Messages.EMessageType.ClientEvent, 0, nAD_string, activeData, false, "Audio", 0, WebRtcInterface.EMessagePriority.High) != EErrorCode.RequestQueued)
					{
						VsLogger.LogError(LOGTAG, $"Error queueing NetworkAudioDataOpus message to send on socket");
						return;
					}
				}
				else if (eventType == ENotificationType.AppLaunchableEvent)
				{
					AppLaunchableEvent event_ = (AppLaunchableEvent)eventObject;
					NetworkAppLaunchableEvent nevent = new NetworkAppLaunchableEvent(event_); //does not have the [] array field
					String nevent_string = Messages.ObjectToJSON(Messages.MessageData.ClientEvent.Build(0, ENotificationType.NetworkAppLaunchableEvent, EErrorCode.Success, nevent, callerCallbackId).messageSpecificData);
					if (nevent_string == null)
					{
						VsLogger.LogError(LOGTAG, $"Error encoding NetworkAppLaunchableEvent message");
						return;
					}
					// Only the filled part of the icon array is attached.
					if (event_.iconLength > 0)
					{
						activeData = new ArraySegment<byte>(event_.icon, 0, event_.iconLength);
					}
					// Launchable-app notices go at Low priority, running-app notices at Medium,
					// and audio and images at High.
					if (WebRtcAPI.SendMessage(ELiveSwitchClientProcessType.Client,
										Messages.EMessageType.ClientEvent, 0, nevent_string, activeData, true, $"eventType: NetworkAppLaunchableEvent, appGuid: 0x{nevent.appGuid:X}", 0, WebRtcInterface.EMessagePriority.Low) != EErrorCode.RequestQueued)
					{
						VsLogger.LogError(LOGTAG, $"Error queueing NetworkAppLaunchableEvent message to send on socket");
						return;
					}
				}
				else if (eventType == ENotificationType.AppRunningEvent) //this message has the icon if an app is launched that hadn't been launched recently
				{
					AppRunningEvent event_ = (AppRunningEvent)eventObject;
					NetworkAppRunningEvent nevent = new NetworkAppRunningEvent(event_); //does not have the [] array field
					String nevent_string = Messages.ObjectToJSON(Messages.MessageData.ClientEvent.Build(0, ENotificationType.NetworkAppRunningEvent, EErrorCode.Success, nevent, callerCallbackId).messageSpecificData);
					if (nevent_string == null)
					{
						VsLogger.LogError(LOGTAG, $"Error encoding NetworkAppRunningEvent message");
						return;
					}
					if (event_.iconLength > 0)
					{
						activeData = new ArraySegment<byte>(event_.icon, 0, event_.iconLength);
					}
					if (WebRtcAPI.SendMessage(ELiveSwitchClientProcessType.Client,
										Messages.EMessageType.ClientEvent, 0, nevent_string, activeData, true, $"eventType: NetworkAppRunningEvent, appGuid: 0x{nevent.appGuid:X}", 0, WebRtcInterface.EMessagePriority.Medium) != EErrorCode.RequestQueued)
					{
						VsLogger.LogError(LOGTAG, $"Error queueing NetworkAppRunningEvent message to send on socket");
						return;
					}
				}
				else if (eventType == ENotificationType.ImageData)
				{
					try
					{
						ImageData ad = (ImageData)eventObject;
						// RAW frames are either copied as they are (when small) or
						// JPEG-compressed. Other encodings are only moved into a managed array.
						if (ad.imageEncoding == EImageEncoding.RAW)
						{
							if (ad.dataLength < 1600)    //no sense in JPEG encoding things smaller than 40x40
							{
								// Pixels held behind a native pointer are copied into a new
								// managed array, and then the native block is released. The
								// free-when-done flag is cleared afterwards to record that the
								// release has happened.
								if (!ad.isDataAnArray)
								{
									ad.dataAsArray = new Byte[ad.dataLength];
									Marshal.Copy(ad.dataAsIntPtr, ad.dataAsArray, 0, ad.dataLength);
									ad.isDataAnArray = true;
									AlbeBexDLL.MemoryRelease(ad.dataAsIntPtr, ad.dataAsIntPtrFreeWhenDone);
									ad.dataAsIntPtrFreeWhenDone = false;
								}
							}
							else
							{
								// Worst-case compressed size for this width and height, so
								// JpegCompress always has room in the reused buffer.
								Int32 minOutputBufferSize = AlbeBexDLL.JpegGetMaxCompressBufferSize(ad.width, ad.height);
								if (jpegEncodedDataBuffer.Length < minOutputBufferSize)
									jpegEncodedDataBuffer = new byte[minOutputBufferSize];
								UInt32 jpegEncodedDataBufferSize = (UInt32)jpegEncodedDataBuffer.Length;
								IntPtr jpegRC;
								if (ad.isDataAnArray)
								{
									jpegRC = AlbeBexDLL.JpegCompress(ad.dataAsArray, ad.width, ad.height, ad.pixelFormat, jpegEncodedDataBuffer, ref jpegEncodedDataBufferSize, 70);
								}
								else
								{
									// Compresses straight from native memory. Once it returns, the
									// native block is released whether or not compression
									// succeeded.
									jpegRC = AlbeBexDLL.JpegCompress(ad.dataAsIntPtr, ad.width, ad.height, ad.pixelFormat, jpegEncodedDataBuffer, ref jpegEncodedDataBufferSize, 70);
									ad.isDataAnArray = true;
									AlbeBexDLL.MemoryRelease(ad.dataAsIntPtr, ad.dataAsIntPtrFreeWhenDone);
									ad.dataAsIntPtrFreeWhenDone = false;
								}
								// A zero return means compression failed, and this frame is not
								// sent.
								if (jpegRC == IntPtr.Zero)
								{
									VsLogger.LogWarning(LOGTAG, "DLLCallback_ImageDataUpdateEvent - error converting image to jpeg");
									return;
								}
								// Rewrites the event in place so the code below sends JPEG bytes
								// of the returned length, not the raw pixels.
								ad.dataLength = (int)jpegEncodedDataBufferSize;
								ad.dataAsArray = jpegEncodedDataBuffer;
								ad.isDataAnArray = true;
								ad.imageEncoding = EImageEncoding.JPG;
							}
						}
						else if (!ad.isDataAnArray)
						{
							byte[] tmp = new byte[ad.dataLength];
							Marshal.Copy(ad.dataAsIntPtr, tmp, 0, ad.dataLength);
							ad.isDataAnArray = true;
							ad.dataAsArray = tmp;
						}
						// Carries every ImageData field except the pixel bytes, with dataLength
						// telling the receiver how long the binary segment is.
						NetworkImageData nAD = new NetworkImageData(ad.appGuid, ad.frameId, ad.dirtyBlockId, ad.offsetX, ad.offsetY, ad.width, ad.height,
													ad.imageType, ad.imageEncoding, ad.pixelFormat, ad.pixelSize, ad.rotation, ad.isFlipVertical, ad.isFlipHorizontal,
																ad.isFullFrame, ad.isDesktop, ad.dataLength); //does not have the [] array field 
						String nAD_string = Messages.ObjectToJSON(Messages.MessageData.ClientEvent.Build(0, ENotificationType.NetworkImageData, EErrorCode.Success, nAD, callerCallbackId).messageSpecificData);
						if (nAD_string == null)
						{
							VsLogger.LogError(LOGTAG, $"Error encoding NetworkImageData message");
							return;
						}
						if (ad.dataLength > 0)
						{
							activeData = new ArraySegment<byte>(ad.dataAsArray, 0, ad.dataLength);
						}
						if (WebRtcAPI.SendMessage(ELiveSwitchClientProcessType.Client,
											Messages.EMessageType.ClientEvent, 0, nAD_string, activeData, false, "NetworkImageData", 0, WebRtcInterface.EMessagePriority.High) != EErrorCode.RequestQueued)
						{
							VsLogger.LogError(LOGTAG, $"Error queueing NetworkImageData message to send on socket");
							return;
						}
					}
					catch (Exception e)
					{
						VsLogger.LogError(LOGTAG, $"Exception processing image data event.  Exception: {e.ToString()}");
						return;
					}
				}
				else
				{
					// Unlike the special cases above, other events keep their own requestId and
					// errorCode, so the client can match replies to requests.
					String msgString = Messages.ObjectToJSON(Messages.MessageData.ClientEvent.Build(requestId, eventType,
							errorCode, eventObject, callerCallbackId).messageSpecificData);
					if (msgString == null)
					{
						VsLogger.LogError(LOGTAG, $"Error encoding message.  eventType: {eventType}");
						return;
					}

					Boolean fSendBufferedAmount = true;
					String debugLogInfo = null;
					// These three events are sent without the buffered-amount flag and without a
					// debug string. All other events carry a string naming the event type and
					// error code.
					if (eventType == ENotificationType.GetPlatformCapabilitiesAPI ||
						eventType == ENotificationType.DirectoryChangedEvent ||
						eventType == ENotificationType.ClipboardChangedEvent)
					{
						fSendBufferedAmount = false;
					}
					else
					{
						debugLogInfo = $"eventType: {eventType}, errorCode: {errorCode}";
					}
					WebRtcInterface.EMessagePriority priority;
					// Unlisted event types default to High priority.
					switch (eventType)
					{
						case ENotificationType.GetPlatformCapabilitiesAPI:
						case ENotificationType.DirectoryChangedEvent:
						case ENotificationType.ClipboardChangedEvent:
							priority = WebRtcInterface.EMessagePriority.High;
							break;
						case ENotificationType.ApplicationEventsStartAPI:
							priority = WebRtcInterface.EMessagePriority.Medium;
							// Called while choosing the priority, so the cached applications are
							// handed to LocalRequestManager before this event's own message is
							// queued.
							SendCachedStoreApplications();
							break;
						case ENotificationType.LaunchItemEvent:
							priority = WebRtcInterface.EMessagePriority.Medium;
							break;
						case ENotificationType.DownloadFileComplete:
						case ENotificationType.ClientOpenAPI:
						case ENotificationType.FileThumbnailAPI:
						case ENotificationType.BroadcastMessageEvent:
							priority = WebRtcInterface.EMessagePriority.Low;
							break;
						default:
							priority = WebRtcInterface.EMessagePriority.High;
							break;
					}
					EErrorCode rc = WebRtcAPI.SendMessage(ELiveSwitchClientProcessType.Client,
							Messages.EMessageType.ClientEvent, 0, msgString, EmptyArraySegment, fSendBufferedAmount, debugLogInfo, 0, priority);
					// Here a full queue is accepted without logging. The event is still not sent,
					// and only other failures are logged.
					if (rc != EErrorCode.RequestQueued && rc != EErrorCode.UnableToQueueRequest_QueueFull)
					{
						VsLogger.LogError(LOGTAG, $"Error queuing message to send on socket. eventType: {eventType}, errorCode: {rc}");
						return;
					}
				}
			}
			catch(Exception e)
			{
				VsLogger.LogErrorException(LOGTAG, $"Exception in ClientManager.SendEventCallbackFunction()", e);
			}
		}


		/// <summary>
		/// Registered with the transport at Initialize. It logs the outcome and turns transport
		/// results into state-machine events, and a WebRtcDisconnected event leads to a full Stop.
		/// </summary>
		public void TransportApiEventHandler(EErrorCode errorCode, ENotificationType eventType, object eventObject, Int32 callerCallbackId,
			Int32 requestId)
		{
			if (errorCode != EErrorCode.Success)
			{
				VsLogger.LogWarning(LOGTAG, $"WebRtc Event error: eventType: {eventType}, errorCode: {errorCode}");
			}
			else if (eventType != ENotificationType.WebRtcMessageSentAPI)
			{
				VsLogger.LogInformation(LOGTAG, $"WebRtc Event: eventType: {eventType}");
			}
			try
			{
				switch (eventType)
				{
					case ENotificationType.WebRtcConnectAPI:
						{
							if (errorCode == EErrorCode.Success)
							{
								RemoteSystemMain.fsm.EventReceivedWebRtcConnect();
							}
							else
							{
								RemoteSystemMain.fsm.EventErrorClientConnect();
							}
							break;
						}
					case ENotificationType.WebRtcDisconnected:
						{
							Stop(false);
							break;
						}
					case ENotificationType.WebRtcGetTokensApi:
						{
							if (errorCode == EErrorCode.Success)
							{
								RemoteSystemMain.fsm.EventReceivedMediaServerTokens(eventObject);
							}
							else
							{
								RemoteSystemMain.fsm.EventErrorGettingWebRtcTokens();
							}
							break;
						}
					// A failed data stream open raises the same state-machine event as a token
					// failure. The connection is counted by the metrics manager in both cases.
					case ENotificationType.WebRtcDataStreamOpen:
						{
							if (errorCode == EErrorCode.Success)
							{
								RemoteSystemMain.fsm.EventReceivedDataStreamOpen();
							}
							else
							{
								RemoteSystemMain.fsm.EventErrorGettingWebRtcTokens();
							}
							RemoteSystemMain.metricsManager.WebRtcNewConnection(WebRtcAPI);
							break;
						}
					case ENotificationType.WebRtcKeyFrameRequest:
						{
							if (eventObject is WebRtcInterface.SKeyFrameRequest)
							{
								VsLogger.LogError(LOGTAG, $"TODO - handle key frame request");
							}
							else
							{
								VsLogger.LogError(LOGTAG, $"ClientDataTypes.ENotificationType.WebRtcKeyFrameRequest event called without WebRtcInterface.SKeyFrameRequest");
							}
							break;
						}
				}
			}
			catch (Exception e)
			{
				VsLogger.LogErrorException(LOGTAG, $"Exception in ClientManager.TransportApiEventHandler()", e);
			}
		}

		/// <summary>
		/// Teardown order matters. Audio playback closes first, then both managers stop and are set
		/// to null, so IsClientConnected turns false and the webcam callback returns early. Then
		/// the transport disconnects, the capabilities are cleared, the application cache is marked
		/// unsent, the cloud manager and RemoteSystemMain are notified, and the counters are reset.
		/// Any exception is logged and ends the teardown at that point.
		/// </summary>
		public void Stop(Boolean fWaitForThreadToStop)
		{
			VsLogger.LogDebug(LOGTAG, "Stopping ClientManager");
			try
			{
				AlbeBexDLL.AudioPlaybackStreamClose();

				if (localRequestManager != null)
				{
					localRequestManager.Stop( true );
				}
				if (eventManager != null)
				{
					eventManager.Stop(true);
				}

				localRequestManager = null;
				eventManager = null;

				RemoteSystemMain.metricsManager.WebRtcConnectionDropped();
				if (WebRtcAPI != null)
				{
					WebRtcAPI.Disconnect(0);
					WebRtcAPI = null;
				}
				clientCaps = null;
				ResetSentStoreApplications();
				RemoteSystemMain.cloudManager.OnConnectionDropped();
				RemoteSystemMain.ConnectionDropped();  //call this whether initiated from FSM or not so that cloudManager is updated
            
				cameraDataReceivedCount = 0;
				audioDataReceivedCount = 0;
			}
			catch (Exception e)
			{
				VsLogger.LogCriticalException(LOGTAG, $"Exception in ClientManager.Stop()", e);
			}
		}

		/// <summary>
		/// Needs WebRtcAPI to have been created by ConnectToWebRtcServerAndRequestTokens; otherwise
		/// the call throws because the field is null.
		/// </summary>
		public EErrorCode ConnectToWebRtcClient(WebRtcInterface.SLiveSwitchTokens tokens)
		{
			return WebRtcAPI.Connect(tokens.clientRegistrationToken, tokens.joinChannelToken, (Int32)0);
		}

		/// <summary>
		/// Starts a connection attempt. It marks this server busy in the cloud, replaces the
		/// transport with a new instance that holds this class's callbacks, and asks for tokens.
		/// The tokens arrive later as a WebRtcGetTokensApi event in TransportApiEventHandler.
		/// </summary>
		public void ConnectToWebRtcServerAndRequestTokens(EHeadsetType clientHeadsetType, EVideoCodec remotePreferredVideoCodec)
		{
			LiveSwitchManager.SLiveSwitchTokenGenerationArgs getTokenParameters = new LiveSwitchManager.SLiveSwitchTokenGenerationArgs();

			try
			{
				lastRemotePreferredVideoCodec = remotePreferredVideoCodec;

				// Capabilities from a previous client must not carry over. New ones arrive only
				// through a ClientCapabilities message.
				clientCaps = null;   //make sure this is cleared since it is no longer valid
				RemoteSystemMain.cloudManager.SetConnectionStatus(RemoteConnectionInfo.ERemoteServerStatus.STATUS_BUSY) ;

				WebRtcAPI = new WebRtcInterface();
				WebRtcAPI.Initialize(ELiveSwitchClientProcessType.RemoteServerWindowsUserMode, clientHeadsetType, RemoteSystemMain.configManager.GetConfigGuid(), RemoteSystemMain.configManager.GetConfigEmail(), RemoteSystemMain.cloudManager.cloudAPI?.GetLoginSessionId(),
					null, null, TransportApiEventHandler,
					CallbackMessageReceived, CallbackMicrophoneDataReceivedFromClient, CallbackWebcamDataReceivedFromClient,
					(Int32)0, (Int32)0, remotePreferredVideoCodec );

				// A failure to build the token request goes straight to the state machine, because
				// no asynchronous token event will follow.
				if (WebRtcAPI.GetTokenParameters(out getTokenParameters) == EErrorCode.Success)
				{
					WebRtcAPI.GetTokens(getTokenParameters, (Int32)0);
				}
				else
				{
					RemoteSystemMain.fsm.EventErrorGettingWebRtcTokens();
				}
			}
			catch (Exception e)
			{
				VsLogger.LogCriticalException(LOGTAG, $"Exception in ClientManager.ConnectToWebRtcServer()", e);
			}
		}
		/// <summary>
		/// A null transport counts as NotConnected. Only when Disconnect reports something else is
		/// the prevent-reconnection message sent through the cloud to the configured email. This
		/// method does not clear the managers or WebRtcAPI; that is done in Stop.
		/// </summary>
		public void DisconnectUser()
		{
			VsLogger.LogDebug(LOGTAG, "Disconnecting User");
			cameraDataReceivedCount = 0;
			audioDataReceivedCount = 0;

			EErrorCode rc = WebRtcAPI == null ? EErrorCode.NotConnected : WebRtcAPI.Disconnect(0);
			if (rc != EErrorCode.NotConnected)
			{
				SignalRPeerToPeerMessaging.RemoteDesktopPreventReconnectionMessage niceCommunication = new SignalRPeerToPeerMessaging.RemoteDesktopPreventReconnectionMessage(RemoteSystemMain.cloudManager.connectionInfo);
				rc = RemoteSystemMain.cloudManager.cloudAPI.SendToEmailAddress(niceCommunication, RemoteSystemMain.configManager.GetConfigEmail());
				if (rc != EErrorCode.RequestQueued)
				{
					VsLogger.LogError(LOGTAG, $"SendToEmailAddress failed: rc: {rc}");
				}
			}
		}
		/// <summary>
		/// Handed to LocalRequestManager as its launch callback. It forwards the request to the
		/// tray manager and returns that result.
		/// </summary>
		public Boolean LaunchApplicationsCallback(ENotificationType openType, String filename, String args, bool runAsAdmin, Int32 requestId)
		{
			return RemoteSystemMain.trayManager.SendStartAppOrDocumentToTray(openType, filename, args, runAsAdmin, requestId)  ;
		}

		/// <summary>
		/// Results that arrive when no client is connected are dropped.
		/// </summary>
		public void SendClientLaunchApplicationResults(RemoteStartApplicationResult sar)
		{
			if (localRequestManager != null)
			{
				localRequestManager.SendClientLaunchApplicationResults(sar.notifyType, sar.resultCode, sar.pid, sar.requestId);
			}

		}
		
		/// <summary>
		/// Returns false with a null pc when no client is connected; otherwise the capabilities are
		/// built by LocalRequestManager.
		/// </summary>
		public Boolean GetConnectedClientCapabilities(out PlatformCapabilities pc)
		{
			if (localRequestManager == null)
			{
				pc = null;
				return false;
			}
			else
			{
				localRequestManager.BuildPlatformCapabilties(out pc);
				return true;
			}
		}

		/// <summary>
		/// A client counts as connected only from the ClientCapabilities message until Stop.
		/// </summary>
		public bool IsClientConnected()
		{
			return localRequestManager != null;
		}

		/// <summary>
		/// Transport callback for every message from the client. Two message types configure the
		/// session, and all others go onto requestQueue for LocalRequestManager.
		/// </summary>
		private void CallbackMessageReceived(Int32 callbackId, albeBex.Messaging.Messages.EMessageType messageType, Int32 requestId, ArraySegment<Byte> jsonData, ArraySegment<Byte> binaryData)
		{
			// High-volume render and media types are not logged.
			if (messageType != albeBex.Messaging.Messages.EMessageType.RemoteRenderAppDataDirectReference &&
				messageType != albeBex.Messaging.Messages.EMessageType.RemoteRenderLaunchBlendedApplicationObject &&
				messageType != albeBex.Messaging.Messages.EMessageType.RemoteRenderLaunchBlendedObjectFile &&
				messageType != albeBex.Messaging.Messages.EMessageType.RemoteRenderNetworkImageData &&
				messageType != albeBex.Messaging.Messages.EMessageType.RemoteRenderNetworkAudioDataOpus &&
				messageType != albeBex.Messaging.Messages.EMessageType.RemoteRenderRequestFileContents)
			{
				VsLogger.LogDebug(LOGTAG, $"CallbackMessageReceived(): messageType: {messageType}, jsonLength: {jsonData.Count}, binaryLength: {binaryData.Count}");
				Console.WriteLine($"CallbackMessageReceived(): messageType: {messageType}, jsonLength: {jsonData.Count}, binaryLength: {binaryData.Count}");
			}


			try
			{
				Object obj = null;
				// Messages with no JSON go on with obj set to null. If the JSON is present but
				// cannot be parsed, the message is dropped.
				if (jsonData.Count > 0 )
				{
					obj = albeBex.Messaging.Messages.JSONToObject(messageType, jsonData);
					if (obj == null) return; //no sense going further
				}
				if (messageType == Messages.EMessageType.ClientStaticSettings)
				{
					Messages.MessageData.ClientStaticSettings clientStaticSettingsMsg = (Messages.MessageData.ClientStaticSettings)obj;
					clientStaticSettings = clientStaticSettingsMsg.clientStaticSettings;
					VsLogger.LogInformation(LOGTAG, $"ClientStaticSettings received: {clientStaticSettings}");
				}
				else if (messageType == Messages.EMessageType.ClientCapabilities)
				{
					Messages.MessageData.ClientCapabilities clientCapsMsg = (Messages.MessageData.ClientCapabilities)obj;
					clientCaps = clientCapsMsg.clientCaps;
					VsLogger.LogInformation(LOGTAG, $"ClientCapabilities received: {clientCaps}");

					// EventManager is created first because LocalRequestManager takes it, and its
					// send callback is SendEventCallbackFunction, which closes the loop for
					// outgoing events.
					eventManager = new albeBex.Messaging.EventManager(false, SendEventCallbackFunction, (Int32)0,
						clientMetrics.messageMetrics);
					localRequestManager = new albeBex.Platform.LocalRequestManager(clientCaps, clientStaticSettings, true, false, eventManager,
						WebRtcAPI, requestQueue, SetInterfaceState, LaunchApplicationsCallback,
						System.AppDomain.CurrentDomain.BaseDirectory, 0xDEADBEEF, "SESSIONGUID");

					// OpenLocal is queued ahead of any later client request. Messages that arrived
					// before capabilities may already be waiting in the queue.
					requestQueue.TryAdd(Messages.MessageData.OpenLocal.Build());

					localRequestManager.DLLCallback_SendCapabilitiesEvent();
				}
				else
				{
					// The requestId is kept with the message so the reply event can carry it back.
					requestQueue.TryAdd(new albeBex.Messaging.Messages(messageType, obj, requestId));
				}
			} 
			catch (Exception e)
			{
				VsLogger.LogWarning(LOGTAG, $"Exception by server while processing received message:  Exception: {e.ToString()}");
			}
		}

		/// <summary>
		/// Counts each packet and writes it to the DLL playback stream with its sequence number.
		/// The sample rate and channel count are not passed on.
		/// </summary>
		private void CallbackMicrophoneDataReceivedFromClient(ArraySegment<byte> data, Int32 sampleRate, Int32 channelCount, Int64 sequenceNumber)
		{
			++audioDataReceivedCount;
			AlbeBexDLL.AudioPlaybackStreamWrite(data.Array, data.Offset, data.Count, sequenceNumber);
		}

		/// <summary>
		/// Packed 3-byte-per-pixel output buffer. It is reused between frames and reallocated only
		/// when the size changes, for example 640x480 needs 921600 bytes.
		/// </summary>
		private byte[] rgbDataBuffer = null;
		private void CallbackWebcamDataReceivedFromClient(VideoBuffer videoBuffer)
		{
			// Saturates to 0..255 and then truncates, so 300.7 becomes 255, 12.9 becomes 12 and -4
			// becomes 0.
			byte Clamp(double valueToClamp)
			{
				if (valueToClamp < 0)
				{
					return 0;
				}
				else if (valueToClamp > 255)
				{
					return 255;
				}
				else
				{
					return (byte)valueToClamp;
				}
			}

			// Frames are ignored and not counted unless a client is connected and has turned on
			// the virtual webcam.
			if (localRequestManager == null || !localRequestManager.virtualWebcamEnabled)
			{
				return;
			}
			++cameraDataReceivedCount;

			int width = videoBuffer.Width;
			int height = videoBuffer.Height;
			int rgbBufferSize = width * height * 3;
			bool flippedVertically = localRequestManager.virtualWebcamFlippedVertically;

			if (rgbDataBuffer == null || rgbDataBuffer.Length != rgbBufferSize)
			{
				rgbDataBuffer = new byte[rgbBufferSize];
			}

			// I420 uses three planes, with U and V subsampled 2x2. Pixel (x=5, y=3) reads chroma
			// row 1, column 2 and uses the plane strides.
			if (videoBuffer.IsI420)
			{
				ArraySegment<byte> yData = new ArraySegment<byte>(videoBuffer.DataBuffers[0].Data, videoBuffer.DataBuffers[0].Index, videoBuffer.DataBuffers[0].Length);
				ArraySegment<byte> uData = new ArraySegment<byte>(videoBuffer.DataBuffers[1].Data, videoBuffer.DataBuffers[1].Index, videoBuffer.DataBuffers[1].Length);
				ArraySegment<byte> vData = new ArraySegment<byte>(videoBuffer.DataBuffers[2].Data, videoBuffer.DataBuffers[2].Index, videoBuffer.DataBuffers[2].Length);

				int yStride = videoBuffer.Strides[0];
				int uvStride = videoBuffer.Strides[1];
				for (int y = 0; y < height; ++y)
				{
					// Flipping reads source rows from the bottom up while writing destination rows
					// top down.
					int srcY = flippedVertically ? height - 1 - y : y;
					int yI = srcY * yStride;
					int uvI = (srcY / 2) * uvStride;
					int p0 = y * width;
					for (int x = 0; x < width; ++x)
					{
						byte Y = yData.Array[yData.Offset + yI + x];
						int uv = x / 2;
						byte U = uData.Array[uData.Offset + uvI + uv];
						byte V = vData.Array[vData.Offset + uvI + uv];
						// BT.601 limited-range conversion into R, G, B order. Y=16 with U=V=128
						// gives black (0,0,0), and Y=235 gives c of about 254.9, so each channel
						// becomes 254.
						float c = 1.164f * (Y - 16);
						int d = U - 128;
						int e = V - 128;

						int destinationBufferOffset = (p0 + x) * 3;
						rgbDataBuffer[destinationBufferOffset] = Clamp(c + 1.596 * e);
						rgbDataBuffer[destinationBufferOffset + 1] = Clamp(c - 0.813 * e - 0.392 * d);
						rgbDataBuffer[destinationBufferOffset + 2] = Clamp(c + 2.017 * d);
					}
				}
			}
			else if (videoBuffer.IsNv12)
			{
				// NV12 is read from one buffer: a Y plane of width*height bytes, then interleaved
				// U,V rows. Both are addressed with width as the stride.
				ArraySegment<byte> inputData = new ArraySegment<byte>(videoBuffer.DataBuffers[0].Data, videoBuffer.DataBuffers[0].Index, videoBuffer.DataBuffers[0].Length);

				for (int y = 0; y < height; ++y)
				{
					int srcY = flippedVertically ? height - 1 - y : y;
					int yI = srcY * width;
					int uvI = width * height + (srcY / 2) * width;
					int p0 = y * width;
					for (int x = 0; x < width; ++x)
					{
						byte Y = inputData.Array[inputData.Offset + yI + x];
						// Rounds down to the even byte of the U,V pair, so width 4 and x=3 give
						// xU=2 and xV=3.
						int xU = (x / 2) * 2;
						int xV = xU + 1;
						byte U = inputData.Array[inputData.Offset + uvI + xU];
						byte V = inputData.Array[inputData.Offset + uvI + xV];
						float c = 1.164f * (Y - 16);
						int d = U - 128;
						int e = V - 128;

						int destinationBufferOffset = (p0 + x) * 3;
						rgbDataBuffer[destinationBufferOffset] = Clamp(c + 1.596 * e);
						rgbDataBuffer[destinationBufferOffset + 1] = Clamp(c - 0.813 * e - 0.392 * d);
						rgbDataBuffer[destinationBufferOffset + 2] = Clamp(c + 2.017 * d);
					}
				}
			}
			else
			{
				// An unknown format is only logged. The send below still goes ahead with whatever
				// the buffer last held, or zeros if it was just allocated.
				VsLogger.LogError(LOGTAG, $"Unexpected video format {videoBuffer.Format}");
			}

			// Each accepted frame is passed to the virtual webcam at its own width and height.
			albeBex.Platform.VirtualWebcam.SendRGBData(rgbDataBuffer, width, height);
		}
	}
}
