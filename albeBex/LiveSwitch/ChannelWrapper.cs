/*
 * Wraps one joined LiveSwitch channel and tracks its remote clients and remote upstream
 * connections as they join and leave. It also opens SFU upstream, SFU downstream, peer-to-peer and
 * MCU connections on that channel. Each open method builds its audio, video and data streams from
 * a CreateConnectionMediaArgs, then hands the new connection to InitializeAndOpenConnection. That
 * method tags and configures the connection, wraps it, and files it in the matching dictionary. A
 * connection stays in its dictionary only while it is Connected; on Failed or Closed it is removed
 * and, if requested, its media is stopped and destroyed. Callers learn the outcome through an
 * onFinished callback.
 */
using static albeBex.ClientDataTypes;
using FM.LiveSwitch;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using albeBex;
using albeBex.BaseLibrary;

namespace albeBex.LiveSwitch
{
	/// <summary>
	/// The ConcurrentDictionary members are used as sets: only their keys matter and every value is
	/// null.
	/// </summary>
	public class ChannelWrapper
	{
		private const string kLogTag = "ChannelWrapper";

		// Child Classes
		public class CreateConnectionMediaArgs
		{
			/// <summary>
			/// The media, labels, callback and flags are fixed at construction; the
			/// Get*ForConnection methods read them each time a connection is opened.
			/// </summary>
			public AlbebexLocalMediaBase LocalMedia
			{
				get; private set;
			}

			public MinoNixMediaBase RemoteMedia
			{
				get; private set;
			}

			public List<string> DataChannelLabels
			{
				get; private set;
			}

			public Action<ConnectionWrapper.DataChannelMessageReceivedArgsWrapper> DataChannelMessageReceivedCallback
			{
				get; private set;
			}

			public LiveSwitchConnectionTagData ConnectionTag
			{
				get; private set;
			}

			public bool DisableAudioStreamJitterBuffering
			{
				get; private set;
			}

			public int? VideoStreamNackConfigSendBufferSize
			{
				get; private set;
			}

			public bool DestroyLocalMediaOnConnectionClose
			{
				get; private set;
			}

			public bool DestroyRemoteMediaOnConnectionClose
			{
				get; private set;
			}

			/// <summary>
			/// Only the labels are copied, so later changes to the caller's sequence have no
			/// effect. Both destroy flags default to true, which gives ownership of the media to
			/// the first connection that closes. If one instance opens several connections, closing
			/// any one of them destroys media the others still use.
			/// </summary>
			public CreateConnectionMediaArgs(AlbebexLocalMediaBase localMedia, MinoNixMediaBase remoteMedia, IEnumerable<string> dataChannelLabels,
				Action<ConnectionWrapper.DataChannelMessageReceivedArgsWrapper> dataChannelMessageReceivedCallback, LiveSwitchConnectionTagData connectionTag,
				bool disableAudioStreamJitterBuffering = false, int? videoStreamNackConfigBufferSize = null,
				bool destroyLocalMediaOnConnectionClose = true, bool destroyRemoteMediaOnConnectionClose = true)
			{
				LocalMedia = localMedia;
				RemoteMedia = remoteMedia;
				DataChannelLabels = dataChannelLabels != null ? new List<string>(dataChannelLabels) : null;
				DataChannelMessageReceivedCallback = dataChannelMessageReceivedCallback;
				ConnectionTag = connectionTag;
				DisableAudioStreamJitterBuffering = disableAudioStreamJitterBuffering;
				VideoStreamNackConfigSendBufferSize = videoStreamNackConfigBufferSize;
				DestroyLocalMediaOnConnectionClose = destroyLocalMediaOnConnectionClose;
				DestroyRemoteMediaOnConnectionClose = destroyRemoteMediaOnConnectionClose;
			}

