/*
 * Wraps a LiveSwitch client so callers can register, unregister, join and leave channels, with
 * each call reporting success as a bool through a callback. The wrapper also keeps track of which
 * channels are joined and which are still joining. Register and Unregister record the wanted end
 * state in shouldBeRegistered. When the client is mid-transition, they queue one-shot work that
 * the client's state-change handler runs after the next change, and that work then either reports
 * a result or retries. JoinChannel adds joined channels to idToOpenChannelMap and LeaveChannel
 * removes them. An Unregistered state clears both maps and raises onChannelLeft for each dropped
 * channel.
 */
using static albeBex.ClientDataTypes;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace albeBex.LiveSwitch
{
    public class ClientWrapper
    {
        /// <summary>
        /// Holds the last requested goal: Register sets it true and Unregister sets it false, each
        /// before its state switch. Queued handlers read it when they run, so a later opposite call
        /// makes an earlier pending call report false. It is volatile so that those reads see the
        /// latest write on whichever thread they run.
        /// </summary>
        private volatile bool shouldBeRegistered = false;

        public event Action<FM.LiveSwitch.ClientState> onStateChange = (@as) => { };
        /// <summary>
        /// Pending one-shot work for the next client state change, whatever that change is.
        /// Register and Unregister append to it with += under onNextStateChangeLock, so several
        /// waiting calls combine into one multicast delegate and all run together.
        /// </summary>
        private Action onNextStateChangeOnly = () => { };
        private readonly object onNextStateChangeLock = new object();
        public event Action<ChannelWrapper> onChannelJoined = (@as) => { };
        public event Action<ChannelWrapper> onChannelLeft = (@as) => { };

        /// <summary>
        /// Channels whose join succeeded, keyed by the id that the joined channel reports.
        /// ConnectedChannelCount reads the size of this map.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChannelWrapper> idToOpenChannelMap = new ConcurrentDictionary<string, ChannelWrapper>();
        /// <summary>
        /// Used as a set of the channel ids passed to JoinChannel whose join is still pending. The
        /// values are always null; only the keys matter, and ConnectingChannelCount counts them.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> channelsInProcessOfJoining = new ConcurrentDictionary<string, object>();

        public FM.LiveSwitch.Client FMClient { get; private set; }
        /// <summary>
        /// State and UserId are read from the client on every access and are not cached.
        /// </summary>
        public FM.LiveSwitch.ClientState State { get { return FMClient.State; } }
        public int ConnectedChannelCount { get { return idToOpenChannelMap.Count; } }
        public int ConnectingChannelCount { get { return channelsInProcessOfJoining.Count; } }
        public string UserId { get { return FMClient.UserId; } }

        private const string kLogTag = "ClientWrapper";

        public ClientWrapper(FM.LiveSwitch.Client fmClient)
        {
            FMClient = fmClient;

            // Runs on every client state change, in a fixed order: channel bookkeeping first, then
            // onStateChange subscribers, then the queued one-shot work. Because of this order,
            // queued handlers see the maps already cleared after an unregistration.
            FMClient.OnStateChange += (client) => {
                VsLogger.LogDebug(kLogTag, $"Client state changed to: {State}.");

                if (State == FM.LiveSwitch.ClientState.Unregistered)
                {
                    if (idToOpenChannelMap.Count > 0)
                    {
                        VsLogger.LogError(kLogTag, $"Client unregistered while still in {idToOpenChannelMap.Count} channels.");

                        // Takes a snapshot before clearing, so onChannelLeft subscribers already
                        // see an empty map while the loop runs (HasJoinedChannel returns false).
                        // The copy also avoids enumerating the map while it changes.
                        var connectedChannelWrappers = new List<ChannelWrapper>(idToOpenChannelMap.Values);
                        idToOpenChannelMap.Clear();

                        foreach (var connectedChannelWrapper in connectedChannelWrappers)
                        {
                            onChannelLeft(connectedChannelWrapper);
                        }
                    }

                    if (channelsInProcessOfJoining.Count > 0)
                    {
                        VsLogger.LogError(kLogTag, $"Client unregistered while still in process of joining {channelsInProcessOfJoining.Count} channels.");
                        // Pending joins are dropped here without any callback. Their own Join
                        // callbacks still run later, and TryRemove on a key that is gone just
                        // returns false.
                        channelsInProcessOfJoining.Clear();
                    }
                }

                onStateChange(State);
                Action onNextChangeOnly;
                // The pending work is taken and reset under the lock, then invoked outside it.
                // This means each queued delegate runs once, and a handler that calls Register or
                // Unregister again can queue fresh work for the following change without that work
                // being wiped by the reset.
                lock (onNextStateChangeLock)
                {
                    onNextChangeOnly = onNextStateChangeOnly;
                    onNextStateChangeOnly = () => { };
                }
                onNextChangeOnly();
            };
        }

        /// <summary>
        /// Calls onFinished with true once the client is registered and still wanted, and with
        /// false otherwise. From New or Unregistered it starts a real registration. From
        /// Registering it waits for the next state change. From Unregistering it waits and then
        /// calls itself again. Example: Register is called during Unregistering, and the client
        /// then reaches Unregistered with shouldBeRegistered still true, so the retry sees
        /// Unregistered and calls FMClient.Register. If Unregister was called in the meantime, the
        /// flag is false and onFinished gets false.
        /// </summary>
        public void Register(string registrationToken, Action<bool> onFinished)
        {
            VsLogger.LogDebug(kLogTag, $"Register() called in state: {State}.");

            shouldBeRegistered = true;

            switch (State)
            {
                case FM.LiveSwitch.ClientState.New:
                case FM.LiveSwitch.ClientState.Unregistered:
                    FMClient.Register(registrationToken).Then((channels) => {
                        VsLogger.LogDebug(kLogTag, "Successfully registered with gateway.");

                        // Success is reported even if the state is not Registered at this point;
                        // the mismatch is only logged.
                        if (State != FM.LiveSwitch.ClientState.Registered)
                        {
                            VsLogger.LogError(kLogTag, $"Client had unexpected state {State} after registering.");
                        }

                        onFinished?.Invoke(true);
                    }, (exception) => {
                        VsLogger.LogErrorException(kLogTag, "Failed to register with gateway.", exception);
                        onFinished?.Invoke(false);
                    });
                    return;
                case FM.LiveSwitch.ClientState.Registering:
                    // Reports a result based on the state after the in-flight attempt ends. A
                    // failed attempt, or an Unregister call in between, yields false. Nothing is
                    // retried here.
                    lock (onNextStateChangeLock) onNextStateChangeOnly += () => {
                        VsLogger.LogDebug(kLogTag, $"Previous registration attempt complete. State: {State}, shouldBeRegistered: {shouldBeRegistered}.");

                        if (State == FM.LiveSwitch.ClientState.Registered && shouldBeRegistered)
                        {
                            onFinished?.Invoke(true);
                        }
                        else
                        {
                            onFinished?.Invoke(false);
                        }
                    };
                    return;
                case FM.LiveSwitch.ClientState.Registered:
                    onFinished?.Invoke(true);
                    return;
                case FM.LiveSwitch.ClientState.Unregistering:
                    lock (onNextStateChangeLock) onNextStateChangeOnly += () => {
                        VsLogger.LogDebug(kLogTag, $"Previous unregistration attempt complete. State: {State}, shouldBeRegistered: {shouldBeRegistered}.");

                        if (State == FM.LiveSwitch.ClientState.Unregistered && shouldBeRegistered)
                        {
                            Register(registrationToken, onFinished);
                        }
                        else
                        {
                            onFinished?.Invoke(false);
                        }
                    };
                    return;
                default:
                    VsLogger.LogError(kLogTag, $"Unhandled ClientState: {State}");
                    onFinished?.Invoke(false);
                    return;
            }
        }

        /// <summary>
        /// Mirrors Register with shouldBeRegistered set false. From Registering it waits for the
        /// next change. If the client then became Registered and no Register call has flipped the
        /// flag since, it calls itself again to start the real unregistration. From Unregistering
        /// it only reports whether the client ended up Unregistered with the flag still false.
        /// </summary>
        public void Unregister(Action<bool> onFinished)
        {
            VsLogger.LogDebug(kLogTag, $"Unregister() called in state: {State}.");

            shouldBeRegistered = false;

            switch (State)
            {
                case FM.LiveSwitch.ClientState.New:
                case FM.LiveSwitch.ClientState.Unregistered:
                    onFinished?.Invoke(true);
                    return;
                case FM.LiveSwitch.ClientState.Registering:
                    lock (onNextStateChangeLock) onNextStateChangeOnly += () => {
                        VsLogger.LogDebug(kLogTag, $"Previous registration attempt complete. State: {State}, shouldBeRegistered: {shouldBeRegistered}.");

                        if (State == FM.LiveSwitch.ClientState.Registered && !shouldBeRegistered)
                        {
                            Unregister(onFinished);
                        }
                        else
                        {
                            onFinished?.Invoke(false);
                        }
                    };
                    return;
                case FM.LiveSwitch.ClientState.Registered:
                    FMClient.Unregister().Then((unusedObject) => {
                        VsLogger.LogDebug(kLogTag, "Successfully unregistered.");
                        onFinished?.Invoke(true);
                    }, (exception) => {
                        VsLogger.LogErrorException(kLogTag, "Failed to unregister.", exception);
                        onFinished?.Invoke(false);
                    });
                    return;
                case FM.LiveSwitch.ClientState.Unregistering:
                    lock (onNextStateChangeLock) onNextStateChangeOnly += () => {
                        VsLogger.LogDebug(kLogTag, $"Previous unregistration attempt complete. State: {State}, shouldBeRegistered: {shouldBeRegistered}.");

                        if (State == FM.LiveSwitch.ClientState.Unregistered && !shouldBeRegistered)
                        {
                            onFinished?.Invoke(true);
                        }
                        else
                        {
                            onFinished?.Invoke(false);
                        }
                    };
                    return;
                default:
                    VsLogger.LogError(kLogTag, $"Unhandled ClientState: {State}");
                    onFinished?.Invoke(false);
                    return;
            }
        }

        /// <summary>
        /// Only a registered client may join, and channelId must be non-empty. channelId marks the
        /// join as pending, while joinChannelToken is the value passed to the client. On success
        /// the wrapper is stored under channel.Id, and onChannelJoined fires before callback. Every
        /// path calls callback, with a null wrapper on failure.
        /// </summary>
        public void JoinChannel(string channelId, string joinChannelToken, Action<bool, ChannelWrapper> callback)
        {
            if (string.IsNullOrEmpty(channelId))
            {
                VsLogger.LogError(kLogTag, "ChannelId missing");
                callback?.Invoke(false, null);
            }
            else
            {
                if (State == FM.LiveSwitch.ClientState.Registered)
                {
                    // TryAdd ignores a duplicate id, so two overlapping joins with the same id
                    // count once, and the first one to finish removes the pending mark.
                    channelsInProcessOfJoining.TryAdd(channelId, null);

                    FMClient.Join(joinChannelToken).Then(channel => {
                        VsLogger.LogDebug(kLogTag, $"Successfully joined channel");
                        channelsInProcessOfJoining.TryRemove(channelId, out _);
                        var channelWrapper = new ChannelWrapper(channel, this);
                        idToOpenChannelMap[channel.Id] = channelWrapper;
                        onChannelJoined(channelWrapper);
                        callback?.Invoke(true, channelWrapper);
                    }, exception => {
                        VsLogger.LogErrorException(kLogTag, "Failed to join channel", exception);
                        channelsInProcessOfJoining.TryRemove(channelId, out _);
                        callback?.Invoke(false, null);
                    });
                }
                else
                {
                    VsLogger.LogError(kLogTag, $"Client must be registered before joining channel. Current state: {State}.");
                    callback?.Invoke(false, null);
                }
            }
        }

        /// <summary>
        /// Looks the wrapper up by id and defers to the wrapper overload. An id that is not in
        /// idToOpenChannelMap, including one whose join is still pending, fails at once.
        /// </summary>
        public void LeaveChannel(string channelId, Action<bool> callback)
        {
            if (idToOpenChannelMap.TryGetValue(channelId, out var channelWrapper))
            {
                LeaveChannel(channelWrapper, callback);
            }
            else
            {
                VsLogger.LogError(kLogTag, "Tried to leave channel that is not joined");
                callback?.Invoke(false);
            }
        }

        /// <summary>
        /// The wrapper is removed from idToOpenChannelMap before the leave request completes. From
        /// this point HasJoinedChannel returns false and a second LeaveChannel for the same wrapper
        /// fails immediately. If the leave fails, the wrapper is not put back. onChannelLeft fires
        /// only on success.
        /// </summary>
        public void LeaveChannel(ChannelWrapper channelWrapper, Action<bool> callback)
        {
            if (!HasJoinedChannel(channelWrapper))
            {
                VsLogger.LogError(kLogTag, "LeaveChannel passed channel not joined.");
                callback?.Invoke(false);
                return;
            }

            idToOpenChannelMap.TryRemove(channelWrapper.Id, out _);

            FMClient.Leave(channelWrapper.Id).Then(channel => {
                VsLogger.LogDebug(kLogTag, "Successfully left channel");
                onChannelLeft(channelWrapper);
                callback?.Invoke(true);
            }, exception => {
                VsLogger.LogErrorException(kLogTag, "Failed to leave channel", exception);
                callback?.Invoke(false);
            });
        }

        /// <summary>
        /// Returns false and logs an error for a null or empty id. Otherwise it returns true only
        /// for channels whose join completed, not for ones still joining.
        /// </summary>
        public bool HasJoinedChannel(string channelId)
        {
            if (string.IsNullOrEmpty(channelId))
            {
                VsLogger.LogError(kLogTag, "HasJoinedChannel() passed null channelId.");
                return false;
            }

            return idToOpenChannelMap.ContainsKey(channelId);
        }

        /// <summary>
        /// Performs the same check via the wrapper's Id, guarding against both a null wrapper and
        /// an empty id first.
        /// </summary>
        public bool HasJoinedChannel(ChannelWrapper channelWrapper)
        {
            if (channelWrapper == null)
            {
                VsLogger.LogError(kLogTag, "HasJoinedChannel() passed null channel.");
                return false;
            }
            
            if (string.IsNullOrEmpty(channelWrapper.Id))
            {
                VsLogger.LogError(kLogTag, "HasJoinedChannel() passed channel with invalid id.");
                return false;
            }

            return idToOpenChannelMap.ContainsKey(channelWrapper.Id);
        }
    }
}
