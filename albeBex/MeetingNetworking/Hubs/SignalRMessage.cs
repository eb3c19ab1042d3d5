/*
 * Plain data holder pairing a received payload with its receipt time, fragment number, content
 * length and file path.
 */
using System;
using albeBex.Net.Http;
using albeBex.MeetingNetworking.ServiceBus;

namespace albeBex.MeetingNetworking.Hubs
{
    public class SignalRMessage
    {
        public DateTimeOffset dateReceived;
        public object data;
        public int fragment;
        public int contentLength;
        public string filePath;
    }
}