			public AudioStream GetAudioStreamForConnection()
			{
				AudioStream audioStream = null;
				// A missing media object counts the same as one with audio disabled.
				bool localMediaHasAudio = (LocalMedia != null) && !LocalMedia.AudioDisabled;
				bool remoteMediaHasAudio = (RemoteMedia != null) && !RemoteMedia.AudioDisabled;

				// With both sides the stream is built from local and remote media, with one side
				// from that side alone, and with neither it stays null. The connection is then
				// created without audio.
				if (localMediaHasAudio && remoteMediaHasAudio)
				{
					audioStream = new AudioStream(LocalMedia, RemoteMedia);
				}
				else if (localMediaHasAudio)
				{
					audioStream = new AudioStream(LocalMedia);
				}
				else if (remoteMediaHasAudio)
				{
					audioStream = new AudioStream(RemoteMedia);
				}

				// Disable audio stream jitter buffering after creation
				// I could use the STREAMCONF message to change the default values, but this is more explicit.
				if (audioStream != null && DisableAudioStreamJitterBuffering)
				{
					// The jitter setting is applied to the stream after it is built, so it needs
					// the stream's JitterConfig to exist. If it is null, only an error is logged
					// and the stream is returned unchanged.
					if (audioStream.JitterConfig != null)
					{
						VsLogger.LogDebug(kLogTag, $"Setting {nameof(JitterConfig)}.{nameof(JitterConfig.DisableBuffering)} to true");
						audioStream.JitterConfig.DisableBuffering = true;
					}
					else
					{
						VsLogger.LogError(kLogTag, $"{nameof(JitterConfig)} was null. Cannot disable buffering");
					}
				}

				return audioStream;
			}

			/// <summary>
			/// Chooses the stream in the same way as the audio getter, here keyed on VideoDisabled.
			/// </summary>
			public VideoStream GetVideoStreamForConnection()
			{
				VideoStream videoStream = null;
				bool localMediaHasVideo = (LocalMedia != null) && !LocalMedia.VideoDisabled;
				bool remoteMediaHasVideo = (RemoteMedia != null) && !RemoteMedia.VideoDisabled;

				if (localMediaHasVideo && remoteMediaHasVideo)
				{
					videoStream = new VideoStream(LocalMedia, RemoteMedia);
				}
				else if (localMediaHasVideo)
				{
					videoStream = new VideoStream(LocalMedia);
				}
				else if (remoteMediaHasVideo)
				{
					videoStream = new VideoStream(RemoteMedia);
				}

				// Change Video Stream Nack config parameters
				if (videoStream != null)
				{
					// One value sets both the send and the receive NACK buffer lengths. For
					// example, 512 makes both lengths 512. With no value, the library defaults
					// stay as they are.
					if (VideoStreamNackConfigSendBufferSize.HasValue)
					{
						if (videoStream.NackConfig != null)
						{
							int buffersize = VideoStreamNackConfigSendBufferSize.Value;
							VsLogger.LogDebug(kLogTag, $"Changing {nameof(NackConfig)}.{nameof(NackConfig.SendBufferLength)} from {videoStream.NackConfig.SendBufferLength} to {buffersize}");
							VsLogger.LogDebug(kLogTag, $"Changing {nameof(NackConfig)}.{nameof(NackConfig.ReceiveBufferLength)} from {videoStream.NackConfig.ReceiveBufferLength} to {buffersize}");
							videoStream.NackConfig.SendBufferLength = buffersize;
							videoStream.NackConfig.ReceiveBufferLength = buffersize;
						}
						else
						{
							VsLogger.LogError(kLogTag, $"{nameof(NackConfig)} was null. Cannot set buffer length");
						}
					}
				}

				return videoStream;
			}

			/// <summary>
			/// Returns null with no log when the labels list is null. An empty or all-blank list
			/// also gives null, but that case logs an error.
			/// </summary>
			public DataStream GetDataStreamForConnection()
			{
				DataStream dataStream = null;

				if (DataChannelLabels != null)
				{
					// Make list of unique & not empty channels
					var dataStreamLabelsLST = DataChannelLabels.Where(label => !string.IsNullOrEmpty(label)).Distinct().ToList();
					// Null and empty labels are dropped and duplicates are merged. For example,
					// ["a", "", "a", "b"] becomes ["a", "b"], and the log reports 4 - 2 = 2 bad
					// elements. Order of first appearance is kept.
					if (dataStreamLabelsLST.Count != DataChannelLabels.Count)
					{
						VsLogger.LogError(kLogTag, $"{nameof(DataChannelLabels)} contained {DataChannelLabels.Count - dataStreamLabelsLST.Count} empty or duplicate elements.");
					}

					// Create datachannels if list not empty
					if (dataStreamLabelsLST.Count > 0)
					{
						// One DataChannel is created per remaining label, and all of them share a
						// single DataStream.
						DataChannel[] dataStreamChannelsArr = new DataChannel[dataStreamLabelsLST.Count];
						for (int i = 0; i < dataStreamLabelsLST.Count; ++i)
						{
							dataStreamChannelsArr[i] = new DataChannel(dataStreamLabelsLST[i]);
						}
						dataStream = new DataStream(dataStreamChannelsArr);
					}
					else
					{
						VsLogger.LogError(kLogTag, $"Channel list empty. Will not use {nameof(DataStream)}.");
					}
				}

				return dataStream;
			}
		}

