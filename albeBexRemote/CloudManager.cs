/*
 * Keeps this desktop's presence in the cloud in step with sign-in and SignalR events, and admits
 * at most one VR client connection at a time. Cloud events arrive through CloudAPIEventHandler,
 * which was registered when the constructor opened the cloud API; the handler updates the cached
 * connectionInfo and the connection flags and then replies to a single connection id or broadcasts
 * to the account's email address. Sign-in runs in two steps: CloudRequestSignIn sets the state to
 * ATTEMPTING, and a later CloudSignInAPI notification sets it to SUCCESS and asks for user roles,
 * which arrive as their own notification. The connection flag and the client's id are static, so
 * every instance of the class shares them.
 */
using System;
using System.Linq;

namespace albeBex.Remote
{
	using static albeBex.SignalRPeerToPeerMessaging;
	using static albeBex.ClientDataTypes;

	public class CloudManager
	{
		#region internal data
		private const string LOGTAG = "CloudManager";
		public enum ECloudConnectionState { UNCONNECTED, ATTEMPTING, SUCCESS };
		/// <summary>
		/// Shared by all instances; only the sign-in success notification sets SUCCESS, and
		/// OnAccountInformationChanged resets it to UNCONNECTED.
		/// </summary>
		public static ECloudConnectionState cloudConnectionState = ECloudConnectionState.UNCONNECTED;

		/// <summary>
		/// Holds the status, name, device guid, team space and SignalR id that are sent in every
		/// detection response, whether addressed to one client or broadcast.
		/// </summary>
		public RemoteConnectionInfo connectionInfo = new RemoteConnectionInfo();

		public ICloudAPI cloudAPI = new CloudInterface();
		private readonly int cloudAPICallbackId = 0;

		/// <summary>
		/// Set when a client's connect request is accepted, and cleared by Disconnect,
		/// OnConnectionDropped and an unconfigured status; while it is set, new connect requests
		/// are refused.
		/// </summary>
		private static volatile bool connectedToVRClient = false;
		private static string connectionIdOfVRClient = null;

		public string GetDiagnostics()
		{
			string diagnosticInfo = "<div id=\"CloudManager-content\" style=\"background-color:Azure\">";
			diagnosticInfo += "<h3>Cloud Manager</h3>";
			diagnosticInfo += string.Format("cloudConnectionState: {0}, connectedToVRClient: {1}, connectionIdOfVRClient: {2}",
				cloudConnectionState, connectedToVRClient, connectionIdOfVRClient == null ? "Null" : connectionIdOfVRClient);
			// Shows the role mask as eight hex digits and then names each set role bit, so a mask
			// holding both the Consumer and Beta bits appends " Consumer Beta".
			diagnosticInfo += string.Format(", userRoles: {0:X8}", userRoles);
			if (userRoles == 0)
				diagnosticInfo += " None";
			else
			{
				if ((userRoles & (int)EUserRoles.Consumer) > 0)
					diagnosticInfo += " Consumer";
				if ((userRoles & (int)EUserRoles.Alpha) > 0)
					diagnosticInfo += " Alpha";
				if ((userRoles & (int)EUserRoles.Beta) > 0)
					diagnosticInfo += " Beta";
				if ((userRoles & (int)EUserRoles.albeBex) > 0)
					diagnosticInfo += " albeBex";
			}
			diagnosticInfo += "</div><br>";
			return diagnosticInfo;
		}
		#endregion internal data

		#region startup/shutdown

		public CloudManager(string version)
		{
			// The fixed callback id of zero is registered together with the handler, and from here
			// on all cloud notifications come back through CloudAPIEventHandler.
			cloudAPI.Open(
				"RemoteServer-" + version.ToString(),
				CloudAPIEventHandler,
				cloudAPICallbackId);
		}

