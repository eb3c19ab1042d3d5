using System;
using static albeBex.ClientDataTypes;

namespace albeBex.Remote
{
	/// <summary>
	/// Holds the last valid configuration read through IManagerAPI; all access to it goes through
	/// configurationLock.
	/// </summary>
	public class ConfigManager
	{
		#region internal data
		private const string LOGTAG = "ConfigMgr";
		private readonly IManagerAPI managerAPI;
		private RemoteServiceConfiguration configuration = null;
		/// <summary>
		/// Makes sure a missing or invalid configuration is logged only once until a valid one is
		/// read.
		/// </summary>
		private bool loggedMissingOrInvalidConfiguration = false;
		private readonly object configurationLock = new object();
		#endregion internal data

		#region startup/shutdown

		public ConfigManager(IManagerAPI managerAPI_)
		{
			managerAPI = managerAPI_;
		}

		public void ReadConfiguration()
		{
			try
			{
				// Any exception is swallowed by the empty catch, so a failed read leaves the
				// previous configuration in place.
				EErrorCode errorCode = managerAPI.ReadConfiguration(out RemoteServiceConfiguration newConfiguration);
				if (errorCode != EErrorCode.Success)
				{
					if (!loggedMissingOrInvalidConfiguration)
					{
						if (errorCode == EErrorCode.RegistryEntryNotFound)
							VsLogger.LogInformation(LOGTAG, "Configuration not found");
						else
							VsLogger.LogInformation(LOGTAG, $"Could not read configuration {errorCode}");

						loggedMissingOrInvalidConfiguration = true; // may not be read yet, but remember we logged it
					}
				}
				else if (configuration != null && newConfiguration != null && configuration.IsEqual(newConfiguration))
				{
					// no change from previous read
					return;
				}
				// need to worry about first read or a change
				else if (newConfiguration.IsValid())
				{
					loggedMissingOrInvalidConfiguration = false;
					if (configuration == null)
						VsLogger.LogInformation(LOGTAG, "Read configuration");
					else
						VsLogger.LogInformation(LOGTAG, "Read updated configuration");
					lock (configurationLock)
					{
						// A deep copy is stored, so later changes to the object that was read do
						// not alter the cached configuration.
						configuration = newConfiguration.DeepCopy();
					}
					// cloudManager may still be null during startup, when the first read happens
					// before it exists.
					if (RemoteSystemMain.cloudManager != null)
					{
						RemoteSystemMain.cloudManager.OnConfigurationRead();
					}
					RemoteSystemMain.OnSleepSettingsChanged();
					RemoteSystemMain.fsm.EventConfigUpdated();
				}
				else if (!loggedMissingOrInvalidConfiguration)
				{
					VsLogger.LogInformation(LOGTAG, "Configuration invalid - user signed out or was on old cloud");
					loggedMissingOrInvalidConfiguration = true; // may not be read yet, but remember we logged it
				}
			}
			catch
			{
			}
		}

		// This will also write the configuration as signed out with no other settings (friendly name, etc.).
		public EErrorCode HandleUserSignOut()
		{
			EErrorCode errorCode = EErrorCode.Success;
			try
			{
				VsLogger.LogInformation(LOGTAG, "Saving signout state");

				// Email, guid and domain are written empty; the friendly name is read back first
				// so it survives sign-out.
				errorCode = managerAPI.WriteConfiguration(new RemoteServiceConfiguration("", "", "", RemoteSystemMain.configManager.GetConfigFriendlyName(), isConfigured: true, isCleanSignOut: true,
					cloudType: (int)CloudInterface.ECloudType.OLD_CLOUD)); //signing out needs to be on OLD_CLOUD not changed to NEW_CLOUD by CloudManager.

				// not only is this cheaper than reading back the configuration again, but I don't want to reintroduce some timing window in which the configuration is valid while there's a login attempt in progress
				if (errorCode == EErrorCode.Success) 
				{
					lock (configurationLock)
					{
						// Cleared only when the write succeeds; after that the getters return
						// their defaults.
						configuration = null;
					}
				}
			}
			catch (Exception ex)
			{
				VsLogger.LogCriticalException(LOGTAG, "Exception in ConfigManager.HandleUserSignOut()", ex);
			}
			return errorCode;
		}

		public bool isConfigRead()
		{
			lock (configurationLock)
			{
				return (configuration != null);
			}
		}

		public string GetConfigEmail()
		{
			lock (configurationLock)
			{
				return configuration?.email ?? "";
			}
		}

		public string GetConfigGuid()
		{
			lock (configurationLock)
			{
				return configuration?.guid ?? "";
			}
		}

		public string GetConfigFriendlyName()
		{
			lock (configurationLock)
			{
				return configuration?.friendlyName ?? "";
			}
		}

		public string GetConfigVwaasDomain()
		{
			lock (configurationLock)
			{
				return configuration?.vwaasDomain ?? "";
			}
		}

		public bool GetEnableAtBoot()
		{
			lock (configurationLock)
			{
				// With no configuration read, the boolean getters return true.
				return configuration != null ? configuration.isEnabledAtBoot : true;
			}
		}

		public bool GetKeepFromSleeping()
		{
			lock (configurationLock)
			{
				return configuration != null ? configuration.isKeptFromSleeping : true;
			}
		}

		public bool GetIsConnectionsDisabled()
		{
			lock (configurationLock)
			{
				return configuration != null ? configuration.isConnectionsDisabled : true;
			}
		}

		public bool GetIsVirtualMonitorsPersisted()
		{
			lock (configurationLock)
			{
				return configuration != null ? configuration.isVirtualMonitorPersisted : true;
			}
		}

		public string GetTeamSpaceAutoJoinGuid()
		{
			lock (configurationLock)
			{
				return configuration != null ? configuration.teamSpaceGuidAutoConnect : null;
			}
		}

		public void SetTeamSpaceAutoJoinGuid(string guid)
		{
			lock (configurationLock)
			{
				if (configuration != null)
				{
					// Changes the cached object itself and writes it while still holding the lock;
					// when no configuration has been read, nothing is stored.
					configuration.teamSpaceGuidAutoConnect = guid;
					EErrorCode errCode = managerAPI.WriteConfiguration(configuration);
					if (errCode == EErrorCode.Success)
					{
						VsLogger.LogDebug(LOGTAG, "SetTeamSpaceAutoJoinGuid() success.");
					}
					else
					{
						VsLogger.LogError(LOGTAG, $"SetTeamSpaceAutoJoinGuid() failed with error code: {errCode}.");
					}
				}
			}
		}
		#endregion startup/shutdown
	}
}