		// Public Members
		public Channel FMChannel
		{
			// Set once in the constructor. Id and all open methods go through it.
			get; private set;
		}

		public string Id
		{
			get { return FMChannel.Id; }
		}

		public ClientWrapper Client
		{
			get; private set;
		}

		/// <summary>
		/// Starts with the clients already in the channel when the wrapper is built. The join and
		/// leave handlers in the constructor keep it up to date afterwards.
		/// </summary>
		public ConcurrentDictionary<ClientInfoWrapper, object> RemoteClientInfos
		{
			get; private set;
		} = new ConcurrentDictionary<ClientInfoWrapper, object>();

		public ConcurrentDictionary<ConnectionInfoWrapper, object> RemoteUpstreamConnectionInfos
		{
			get; private set;
		} = new ConcurrentDictionary<ConnectionInfoWrapper, object>();

		/// <summary>
		/// The four connection dictionaries are filled only by the state handler in
		/// InitializeAndOpenConnection, and only on Connected.
		/// </summary>
		public ConcurrentDictionary<ConnectionWrapper, object> SfuUpstreamConnections
		{
			get; private set;
		} = new ConcurrentDictionary<ConnectionWrapper, object>();

		public ConcurrentDictionary<ConnectionWrapper, object> SfuDownstreamConnections
		{
			get; private set;
		} = new ConcurrentDictionary<ConnectionWrapper, object>();

		public ConcurrentDictionary<ConnectionWrapper, object> PeerToPeerConnections
		{
			get; private set;
		} = new ConcurrentDictionary<ConnectionWrapper, object>();

		public ConcurrentDictionary<ConnectionWrapper, object> McuConnections
		{
			get; private set;
		} = new ConcurrentDictionary<ConnectionWrapper, object>();

		// Events
		public event Action<ClientInfoWrapper> onRemoteClientJoin = (_) => { };
		/// <summary>
		/// These events start with an empty handler so they can be raised without a null check.
		/// </summary>
		public event Action<ClientInfoWrapper> onRemoteClientLeave = (_) => { };

		public event Action<PeerConnectionOffer> onPeerConnectionOffer = (_) => { };

		public event Action<ConnectionInfoWrapper> onRemoteUpstreamConnectionOpen = (_) => { };
		public event Action<ConnectionInfoWrapper> onRemoteUpstreamConnectionClose = (_) => { };

