/*
 * Wraps a LiveSwitch managed connection, exposing its state changes as an event. Its promise-based
 * open, close and data-channel sends become calls that report a bool through a callback. The
 * constructor indexes the connection's data channels by label and forwards each received message,
 * tagged with its label and this wrapper, to a single callback supplied by the owner. The three
 * public send methods validate their input and then share SendToDataChannel, which finds the
 * channel by label and sends either a string or a buffer. Each operation handles both a
 * synchronous throw and a rejected promise, so failures reach onFinished as false instead of
 * escaping.
 */
using static albeBex.ClientDataTypes;
using System;
using System.Collections.Concurrent;

namespace albeBex.LiveSwitch
{
    public class ConnectionWrapper
    {
        /// <summary>
        /// Carries both the string and the byte form that the library reported, plus the channel
        /// label and the receiving wrapper. This lets one callback serve every channel and
        /// connection.
        /// </summary>
        public class DataChannelMessageReceivedArgsWrapper
        {
            public string DataString { get; set; }
            public FM.LiveSwitch.DataBuffer DataBuffer { get; set; }
            public string DataChannelLabel { get; set; }
            public ConnectionWrapper connectionWrapper { get; set; }
        }

        public FM.LiveSwitch.ManagedConnection FMConnection { get; private set; }
        public string Id { get { return FMConnection.Id; } }
        public FM.LiveSwitch.ConnectionState State { get { return FMConnection.State; } }
        public event Action<FM.LiveSwitch.ConnectionState> onStateChange = (@as) => { };

        public ChannelWrapper Channel { get; private set; }

        public LiveSwitchConnectionTagData Tag { get; private set; }
        /// <summary>
        /// Maps labels to data channels and is filled only in the constructor; sends look up
        /// channels here, so a channel without a label cannot be sent to. If a label repeats, the
        /// map keeps the last channel with that label, but every channel still gets its own receive
        /// handler.
        /// </summary>
        private readonly ConcurrentDictionary<string, FM.LiveSwitch.DataChannel> dataChannelLabelToDataChannelMap = new ConcurrentDictionary<string, FM.LiveSwitch.DataChannel>();

        private const string kLogTag = "ConnectionWrapper";

        public ConnectionWrapper(FM.LiveSwitch.ManagedConnection managedConnection, LiveSwitchConnectionTagData tag, ChannelWrapper channel, Action<DataChannelMessageReceivedArgsWrapper> onDataChannelMessageReceived)
        {
            FMConnection = managedConnection;
            Tag = tag;
            Channel = channel;

            FMConnection.OnStateChange += (connection) =>
            {
                VsLogger.LogDebug(kLogTag, $"Connection state changed to: {State}.");
                onStateChange(State);
            };

            // Data channels are indexed only when the connection has a DataStream with at least
            // one channel. A connection without one has no send targets, so every send fails.
            if (managedConnection.DataStream != null && managedConnection.DataStream.Channels != null && managedConnection.DataStream.Channels.Length > 0)
            {
                foreach (var dataChannel in managedConnection.DataStream.Channels)
                {
                    if (dataChannel != null && !string.IsNullOrEmpty(dataChannel.Label))
                    {
                        dataChannelLabelToDataChannelMap[dataChannel.Label] = dataChannel;

                        // The lambda captures the loop variable dataChannel; foreach creates a
                        // fresh variable per iteration, so each handler reports its own channel's
                        // label.
                        dataChannel.OnReceive += receiveArgs => {
                            
                            onDataChannelMessageReceived?.Invoke(new DataChannelMessageReceivedArgsWrapper
                            {
                                DataString = receiveArgs.DataString,
                                DataBuffer = receiveArgs.DataBytes,
                                DataChannelLabel = dataChannel.Label,
                                connectionWrapper = this
                            });
                        };
                    }
                    else
                    {
                        VsLogger.LogError(kLogTag, $"DataStream has invalid channel.");
                    }

                }
                // SFU upstream connections are exempt from this log. For other connections a null
                // callback is logged, and received messages are silently dropped by the ?.Invoke.
                if (onDataChannelMessageReceived == null && !(FMConnection is FM.LiveSwitch.SfuUpstreamConnection))
                {
                    VsLogger.LogError(kLogTag, $"Connection has DataStream, but no callback for when message received");
                }
            }

        }

        /// <summary>
        /// Reports true once the open promise resolves, even if the state is not Connected by then;
        /// that case is only logged. The try/catch covers Open throwing before it returns a
        /// promise.
        /// </summary>
        public void Open(Action<bool> onFinished)
        {
            try
            {
                FMConnection.Open().Then((unusedObject) => {
                    VsLogger.LogDebug(kLogTag, "Succesfully opened connection.");

                    if (State != FM.LiveSwitch.ConnectionState.Connected)
                    {
                        VsLogger.LogError(kLogTag, $"Connection had unexpected state {State} after opening.");
                    }

                    onFinished?.Invoke(true);
                }, (exception) => {
                    VsLogger.LogErrorException(kLogTag, "Failed to open connection.", exception);
                    onFinished?.Invoke(false);
                });
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(kLogTag, "Connection.Open() threw exception.", e);
                onFinished?.Invoke(false);
            }
        }