		public void CloudAPIEventHandler(EErrorCode errorCode, ENotificationType eventType, object eventObject, int callerCallbackId, int requestId)
		{
			// Every exception is logged and swallowed here, so a bad event object cannot propagate
			// back into the cloud API's notification path.
			try
			{
				switch (eventType)
				{
					case ENotificationType.CloudRemoteGetStatus:
						if (eventObject != null)
						{
							// The reply is addressed to the requester's own SignalR id rather than
							// broadcast, so only the device that asked receives the status.
							RemoteDesktopDetectionRequest request = (RemoteDesktopDetectionRequest)eventObject;
							// in case reconnection happened (e.g. server restart)
							VerifySignalRConnectionIdMatchesExpected();
							Console.WriteLine("Received detection request from connection id " + request.signalRConnectionId);
							VsLogger.LogDebug(LOGTAG, $"Received detection request from connection id " + request.signalRConnectionId);
							Console.WriteLine(string.Format("Sending connection info (id):  Name: {0}, Status: {1}, SignalRId: {2}",
								connectionInfo.friendlyName, connectionInfo.status, connectionInfo.signalRConnectionId));
							VsLogger.LogInformation(LOGTAG, string.Format("Sending connection info (id):  Name: {0}, Status: {1}, SignalRId: {2}",
								connectionInfo.friendlyName, connectionInfo.status, connectionInfo.signalRConnectionId));
							cloudAPI.SendToConnectionId(new RemoteDesktopDetectionResponse(connectionInfo), request.signalRConnectionId);
						}
						break;
					case ENotificationType.CloudRemoteConnect:
						if (eventObject != null)
						{
							// Each client sends one request (automatic or manual, doesn't distinguish between explicit manual connection,
							// returning to connect screen, or automatic post-login connection).
							RemoteDesktopConnectionRequestMessage request = (RemoteDesktopConnectionRequestMessage)eventObject;
							VsLogger.LogDebug(LOGTAG, string.Format("Received connection request from connection id: {0}, headsetType: {1}", request.signalRConnectionId, request.clientHeadsetType));
							// When already connected, a request flagged as a reconnection after a
							// drop only records a metric and gets no reply, while any other
							// request is refused with a false response.
							if (connectedToVRClient)
							{
								if (request.reconnectionFromPreviousDrop)
									RemoteSystemMain.metricsManager.CloudNewConnection(request.automaticConnection, true, request.clientLoginSessionId, request.clientCurrentTime);
								// this will happen for multiple requests, ignore
								else
								{
									VsLogger.LogWarning(LOGTAG, "Ignoring connection request - already connected");
									RemoteDesktopConnectionResponseMessage response = new RemoteDesktopConnectionResponseMessage(connectionInfo.signalRConnectionId, false,
										"Already connected to different client");
									cloudAPI.SendToConnectionId(response, request.signalRConnectionId);
								}
							}
							else
							{
								// The id and flag are set before the response is sent, so a second
								// request arriving during the reply is already treated as a
								// duplicate.
								connectionIdOfVRClient = request.signalRConnectionId;
								connectedToVRClient = true;

								RemoteSystemMain.metricsManager.CloudNewConnection(request.automaticConnection, request.reconnectionFromPreviousDrop, request.clientLoginSessionId, request.clientCurrentTime);

								RemoteDesktopConnectionResponseMessage response = new RemoteDesktopConnectionResponseMessage(
									connectionInfo.signalRConnectionId, true, "");
								cloudAPI.SendToConnectionId(response, request.signalRConnectionId);

								// don't want lower '/remote' level depending on upper WebSocketListenerManager(WebRTC peer connection)
								// but do need RPC to have been established -> so this is our only option
								RemoteSystemMain.ClientHasInitiatedConnection(request);
							}
						}
						break;
					case ENotificationType.CloudRemoteDisconnect:
						Console.WriteLine("Received disconnection message");
						VsLogger.LogDebug(LOGTAG, "Received disconnection message");
						Disconnect();
						break;
					case ENotificationType.CloudSignInAPI:
						// On failure the state is left as CloudRequestSignIn set it, ATTEMPTING,
						// so IsCloudSignedIn stays false.
						if (errorCode == EErrorCode.Success)
						{
							VsLogger.LogInformation(LOGTAG, "Cloud sign in success");
							cloudConnectionState = ECloudConnectionState.SUCCESS;
							RemoteSystemMain.fsm.EventSignInSuccess();
							// The roles come back later as a CloudGetUserRolesAPI notification and
							// are stored by OnUserRolesUpdated; until then the default Consumer
							// mask applies.
							cloudAPI.GetUserRoles();
						}
						else
						{
							VsLogger.LogWarning(LOGTAG, string.Format("Cloud sign in failed: rc: {0}", errorCode.ToString()));
						}
						break;
					case ENotificationType.CloudSignalRStarted:
						// The new SignalR id is cached before any broadcast, so the detection
						// responses that follow carry the current id.
						connectionInfo.signalRConnectionId = (string)eventObject;
						Console.WriteLine(string.Format("SignalR Started:  Id: {0}", connectionInfo.signalRConnectionId));
						RemoteSystemMain.fsm.EventSignalRConnected();

						// Broadcasts only once sign-in has succeeded.
						if (IsCloudSignedIn())
						{
							CloudSendConnectionInfoToAllDevices();
						}
						break;
					case ENotificationType.CloudOauthTokenExpired:
						VsLogger.LogWarning(LOGTAG, string.Format("Cloud Oauth Token Expired: rc: {0}", errorCode.ToString()));
						break;
					case ENotificationType.CloudGetUserRolesAPI:
						if (errorCode == EErrorCode.Success)
						{
							// The event object is expected to be the role bitmask boxed as an int;
							// a failed call leaves the previous mask unchanged.
							OnUserRolesUpdated((int)eventObject);
						}
						break;
					case ENotificationType.CloudClientForcedRemoteSignOut:
						{
							var args = eventObject as RemoteDesktopSignOutRequestMessage;
							if (args != null)
							{
								// A sign-out request flagged oldCloudOnly is accepted silently and
								// changes nothing here.
								if (args.oldCloudOnly == false)
								{
									VsLogger.LogNotice(LOGTAG, "CloudRemoteSignOutRequest notification received.");
									RemoteSystemMain.OnUserSignedOut();
									RemoteSystemMain.trayManager.SendClientForcedLogoutEventToTray();
								}
							}
							else
							{
								VsLogger.LogError(LOGTAG, "eventObject for CloudRemoteSignOutRequest had wrong type.");
							}
						}
						break;
					case ENotificationType.CloudUpdateRemoteTeamSpace:
						{
							var guid = eventObject as string;
							// A null or empty guid means the team space was removed; the same
							// value is saved in the configuration and cached in connectionInfo
							// before the broadcast, so the broadcast carries the new setting.
							string msg = "TeamSpace " + (!string.IsNullOrEmpty(guid) ? "set" : "removed") + ".";
							VsLogger.LogNotice(LOGTAG, msg);
							RemoteSystemMain.configManager.SetTeamSpaceAutoJoinGuid(guid);
							connectionInfo.teamSpaceAutoJoinGuid = guid;
							CloudSendConnectionInfoToAllDevices();
							RemoteSystemMain.fsm.EventTeamSpaceChanged();
							RemoteSystemMain.trayManager.SendRemoteTeamSpaceUpdateToTray(guid);
						}
						break;
					case ENotificationType.VWAASMeetingAccepted:
					case ENotificationType.MeetingEnded:
					case ENotificationType.MeetingParticipantLeft:
					case ENotificationType.MeetingParticipantJoined:
						// Meeting notifications are passed on unchanged; an event object of any
						// other type reaches the meeting handler as null.
						MeetingManager.HandleSignalRMessage(eventObject as MeetingNetworking.ServiceBus.ReceiveMessageModel);
						break;
				}
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in CloudManager.CloudAPIEventHandler()", ex);
			}
		}