		// Constructors
		public ChannelWrapper(Channel fmChannel, ClientWrapper client)
		{
			// The snapshot of existing remote clients is taken before the join handler is
			// attached.
			FMChannel = fmChannel;
			Client = client;

			// Remote client info stuff
			foreach (ClientInfo clientInfo in fmChannel.RemoteClientInfos)
			{
				RemoteClientInfos.TryAdd(new ClientInfoWrapper(clientInfo), null);
			}
			// A new wrapper is made for each join, so the channel event and this event see
			// different objects for the same client.
			fmChannel.OnRemoteClientJoin += (clientInfo) =>
			{
				var clientInfoWrapper = new ClientInfoWrapper(clientInfo);
				RemoteClientInfos.TryAdd(clientInfoWrapper, null);
				onRemoteClientJoin(clientInfoWrapper);
			};
			fmChannel.OnRemoteClientLeave += (clientInfo) =>
			{
				// Leaves are matched by Id against the stored wrappers, because the incoming
				// ClientInfo is not the object that was stored. The leave event receives the
				// stored wrapper. An unknown Id is only logged, and the event is not raised.
				var foundWrapper = RemoteClientInfos.Keys.FirstOrDefault((wrapper) => wrapper.Id == clientInfo.Id);
				if (foundWrapper != null)
				{
					object _;
					RemoteClientInfos.TryRemove(foundWrapper, out _);
					onRemoteClientLeave(foundWrapper);
				}
				else
				{
					VsLogger.LogError(kLogTag, $"Could not find client info that left");
				}
			};

			// Peer to peer connections
			fmChannel.OnPeerConnectionOffer += (offer) =>
			{
				// Offers are only forwarded. A subscriber must call
				// AcceptPeerToPeerConnectionOffer or RejectPeerToPeerConnectionOffer to act on
				// one.
				onPeerConnectionOffer(offer);
			};

			// Sfu connections
			foreach (ConnectionInfo remoteConnectionInfo in fmChannel.RemoteUpstreamConnectionInfos)
			{
				RemoteUpstreamConnectionInfos.TryAdd(new ConnectionInfoWrapper(remoteConnectionInfo), null);
			}

			// Open and close follow the same rule as client join and leave: a fresh wrapper on
			// open, and an Id lookup on close.
			fmChannel.OnRemoteUpstreamConnectionOpen += (connectionInfo) =>
			{
				var connectionInfoWrapper = new ConnectionInfoWrapper(connectionInfo);
				RemoteUpstreamConnectionInfos.TryAdd(connectionInfoWrapper, null);
				onRemoteUpstreamConnectionOpen(connectionInfoWrapper);
			};
			fmChannel.OnRemoteUpstreamConnectionClose += (connectionInfo) =>
			{
				var foundWrapper = RemoteUpstreamConnectionInfos.Keys.FirstOrDefault((wrapper) => wrapper.Id == connectionInfo.Id);

				if (foundWrapper != null)
				{
					object _;
					RemoteUpstreamConnectionInfos.TryRemove(foundWrapper, out _);
					onRemoteUpstreamConnectionClose(foundWrapper);
				}
				else
				{
					VsLogger.LogError(kLogTag, $"Could not find connection that closed");
				}
			};
		}

		// Open Connections
		public void OpenSfuUpstreamConnection(CreateConnectionMediaArgs createConnectionParams, Action<bool, ConnectionWrapper> onFinished)
		{
			// Any exception, including a null argument, is logged and reported as
			// onFinished(false, null). In that case the callback runs on the caller's thread. On
			// the normal path it runs later, from the Open callback.
			try
			{
				// Each call to a getter builds new stream objects, so streams are never shared
				// between connections.
				SfuUpstreamConnection fmSfuUpstreamConnection = FMChannel.CreateSfuUpstreamConnection(createConnectionParams.GetAudioStreamForConnection(),
					createConnectionParams.GetVideoStreamForConnection(), createConnectionParams.GetDataStreamForConnection());

				InitializeAndOpenConnection(fmSfuUpstreamConnection, createConnectionParams, SfuUpstreamConnections, onFinished);
			}
			catch (Exception exception)
			{
				VsLogger.LogErrorException(kLogTag, $"{nameof(OpenSfuUpstreamConnection)}() failed.", exception);

				if (onFinished != null)
				{
					onFinished(false, null);
				}
			}
		}

		/// <summary>
		/// The downstream connection subscribes to the remote upstream connection named by
		/// remoteConnectionInfo. That info usually comes from RemoteUpstreamConnectionInfos or
		/// onRemoteUpstreamConnectionOpen.
		/// </summary>
		public void OpenSfuDownstreamConnection(ConnectionInfoWrapper remoteConnectionInfo, CreateConnectionMediaArgs createConnectionParams, Action<bool, ConnectionWrapper> onFinished)
		{
			try
			{
				SfuDownstreamConnection fmSfuDownstreamnConnection = FMChannel.CreateSfuDownstreamConnection(remoteConnectionInfo.FMConnectionInfo, 
					createConnectionParams.GetAudioStreamForConnection(), createConnectionParams.GetVideoStreamForConnection(), createConnectionParams.GetDataStreamForConnection());

				InitializeAndOpenConnection(fmSfuDownstreamnConnection, createConnectionParams, SfuDownstreamConnections, onFinished);
			}
			catch (Exception exception)
			{
				VsLogger.LogErrorException(kLogTag, $"{nameof(OpenSfuDownstreamConnection)}() failed.", exception);

				if (onFinished != null)
				{
					onFinished(false, null);
				}
			}
		}