        /// <summary>
        /// Follows the same pattern as Open: a resolved promise reports true and a rejection or a
        /// synchronous throw reports false. There is no state check after closing.
        /// </summary>
        public void Close(Action<bool> onFinished)
        {
            try
            {
                FMConnection.Close().Then((unusedObject) => {
                    VsLogger.LogDebug(kLogTag, "Successfully closed connection.");
                    onFinished?.Invoke(true);
                }, (exception) => {
                    VsLogger.LogErrorException(kLogTag, "Error closing connection.", exception);
                    onFinished?.Invoke(false);
                });
            }
            catch (Exception e)
            {
                VsLogger.LogErrorException(kLogTag, "Connection.Close() threw exception.", e);
                onFinished?.Invoke(false);
            }
        }

        /// <summary>
        /// Wraps the array with DataBuffer.Wrap and sends it. A null array fails without touching
        /// any channel.
        /// </summary>
        public void SendBytesToDataChannel(string dataChannelLabel, byte[] bytes, Action<bool> onFinished)
        {
            if (bytes != null)
            {
                SendToDataChannel(dataChannelLabel, null, FM.LiveSwitch.DataBuffer.Wrap(bytes), onFinished);
            }
            else
            {
                VsLogger.LogError(kLogTag, "SendBytesToDataChannel() passed null byte array.");
                onFinished?.Invoke(false);
            }
        }

        public void SendBytesToDataChannel(string dataChannelLabel, FM.LiveSwitch.DataBuffer dataBuffer, Action<bool> onFinished)
        {
            if (dataBuffer != null)
            {
                SendToDataChannel(dataChannelLabel, null, dataBuffer, onFinished);
            }
            else
            {
                VsLogger.LogError(kLogTag, "SendBytesToDataChannel() passed null DataBuffer.");
                onFinished?.Invoke(false);
            }
        }

        /// <summary>
        /// Rejects empty strings as well as null, so an empty message can never be sent.
        /// </summary>
        public void SendStringToDataChannel(string dataChannelLabel, string dataString, Action<bool> onFinished)
        {
            if (!string.IsNullOrEmpty(dataString))
            {
                SendToDataChannel(dataChannelLabel, dataString, null, onFinished);
            }
            else
            {
                VsLogger.LogError(kLogTag, "SendStringToDataChannel() passed null string.");
                onFinished?.Invoke(false);
            }
        }


        /// <summary>
        /// Every public sender passes exactly one of dataString and dataBuffer, so only one of the
        /// two send blocks runs and onFinished is called once. A label that is empty or not found
        /// in dataChannelLabelToDataChannelMap fails immediately. Example:
        /// SendStringToDataChannel("chat", "hi", cb) finds the channel labelled chat and calls
        /// SendDataString; if no channel has that label, cb gets false and no send is attempted.
        /// </summary>
        private void SendToDataChannel(string dataChannelLabel, string dataString, FM.LiveSwitch.DataBuffer dataBuffer, Action<bool> onFinished)
        {
            if (string.IsNullOrEmpty(dataChannelLabel) || !dataChannelLabelToDataChannelMap.TryGetValue(dataChannelLabel, out var dataChannel))
            {
                VsLogger.LogError(kLogTag, "SendToDataChannel() failed with no data channel with label " + dataChannelLabel);
                onFinished?.Invoke(false);
                return;
            }

            if (!string.IsNullOrEmpty(dataString))
            {
                try
                {
                    dataChannel.SendDataString(dataString).Then((unusedObject) => {
                        onFinished?.Invoke(true);
                    }, (exception) => {
                        VsLogger.LogErrorException(kLogTag, "SendDataString failed", exception);
                        onFinished?.Invoke(false);
                    });
                }
                catch (Exception exception)
                {
                    VsLogger.LogErrorException(kLogTag, "SendDataString() threw exception.", exception);
                    onFinished?.Invoke(false);
                }
            }



            // This check is independent of the string branch rather than an else; which block runs
            // depends on which argument the caller left null.
            if (dataBuffer != null)
            {
                try
                {
                    dataChannel.SendDataBytes(dataBuffer).Then((unusedObject) => {
                        onFinished?.Invoke(true);
                    }, (exception) => {
                        VsLogger.LogErrorException(kLogTag, "SendDataBytes failed", exception);
                        onFinished?.Invoke(false);
                    });
                }
                catch (Exception exception)
                {
                    VsLogger.LogErrorException(kLogTag, "SendDataBytes() threw exception.", exception);
                    onFinished?.Invoke(false);
                }
            }
        }
    }
}
