/*
 * Sends and receives typed peer-to-peer messages over the SignalR client. Each message class
 * derives from GenericMessage, which holds its EMessageType. The send helpers serialize a message
 * to JSON and pass it to albeBexHttp.SignalR, using the type's integer value as the subject. On
 * receipt, TryGetMessageInfoFromHeader recovers the type and sender from the header, and
 * TryDeserializeMessageAndVerifyLoginSessionId rebuilds the object and drops it unless the local
 * login session is one of its targets. Targeting a login session works by filling
 * LoginSessionIdsIntendedFor and sending to every matching username, so routing is per user and
 * the session filter runs on each receiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static albeBex.ClientDataTypes;
using Newtonsoft.Json;
using albeBex.BaseLibrary;
using albeBex.MeetingNetworking;
using albeBex.Net.Http;

namespace albeBex
{
    public static class SignalRPeerToPeerMessaging
    {
        /// <summary>
        /// Tag passed with every log call in this class so its entries can be filtered together.
        /// </summary>
        private const string kLogTag = "SignalRPeerToPeerMessaging";

        /// <summary>
        /// The subject is the enum's numeric value as decimal text; RemoteDesktopConnectionRequest
        /// gives "300010". TryGetMessageInfoFromHeader parses it back, so renumbering a member
        /// would make receivers decode it as a different type.
        /// </summary>
        public static string GetSubjectFromMessageType(EMessageType messageType)
        {
            return ((int)messageType).ToString();
        }

        /// <summary>
        /// The out values are set to Unknown and null first, so callers get these on every false
        /// return. Each failed check logs an error before returning false.
        /// </summary>
        public static bool TryGetMessageInfoFromHeader(MessageHeader header, out EMessageType messageType, out SerializableAlbebexUserLoginSession senderLoginSession)
        {
            messageType = EMessageType.Unknown;
            senderLoginSession = null;

            if (header == null)
            {
                VsLogger.LogError(kLogTag, "TryGetMessageInfoFromHeader() failed with null header.");

                return false;
            }

            if (string.IsNullOrEmpty(header.from))
            {
                VsLogger.LogError(kLogTag, "TryGetMessageInfoFromHeader() failed with null from.");

                return false;
            }

            if (string.IsNullOrEmpty(header.subject))
            {
                VsLogger.LogError(kLogTag, "TryGetMessageInfoFromHeader() failed with null subject.");

                return false;
            }

            // A non-numeric subject fails here. A numeric subject that matches no enum member is
            // not rejected; it is cast as is in the next step.
            if (!int.TryParse(header.subject, out var messageTypeAsInt))
            {
                VsLogger.LogError(kLogTag, $"TryGetMessageInfoFromHeader() failed to parse int from subject. Subject: {header.subject}.");

                return false;
            }

            messageType = (EMessageType)messageTypeAsInt;

            // The header's from field is taken as the sender's username. login_session_id is
            // converted to a string, which is the form
            // TryDeserializeMessageAndVerifyLoginSessionId compares session ids in.
            senderLoginSession = new SerializableAlbebexUserLoginSession(new SerializableAlbebexUser(header.from), header.login_session_id.ToString());

            return true;
        }

        /// <summary>
        /// Extension form for a received service bus model. A null model passes a null json string
        /// on instead of throwing here.
        /// </summary>
        public static bool TryDeserializeMessageAndVerifyLoginSessionId<T>(this albeBex.MeetingNetworking.ServiceBus.ReceiveMessageModel model, out T result, bool logIfIntendedForOtherLoginSession = true)
            where T : GenericMessage
        {
            return TryDeserializeMessageAndVerifyLoginSessionId<T>(model?.message, out result, logIfIntendedForOtherLoginSession);
        }

        /// <summary>
        /// Returns true only when the JSON deserializes and the message either has no target set or
        /// lists the local login session id. A null LoginSessionIdsIntendedFor means every session
        /// of the receiving user accepts the message.
        /// </summary>
        public static bool TryDeserializeMessageAndVerifyLoginSessionId<T>(string json, out T result, bool logIfIntendedForOtherLoginSession)
            where T : GenericMessage
        {
            if (!Helpers.JsonToObject(json, out result))
            {
                VsLogger.LogError(kLogTag, $"TryDeserializeMessageAndVerifyLoginSessionId() failed.");

                return false;
            }

            if (result.LoginSessionIdsIntendedFor != null)
            {
                // When OauthToken.Instance is null, the whole expression is null. A targeted
                // message is then accepted only if its set holds a null entry, which
                // SendToLoginSessions adds for a session with no id.
                if (!result.LoginSessionIdsIntendedFor.Contains(OauthToken.Instance?.LoginSessionId.ToString()))
                {
                    // The flag only silences the debug log; the method returns false either way.
                    if (logIfIntendedForOtherLoginSession)
                    {
                        VsLogger.LogDebug(kLogTag, $"TryDeserializeMessageAndVerifyLoginSessionId() failed for message with type {result.MessageType} since intended for other login session.");
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Base for all typed messages. MessageType is fixed by each subclass constructor and is
        /// JsonIgnored, so it never travels in the payload. The receiver learns the type only from
        /// the header subject and must pick the matching class to deserialize into.
        /// </summary>
        public class GenericMessage
        {
            [JsonIgnore]
            public EMessageType MessageType { get; private set; }

            /// <summary>
            /// Written as "lgnsesids" and left out when null, so untargeted messages carry no list.
            /// The set stays on the object after sending, so reusing an instance for a later send
            /// keeps the old targets.
            /// </summary>
            [JsonProperty("lgnsesids", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public HashSet<string> LoginSessionIdsIntendedFor { get; internal set; } = null;

            /// <summary>
            /// Protected, so messages are created only through subclasses. Each subclass passes its
            /// fixed type here and also has a public parameterless constructor that Newtonsoft.Json
            /// can call when deserializing.
            /// </summary>
            protected GenericMessage(EMessageType messageType)
            {
                MessageType = messageType;
            }
        }

        /// <summary>
        /// Short keys and DefaultValueHandling.Ignore keep this payload small. The int field under
        /// "t" is separate from the inherited MessageType, which is not serialized at all.
        /// </summary>
        public class RemoteDesktopDataMessage : GenericMessage
        {
            public RemoteDesktopDataMessage() : base(EMessageType.RemoteDesktopDataMessage) { }

            // Serializable
            [JsonProperty("t", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public int messageType;
            /// <summary>
            /// Omitted when zero, so on receipt an error code of zero reads the same as an absent
            /// one.
            /// </summary>
            [JsonProperty("e", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public int errorCode;
            [JsonProperty("o", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string objectJson;
            /// <summary>
            /// Newtonsoft.Json writes byte arrays as base64 strings, so the data grows by about a
            /// third inside the JSON. A null array is omitted and comes back as null.
            /// </summary>
            [JsonProperty("d", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public byte[] data;
        }

        /// <summary>
        /// No JsonProperty attributes are set here, so the JSON keys are the field names as
        /// written.
        /// </summary>
        public class RemoteDesktopDetectionRequest : GenericMessage
        {
            public string signalRConnectionId;

            public RemoteDesktopDetectionRequest() : base(EMessageType.RemoteDesktopDetectionRequest) { }

            public RemoteDesktopDetectionRequest(string signalRConnectionId_) : base(EMessageType.RemoteDesktopDetectionRequest)
            {
                signalRConnectionId = signalRConnectionId_;
            }
        }

        public class RemoteDesktopDetectionResponse : GenericMessage
        {
            public RemoteConnectionInfo connectionInfo;

            public RemoteDesktopDetectionResponse() : base(EMessageType.RemoteDesktopDetectionResponse) { }

            public RemoteDesktopDetectionResponse(RemoteConnectionInfo connectionInfo_) : base(EMessageType.RemoteDesktopDetectionResponse)
            {
                connectionInfo = connectionInfo_;
            }
        }

        public class RemoteDesktopConnectionRequestMessage : GenericMessage
        {
            public string signalRConnectionId;
            public bool automaticConnection;
            public bool reconnectionFromPreviousDrop;
            /// <summary>
            /// The initializer also runs when a receiver deserializes, because Newtonsoft.Json
            /// calls the parameterless constructor first. A value present in the JSON then
            /// overwrites it, so a message that lacks the field shows the receiver's local clock.
            /// </summary>
            public DateTimeOffset clientCurrentTime = DateTimeOffset.Now;
            public string clientLoginSessionId;  // Can be null.
            public EHeadsetType clientHeadsetType;
            public EVideoCodec remotePreferredVideoCodec;

            public RemoteDesktopConnectionRequestMessage() : base(EMessageType.RemoteDesktopConnectionRequest) { }

            public RemoteDesktopConnectionRequestMessage(string signalRConnectionId_, bool automaticConnection_, bool reconnectionFromPreviousDrop_,
                string clientLoginSessionId_, EHeadsetType clientHeadsetType_, EVideoCodec remotePreferredVideoCodec_) : base(EMessageType.RemoteDesktopConnectionRequest)
            {
                signalRConnectionId = signalRConnectionId_;
                automaticConnection = automaticConnection_;
                reconnectionFromPreviousDrop = reconnectionFromPreviousDrop_;
                clientLoginSessionId = clientLoginSessionId_;
                clientHeadsetType = clientHeadsetType_;
                remotePreferredVideoCodec = remotePreferredVideoCodec_;
            }
        };

        /// <summary>
        /// Keys "c" and "s" are always written, even when null or false. "e" is omitted when null.
        /// </summary>
        public class RemoteDesktopConnectionResponseMessage : GenericMessage
        {
            [JsonProperty("c")]
            public string signalRConnectionId;
            [JsonProperty("s")]
            public bool success;
            [JsonProperty("e", DefaultValueHandling = DefaultValueHandling.Ignore)]
            public string errorMessage;

            public RemoteDesktopConnectionResponseMessage() : base(EMessageType.RemoteDesktopConnectionResponse) { }

            public RemoteDesktopConnectionResponseMessage(string signalRConnectionId_, bool success_, string errorMessage_) : base(EMessageType.RemoteDesktopConnectionResponse)
            {
                signalRConnectionId = signalRConnectionId_;
                success = success_;
                errorMessage = errorMessage_;
            }
        };

        public class RemoteDesktopDisconnectionMessage : GenericMessage
        {
            public string signalRConnectionId;

            /// <summary>
            /// The parameterless constructor leaves signalRConnectionId null until Newtonsoft.Json
            /// fills it from the JSON.
            /// </summary>
            public RemoteDesktopDisconnectionMessage() : base(EMessageType.RemoteDesktopDisconnection) { }

            public RemoteDesktopDisconnectionMessage(string signalRConnectionId_) : base(EMessageType.RemoteDesktopDisconnection)
            {
                signalRConnectionId = signalRConnectionId_;
            }
        }

        public class RemoteDesktopPreventReconnectionMessage : GenericMessage
        {
            public RemoteConnectionInfo connectionInfo;

            public RemoteDesktopPreventReconnectionMessage() : base(EMessageType.RemoteDesktopPreventReconnection) { }

            public RemoteDesktopPreventReconnectionMessage(RemoteConnectionInfo connectionInfo_) : base(EMessageType.RemoteDesktopPreventReconnection)
            {
                connectionInfo = connectionInfo_;
            }
        }

        /// <summary>
        /// oldCloudOnly defaults to false when it is built through the parameterless constructor or
        /// is absent from the JSON.
        /// </summary>
        public class RemoteDesktopSignOutRequestMessage : GenericMessage
        {
            public bool oldCloudOnly;

            public RemoteDesktopSignOutRequestMessage() : base(EMessageType.RemoteDesktopSignOutRequest) { }

            public RemoteDesktopSignOutRequestMessage(bool oldCloudOnly_) : base(EMessageType.RemoteDesktopSignOutRequest)
            {
                oldCloudOnly = oldCloudOnly_;
            }
        }

        /// <summary>
        /// There is only a parameterless constructor, so a sender must set teamSpaceGuid after
        /// construction.
        /// </summary>
        public class RemoteTeamSpaceAutoJoinMessage : GenericMessage
        {
            public string teamSpaceGuid;

            public RemoteTeamSpaceAutoJoinMessage() : base(EMessageType.RemoteTeamSpaceAutoJoin) { }
        }

        /// <summary>
        /// Has no fields of its own, so its content is just the type in the subject plus any target
        /// sessions.
        /// </summary>
        public class MeetingParticipantInfoRequestMessage : GenericMessage
        {
            public MeetingParticipantInfoRequestMessage() : base(EMessageType.MeetingParticipantInfoRequest) { }
        }

        public class SharedScreenThumbnailRequestMessage : GenericMessage
        {
            [JsonProperty("a")]
            public SharedCollabletId collabletId;

            public SharedScreenThumbnailRequestMessage() : base(EMessageType.SharedScreenThumbnailRequest) { }
        }

        public class StopSharingImageNotification : GenericMessage
        {
            [JsonProperty("a")]
            public SharedCollabletId collabletId;
            /// <summary>
            /// Defaults to UTC now, while RemoteDesktopConnectionRequestMessage uses local time. As
            /// there, a value deserialized from the JSON replaces the default.
            /// </summary>
            [JsonProperty("b")]
            public DateTimeOffset timeSent = DateTimeOffset.UtcNow;

            public StopSharingImageNotification() : base(EMessageType.StopSharingImageNotification) { }
        }

        public class SharedTeamSpaceRemoteInputControlMessage : GenericMessage
        {
            [JsonProperty("a")]
            public SharedCollabletId collabletId;
            /// <summary>
            /// Written under "b" even when null, because no DefaultValueHandling is given.
            /// </summary>
            [JsonProperty("b")]
            public SerializableAlbebexUserLoginSession newHolder;

            public SharedTeamSpaceRemoteInputControlMessage() : base(EMessageType.SharedTeamSpaceInputControlMessage) { }
        }

        /// <summary>
        /// Values go on the wire as decimal text in the subject. Gaps in the numbering are
        /// harmless, but reusing a number would make receivers decode it as the old type. Unknown
        /// is what TryGetMessageInfoFromHeader reports on failure.
        /// </summary>
        public enum EMessageType
        {
            Unknown = -1,

            ConnectionRequest = 1,
            RequestToJoinFullMeeting = 2,
            MuteStatusUpdate = 3,
            UserSpeakingInMeeting = 4,
            DeclineConnectionRequest = 5,

            StopSharingImageNotification = 6,
            CurrentlySharedImagesNotification = 7,

            SharedScreenDrawing = 9,
            SharedScreenPointing = 10,
            SharedCollabletData = 11,
            SharedScreenClearLine = 12,

            AvatarPoseUpdate = 16,
            OculusIdForAvatarUpdate = 17,
            PresenceUpdate = 18,

            SharedCollabletsKeepAlive = 19,

            PresenceRequest = 22,
            Wolf3DAvatarUrlUpdate = 23,
            SharedScreenThumbnailRequest = 24,

            MeetingParticipantKeepAlive = 50,
            MeetingParticipantInfoRequest = 51,
            MeetingParticipantLeft = 52,
            MeetingFull = 53,

            TeamSpaceNewMemberNotification = 60,
            TeamSpaceRemovedMemberNotification = 61,
            TeamSpaceNameChangedNotification = 62,
            TeamSpaceRoleChangedNotification = 63,
            TeamSpaceDeletedNotification = 64,

            SharedTeamSpaceInputControlMessage = 71,

            BasketballCompetitionRequest = 100,
            BasketballInvitationAcceptance = 101,
            BasketballInvitationAcceptanceRecognition = 102,
            BasketballStartCompetitionRequest = 103,
            BasketballFinalScoreNotification = 104,
            BasketballFinalResultsNotification = 105,

            DissonanceVoicePackets = 200,

            EmojiMessage = 400,

            /// <summary>
            /// Remote desktop types sit in the 300000 range, so their subjects are six-digit
            /// strings such as "300007".
            /// </summary>
            RemoteDesktopDataMessage = 300007,
            RemoteDesktopDetectionRequest = 300008,
            RemoteDesktopDetectionResponse = 300009,
            RemoteDesktopConnectionRequest = 300010,
            RemoteDesktopConnectionResponse = 300011,
            RemoteDesktopDisconnection = 300012,
            RemoteDesktopPreventReconnection = 300013,
            RemoteDesktopSignOutRequest = 300015,
            RemoteTeamSpaceAutoJoin = 300017,
            ALBEBEX_TO_SERVER_FORCE_DEVICE_DISCONNECT = 300019,
            SERVER_TO_ALBEBEX_FORCE_DEVICE_DISCONNECT = 300020,
            CLIENT_FORCE_DEVICE_DISCONNECT = 300021,
            CLIENT_TO_USERINTERFACE_FORCE_DEVICE_DISCONNECT = 300022,
        }

        /// <summary>
        /// Serializes before checking the username, so a serialization failure is logged even when
        /// the username is also empty. The method returns nothing, so callers cannot tell whether a
        /// send was skipped.
        /// </summary>
        public static void SendToUsername(GenericMessage messageToSend, string username)
        {
            if (!Helpers.ObjectToJson(messageToSend, out var json))
            {
                VsLogger.LogError(kLogTag, $"SendToUsername() failed to serialize message.");

                return;
            }

            if (string.IsNullOrEmpty(username))
            {
                VsLogger.LogError(kLogTag, $"SendToUsername() failed with null username.");

                return;
            }

            albeBexHttp.SignalR.SendTo(username, json, GetSubjectFromMessageType(messageToSend.MessageType), null);
        }

        /// <summary>
        /// Distinct uses the default case-sensitive string comparison, so "A@x" and "a@x" each
        /// receive a copy. The new list enumerates the sequence once here, which is when a lazy
        /// Select from SendToLoginSessions is actually evaluated.
        /// </summary>
        public static void SendToUsernames(GenericMessage messageToSend, IEnumerable<string> usernames)
        {
            if (!Helpers.ObjectToJson(messageToSend, out var json))
            {
                VsLogger.LogError(kLogTag, $"SendToUsernames() failed to serialize message.");

                return;
            }

            if (usernames == null)
            {
                VsLogger.LogError(kLogTag, $"SendToUsernames() failed with null username list.");

                return;
            }

            albeBexHttp.SignalR.SendToEmailList(new List<string>(usernames.Distinct()), json, GetSubjectFromMessageType(messageToSend.MessageType), null);
        }

        /// <summary>
        /// Sends raw bytes without JSON, so the caller supplies the type, and no
        /// LoginSessionIdsIntendedFor can be attached for receivers to filter on.
        /// </summary>
        public static void SendToUsernames(byte[] data, EMessageType messageType, IEnumerable<string> usernames)
        {
            if (data == null)
            {
                VsLogger.LogError(kLogTag, $"SendToUsernames() failed with null data.");

                return;
            }

            if (usernames == null)
            {
                VsLogger.LogError(kLogTag, $"SendToUsernames() failed with null username list.");

                return;
            }

            albeBexHttp.SignalR.SendToEmailList(new List<string>(usernames.Distinct()), data, GetSubjectFromMessageType(messageType), null);
        }

        /// <summary>
        /// A null id becomes a one-element list holding null, which passes the null-list check in
        /// SendToConnectionIds.
        /// </summary>
        public static void SendToConnectionId(GenericMessage messageToSend, string connectionId)
        {
            SendToConnectionIds(messageToSend, new List<string>() { connectionId });
        }

        /// <summary>
        /// Addresses individual SignalR connections rather than users, with duplicate ids removed
        /// first. Serialization is checked before the list, as in the username senders.
        /// </summary>
        public static void SendToConnectionIds(GenericMessage messageToSend, IEnumerable<string> connectionIds)
        {
            if (!Helpers.ObjectToJson(messageToSend, out var json))
            {
                VsLogger.LogError(kLogTag, $"SendToConnectionIds() failed to serialize message.");

                return;
            }

            if (connectionIds == null)
            {
                VsLogger.LogError(kLogTag, $"SendToConnectionIds() failed with null connection id list.");

                return;
            }

            albeBexHttp.SignalR.SendToConnectionIds(new List<string>(connectionIds.Distinct()), json, GetSubjectFromMessageType(messageToSend.MessageType));
        }

        /// <summary>
        /// No recipient list is passed; BroadcastToDirectoryContacts decides who receives the
        /// message.
        /// </summary>
        public static void SendToUsersInDirectory(GenericMessage messageToSend)
        {
            if (!Helpers.ObjectToJson(messageToSend, out var json))
            {
                VsLogger.LogError(kLogTag, $"SendToUsersInDirectory() failed to serialize message.");

                return;
            }

            albeBexHttp.SignalR.BroadcastToDirectoryContacts(json, GetSubjectFromMessageType(messageToSend.MessageType));
        }

        /// <summary>
        /// Same steps as SendToUsersInDirectory, but routed through BroadcastToDirectoryOwners.
        /// </summary>
        public static void SendToUsersWhoHaveLocalUserInTheirDirectory(GenericMessage messageToSend)
        {
            if (!Helpers.ObjectToJson(messageToSend, out var json))
            {
                VsLogger.LogError(kLogTag, $"SendToUsersWhoHaveLocalUserInTheirDirectory() failed to serialize message.");

                return;
            }

            albeBexHttp.SignalR.BroadcastToDirectoryOwners(json, GetSubjectFromMessageType(messageToSend.MessageType));
        }

        /// <summary>
        /// A null loginSession is still wrapped in the list, and its username and session id then
        /// go on as null.
        /// </summary>
        public static void SendToLoginSession(GenericMessage messageToSend, SerializableAlbebexUserLoginSession loginSession)
        {
            SendToLoginSessions(messageToSend, new List<SerializableAlbebexUserLoginSession>() { loginSession });
        }

        /// <summary>
        /// The null check comes before the projection, because Select on a null sequence would
        /// throw.
        /// </summary>
        public static void SendToLoginSessions(GenericMessage messageToSend, IEnumerable<SerializableAlbebexUserLoginSession> loginSessions)
        {
            if (loginSessions == null)
            {
                VsLogger.LogError(kLogTag, $"SendToLoginSessions() failed with null loginSession list.");

                return;
            }

            // Splits the sessions into two lazy sequences, usernames and session ids, each reading
            // loginSessions again; a sequence that can be read only once would leave the second
            // one empty. For sessions (a@x, s1) and (b@x, s2), both users are sent the message
            // with targets {s1, s2}, and a third session s3 of a@x rejects it on receipt.
            SendToLoginSessions(messageToSend, loginSessions.Select(loginSession => loginSession?.User?.EmailAddress), loginSessions.Select(loginSession => loginSession?.LoginSessionId));
        }

        /// <summary>
        /// The message is checked for null first because it is written to below; a null message
        /// would otherwise throw at that point.
        /// </summary>
        public static void SendToLoginSessions(GenericMessage messageToSend, IEnumerable<string> usernames, IEnumerable<string> loginSessions)
        {
            if (messageToSend == null)
            {
                VsLogger.LogError(kLogTag, $"SendToLoginSessions() failed with null message.");

                return;
            }

            if (usernames == null)
            {
                VsLogger.LogError(kLogTag, $"SendToLoginSessions() failed with null username list.");

                return;
            }

            if (loginSessions == null)
            {
                VsLogger.LogError(kLogTag, $"SendToLoginSessions() failed with null loginSession list.");

                return;
            }

            // Replaces any earlier targets on this instance, and duplicate ids collapse in the
            // set. An empty loginSessions gives an empty set that is not null, so it is still
            // serialized, and every receiver rejects the message because Contains finds nothing.
            messageToSend.LoginSessionIdsIntendedFor = new HashSet<string>(loginSessions);

            // Delivery goes to every session of each user; only the receiver-side check in
            // TryDeserializeMessageAndVerifyLoginSessionId narrows it to the listed sessions.
            SendToUsernames(messageToSend, usernames);
        }

        /// <summary>
        /// No participant list is passed. combineMessagesOnServer only chooses between
        /// SignalR.SendMeetingData and SendToMeetingParticipants, and both get the same JSON and
        /// subject.
        /// </summary>
        public static void SendToMeetingParticipants(GenericMessage messageToSend, bool combineMessagesOnServer = false)
        {
            if (!Helpers.ObjectToJson(messageToSend, out var json))
            {
                VsLogger.LogError(kLogTag, $"SendToMeetingParticipants() failed to serialize message.");

                return;
            }

            if (combineMessagesOnServer)
            {
                albeBexHttp.SignalR.SendMeetingData(json, GetSubjectFromMessageType(messageToSend.MessageType));
            }
            else
            {
                albeBexHttp.SignalR.SendToMeetingParticipants(json, GetSubjectFromMessageType(messageToSend.MessageType));
            }
        }

        /// <summary>
        /// Byte-array form of the meeting send, with the same switch between the two SignalR calls.
        /// The caller gives the type because there is no message object to read it from.
        /// </summary>
        public static void SendToMeetingParticipants(byte[] data, EMessageType messageType, bool combineMessagesOnServer = false)
        {
            if (data == null)
            {
                VsLogger.LogError(kLogTag, $"SendToMeetingParticipants() failed with null data.");

                return;
            }

            if (combineMessagesOnServer)
            {
                albeBexHttp.SignalR.SendMeetingData(data, GetSubjectFromMessageType(messageType));
            }
            else
            {
                albeBexHttp.SignalR.SendToMeetingParticipants(data, GetSubjectFromMessageType(messageType));
            }
        }

        /// <summary>
        /// Sends the serialized JSON through SignalR.SendMeetingAudio. This class has no byte-array
        /// variant for this route.
        /// </summary>
        public static void SendMeetingAudio(GenericMessage messageToSend)
        {
            if (!Helpers.ObjectToJson(messageToSend, out var json))
            {
                VsLogger.LogError(kLogTag, $"SendMeetingAudio() failed to serialize message.");

                return;
            }

            albeBexHttp.SignalR.SendMeetingAudio(json, GetSubjectFromMessageType(messageToSend.MessageType));
        }
    }
}