		/// <summary>
		/// Starts an outgoing peer connection to the given remote client. It is filed in
		/// PeerToPeerConnections only once it reaches Connected.
		/// </summary>
		public void SendPeerToPeerConnectionOffer(ClientInfoWrapper clientInfoWrapper, CreateConnectionMediaArgs createConnectionParams, Action<bool, ConnectionWrapper> onFinished)
		{
			try
			{
				PeerConnection peerConnection = FMChannel.CreatePeerConnection(clientInfoWrapper.FMClientInfo, 
					createConnectionParams.GetAudioStreamForConnection(), createConnectionParams.GetVideoStreamForConnection(), createConnectionParams.GetDataStreamForConnection());

				InitializeAndOpenConnection(peerConnection, createConnectionParams, PeerToPeerConnections, onFinished);
			}
			catch (Exception exception)
			{
				VsLogger.LogErrorException(kLogTag, $"{nameof(SendPeerToPeerConnectionOffer)}() failed.", exception);

				if (onFinished != null)
				{
					onFinished(false, null);
				}
			}
		}

		/// <summary>
		/// Builds the local side from a received offer. It shares PeerToPeerConnections with the
		/// connections this client offers.
		/// </summary>
		public void AcceptPeerToPeerConnectionOffer(PeerConnectionOffer offer, CreateConnectionMediaArgs createConnectionParams, Action<bool, ConnectionWrapper> onFinished)
		{
			try
			{
				PeerConnection peerConnection = FMChannel.CreatePeerConnection(offer,
					createConnectionParams.GetAudioStreamForConnection(), createConnectionParams.GetVideoStreamForConnection(), createConnectionParams.GetDataStreamForConnection());

				InitializeAndOpenConnection(peerConnection, createConnectionParams, PeerToPeerConnections, onFinished);
			}
			catch (Exception exception)
			{
				VsLogger.LogErrorException(kLogTag, $"{nameof(AcceptPeerToPeerConnectionOffer)}() failed.", exception);

				if (onFinished != null)
				{
					onFinished(false, null);
				}
			}
		}

		/// <summary>
		/// onFinished is called once on each path: true when the reject promise resolves, false
		/// when it fails or the call throws.
		/// </summary>
		public void RejectPeerToPeerConnectionOffer(PeerConnectionOffer offer, Action<bool> onFinished)
		{
			try
			{
				FMChannel.RejectPeerConnection(offer)
					.Then((_) =>
					{
						VsLogger.LogDebug(kLogTag, $"{nameof(RejectPeerToPeerConnectionOffer)}() succeeded.");
						onFinished?.Invoke(true);
					}, (exception) =>
					{
						VsLogger.LogErrorException(kLogTag, $"{nameof(RejectPeerToPeerConnectionOffer)}() failed.", exception);
						onFinished?.Invoke(false);
					});
			}
			catch (Exception exception)
			{
				VsLogger.LogErrorException(kLogTag, $"{nameof(RejectPeerToPeerConnectionOffer)}() threw exception.", exception);
				onFinished?.Invoke(false);
			}
		}

		/// <summary>
		/// Opens a connection to the server-side mixer. Like the other open methods, it needs no
		/// remote client or connection info.
		/// </summary>
		public void OpenMcuConnection(CreateConnectionMediaArgs createConnectionParams, Action<bool, ConnectionWrapper> onFinished)
		{
			try
			{
				McuConnection mcuConnection = FMChannel.CreateMcuConnection(createConnectionParams.GetAudioStreamForConnection(),
					createConnectionParams.GetVideoStreamForConnection(), createConnectionParams.GetDataStreamForConnection());

				InitializeAndOpenConnection(mcuConnection, createConnectionParams, McuConnections, onFinished);
			}
			catch (Exception exception)
			{
				VsLogger.LogErrorException(kLogTag, $"{nameof(OpenMcuConnection)}() failed.", exception);

				if (onFinished != null)
				{
					onFinished(false, null);
				}
			}
		}

