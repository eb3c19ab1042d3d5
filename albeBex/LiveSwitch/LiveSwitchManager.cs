/*
 * Owns one shared LiveSwitch client wrapper, DefaultClient, and drives its lifecycle: it is
 * created or replaced when its identity or tag changes, registered on demand when a channel is
 * joined, and unregistered once no channel is connected or connecting and no holder object
 * remains. The holder set is shared state read by the join-failure, leave and release paths, so
 * any of them can be the one that unregisters. CreateDefaultClientIfNecessary has to run before
 * joining, leaving or building token arguments, since those fail on a null client. Also maps
 * connection data types to audio and video use, and codecs to formats.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FM.LiveSwitch;
using static albeBex.ClientDataTypes;

namespace albeBex.LiveSwitch
{
    public static class LiveSwitchManager
    {
        public delegate AlbebexLocalMediaBase LocalMediaCreatorDelegate(ELiveSwitchConnectionDataType dataType, EVideoCodec codec);
        public delegate MinoNixMediaBase RemoteMediaCreatorDelegate(LiveSwitchClientTagData clientTag, LiveSwitchConnectionTagData connectionTag);

        /// <summary>
        /// Null until created; cleared by Terminate and the unregistration paths. Each method
        /// copies it into a local first, so a later reassignment doesn't affect an operation
        /// already under way.
        /// </summary>
        public static ClientWrapper DefaultClient { get; private set; } = null;

        /// <summary>
        /// Audio sink format is 48 kHz stereo 16-bit integer PCM, so one second of audio is 48000 *
        /// 2 * 2 = 192000 bytes.
        /// </summary>
        public const int kAudioSinkClockRate = 48000;
        public const int kAudioSinkChannelCount = 2;
        public const int kAudioSinkBitsPerSample = 16;
        public const bool kAudioSinkFormatIsFloat = false;

        /// <summary>
        /// Used as a set: keys are holder objects, values are always null. While Count is nonzero,
        /// none of the automatic paths unregister the client.
        /// </summary>
        private static ConcurrentDictionary<object, object> objectsPreventingAutomaticUnregistration = new ConcurrentDictionary<object, object>();

        private const LogLevel kLogLevel = LogLevel.Debug;
        public const string kLogTag = "LiveSwitchManager";

        /// <summary>
        /// Runs before the first member access, so the log provider is in place before any client
        /// is created.
        /// </summary>
        static LiveSwitchManager()
        {
            Log.DefaultLogLevel = kLogLevel;
            Log.RegisterProvider(new AlbeBexLogProvider(kLogLevel));
        }

        public static void Terminate()
        {
            var client = DefaultClient;
            if (client != null)
            {
                // Only a Registered or Registering client is unregistered and cleared; in any
                // other state DefaultClient stays set.
                if (client.State == ClientState.Registered || client.State == ClientState.Registering)
                {
                    client.Unregister(null);
                    DefaultClient = null;
                }
            }
        }

        // Creates DefaultClient synchronously
        public static void CreateDefaultClientIfNecessary(string userId, string deviceId, LiveSwitchClientTagData clientTag)
        {
            var client = DefaultClient;

            string clientTagJson = null;
            // When clientTag is null the JSON stays null and the client is still created with a
            // null tag; the error is only logged.
            if (clientTag == null || !BaseLibrary.Helpers.ObjectToJson(clientTag, out clientTagJson))
            {
                VsLogger.LogError(kLogTag, "Could not get client tag json");

            }

            // The existing client is reused only if user, device, tag JSON, gateway and
            // application all match. Otherwise the old wrapper is replaced here without being
            // unregistered, which is why the warning asks callers to dispose of it first.
            if (client == null
                || client.FMClient.UserId != userId
                || client.FMClient.DeviceId != deviceId
                || client.FMClient.Tag != clientTagJson
                || client.FMClient.GatewayUrl != kLiveSwitchDefaultGatewayUrl
                || client.FMClient.ApplicationId != kLiveSwitchApplicationId)
            {
                if (client != null)
                {
                    VsLogger.LogWarning(kLogTag, "Had to create new DefaultClient since data didn't match. Old client should have been disposed of first");
                }

                var defaultFmClient = new FM.LiveSwitch.Client(kLiveSwitchDefaultGatewayUrl, kLiveSwitchApplicationId, userId, deviceId);
                defaultFmClient.Tag = clientTagJson;
                DefaultClient = new ClientWrapper(defaultFmClient);
            }
        }

        /// <summary>
        /// Snapshot of the client's identity plus one channel id, copied at construction, for
        /// building the tokens that registration and joining need.
        /// </summary>
        public struct SLiveSwitchTokenGenerationArgs
        {
            public string applicationId;
            public string userId;
            public string deviceId;
            public string clientId;
            public string channelId;

            public SLiveSwitchTokenGenerationArgs(FM.LiveSwitch.Client fmClient, string channelId)
            {
                applicationId = fmClient.ApplicationId;
                userId = fmClient.UserId;
                deviceId = fmClient.DeviceId;
                clientId = fmClient.Id;
                this.channelId = channelId;
            }
        }

        /// <summary>
        /// Returns false with default args, all strings null, when no client exists.
        /// </summary>
        public static bool TryGetLiveSwitchTokenGenerationArgs(string channelId, out SLiveSwitchTokenGenerationArgs args)
        {
            bool isSuccess = false;

            var client = DefaultClient;
            if (client != null)
            {
                isSuccess = true;
                args = new SLiveSwitchTokenGenerationArgs(client.FMClient, channelId);
            }
            else
            {
                args = default(SLiveSwitchTokenGenerationArgs);
                VsLogger.LogWarning(kLogTag, "TryGetClientJoinChannelTokenGenerationArgs called without a client");
            }

            return isSuccess;
        }

        /// <summary>
        /// onFinished gets (true, channel) only on a successful join; a missing client, failed
        /// registration or failed join all give (false, null).
        /// </summary>
        public static void JoinChannelWithAutomaticClientRegistration(string channelId, string clientRegistrationToken, string joinChannelToken, Action<bool, ChannelWrapper> onFinished)
        {
            var tempClient = DefaultClient;
            if (tempClient == null)
            {
                VsLogger.LogError(kLogTag, "JoinChannelWithAutomaticClientRegistration() called before client created.");
                onFinished?.Invoke(false, null);
                return;
            }

            void joinChannel()
            {
                tempClient.JoinChannel(channelId, joinChannelToken, (bool success, ChannelWrapper channelWrapper) =>
                {
                    if (success)
                    {
                        onFinished?.Invoke(true, channelWrapper);
                    }
                    else
                    {
                        // Join channel failed, unregister and don't save to this.client since nothing else is connected.
                        if (tempClient.ConnectedChannelCount == 0 && tempClient.ConnectingChannelCount == 0 && objectsPreventingAutomaticUnregistration.Count == 0)
                        {
                            VsLogger.LogDebug(kLogTag, "Unregistering client after join channel failure since no other channels joined.");

                            // Remove from this.client if no other connections are in progress
                            if (DefaultClient == tempClient)
                            {
                                DefaultClient = null;
                            }

                            tempClient.Unregister(null);
                        }

                        onFinished?.Invoke(false, null);
                    }
                });
            }

            // Any state other than Registered, Registering included, goes through Register with
            // the registration token first.
            if (tempClient.State == ClientState.Registered)
            {
                joinChannel();
            }
            else
            {
                // A fresh holder keeps other paths from unregistering the client while
                // registration is pending.
                var preventUnregistrationObject = new object();
                SetObjectPreventsAutomaticClientUnregistrationClient(preventUnregistrationObject, true);
                tempClient.Register(clientRegistrationToken, (bool registrationSuccess) =>
                {
                    if (registrationSuccess)
                    {
                        joinChannel();
                        // Releasing the holder can itself unregister the client if at that moment
                        // no channel is connected or connecting.
                        SetObjectPreventsAutomaticClientUnregistrationClient(preventUnregistrationObject, false); 
                    }
                    else
                    {
                        SetObjectPreventsAutomaticClientUnregistrationClient(preventUnregistrationObject, false); 
                        onFinished?.Invoke(false, null);
                    }
                });
            }
        }

        public static void LeaveChannelWithAutomaticGatewayUnregistration(ChannelWrapper channelWrapper, Action<bool> onFinished)
        {
            var tempClient = DefaultClient;
            if (tempClient == null)
            {
                VsLogger.LogError(kLogTag, "Cannot leave channel when client is null");
                onFinished?.Invoke(false);
                return;
            }

            if (!tempClient.HasJoinedChannel(channelWrapper))
            {
                VsLogger.LogError(kLogTag, "Cannot leave channel since client has not joined channel.");
                onFinished?.Invoke(false);
                return;
            }

            // Decided before leaving: unregister only if the channel being left is the single
            // connected one, none is connecting and no holder exists. With two connected channels
            // the client stays.
            bool shouldUnregisterClient = tempClient.ConnectedChannelCount == 1
                && tempClient.ConnectingChannelCount == 0
                && objectsPreventingAutomaticUnregistration.Count == 0;

            // Remove from this.client if no other connections are in progress
            if (shouldUnregisterClient)
            {
                VsLogger.LogDebug(kLogTag, "Will unregister after leaving since no more channels are joined.");
                // Cleared at once, before the leave completes, so later joins fail until a new
                // client is created rather than reusing one about to be unregistered.
                DefaultClient = null;
            }

            tempClient.LeaveChannel(channelWrapper, (bool leaveChannelSuccess) =>
            {
                if (leaveChannelSuccess)
                {
                    onFinished?.Invoke(true);
                }
                else
                {
                    onFinished?.Invoke(false);
                }

                // Runs whether or not the leave succeeded; the task is started and not awaited,
                // and onFinished has already been called.
                if (shouldUnregisterClient)
                {
                    unregisterClient();
                }
            });

            async Task unregisterClient()
            {
                // pause so that we're not doing back to back to back joins/leaves if user is anxious
                await Task.Delay(TimeSpan.FromSeconds(3));

                VsLogger.LogDebug(kLogTag, "Unregistering client.");
                tempClient.Unregister(null);
            }
        }

        /// <summary>
        /// Unlisted values are logged and treated as not using audio.
        /// </summary>
        public static bool IsConnectionTypeUsingAudio(ELiveSwitchConnectionDataType dataType)
        {
            switch (dataType)
            {
                case ELiveSwitchConnectionDataType.Audio: return true;
                case ELiveSwitchConnectionDataType.Microphone: return true;
                case ELiveSwitchConnectionDataType.Video: return false;
                case ELiveSwitchConnectionDataType.AvatarWebcam: return false;
                // CombinedVideoAudioBinary and SharedTeamSpaceRemote count as both audio and video
                // in the two mappings.
                case ELiveSwitchConnectionDataType.CombinedVideoAudioBinary: return true;
                case ELiveSwitchConnectionDataType.Binary: return false;
                case ELiveSwitchConnectionDataType.SharedDeviceAudio: return true;
                case ELiveSwitchConnectionDataType.TeamSpacePrivateHuddleMicrophone: return true;
                case ELiveSwitchConnectionDataType.SharedScreen: return false;
                case ELiveSwitchConnectionDataType.SharedTeamSpaceRemote: return true;
                case ELiveSwitchConnectionDataType.SharedScreenInputControl: return false;
            }

            VsLogger.LogError(kLogTag, $"IsConnectionUsingAudio failed with unhandled EDataType {dataType}");
            return false;
        }

        /// <summary>
        /// Unlisted values are logged and treated as not using video.
        /// </summary>
        public static bool IsConnectionTypeUsingVideo(ELiveSwitchConnectionDataType dataType)
        {
            switch (dataType)
            {
                case ELiveSwitchConnectionDataType.Audio: return false;
                case ELiveSwitchConnectionDataType.Microphone: return false;
                case ELiveSwitchConnectionDataType.Video: return true;
                case ELiveSwitchConnectionDataType.AvatarWebcam: return true;
                case ELiveSwitchConnectionDataType.CombinedVideoAudioBinary: return true;
                case ELiveSwitchConnectionDataType.Binary: return false;
                case ELiveSwitchConnectionDataType.SharedDeviceAudio: return false;
                case ELiveSwitchConnectionDataType.TeamSpacePrivateHuddleMicrophone: return false;
                case ELiveSwitchConnectionDataType.SharedScreen: return true;
                case ELiveSwitchConnectionDataType.SharedTeamSpaceRemote: return true;
                case ELiveSwitchConnectionDataType.SharedScreenInputControl: return false;
            }

            VsLogger.LogError(kLogTag, $"IsConnectionUsingVideo failed with unhandled EDataType {dataType}");
            return false;
        }

        public static VideoFormat GetFormatForVideoCodec(EVideoCodec videoCodec)
        {
            switch (videoCodec)
            {
                case EVideoCodec.Vp8: return VideoFormat.Vp8;
                case EVideoCodec.Vp9: return VideoFormat.Vp9;
                case EVideoCodec.H264: return VideoFormat.H264;
                case EVideoCodec.H265: return VideoFormat.H265;
            }

            // Unknown codecs are logged and fall back to Vp8.
            VsLogger.LogError(kLogTag, $"Unhandled EVideoCodec: {videoCodec}");
            return VideoFormat.Vp8;
        }

        /// <summary>
        /// prevent=true adds the holder, and adding it twice changes nothing. prevent=false removes
        /// it, and only if that removal empties the set does it check the client; removing an
        /// absent object does nothing.
        /// </summary>
        public static void SetObjectPreventsAutomaticClientUnregistrationClient(object preventObject, bool prevent)
        {
            if (preventObject == null)
            {
                VsLogger.LogError(kLogTag, "SetObjectPreventsAutomaticClientUnregistrationClient() failed with null object.");
                return;
            }

            if (prevent)
            {
                objectsPreventingAutomaticUnregistration.TryAdd(preventObject, null);
            }
            else
            {
                if (objectsPreventingAutomaticUnregistration.TryRemove(preventObject, out var _))
                {
                    if(objectsPreventingAutomaticUnregistration.Count == 0)
                    {
                        var tempClient = DefaultClient;
                        if(tempClient != null)
                        {
                            // With nothing connected or connecting, the client is cleared at once
                            // and unregistered on the thread pool, so this call returns without
                            // waiting.
                            if (tempClient.ConnectedChannelCount == 0 && tempClient.ConnectingChannelCount == 0)
                            {
                                VsLogger.LogDebug(kLogTag, "Unregistering client after last object removed from objectsPreventingAutomaticUnregistration.");
                                DefaultClient = null;
                                Task.Run(() => { tempClient.Unregister(null); });
                            }
                        }
                    }
                }
            }
        }
    }
}
