/*
 * Holds one outgoing message as plain public fields: the message type, request id, log settings,
 * an encryption flag, and JSON and binary payloads, each with its own length. The constructor
 * copies every argument as given, with no checks.
 */
using System;
using static albeBex.ClientDataTypes;
using static albeBex.Messaging.Messages;

namespace albeBex.Messaging
{
    public class WriteRequests
    {
        public bool fLogMessage;
        public Int32  logId;
        public EMessageType messageType;
        public Int32 requestId;
        public bool isEncrypted;
        /// <summary>
        /// The length fields are stored separately from the arrays, and nothing here compares the
        /// two.
        /// </summary>
        public byte[] jsonData;
        public Int32 jsonDataLength;
        public byte[] binaryData;
        public Int32 binaryDataLength;
        public WriteRequests(bool fLogMessage_, int logId_, EMessageType messageType_, int requestId_,
                            bool isEncrypted_, byte[] jsonData_, int jsonDataLength_,
                            byte[] binaryData_, int binaryDataLength_)
        {
            fLogMessage = fLogMessage_;
            logId = logId_;
            messageType = messageType_;
            requestId = requestId_;
            isEncrypted = isEncrypted_;
            jsonData = jsonData_;
            jsonDataLength = jsonDataLength_;
            binaryData = binaryData_;
            binaryDataLength = binaryDataLength_;
        }

        /// <summary>
        /// Only the identifiers are printed, never the payload bytes, so log lines stay short.
        /// </summary>
        public override string ToString()
        {
            return String.Format("logId: {0}, messageType: {1}, requestId: {2}",
                    logId, messageType, requestId);
        }
    }
}