		// Private Methods
		private void InitializeAndOpenConnection(ManagedConnection managedConnection, CreateConnectionMediaArgs createConnectionMediaArgs, ConcurrentDictionary<ConnectionWrapper, object> listConnectionBelongsTo, Action<bool, ConnectionWrapper> onFinished)
		{
			// Setting connection tag
			if (createConnectionMediaArgs.ConnectionTag != null && Helpers.ObjectToJson(createConnectionMediaArgs.ConnectionTag, out string tagString))
			{
				// The tag is the connection tag serialized to JSON. If the tag is null or
				// serialization fails, an error is logged and the connection opens without a tag.
				managedConnection.Tag = tagString;
			}
			else
			{
				VsLogger.LogError(kLogTag, "Connection is missing tag.");
			}

			// If LiveSwitch's trickle ice is not supported, disable it
			if (!ClientDataTypes.kLiveSwitchTrickleIceSupported)
			{
				// This depends on a build-time flag in ClientDataTypes and must be set before Open
				// to take effect.
				VsLogger.LogNotice(kLogTag, $"Setting {nameof(ManagedConnection.TrickleIcePolicy)} to {nameof(TrickleIcePolicy.NotSupported)}.");
				managedConnection.TrickleIcePolicy = TrickleIcePolicy.NotSupported;
			}

			// If configured to add more ice servers, add in a public STUN server
			if (ClientDataTypes.kLiveSwitchUseAdditionalPublicExternalSTUNServer)
			{
				VsLogger.LogNotice (kLogTag, $"Using additional public external STUN server.");
				// The handler adds one public STUN server to the ICE server list each time the
				// list is gathered automatically.
				managedConnection.OnAutomaticIceServers += (_, iceServerCollection) =>
				{
					iceServerCollection.Add(new IceServer("stun:stun.l.google.com:19302"));
				};
			}

			// Create Connection wrapper.
			var connectionWrapper = new ConnectionWrapper(managedConnection, createConnectionMediaArgs.ConnectionTag, this, createConnectionMediaArgs.DataChannelMessageReceivedCallback);
			// This handler is the only place that adds connections to or removes them from the
			// dictionaries.
			connectionWrapper.onStateChange += (state) =>
			{
				switch (state)
				{
					case ConnectionState.Connected:
						// TryAdd ignores a second Connected for the same wrapper.
						listConnectionBelongsTo.TryAdd(connectionWrapper, null);
						break;
					// Both Failed and Closed remove the entry and run the media teardown below.
					case ConnectionState.Failed:
					case ConnectionState.Closed:
						object _;
						listConnectionBelongsTo.TryRemove(connectionWrapper, out _);
						if (createConnectionMediaArgs.DestroyLocalMediaOnConnectionClose && createConnectionMediaArgs.LocalMedia != null)
						{
							try
							{
								VsLogger.LogDebug(kLogTag, $"Stopping local media with 15000ms timeout.");
								// Waits up to 15000 ms for the local media to stop before
								// destroying it. If stopping throws or times out, Destroy is
								// skipped, because both calls sit in the same try.
								createConnectionMediaArgs.LocalMedia.Stop().WaitForResult(15000);

								VsLogger.LogDebug(kLogTag, $"Destroying local media.");
								createConnectionMediaArgs.LocalMedia.Destroy();
								VsLogger.LogDebug(kLogTag, $"Destroyed local media.");
							}
							catch (Exception exception)
							{
								VsLogger.LogErrorException(kLogTag, $"Failed to stop local media", exception);
							}
						}
						// The remote media is destroyed without a stop step. Any failure is logged
						// and not rethrown.
						if (createConnectionMediaArgs.DestroyRemoteMediaOnConnectionClose && createConnectionMediaArgs.RemoteMedia != null)
						{
							try
							{
								VsLogger.LogDebug(kLogTag, $"Destroying remote media.");
								createConnectionMediaArgs.RemoteMedia.Destroy();
								VsLogger.LogDebug(kLogTag, $"Destroyed remote media.");
							}
							catch (Exception exception)
							{
								VsLogger.LogErrorException(kLogTag, $"Failed to destroy remote media", exception);
							}

						}
						break;
					// These intermediate states need no action; only Connected, Failed and Closed
					// change the dictionaries.
					case ConnectionState.Initializing:
					case ConnectionState.Connecting:
					case ConnectionState.Failing:
					case ConnectionState.Closing:
						break;
					default:
						VsLogger.LogError(kLogTag, $"Unhandled connection state: {state}");
						break;
				}
			};

			// Start open.
			connectionWrapper.Open((success) =>
			{
				// The wrapper is passed out only on success. On failure the caller gets null, and
				// the state handler above may still run the cleanup.
				onFinished?.Invoke(success, success ? connectionWrapper : null);
			});
		}
	}
}
