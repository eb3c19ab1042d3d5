/*
 * Describes why a LiveSwitch connection failed: it pairs one reason from the enum with an optional
 * exception, and the exception is null when the one-argument constructor is used.
 */
using System;

namespace albeBex.LiveSwitch
{
    public class ConnectionFailureInfo
    {
        public enum EFailureReason
        {
            UnknownLiveSwitchError,
            CouldNotGetRegistrationAndJoinChannelTokens,
            CouldNotJoinLiveSwitchChannel,
            DataStreamFailed,
            OtherEndOfConnectionNeverJoinedChannel,
            OtherEndOfConnectionLeftChannel,
            ErrorSendingMessage,
            WorkspaceProRequired,
            TurnConnectionNotSupportedOnPlatform,
        }

        public EFailureReason failureReason;
        public Exception exception;

        /// <summary>
        /// Chains to the two-argument constructor with a null exception, for failures that have
        /// only a reason and no exception.
        /// </summary>
        public ConnectionFailureInfo(EFailureReason failureReason) : this(failureReason, null) { }

        public ConnectionFailureInfo(EFailureReason failureReason, Exception exception)
        {
            this.failureReason = failureReason;
            this.exception = exception;
        }
    }
}
