using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using albeBex.Messaging;
using Xunit;
using static albeBex.ClientDataTypes;

namespace albeBex.Tests
{
    public class TransportTests
    {
        class Endpoint
        {
            public readonly BlockingCollection<(Messages.EMessageType type, int requestId, string json, byte[] binary)> Received = new BlockingCollection<(Messages.EMessageType, int, string, byte[])>();
            public readonly TransportBase.CALLBACK_RXMESSAGE OnMessage;
            public Endpoint()
            {
                OnMessage = (id, type, requestId, json, jsonLength, binary, binaryLength) =>
                {
                    byte[] bytes = new byte[binaryLength];
                    if (binaryLength > 0) Array.Copy(binary, bytes, binaryLength);
                    Received.Add((type, requestId, Encoding.UTF8.GetString(json ?? new byte[0], 0, jsonLength), bytes));
                };
            }
            public byte[] Memory(object id, Messages.EMessageType type, int size, object o, out int tag) { tag = 0; return new byte[size]; }
            public void Free(object id, int tag, byte[] memory) { }
            public bool Error(object id) => true;

            public void Expect(Messages.EMessageType type, int requestId, string json, byte[] binary)
            {
                Assert.True(Received.TryTake(out var message, 10000), "no message arrived");
                Assert.Equal(type, message.type);
                Assert.Equal(requestId, message.requestId);
                Assert.Equal(json, message.json);
                Assert.Equal(binary, message.binary);
            }
        }

        static void Exchange(TransportBase server, Endpoint serverSide, TransportBase client, Endpoint clientSide, bool encrypt)
        {
            // the JSON goes as UTF-8
            Assert.True(client.WriteMsg(Messages.EMessageType.ClientEvent, 11, encrypt, "{\"a\":\"café ✓\"}", new byte[] { 1, 2, 3 }, 3, false, null));
            serverSide.Expect(Messages.EMessageType.ClientEvent, 11, "{\"a\":\"café ✓\"}", new byte[] { 1, 2, 3 });
            Assert.True(server.WriteMsg(Messages.EMessageType.Close, 12, encrypt, "{\"b\":2}", null, 0, false, null));
            clientSide.Expect(Messages.EMessageType.Close, 12, "{\"b\":2}", new byte[0]);
        }

        [Fact]
        public void PipeServerAndClientExchangeFramedMessages()
        {
            string pipeName = "albebex-test-" + Guid.NewGuid().ToString("N");
            var serverSide = new Endpoint();
            var clientSide = new Endpoint();
            var server = new TransportPipes(0, pipeName, 1, 65536, 65536, serverSide.Error, null, serverSide.OnMessage, serverSide.Memory, serverSide.Free);
            Assert.True(server.CreateServerEndpoint());
            server.RestartServer();
            var client = new TransportPipes(1, pipeName, 1, 65536, 65536, clientSide.Error, null, clientSide.OnMessage, clientSide.Memory, clientSide.Free);
            EErrorCode connected = EErrorCode.NotConnected;
            for (int i = 0; i < 50 && connected != EErrorCode.Success; i++)
                connected = client.ConnectToServer(pipeName, 0, null);
            Assert.Equal(EErrorCode.Success, connected);

            Exchange(server, serverSide, client, clientSide, false);
            client.Shutdown();
            server.Shutdown();
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void SocketServerAndClientExchangeFramedMessages(bool encrypt, bool serverReadBuffersOnly)
        {
            var serverSide = new Endpoint();
            var clientSide = new Endpoint();
            // read buffers given without decrypt buffers: the server decrypts into its own
            byte[] jsonReadBuffer = serverReadBuffersOnly ? new byte[65536] : null, binaryReadBuffer = serverReadBuffersOnly ? new byte[65536] : null;
            var server = new TransportSockets(0, jsonReadBuffer, binaryReadBuffer, null, null, 0, serverSide.Error, null, serverSide.OnMessage, serverSide.Memory, serverSide.Free);
            var client = new TransportSockets(1, null, null, null, null, 0, clientSide.Error, null, clientSide.OnMessage, clientSide.Memory, clientSide.Free);
            if (encrypt)
            {
                byte[] key = new byte[32], iv = new byte[16];
                new Random(5).NextBytes(key);
                server.EnableEncryption(key, iv);
                client.EnableEncryption(key, iv);
            }
            Assert.True(server.CreateServerEndpoint());
            server.RestartServer();
            // the server listens once its listen thread runs
            EErrorCode connected = EErrorCode.NotConnected;
            for (int i = 0; i < 50 && connected != EErrorCode.Success; i++, Thread.Sleep(100))
                connected = client.ConnectToServer("127.0.0.1", server.GetPort(), new SocketConnectErrorInformation(new[] { "127.0.0.1" }, server.GetPort()));
            Assert.Equal(EErrorCode.Success, connected);

            Exchange(server, serverSide, client, clientSide, encrypt);
            client.Shutdown();
            server.Shutdown();
        }
    }

    public class EventManagerTests
    {
        static readonly (ENotificationType type, object data)[] Events =
        {
            (ENotificationType.ImageData, "image"),
            (ENotificationType.ClientCloseAPI, "control"),
            (ENotificationType.AudioDataOpus, "audio"),
        };

        [Fact]
        public void PollModeDeliversAudioThenControlThenImage()
        {
            var delivered = new List<ENotificationType>();
            var events = new EventManager(true, (error, type, data, callerId, requestId) => delivered.Add(type), 7, new MetricsMessages());
            foreach (var e in Events) Assert.True(events.QueueEvent(e.type, EErrorCode.Success, e.data, 1));

            Assert.Equal(3, events.ProcessQueue(10));
            Assert.Equal(new[] { ENotificationType.AudioDataOpus, ENotificationType.ClientCloseAPI, ENotificationType.ImageData }, delivered.ToArray());
        }

        [Fact]
        public void ThreadModeDeliversQueuedEventsInPriorityOrder()
        {
            var delivered = new BlockingCollection<ENotificationType>();
            var gate = new ManualResetEventSlim();
            var holding = new ManualResetEventSlim();
            var events = new EventManager(false, (error, type, data, callerId, requestId) => { holding.Set(); gate.Wait(); delivered.Add(type); }, 7, new MetricsMessages());
            // the first event holds the delivery thread while the others queue up behind it
            events.QueueEvent(ENotificationType.ClientOpenAPI, EErrorCode.Success, null, 0);
            Assert.True(holding.Wait(5000));
            foreach (var e in Events) events.QueueEvent(e.type, EErrorCode.Success, e.data, 1);
            gate.Set();

            var order = new List<ENotificationType>();
            for (int i = 0; i < 4; i++) { Assert.True(delivered.TryTake(out var t, 5000)); order.Add(t); }
            Assert.Equal(new[] { ENotificationType.ClientOpenAPI, ENotificationType.AudioDataOpus, ENotificationType.ClientCloseAPI, ENotificationType.ImageData }, order.ToArray());
            events.Stop(true);
        }
    }
}
