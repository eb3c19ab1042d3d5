/*
 * Carries the transport's byte stream over TCP, either as a server that binds, listens and accepts
 * one session socket, or as a client that races connection attempts to several remote addresses.
 * On the server side CreateServerEndpoint must run before WaitForConnection, which blocks in
 * Accept until a peer arrives or CloseListener closes the listener. On the client side
 * ConnectToServer starts one thread per address, staggered in time. The first thread to connect
 * publishes its socket through a lock-guarded RemoteConnectInfo, and the others count themselves
 * as failures. Either way the socket field then carries all ReadBytes and WriteBytes traffic until
 * CloseSession shuts it down.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

using static albeBex.ClientDataTypes;

#endregion

namespace albeBex.Messaging
{
    /// <summary>
    /// Socket-based transport; the base class owns the buffers and callbacks, and this class
    /// supplies endpoint creation, connection and raw byte I/O over the single socket field.
    /// </summary>
    public class TransportSockets : TransportBase
    {
        /// <summary>
        /// Public constant so the nested helper classes and the connect threads log under the same
        /// tag.
        /// </summary>
        public const string LOGTAG = "PAPI-Sockets";

        /// <summary>
        /// Port passed to the constructor; 0 asks the operating system to pick a free port when the
        /// listener binds.
        /// </summary>
        readonly int requestedTcpPortNumber;
        /// <summary>
        /// Port actually bound, set only after CreateServerEndpoint binds successfully; it stays 0
        /// until then.
        /// </summary>
        int actualTcpPortNumber;

        /// <summary>
        /// Server-side socket that is bound and listened on; closing it is how a blocked Accept is
        /// released.
        /// </summary>
        public Socket listenerSocket;
        /// <summary>
        /// Session socket used for all reads and writes, filled either by Accept on the server or
        /// by the winning connect thread on the client.
        /// </summary>
        public Socket socket;

        /// <summary>
        /// Shared state for the current client connect race; ConnectThread reads it from this
        /// field, so it must be assigned before any thread starts.
        /// </summary>
        RemoteConnectInfo connectInfo;
        /// <summary>
        /// Characters trimmed from the ends of exception text so that logged messages do not end
        /// with a null or a line break.
        /// </summary>
        readonly char[] kEndLineChars = new char[] { '\0', '\n', '\r' };

        public TransportSockets(object transportCallbackId_,
            byte[] jsonReadBuffer_,
            byte[] binaryReadBuffer_,
            byte[] jsonDecryptBuffer_,
            byte[] binaryDecryptBuffer_,
            int requestedTcpPortNumber_,
            CALLBACK_TRANSPORT_ERROR callbackTransportError_,
            CALLBACK_NEWCONNECTION callbackNewConnection_,
            CALLBACK_RXMESSAGE callbackRxMessage_,
            CALLBACK_MEMORY_REQUEST callbackMemoryRequest_,
            CALLBACK_MEMORY_FREE callbackMemoryFree_)
            : base(transportCallbackId_,
                jsonReadBuffer_,
                binaryReadBuffer_,
                jsonDecryptBuffer_,
                binaryDecryptBuffer_,
                callbackTransportError_,
                callbackNewConnection_,
                callbackRxMessage_,
                callbackMemoryRequest_,
                callbackMemoryFree_)
        {
            // Label that identifies this transport kind; the buffers and callbacks are all kept by
            // the base constructor.
            this.debugName = "Socket";
            this.requestedTcpPortNumber = requestedTcpPortNumber_;
        }

        /// <summary>
        /// Returns the bound port, which matters when port 0 was requested and the system chose
        /// one; returns 0 before a successful CreateServerEndpoint.
        /// </summary>
        public int GetPort()
        {
            return actualTcpPortNumber;
        }

        /// <summary>
        /// Stops a server listener; it does nothing on a client, because only the server path
        /// creates listenerSocket.
        /// </summary>
        public override void CloseListener()
        {
            VsLogger.LogDebug(LOGTAG, string.Format("Close()"));

            if (isServer)
            {
                // Close the listener socket
                try
                {
                    // NOTE - Closing the socket causes .accept() to throw - using that trigger to stop
                    // listener thread upon Disconnect
                    if (listenerSocket != null)
                    {
                        // Shutdown on a socket that is only listening, with no connection, can
                        // throw SocketException, so that error is swallowed and Close still runs.
                        try
                        {
                            listenerSocket.Shutdown(SocketShutdown.Both);
                        }
                        catch (SocketException)
                        {
                        }
                        // Closing releases the listener; a thread blocked in Accept in
                        // WaitForConnection then throws and returns false.
                        listenerSocket.Close();
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Ends the current session by shutting down both directions of the socket and then closing
        /// it; any exception is swallowed so teardown never throws.
        /// </summary>
        protected override void CloseSession()
        {
            VsLogger.LogDebug(LOGTAG, string.Format("CloseSession()"));

            // Close the socket
            if (socket != null)
            {
                try
                {
                    // Shutdown before Close lets pending data drain and signals end of stream to
                    // the peer, whose reads then see a zero-byte receive.
                    socket.Shutdown(SocketShutdown.Both);
                    socket.Close();
                }
                catch
                {
                }
            }
        }


        // 
        // Create Endpoints
        // 
        public override bool CreateClientEndpoint()
        {
            // The socket transport creates no separate client endpoint; the socket is built later
            // in ConnectToServer, and this override always reports false.
            base.CreateClientEndpoint();

            return false;
        }

        /// <summary>
        /// Creates and binds an IPv4 TCP listener on all local interfaces; listening itself starts
        /// later in WaitForConnection.
        /// </summary>
        public override bool CreateServerEndpoint()
        {
            // Base setup runs first; its result is not checked here.
            base.CreateServerEndpoint();

            // Socket creation and Bind both throw on failure, for example when the port is already
            // in use; any exception ends the call with false and leaves the port unrecorded.
            try
            {
                // Create the endpoint
                IPEndPoint endpoint = new IPEndPoint(IPAddress.Any, requestedTcpPortNumber);

                // Create the listener socket
                listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                // Bind the listner to the port
                listenerSocket.Bind(endpoint);
            }
            catch (Exception e)
            {
                VsLogger.LogError(LOGTAG, "Exception creating/binding to socket e: {0}", e.ToString());
                return false;
            }

            // With a fixed request, such as 5000, the actual port is that same value; with 0 the
            // system chose one, so it is read back from the bound LocalEndPoint.
            actualTcpPortNumber = requestedTcpPortNumber;
            if (requestedTcpPortNumber == 0)
            {
                actualTcpPortNumber = ((IPEndPoint)listenerSocket.LocalEndPoint).Port;
            }

            VsLogger.LogDebug(LOGTAG, string.Format("Listening on port: {0}", actualTcpPortNumber));

            return true;
        }

        /// <summary>
        /// Blocks until one client connects and stores the accepted socket in socket; returns false
        /// if the base check fails or the listener is closed or errors.
        /// </summary>
        public override bool WaitForConnection()
        {
            VsLogger.LogDebug(LOGTAG, "WaitForConnection");

            // The base class decides whether waiting is allowed at all; its refusal ends the call
            // before the listener is touched.
            if (!base.WaitForConnection())
            {
                return false;
            }

            // Clearing socket first means a failed Accept leaves no stale session socket behind;
            // Listen runs on every call, and Accept then blocks this thread.
            try
            {
                // Monitor the listener for connection request
                socket = null;

                // Start listening
                listenerSocket.Listen(0);

                // Create the connection
                socket = listenerSocket.Accept();

                VsLogger.LogDebug(LOGTAG, string.Format("Socket accepted: {0}", socket.LocalEndPoint.ToString()));
                return true;
            }
            catch (ObjectDisposedException e)
            {
                // Expected when CloseListener closed the listener during Accept; logged only at
                // debug level because it is the normal way to stop.
                VsLogger.LogDebug(LOGTAG, string.Format("Socket was closed - e: {0}", e.Message));
                return false;
            }
            catch
            {
                // Any other failure, such as a SocketException from Accept, is treated as no
                // connection.
                return false;
            }
        }

        // NOTE - read/write do not distinguish the difference between local image and message buffers!
        public override bool ReadBytes(byte[] buffer, int offset, int length)
        {
            // Rejects a request longer than the whole buffer; the check compares only length with
            // buffer.Length, and offset is not part of it.
            if (length > buffer.Length)
            {
                VsLogger.LogError(LOGTAG, string.Format("Read request will overflow buffer.  readLength: {0}, buffer.Length: {1}, ", 
                    length, buffer.Length));
                return false;
            }

            // Loops until exactly length bytes have arrived, because one Receive may return fewer
            // bytes than asked for.
            int bytesRead = 0;
            int bytesRemaining = length;

            while (bytesRemaining > 0)
            {
                try
                {
                    // The write position moves forward by what has been read so far; with offset 4
                    // and length 10, a first Receive of 6 leaves 4 remaining, so the next one
                    // writes at 4+10-4 = 10.
                    bytesRead = socket.Receive(buffer, offset + length - bytesRemaining, bytesRemaining, SocketFlags.None);
                }
                catch (Exception e)
                {
                    VsLogger.LogWarning(LOGTAG, string.Format("socket.Receive() Exception caught. Exception: {0}", e.ToString()));
                    return false;
                }

                // A zero-byte receive on a blocking stream socket means the peer closed its side,
                // so the read cannot finish.
                if (bytesRead == 0)
                {
                    VsLogger.LogInformation(LOGTAG, string.Format("Socket closed by remote end (zero byte read).  bytesNeeded: {0}", bytesRemaining));
                    return false;
                }

                // Guard kept in the loop: if Receive reported more than the remaining count, the
                // result is treated as a failure.
                if (bytesRead > bytesRemaining)
                {
                    VsLogger.LogError(LOGTAG, string.Format("Too many bytes received while reading message.  bytesNeeded: {0}  bytesRead: {1}", bytesRemaining, bytesRead));
                    return false;
                }

                bytesRemaining -= bytesRead;
            }

            return true;
        }

        /// <summary>
        /// Sends the bytes in a single blocking Send call; anything other than a full send, or any
        /// exception, is reported as false.
        /// </summary>
        public override bool WriteBytes(byte[] buffer, int offset, int length)
        {
            try
            {
                int numberBytesSent = socket.Send(buffer, offset, length, SocketFlags.None);
                // A count below length is treated as failure rather than retried, so callers see
                // either all bytes sent or false.
                if (numberBytesSent != length)
                {
                    VsLogger.LogWarning(LOGTAG, string.Format("socket.Send() short write. Attempted: {0}  Actual: {1} ", length, numberBytesSent));
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                VsLogger.LogWarning(LOGTAG, string.Format("socket.Send() Exception caught sending message. Exception: {0}", e.ToString()));
                return false;
            }
        }

        /// <summary>
        /// Wraps a single address in a one-element list; errorEvent's arrays must then each have
        /// length 1 or the list overload rejects the call.
        /// </summary>
        public override EErrorCode ConnectToServer(string remoteAddress, int remotePort, SocketConnectErrorInformation errorEvent)
        {
            // Build single element list
            List<string> remoteAddressList = new List<string>() { remoteAddress };

            return ConnectToServer(remoteAddressList, remotePort, errorEvent);
        }


        /// <summary>
        /// The field socket is passed as the out argument, so the connect helper writes straight
        /// into it; it is null while the race runs and holds the winner afterwards.
        /// </summary>
        public override EErrorCode ConnectToServer(List<string> remoteAddressList, int remotePort, SocketConnectErrorInformation errorEvent)
        {
            EErrorCode status = BlockingSimultaneousConnectToRemoteSocket(out socket, remoteAddressList, remotePort, errorEvent);
            if (status == EErrorCode.Success)
            {
                // OnConnectedClient runs only with a real socket, so base-class connection
                // handling never sees a null session.
                if (socket != null)
                {
                    OnConnectedClient();
                }
            }
            return status;
        }

        /// <summary>
        /// Races connections to every address and blocks until one succeeds or all have failed; on
        /// total failure it copies each destination's recorded failure into errorInfo.
        /// </summary>
        private EErrorCode BlockingSimultaneousConnectToRemoteSocket(out Socket socket,
            List<string> remoteAddresses, int remotePort,
            SocketConnectErrorInformation errorInfo)
        {
            // Because this out parameter aliases the caller's field, this line clears the
            // transport's session socket at the start of every attempt.
            socket = null;

            // SANITY CHECK
            if (remoteAddresses.Count == 0)
            {
                VsLogger.LogError(LOGTAG, "Connect called with no IP addresses");
                // An empty list is rejected with this error code before any thread or shared state
                // is created.
                return EErrorCode.ArgumentNullException;
            }

            // SANITY CHECK
            if ((remoteAddresses.Count != errorInfo.remoteAddress.Length)
                || (remoteAddresses.Count != errorInfo.failedOperation.Length)
                || (remoteAddresses.Count != errorInfo.isSocketErrorCodeSet.Length)
                || (remoteAddresses.Count != errorInfo.socketErrorCode.Length))
            {
                VsLogger.LogError(LOGTAG, string.Format("Connect called with remoteAddresses Count: {0} different from errorInfo array counts: {1}, {2}, {3}, {4}",
                    remoteAddresses.Count,
                    errorInfo.remoteAddress.Length,
                    errorInfo.failedOperation.Length,
                    errorInfo.isSocketErrorCodeSet.Length,
                    errorInfo.socketErrorCode.Length));
                // errorInfo's four per-address arrays must match the address count, because the
                // failure report writes one slot per address; a mismatch uses the same error code
                // as an empty list.
                return EErrorCode.ArgumentNullException;
            }

            // Debugging
            foreach (string remoteAddress in remoteAddresses)
            {
                VsLogger.LogDebug(LOGTAG, string.Format("BlockingSimultaneousConnectToRemoteSocket() IP: {0}", remoteAddress.ToString()));
            }


            // Shared structure to share access among all connection attempts
            connectInfo = new RemoteConnectInfo(remoteAddresses.Count, remotePort);

            // Launch connect threads
            for (int destinationIndex = 0; destinationIndex < remoteAddresses.Count && connectInfo.GetLocalSocket() == null; destinationIndex++)
            {
                // Loop slightly 2 seconds waiting for a remote socket to accept our connection.  About 100ms is how long the server should
                // leave it's listener open.  Previous code had the thread launch a second time if a success (local socket) has not quite
                // come back yet.  Causes overall thread count to double briefly, making failures more likely, and also new thread does not 
                // attempt to connect if there isn't something new in the remote address list.
                if (destinationIndex != 0)
                {
                    // Before each address after the first, the caller waits up to 40 x 50 ms = 2
                    // seconds, stopping early if an earlier thread has already connected, so extra
                    // attempts start only while no connection has been made.
                    for (int slowDownCount = 0; slowDownCount < 40; slowDownCount++)
                    {
                        if (connectInfo.GetLocalSocket() != null)
                        {
                            break;
                        }

                        Thread.Sleep(50);
                    }
                }

                // Checked again after the wait, because a connection made during the stagger means
                // this and all later addresses are never tried; their destinations stay null.
                if (connectInfo.GetLocalSocket() == null)
                {
                    // The destination slot is filled before its thread starts, so ConnectThread
                    // always finds its own entry; each thread writes only to its own slot.
                    connectInfo.destinations[destinationIndex] = new RemoteDestination(remoteAddresses[destinationIndex]);

                    // Each attempt runs on its own thread; the destination index is passed as the
                    // thread start argument.
                    Thread connectThread = new Thread(new ParameterizedThreadStart(ConnectThread));

                    connectThread.Start(destinationIndex);
                }
            }

            // Sleep while waiting for a success or all endpoints to fail
            while ((connectInfo.GetLocalSocket() == null) && (connectInfo.GetFailCount() < remoteAddresses.Count))
            {
                // The loop ends on the first success or when every launched thread has counted a
                // failure; this relies on each losing thread incrementing the count exactly once.
                Thread.Sleep(50);
            }

            // No winner means every address failed, so every thread ran and every destination
            // entry is filled, which the copy loop below depends on.
            if (connectInfo.GetLocalSocket() == null)
            {
                VsLogger.LogError(LOGTAG, string.Format("Unable to connect to remote server - addresses: {0}, port: {1}", String.Join(", ", remoteAddresses.ToArray()), remotePort));

                errorInfo.remotePort = remotePort;

                for (int destinationIndex = 0; destinationIndex < connectInfo.destinations.Length; destinationIndex++)
                {
                    errorInfo.remoteAddress[destinationIndex] = remoteAddresses[destinationIndex];
                    errorInfo.failedOperation[destinationIndex] = connectInfo.destinations[destinationIndex].failOperation;
                    errorInfo.isSocketErrorCodeSet[destinationIndex] = connectInfo.destinations[destinationIndex].isSocketErrorCodeSet;
                    errorInfo.socketErrorCode[destinationIndex] = connectInfo.destinations[destinationIndex].socketErrorCode;
                }

                // The extended code tells callers that errorInfo now holds per-address failure
                // details.
                return EErrorCode.ConnectFailedExtended;
            }

            // Reading the winner through the out parameter also sets the transport's socket field,
            // which ConnectToServer then checks.
            socket = connectInfo.GetLocalSocket();
            VsLogger.LogDebug(LOGTAG, string.Format("Connected to remote server:  Local: {0}, Remote: {1} ", 
                socket.LocalEndPoint.ToString(), socket.RemoteEndPoint.ToString()));

            return EErrorCode.Success;
        }

        /// <summary>
        /// Per-address record filled by one connect thread, giving the stage at which it failed and
        /// any socket error code.
        /// </summary>
        private class RemoteDestination
        {
            public string remoteAddress;
            public ESocketConnectOperation failOperation;
            public bool isSocketErrorCodeSet;
            public int socketErrorCode;

            public RemoteDestination(string remoteAddress_)
            {
                remoteAddress = remoteAddress_;
                failOperation = ESocketConnectOperation.None;
                isSocketErrorCodeSet = false;
                socketErrorCode = 0;
            }

            /// <summary>
            /// Records a failure that came with a SocketException code.
            /// </summary>
            public void SetSocketError(ESocketConnectOperation failOperation_, int socketErrorCode_)
            {
                failOperation = failOperation_;
                isSocketErrorCodeSet = true;
                socketErrorCode = socketErrorCode_;
            }

            /// <summary>
            /// Records a failure with no socket error code; it still sets isSocketErrorCodeSet and
            /// stores 0 as the code.
            /// </summary>
            public void SetGeneralError(ESocketConnectOperation failOperation_)
            {
                failOperation = failOperation_;
                isSocketErrorCodeSet = true;
                socketErrorCode = 0;
            }
        }

        /// <summary>
        /// State shared between the caller and all connect threads; the lock guards failCount and
        /// localSocket, while destinations and remotePort are written before threads start or only
        /// by their own thread.
        /// </summary>
        private class RemoteConnectInfo
        {
            private readonly Object accessLock;
            private int failCount;
            private Socket localSocket;

            public RemoteDestination[] destinations;
            public int remotePort;

            /// <summary>
            /// The destination array starts full of nulls; the caller fills each slot just before
            /// starting that slot's thread.
            /// </summary>
            public RemoteConnectInfo(int numberDestinations_, int remotePort_)
            {
                accessLock = new Object();
                failCount = 0;
                localSocket = null;
                destinations = new RemoteDestination[numberDestinations_];
                remotePort = remotePort_;
            }

            public int GetFailCount()
            {
                lock (accessLock)
                {
                    return failCount;
                }
            }

            public void IncrementFailCount()
            {
                lock (accessLock)
                {
                    failCount += 1;
                }
            }

            public Socket GetLocalSocket()
            {
                lock (accessLock)
                {
                    return localSocket;
                }
            }

            /// <summary>
            /// First-wins publish: only the first connected socket is stored and true is returned;
            /// later callers get false and must count themselves as failed.
            /// </summary>
            public bool SetLocalSocket(Socket newLocalSocket)
            {
                lock (accessLock)
                {
                    if (localSocket != null)
                    {
                        // Second socket made connection, reject
                        VsLogger.LogDebug(LOGTAG, string.Format("Socket not first to connect - Socket: {0}", newLocalSocket.LocalEndPoint.ToString()));
                        return false;
                    }

                    VsLogger.LogDebug(LOGTAG, string.Format("Socket was first to connect - Socket: {0}", newLocalSocket.LocalEndPoint.ToString()));

                    localSocket = newLocalSocket;
                }

                return true;
            }
        }

        /// <summary>
        /// Connect worker for one destination: resolves the name, binds a local socket and tries to
        /// connect within a time limit, then either publishes the socket or records why it failed.
        /// </summary>
        private void ConnectThread(object data)
        {
            // Convert parameters
            int index = (int)data;
            // The index was boxed as the thread start argument and selects the slot the caller
            // filled before starting this thread.
            RemoteDestination destination = connectInfo.destinations[index];

            // Tracks the current stage so that an exception caught below can be recorded against
            // the step that threw.
            ESocketConnectOperation operation = 0;

            VsLogger.LogDebug(LOGTAG, string.Format("ConnectThread() Dest: {0}", destination.remoteAddress));

            try
            {
                operation = ESocketConnectOperation.GetHostAddresses;
                // Resolves a host name, or parses a literal address, into one or more addresses;
                // all of them are later passed to one BeginConnect.
                IPAddress[] ipv4Addresses = Dns.GetHostAddresses(destination.remoteAddress);

                if (ipv4Addresses.Length == 0)
                {
                    VsLogger.LogError(LOGTAG, string.Format("Connect() failed - no IP address after DNS - Operation: {0}, Address: {1}",
                        operation,
                        destination.remoteAddress));

                    // Every early exit records the stage and increments the fail count once,
                    // keeping the caller's wait loop able to finish.
                    destination.SetGeneralError(operation);
                    connectInfo.IncrementFailCount();
                    return;
                }

                foreach (IPAddress remoteAddr in ipv4Addresses)
                {
                    VsLogger.LogDebug(LOGTAG, string.Format("Attempting connection to Dest: {0}, IP: {1}", destination.remoteAddress, remoteAddr.ToString()));
                }

                operation = ESocketConnectOperation.CreateEndpoint;
                // Any address with port 0 lets the system choose the local interface and an
                // ephemeral port for the outgoing connection.
                IPEndPoint localAddressPort = new IPEndPoint(IPAddress.Any, 0);
                if (localAddressPort == null)
                {
                    VsLogger.LogError(LOGTAG, string.Format("IPEndPoint() returned null - Operation: {0}, Address: {1}",
                        operation,
                        destination.remoteAddress));

                    destination.SetGeneralError(operation);
                    connectInfo.IncrementFailCount();
                    return;
                }

                operation = ESocketConnectOperation.CreateSocket;
                Socket threadSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                if (threadSocket == null)
                {
                    VsLogger.LogError(LOGTAG, string.Format("Socket() returned null - Operation: {0}, Address: {1}",
                        operation,
                        destination.remoteAddress));

                    destination.SetGeneralError(operation);
                    connectInfo.IncrementFailCount();
                    return;
                }

                operation = ESocketConnectOperation.Bind;
                // Binding before connecting fixes the local endpoint, so the logs below can show
                // which local port this attempt uses.
                threadSocket.Bind(localAddressPort);
                VsLogger.LogDebug(LOGTAG, string.Format("Socket created and bound - Operation: {0}, Address: {1}, Socket: {2}",
                    operation,
                    destination.remoteAddress,
                    threadSocket.LocalEndPoint.ToString()));

                operation = ESocketConnectOperation.BeginConnect;
                foreach (IPAddress remoteAddr in ipv4Addresses)
                {
                    VsLogger.LogDebug(LOGTAG, string.Format("BeginConnect - IP: {0}", remoteAddr.ToString()));
                }
                // BeginConnect is given every resolved address and tries them in turn; the wait
                // handle is signalled when the attempt finishes either way.
                IAsyncResult connectionResult = threadSocket.BeginConnect(ipv4Addresses, connectInfo.remotePort, null, null);
                VsLogger.LogDebug(LOGTAG, string.Format("After BeginConnect - First IP: {0}", ipv4Addresses[0].ToString()));
                // Waits at most 12000 ms (12 seconds) for the connect to finish; the result of the
                // wait is ignored and Connected is checked instead.
                connectionResult.AsyncWaitHandle.WaitOne(12000, true);
                VsLogger.LogDebug(LOGTAG, string.Format("BeginConnect After Wait - First IP: {0}", ipv4Addresses[0].ToString()));

                // A connected socket still has to win the first-wins race in SetLocalSocket before
                // it becomes the session.
                if (threadSocket.Connected == true)
                {
                    VsLogger.LogDebug(LOGTAG, string.Format("Socket connected - Operation: {0}, Address: {1}, Socket: {2}",
                        operation,
                        destination.remoteAddress,
                        threadSocket.LocalEndPoint.ToString()));

                    // Success if we are first to set the socket
                    if (connectInfo.SetLocalSocket(threadSocket) == true)
                    {
                        VsLogger.LogDebug(LOGTAG, string.Format("SetLocalSocket success - First IP: {0}, Socket: {1}", ipv4Addresses[0].ToString(), threadSocket.LocalEndPoint.ToString()));

                        // Caller can do next step
                        return;
                    }

                    // Connected but another thread already won, so this attempt is recorded as a
                    // failure so the caller's failure count still adds up.
                    operation = ESocketConnectOperation.CloseWasConnected;
                    VsLogger.LogDebug(LOGTAG, string.Format("CloseWasConnected - IP: First {0}, Socket: {1}", ipv4Addresses[0].ToString(), threadSocket.LocalEndPoint.ToString()));
                    connectInfo.IncrementFailCount();
                    return;
                }

                operation = ESocketConnectOperation.EndConnect;
                VsLogger.LogDebug(LOGTAG, string.Format("EndConnect - IP: First {0}, Socket: {1}", ipv4Addresses[0].ToString(), threadSocket.LocalEndPoint.ToString()));
                // EndConnect is reached when the socket is not connected after the wait; it blocks
                // until the pending attempt finishes and usually throws, so the SocketException
                // handler below records the failure.
                threadSocket.EndConnect(connectionResult);

                // Reached only if EndConnect returns without throwing while the socket was not
                // connected after the wait; the attempt is still recorded as a general failure.
                VsLogger.LogError(LOGTAG, string.Format("Connect() failed - Operation: {0}, Socket: {1}",
                        operation,
                        threadSocket.LocalEndPoint.ToString()));

                // Fall through
                destination.SetGeneralError(operation);

            }
            catch (SocketException SocketEx)
            {
                // ErrorCode carries the platform socket error number, which is stored so the
                // caller can report it per address.
                VsLogger.LogError(LOGTAG, string.Format("Connect failed with Socket exception - Operation: {0},  ErrorCode: {1}, SocketException: {2}, ",
                    operation, SocketEx.ErrorCode, SocketEx.ToString().Trim(kEndLineChars)));
                
                // The recorded operation is the stage active when the exception was thrown, for
                // example Bind or EndConnect.
                destination.SetSocketError(operation, SocketEx.ErrorCode);
            }
            catch (Exception ex)
            {
                VsLogger.LogError(LOGTAG, string.Format("Connect() failed with exception - Operation: {0}, Exception: {1}",
                    operation,
                    ex.ToString().Trim(kEndLineChars)));

                // Any other exception is recorded without a socket error code.
                destination.SetGeneralError(operation);
            }

            // Shared exit for the fall-through and both exception handlers; only the winning
            // thread and the early returns skip it, so each losing thread counts exactly once.
            connectInfo.IncrementFailCount();
        }
    }
}