		/// <summary>
		/// Clears the client state without sending a message to the client, whereas Disconnect
		/// notifies the client first.
		/// </summary>
		public void OnConnectionDropped()
		{
			connectedToVRClient = false;
			connectionIdOfVRClient = null;
			Console.WriteLine("OnConnectionDropped");
			VsLogger.LogDebug(LOGTAG, "OnConnectionDropped");
		}

		public void Disconnect()
		{
			try
			{
				// Does nothing when no client is connected, so repeated calls are harmless.
				if (connectedToVRClient)
				{
					// The disconnection message carries the client's id and is addressed to the
					// client's SignalR id.
					RemoteSystemMain.cloudManager.cloudAPI.SendToConnectionId(new RemoteDesktopDisconnectionMessage(connectionIdOfVRClient), connectionIdOfVRClient);
					connectedToVRClient = false;
					connectionIdOfVRClient = null;
					Console.WriteLine("Disconnected");
					VsLogger.LogDebug(LOGTAG, "Disconnected");
				}
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in CloudManager.Disconnect()", ex);
			}
		}

		public void Stop()
		{
			try
			{
				cloudAPI?.Close();
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in CloudManager.Stop()", ex);
			}
		}
		#endregion startup/shutdown

		#region sign in/out

		public void CloudRequestSignIn()
		{
			// Set before the call, so an in-progress sign-in already counts as a session that
			// OnAccountInformationChanged must sign out; an exception from SignIn leaves the state
			// at ATTEMPTING.
			cloudConnectionState = ECloudConnectionState.ATTEMPTING;
			try
			{
				cloudAPI?.SignIn(
								 RemoteSystemMain.configManager.GetConfigEmail(),
								 RemoteSystemMain.configManager.GetConfigGuid(),
								 RemoteSystemMain.configManager.GetConfigVwaasDomain(),
								 /*live*/ true,
								 /*shouldReadFromRegistry*/ false,
								 /*shouldStoreInRegistry*/ true,
								 null,
								 null,
								 false);
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in CloudManager.CloudRequestSignIn()", ex);
			}
		}


		public bool IsSignalRConnected()
		{
			return cloudAPI.IsSignalRConnected();
		}

		public bool IsCloudSignedIn()
		{
			return cloudConnectionState == ECloudConnectionState.SUCCESS;
		}


		/// <summary>
		/// Bitmask of EUserRoles values; it starts as Consumer and is replaced wholesale by each
		/// successful roles notification.
		/// </summary>
		private int userRoles = (int)EUserRoles.Consumer;

		private void OnUserRolesUpdated(int userRolesBitmask)
		{
			userRoles = userRolesBitmask;
		}

		public int GetUserRoles()
		{
			return userRoles;
		}
		public bool isRoleAlbeBex()
		{
			// True when the albeBex bit is set, whatever other role bits the mask also holds.
			return (userRoles & (int)EUserRoles.albeBex) > 0;
		}
		public bool isRoleBeta()
		{
			return (userRoles & (int)EUserRoles.Beta) > 0;
		}
		#endregion sign in/out

		#region FSM events/actions

		public void OnAccountInformationChanged()
		{
			VsLogger.LogInformation(LOGTAG, "User account information has changed");
			try
			{
				// Runs only when a sign-in is in progress or has succeeded; an unconnected manager
				// has nothing to sign out of.
				if (cloudConnectionState == ECloudConnectionState.SUCCESS ||
					cloudConnectionState == ECloudConnectionState.ATTEMPTING)
				{
					// don't UpdateStatus(STARTING_UP), which would change remote to service, stopping the VR client connection
					// force error case, forcing VR client disconnect
					connectionInfo.status = RemoteConnectionInfo.ERemoteServerStatus.STATUS_UNCONFIGURED;
					// The unconfigured status is broadcast before QuitApp, while the cloud
					// connection is still up, so connected devices receive it.
					CloudSendConnectionInfoToAllDevices();

					// could be in middle of changing cloud accounts, so ALWAYS sign out
					VsLogger.LogInformation(LOGTAG, "signing out from albeBex cloud");
					cloudAPI.QuitApp();
					cloudConnectionState = ECloudConnectionState.UNCONNECTED;
				}
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in CloudManager.OnAccountInformationChanged()", ex);
			}
		}

		public void OnConfigurationRead()
		{
			try
			{
				VsLogger.LogInformation(LOGTAG, "caching new configuration");
				// Copies the configuration into connectionInfo; before any configuration is read,
				// the getters return empty strings and a null team space guid.
				connectionInfo.deviceGuid = RemoteSystemMain.configManager.GetConfigGuid();
				connectionInfo.friendlyName = RemoteSystemMain.configManager.GetConfigFriendlyName();
				connectionInfo.teamSpaceAutoJoinGuid = RemoteSystemMain.configManager.GetTeamSpaceAutoJoinGuid();
				Console.WriteLine(string.Format("Config read:  Name: {0}", connectionInfo.friendlyName));
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in CloudManager.OnConfigurationRead()", ex);
			}
		}

		public void SetConnectionStatus(RemoteConnectionInfo.ERemoteServerStatus newStatus)
		{
			try
			{
				// An unconfigured status clears the connected flag, so the next connect request is
				// accepted instead of refused.
				if (newStatus == RemoteConnectionInfo.ERemoteServerStatus.STATUS_UNCONFIGURED)
				{
					connectedToVRClient = false;
				}
				connectionInfo.status = newStatus;
				CloudSendConnectionInfoToAllDevices();
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in CloudManager.SetConnectionStatus()", ex);
			}
		}

		public void CloudSendConnectionInfoToAllDevices()
		{
			try
			{
				string email = RemoteSystemMain.configManager.GetConfigEmail();
				// Without a configured email there is no address to broadcast to, so nothing is
				// sent until a configuration has been read.
				if (email == null || email == "")
				{
					return;
				}

				// in case reconnection happened (e.g. server restart)
				VerifySignalRConnectionIdMatchesExpected();
				Console.WriteLine(string.Format("Sending connection info (all):  Name: {0}, Status: {1}, SignalRId: {2}",
					connectionInfo.friendlyName, connectionInfo.status, connectionInfo.signalRConnectionId));
				VsLogger.LogInformation(LOGTAG, string.Format("Sending connection info (all):  Name: {0}, Status: {1}, SignalRId: {2}",
					connectionInfo.friendlyName, connectionInfo.status, connectionInfo.signalRConnectionId));
				// Addressed to the account's email, so every device signed in to that account
				// receives this desktop's current status.
				cloudAPI.SendToEmailAddress(new RemoteDesktopDetectionResponse(connectionInfo), email);
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in CloudManager.CloudSendConnectionInfoToAllDevices()", ex);
			}
		}

		// in case reconnection happened (e.g. server restart) - since we cache signalRConnectionId in this class!
		private void VerifySignalRConnectionIdMatchesExpected()
		{
			string expectedConnectionId = cloudAPI.GetSignalRConnectionId();
			// A null or empty id from the API leaves the cached id in place; only a different,
			// non-empty id replaces it.
			if (!string.IsNullOrEmpty(expectedConnectionId) && expectedConnectionId != connectionInfo.signalRConnectionId)
			{
				VsLogger.LogWarning(LOGTAG, "connectionInfo.signalRConnectionId had value of " + connectionInfo.signalRConnectionId + " instead of expected value " + expectedConnectionId);
				connectionInfo.signalRConnectionId = expectedConnectionId;
			}
		}
		#endregion FSM events
	}
}
