/*
 * Frames messages over a blocking byte stream as a 24-byte big-endian header followed by an
 * optional JSON payload and an optional binary payload, each of which may be AES-encrypted. A
 * derived transport supplies the endpoint, connection, CloseSession, ReadBytes, WriteBytes and
 * WriteFlush; this base runs the threads on top of them. On the server side RestartServer stops
 * any old threads, resets the shared cancellation token and the isDroppingConnection flag, and
 * starts a listen thread that accepts one connection and calls OnConnectedClient.
 * OnConnectedClient starts a read thread that parses frames and hands them to callbackRxMessage,
 * and a write thread that drains the bounded queue filled by WriteMsg. During teardown
 * isDroppingConnection lets every thread exit silently instead of reporting a transport error.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.IO;
using static albeBex.ClientDataTypes;
using albeBex.Messaging;
using albeBex.BaseLibrary;

namespace albeBex.Messaging
{
    /// <summary>
    /// A derived class must implement ConnectToServer and CloseSession. The default ReadBytes and
    /// WriteBytes do no I/O and report success, so a working transport overrides them to move data.
    /// </summary>
    public abstract class TransportBase
    {
        #region Publicly accessible types and members...
        /// <summary>
        /// ListenThread invokes this after OnConnectedClient has already started the read and write
        /// threads.
        /// </summary>
        public delegate void CALLBACK_NEWCONNECTION(Object transportCallbackId);
        public delegate byte[] CALLBACK_MEMORY_REQUEST(Object transportCallbackId, Messages.EMessageType messageType, int bytesRequested, Object objectNeedingMemory, out int memoryTag);
        public delegate void CALLBACK_MEMORY_FREE(Object transportCallbackId, int memoryTag, byte[] memoryAddress);
        /// <summary>
        /// jsonBufferLength and binaryBufferLength give the valid byte counts, and the arrays may
        /// be longer. A section that was absent arrives with length 0 and may come with a null
        /// array.
        /// </summary>
        public delegate void CALLBACK_RXMESSAGE(Object transportCallbackId, Messages.EMessageType messageType, int requestId,
            byte[] jsonBuffer, int jsonBufferLength, byte[] binaryBuffer, int binaryBufferLength);
        /// <summary>
        /// Invoked on read, write, decrypt and size-limit failures, but only when the connection is
        /// not being dropped. Callers here ignore its return value.
        /// </summary>
        public delegate bool CALLBACK_TRANSPORT_ERROR(Object transportCallbackId);

        /// <summary>
        /// Prefix for the names given to VsThreadInstance. With "Base", the read thread is named
        /// "BaseReader".
        /// </summary>
        public string debugName = "Base";

        /// <summary>
        /// Passed back unchanged as the first argument of every callback, so a handler can tell
        /// which transport raised it.
        /// </summary>
        public Object transportCallbackId;

        public CALLBACK_TRANSPORT_ERROR callbackTransportError;
        public CALLBACK_NEWCONNECTION callbackNewConnection;
        public CALLBACK_RXMESSAGE callbackRxMessage;
        public CALLBACK_MEMORY_REQUEST callbackMemoryRequest;
        public CALLBACK_MEMORY_FREE callbackMemoryFree;

        /// <summary>
        /// Set only by the base CreateServerEndpoint and CreateClientEndpoint. The base
        /// WaitForConnection returns true only when this is set.
        /// </summary>
        public bool isServer;

        /// <summary>
        /// Stamped on each request as logId. It is incremented in WriteMsg whenever a request
        /// object is built, even when the queue then refuses it.
        /// </summary>
        public int nextLogId = 0;
        #endregion  // Public Members

        #region Shared Private variables and constants...
        /// <summary>
        /// Tag passed to every VsLogger call in this class.
        /// </summary>
        private const String LOGTAG = "PAPI-Transport"; 

        /// <summary>
        /// Header layout by byte: 0-3 length, 4 flags, 5-7 resend count, 8-11 message type, 12-15
        /// request id, 16-19 JSON length, 20-23 binary length. All multi-byte fields are
        /// big-endian.
        /// </summary>
        protected const int MESSAGE_HEADER_SIZE = 24;
        /// <summary>
        /// Upper bound enforced by GetBufferOfRequiredSize, and only when the transport allocates
        /// its own JSON read buffer.
        /// </summary>
        protected const int JSON_MAX_LENGTH_SANITY_CHECK = 1000000;      // 1 million (1Mb?)
        /// <summary>
        /// The same bound for binary payloads, also checked only on the self-allocating path.
        /// </summary>
        protected const int BINARY_MAX_LENGTH_SANITY_CHECK = 16000000;      // 16 million (16Mb?)
        /// <summary>
        /// Capacity of writeQueue. WriteMsg uses TryAdd, so a full queue makes it return false
        /// instead of blocking the caller.
        /// </summary>
        protected const int MAX_WRITE_REQUESTS_TO_QUEUE = 200;
        /// <summary>
        /// Encrypts outgoing payloads in WriteMsg and decrypts incoming ones in ReadThread. Its key
        /// and IV are set by EnableEncryption.
        /// </summary>
        readonly AesCryptographyService encryptManager  = new  AesCryptographyService();
        /// <summary>
        /// Affects only outgoing messages. Incoming ones are decrypted whenever header flag bit
        /// 0x80 is set, whatever this value is.
        /// </summary>
        private bool isEncryptionEnabled = false;
        /// <summary>
        /// Set to true before any teardown so that failures caused by closing the stream end
        /// threads quietly. It is cleared only in StartServerThread.
        /// </summary>
        private bool isDroppingConnection = false;
        #endregion // Private Variables and Constants

        #region Threads and cancellation...
        /// <summary>
        /// References to the three worker threads. The wait methods clear them, even when a join
        /// times out.
        /// </summary>
        protected Thread listenThread = null;
        protected Thread readThread = null;
        protected Thread writeThread = null;
        /// <summary>
        /// Managed thread ids, which let the wait methods avoid joining the calling thread to
        /// itself. Each thread records its id when it starts.
        /// </summary>
        protected int listenThreadId = 0;
        protected int readThreadId = 0;
        protected int writeThreadId = 0;
        /// <summary>
        /// Cancelling this wakes the write thread's blocking Take. A cancelled source stays
        /// cancelled, so StartServerThread creates a new one before it listens again.
        /// </summary>
        protected CancellationTokenSource cancellationToken = new CancellationTokenSource();
        #endregion // Cancellation Thread

        #region Message Buffers...
        // Read buffers
        readonly byte[] userJsonReadBuffer;
        /// <summary>
        /// Caller-supplied buffers from the constructor, together with the JSON read buffer above.
        /// When one is null, the read thread uses the matching class buffer below.
        /// </summary>
        readonly byte[] userBinaryReadBuffer;
        readonly byte[] userJsonDecryptBuffer;
        readonly byte[] userBinaryDecryptBuffer;

        /// <summary>
        /// Buffers owned by the transport. The read buffers are reused and grown only when a
        /// message is larger than they are, while the decrypt buffers are replaced with new arrays
        /// of the payload's size.
        /// </summary>
        byte[] classJsonReadBuffer;
        byte[] classBinaryReadBuffer;
        byte[] classJsonDecryptBuffer;
        byte[] classBinaryDecryptBuffer;

        /// <summary>
        /// The buffers in use for the message being read. They are reset to the user buffers at the
        /// start of each message section.
        /// </summary>
        byte[] curJsonReadBuffer;
        byte[] curBinaryReadBuffer;
        byte[] curJsonDecryptBuffer;
        byte[] curBinaryDecryptBuffer;

        // Header buffer 
        protected byte[] headerBuffer = new byte[MESSAGE_HEADER_SIZE];

        // Queue for writing to endpoint (send to server or responses to client requests)
        protected BlockingCollection<WriteRequests> writeQueue = new BlockingCollection<WriteRequests>(MAX_WRITE_REQUESTS_TO_QUEUE);

        #endregion // Byte buffers

        /// <summary>
        /// Only stores its arguments; no threads are started and no I/O is done until an endpoint
        /// is created and connected. A null buffer argument selects self-allocation, as the inline
        /// notes say.
        /// </summary>
        public TransportBase(Object transportCallbackId_,
            byte[] jsonReadBuffer_,                         // if null, we will use the required size for reading (up to JSON_MAX_LENGTH_SANITY_CHECK) and allocate our own buffers
            byte[] binaryReadBuffer_,                       // if null, we will use the required size for reading (up to BINARY_MAX_LENGTH_SANITY_CHECK) and allocate our own buffers
            byte[] jsonDecryptBuffer_,                      // if null, we will allocate a buffer of the required size and always decrypt to a separate buffer.
            byte[] binaryDecryptBuffer_,                    // if null, we will allocate a buffer of the required size and always decrypt to a separate buffer.
            CALLBACK_TRANSPORT_ERROR callbackTransportError_,
            CALLBACK_NEWCONNECTION callbackNewConnection_,
            CALLBACK_RXMESSAGE callbackRxMessage_,
            CALLBACK_MEMORY_REQUEST callbackMemoryRequest_,
            CALLBACK_MEMORY_FREE callbackMemoryFree_)
        {
            userJsonReadBuffer = jsonReadBuffer_;            
            userJsonDecryptBuffer = jsonDecryptBuffer_;

            userBinaryReadBuffer = binaryReadBuffer_;
            userBinaryDecryptBuffer = binaryDecryptBuffer_;

            this.transportCallbackId = transportCallbackId_;

            this.callbackTransportError = callbackTransportError_;
            this.callbackNewConnection = callbackNewConnection_;
            this.callbackRxMessage = callbackRxMessage_;
            this.callbackMemoryRequest = callbackMemoryRequest_;
            this.callbackMemoryFree = callbackMemoryFree_;
        }

        #region Public Methods that can be overriden...
        /// <summary>
        /// The base version only marks the role. TransportPipes overrides this to create the server
        /// stream and does not call this version.
        /// </summary>
        public virtual bool CreateServerEndpoint()
        {
            this.isServer = true;
            return true;
        }

        /// <summary>
        /// Same as CreateServerEndpoint, but for the client role.
        /// </summary>
        public virtual bool CreateClientEndpoint()
        {
            this.isServer = false;
            return true;
        }

        /// <summary>
        /// Implementations return an EErrorCode. On success TransportPipes calls OnConnectedClient
        /// itself, which starts the read and write threads.
        /// </summary>
        public abstract ClientDataTypes.EErrorCode ConnectToServer(string remoteAddress, int remotePort, SocketConnectErrorInformation errorEvent);
        public abstract ClientDataTypes.EErrorCode ConnectToServer(List<String> remoteAddressList, int remotePort, SocketConnectErrorInformation errorEvent);

        /// <summary>
        /// Must make a blocked ReadBytes return false or throw. DropConnection and
        /// SignalAllThreadsToStop rely on this to stop the read thread.
        /// </summary>
        protected abstract void CloseSession();

        /// <summary>
        /// Draining the queue first keeps messages queued for a previous peer from being sent to
        /// the next one. The Count check makes each Take return immediately instead of blocking.
        /// </summary>
        public virtual bool WaitForConnection()
        {
            // Clear out any data in the write queue that may have accumulated while we were waiting to accept a new connection.
            while (writeQueue.Count > 0)
            {
                writeQueue.Take();
            }

            // The base version does not wait at all. A server transport overrides this with a call
            // that blocks until a peer connects.
            if (isServer == true)
            {
                return true;
            }

            // This should be overridden in a derived class if this library is being used as the Server component.
            // Since this is called from the server's Listen() routine, this function should block until it accepts a new connection,
            // then return True if a connection is made, or False if there is an error (or the connection is closed).
            // If it returns True, that will cause the albeBex.Messaging library to call the OnConnectedClient from the Listen thread,
            // and use the new connection automatically.
            VsLogger.LogError(LOGTAG, "WaitForConnection is only for server sockets");
            return false;
        }

        /// <summary>
        /// Default does nothing. Shutdown and SignalAllThreadsToStop call it to wake a listen
        /// thread blocked waiting for a connection.
        /// </summary>
        public virtual void CloseListener()
        {
        }

        // Blocking read of expected length...
        public virtual bool ReadBytes(byte[] buffer, int offset, int length)
        {
            // This should be overridden in a derived class...
            return true;
        }

        // Blocking write of length...
        public virtual bool WriteBytes(byte[] buffer, int offset, int length)
        {
            // Should be overridden in a derived class...
            return true;
        }

        /// <summary>
        /// The write thread calls this once after each complete message: header, JSON and binary.
        /// </summary>
        public virtual void WriteFlush()
        {

        }

        /// <summary>
        /// CloseListener runs first so a blocked accept can wake. DropConnection then stops the
        /// read and write threads, and the final signal-and-wait also joins the listen thread. Each
        /// join is limited to one second.
        /// </summary>
        public virtual void Shutdown()
        {
            this.CloseListener();
            this.DropConnection();
            this.SignalAllThreadsToStop();
            this.WaitForAllThreadsToStop();
        }

        /// <summary>
        /// The flag is set before the session is closed, so the read failure that the close causes
        /// ends the read thread without an error callback. Cancelling the token then wakes the
        /// write thread, and each of the two joins waits at most one second.
        /// </summary>
        public virtual void DropConnection()
        {
            // Cancel all the threads so they stop working on this connection...
            this.isDroppingConnection = true;
            this.CloseSession();
            this.cancellationToken.Cancel();

            this.WaitForReadThreadToStop();
            this.WaitForWriteThreadToStop();
        }

        /// <summary>
        /// Reached from ListenThread on the server side and from TransportPipes.ConnectToServer on
        /// the client side.
        /// </summary>
        public virtual void OnConnectedClient()
        {
            this.StartReadingAndWriting();
        }


        /// <summary>
        /// Runs the restart on a new thread, so the caller is not blocked by the joins in
        /// StartServerThread, which can take up to three seconds.
        /// </summary>
        public virtual void RestartServer()
        {
            Thread t = new Thread(new ThreadStart(this.StartServerThread));
            t.Start();
        }


        /// <summary>
        /// If Initialize fails, encryption stays off, and WriteMsg then sends plaintext even when a
        /// caller asks for encryption. A failure is logged, not thrown.
        /// </summary>
        public void EnableEncryption(byte[] encryptionKey, byte[] encryptionIv)
        {
            if (encryptManager.Initialize(encryptionKey, encryptionIv))
            {
                VsLogger.LogInformation(LOGTAG, "Encryption enabled");
                this.isEncryptionEnabled = true;
            }
            else
            {
                this.isEncryptionEnabled = false;
                VsLogger.LogError(LOGTAG, "Error enabling encryption");
            }
        }
        #endregion // Virtual Methods

        #region Most transports should use the following methods without override...
        /// <summary>
        /// The old threads are stopped and joined before the flag is cleared, so they still see
        /// isDroppingConnection as true while they exit. The new token replaces one that may
        /// already be cancelled.
        /// </summary>
        void StartServerThread()
        {
            using (new VsThreadInstance($"{this.debugName}StartServer", "Handles starting the server"))
            {
                this.SignalAllThreadsToStop();
                this.WaitForAllThreadsToStop();

                this.cancellationToken = new CancellationTokenSource();
                this.isDroppingConnection = false;
                Listen();
            }
        }

        private void WaitForListenThreadToStop()
        {
            // If the join times out, the thread may still be running when its reference is cleared
            // below.
            if (this.listenThread != null && this.listenThread.IsAlive)
            {
                // Joining the current thread would deadlock. Under Mono the pipe servers of one name
                // share a socket that stays open while another instance listens, so closing this
                // one may not wake its listener: wait a second, as for the other threads.
                if (Thread.CurrentThread.ManagedThreadId != this.listenThreadId)
                {
                    // Returns after at most 1000 ms, whether or not the thread has ended.
                    this.listenThread.Join(1000);
                }
                else
                {
                    VsLogger.LogError(LOGTAG, "Called WaitForListenThreadToStop() from ListenThread");
                }
            }
            this.listenThread = null;
        }

        private void WaitForReadThreadToStop()
        {
            // Wait for the read thread to stop...
            if (this.readThread != null && this.readThread.IsAlive
                && Thread.CurrentThread.ManagedThreadId != this.readThreadId)        // Don't want to call Join from the thread we are trying to join!
            {
                // Returns after at most one second, even if the thread is still alive.
                this.readThread.Join(1000);      // This could block if the system is waiting to do something...
            }
            // Cleared even when the join timed out or was skipped.
            this.readThread = null;
        }

        private void WaitForWriteThreadToStop()
        {
            // Wait for the write thread to stop...
            if (this.writeThread != null && this.writeThread.IsAlive
                && Thread.CurrentThread.ManagedThreadId != this.writeThreadId)        // Don't want to call Join from the thread we are trying to join!
            {
                this.writeThread.Join(1000);     // This could block if the system is waiting to do something...
            }
            // Cleared even when the join timed out or was skipped.
            this.writeThread = null;
        }

        /// <summary>
        /// Sets the dropping flag before anything else, so every failure the signals below cause is
        /// treated as expected. Each signal is sent only if its thread is alive.
        /// </summary>
        private void SignalAllThreadsToStop()
        {
            this.isDroppingConnection = true;        // Set this so we don't generate read/write errors/unexpected exceptions while dropping connection.

            // Make sure all the threads are gently told to stop and exit (or stop waiting)...
            if (this.listenThread != null && listenThread.IsAlive)
            {
                // Try to make our listen (accept) thread gracefully exit...
                this.CloseListener();
            }
            // Closing the stream makes a blocked ReadBytes fail or throw, which ends the read
            // loop.
            if (this.readThread != null && readThread.IsAlive)
            {
                // close the read socket...
                this.CloseSession();
            }
            // Cancelling wakes a Take that is waiting on an empty queue with
            // OperationCanceledException.
            if (this.writeThread != null && writeThread.IsAlive)
            {
                // Try to make our write thread gracefully exit...
                this.cancellationToken.Cancel();
            }
        }

        /// <summary>
        /// Only joins; call SignalAllThreadsToStop first, or each join will wait its full second.
        /// </summary>
        private void WaitForAllThreadsToStop()
        {         
            this.WaitForListenThreadToStop();
            this.WaitForReadThreadToStop();
            this.WaitForWriteThreadToStop();
        }

        // Start to listen for a connection...
        private void Listen()
        {

            // Returns at once; the accept runs on the new thread.
            this.listenThread = new Thread(this.ListenThread);
            this.listenThread.Start(null);

        }

        /// <summary>
        /// Accepts a single connection and then ends; another connection needs RestartServer. The
        /// thread id is recorded first so that teardown started from this thread does not join it.
        /// </summary>
        private void ListenThread(Object data)
        {
            this.listenThreadId = Thread.CurrentThread.ManagedThreadId;
            using (new VsThreadInstance($"{this.debugName}Listener", "Handles listening for connections"))
            {
                VsLogger.LogDebug(LOGTAG, "Server listening");

                // Blocks until a peer connects. On false the thread ends quietly, without an error
                // callback.
                if (this.WaitForConnection())
                {
                    VsLogger.LogDebug(LOGTAG, "Server connected");

                    // Handle new connection...
                    this.OnConnectedClient();

                    // The read thread is already running when this is called, so a message
                    // callback can come before this one.
                    if (this.callbackNewConnection != null)
                        this.callbackNewConnection(this.transportCallbackId);
                }
                // Cleared so that later waits do not treat another thread that reuses the id as
                // the listen thread.
                this.listenThreadId = 0;
            }
        }

       
        // Start to read/write messages...
        private void StartReadingAndWriting()
        {
            // Both threads share the one connection stream; reading and writing run independently.
            VsLogger.LogDebug(LOGTAG, $"StartReadWriteThreads()");

            this.readThread = new Thread(this.ReadThread);
            // The read thread starts before the write thread; each records its own id as soon as
            // it runs.
            this.readThread.Start(null);

            this.writeThread = new Thread(this.WriteThread);
            this.writeThread.Start(null);
        }

        /// <summary>
        /// Reads one whole frame per loop pass and delivers it synchronously through
        /// callbackRxMessage. Any failure ends the thread; it is never restarted from here.
        /// </summary>
        private void ReadThread(Object data)
        {
            // Filled through ref by Decrypt with the plaintext length of the JSON and binary
            // sections.
            long resultLength = 0;
            long resultLength2 = 0;

            this.readThreadId = Thread.CurrentThread.ManagedThreadId;
            using (new VsThreadInstance($"{this.debugName}Reader", "Handles reading data"))
            {
                VsLogger.LogDebug(LOGTAG, $"Transport - readThreadId: {this.readThreadId}");

                try
                {
                    while (true)
                    {
                        // Read Message header...
                        if (this.ReadBytes(this.headerBuffer, 0, TransportBase.MESSAGE_HEADER_SIZE) == false)
                        {
                            // A failure during teardown is expected, so the thread returns without
                            // reporting it.
                            if (this.isDroppingConnection == true)
                            {
                                return;
                            }
                            VsLogger.LogError(LOGTAG, $"Read error (message header)");
                            // Reports the failure, then the thread ends; nothing here retries the
                            // read.
                            this.callbackTransportError(this.transportCallbackId);
                            return;
                        }

                        // Byte 0 is the top byte. Example: bytes 00 00 01 10 give 0x110 = 272.
                        int headerLength = (headerBuffer[ 0] << 24) | (headerBuffer[ 1] << 16) | (headerBuffer[ 2] << 8) | (headerBuffer[ 3]);
                        // Bit 0x80 marks encrypted payloads and bit 0x40 asks for debug logging;
                        // the other bits of this byte are ignored.
                        bool isEncrypted = (this.headerBuffer[4] & 0x80) != 0;
                        bool fLogMessage = (this.headerBuffer[4] & 0x40) != 0;
                        // Three bytes, so the value is 0 to 16,777,215. It is decoded but not used
                        // further here.
                        int resendCount = (this.headerBuffer[ 5] << 16) | (this.headerBuffer[ 6] << 8) | (this.headerBuffer[ 7]);
                        Messages.EMessageType messageType = (Messages.EMessageType)((this.headerBuffer[ 8] << 24) | (this.headerBuffer[ 9] << 16) | (this.headerBuffer[10] << 8) | (this.headerBuffer[11]));
                        // Echoed unchanged to callbackRxMessage so the receiver can match replies
                        // to requests.
                        int requestId = (this.headerBuffer[12] << 24) | (this.headerBuffer[13] << 16) | (this.headerBuffer[14] << 8) | (this.headerBuffer[15]);
                        // On-wire length, which is the ciphertext length for encrypted messages.
                        // For example, bytes 00 00 00 2A give 42. A value with the top bit set
                        // becomes negative and, like zero, skips its section.
                        int jsonLength = (this.headerBuffer[16] << 24) | (this.headerBuffer[17] << 16) | (this.headerBuffer[18] << 8) | (this.headerBuffer[19]);
                        int binaryLength = (this.headerBuffer[20] << 24) | (this.headerBuffer[21] << 16) | (this.headerBuffer[22] << 8) | (this.headerBuffer[23]);

                        if (fLogMessage == true)
                        {
                            VsLogger.LogDebug(LOGTAG, $"message read from remote - messageType: {messageType}, jsonLength: {jsonLength}");
                        }

                        // Read JSON...
                        this.curJsonReadBuffer = this.userJsonReadBuffer;
                        // Reset for every message, so a choice made for the previous message does
                        // not carry over.
                        this.curJsonDecryptBuffer = this.userJsonDecryptBuffer;
                        // When the length is zero, the JSON buffers stay as the user's, possibly
                        // null, and the callback gets length 0.
                        if (jsonLength > 0)
                        {
                            // Check if we need to allocate a new buffer or allocate a new buffer...
                            if (this.curJsonReadBuffer == null)
                            {
                                // Grows classJsonReadBuffer only if it is too small; a length
                                // above the JSON limit makes this return false.
                                if (this.GetBufferOfRequiredSize(messageType, ref this.classJsonReadBuffer, jsonLength, TransportBase.JSON_MAX_LENGTH_SANITY_CHECK) == false)
                                {
                                    if (this.isDroppingConnection == true)
                                    {
                                        return;
                                    }
                                    // Incoming data length was not sane (already logged)...
                                    this.callbackTransportError(this.transportCallbackId);
                                    return;
                                }

                                // A fresh decrypt array of the on-wire size is created for each
                                // JSON section on the self-allocating path.
                                this.classJsonDecryptBuffer = new byte[jsonLength];

                                this.curJsonReadBuffer = this.classJsonReadBuffer;
                                this.curJsonDecryptBuffer = this.classJsonDecryptBuffer;
                            }

                            // Reads exactly jsonLength bytes into the start of the buffer, which
                            // may be longer from an earlier, larger message.
                            if (ReadBytes(this.curJsonReadBuffer, 0, jsonLength) == false)
                            {
                                if (this.isDroppingConnection == true)
                                {
                                    return;
                                }
                                VsLogger.LogError(LOGTAG, $"Short read (Json)");
                                this.callbackTransportError(this.transportCallbackId);
                                return;
                            }

                            if (isEncrypted == true)
                            {
                                try
                                {
                                    // This case happens only when the user supplied a read buffer
                                    // but no decrypt buffer.
                                    if (this.curJsonDecryptBuffer == null)
                                    {
                                        this.classJsonDecryptBuffer = new byte[jsonLength];
                                        this.curJsonDecryptBuffer = this.classJsonDecryptBuffer;
                                    }
                                    // The decrypt buffer's full length is passed as its capacity,
                                    // and the plaintext size comes back in resultLength.
                                    this.encryptManager.Decrypt(this.curJsonReadBuffer, jsonLength, 
                                            this.curJsonDecryptBuffer, this.curJsonDecryptBuffer.Length, ref resultLength);
                                    // The callback gets the plaintext length. For example, a
                                    // 48-byte ciphertext that Decrypt reports as 40 bytes is
                                    // delivered as 40.
                                    jsonLength = (int)resultLength;
                                }
                                catch (System.Security.Cryptography.CryptographicException)
                                {                                    
                                    // A cryptographic failure gets its own log line that points at
                                    // the key, as opposed to the general exception below.
                                    if (this.isDroppingConnection == true)
                                    {
                                        return;
                                    }
                                    VsLogger.LogError(LOGTAG, $"Unable to decrypt JSON message (probably wrong credentials/key).  messageLength: {headerLength} messageType: {messageType}");
                                    this.callbackTransportError(this.transportCallbackId);
                                    return;
                                }
                                catch (System.Exception ex)
                                {
                                    if (this.isDroppingConnection == true)
                                    {
                                        return;
                                    }
                                    VsLogger.LogError(LOGTAG, $"Unable to decrypt JSON message.  messageLength: {headerLength} messageType: {messageType}, exception: {ex}");
                                    this.callbackTransportError(this.transportCallbackId);
                                    return;
                                }
                            }
                            else
                            {
                                // Unencrypted data is delivered straight from the read buffer,
                                // without a copy.
                                this.curJsonDecryptBuffer = this.curJsonReadBuffer;
                            }

                        }

                        // Read Binary...
                        this.curBinaryReadBuffer = this.userBinaryReadBuffer;
                        // Same as the JSON section: the binary buffers start from the user's
                        // buffers each message.
                        this.curBinaryDecryptBuffer = this.userBinaryDecryptBuffer;
                        if (binaryLength > 0)
                        {

                            // Check if we need to allocate a new buffer or allocate a new buffer...
                            if (this.curBinaryReadBuffer == null)
                            {
                                // Same growth and limit rule as for JSON, using the binary limit.
                                if (this.GetBufferOfRequiredSize(messageType, ref this.classBinaryReadBuffer, binaryLength, TransportBase.BINARY_MAX_LENGTH_SANITY_CHECK) == false)
                                {
                                    if (this.isDroppingConnection == true)
                                    {
                                        return;
                                    }
                                    // Incoming data length was not sane (already logged)...
                                    this.callbackTransportError(this.transportCallbackId);
                                    return;
                                }

                                // A fresh binary decrypt array is made per message on this path.
                                this.classBinaryDecryptBuffer = new byte[binaryLength];

                                this.curBinaryReadBuffer = this.classBinaryReadBuffer;
                                this.curBinaryDecryptBuffer = this.classBinaryDecryptBuffer;
                            }

                            // Reads exactly binaryLength bytes into the start of the buffer.
                            if (ReadBytes(this.curBinaryReadBuffer, 0, binaryLength) == false)
                            {
                                if (this.isDroppingConnection == true)
                                {
                                    return;
                                }
                                VsLogger.LogError(LOGTAG, $"Short read (binary)");
                                this.callbackTransportError(this.transportCallbackId);
                                return;
                            }

                            if (isEncrypted == true)
                            {
                                try
                                {
                                    if (this.curBinaryDecryptBuffer == null)
                                    {
                                        this.classBinaryDecryptBuffer = new byte[binaryLength];
                                        this.curBinaryDecryptBuffer = this.classBinaryDecryptBuffer;
                                    }
                                    // resultLength2 receives the binary plaintext length.
                                    this.encryptManager.Decrypt(this.curBinaryReadBuffer, binaryLength,
                                        this.curBinaryDecryptBuffer, this.curBinaryDecryptBuffer.Length, ref resultLength2);
                                    // The callback gets the plaintext binary length, not the
                                    // on-wire length.
                                    binaryLength = (int)resultLength2;
                                }
                                catch (System.Exception ex)
                                {
                                    if (this.isDroppingConnection == true)
                                    {
                                        return;
                                    }
                                    VsLogger.LogError(LOGTAG, $"Unable to decrypt binary message.  messageLength: {headerLength} messageType: {messageType}, exception: {ex}");
                                    this.callbackTransportError(this.transportCallbackId);
                                    return;
                                }
                            }
                            else
                            {
                                // Unencrypted binary data is delivered straight from the read
                                // buffer.
                                this.curBinaryDecryptBuffer = this.curBinaryReadBuffer;
                            }
                        }


                        // Runs on the read thread, so the next frame is not read until it returns.
                        // The read buffers are reused for later messages, so a handler must copy
                        // any data it keeps.
                        this.callbackRxMessage(this.transportCallbackId, messageType, requestId,
                                    curJsonDecryptBuffer, jsonLength, curBinaryDecryptBuffer, binaryLength);
                    }
                }
                catch (System.IO.IOException ex)
                {
                    // TransportPipes.ReadBytes throws IOException when it detects a disconnect, so
                    // a broken pipe ends up here.
                    if (this.isDroppingConnection == true)
                    {
                        return;
                    }
                    // Logged as a warning instead of an error.
                    VsLogger.LogWarning(LOGTAG, $"Connection was broken e: {ex.Message}");
                    this.callbackTransportError(this.transportCallbackId);
                    return;
                }
                catch (System.Exception ex)
                {
                    if (this.isDroppingConnection == true)
                    {
                        return;
                    }
                    VsLogger.LogWarning(LOGTAG, $"Exception caught - thread ending e: {ex.Message}");
                    this.callbackTransportError(this.transportCallbackId);
                    return;
                }
            }
        }

        /// <summary>
        /// Grows currentBuffer only when it is too small, and checks the limit only then. For
        /// example, with a 1000-byte buffer, a need of 500 keeps it, 2000 replaces it with a new
        /// 2000-byte array, and 2,000,000 against the JSON limit logs and returns false.
        /// </summary>
        private bool GetBufferOfRequiredSize(Messages.EMessageType messageType, ref byte[] currentBuffer, int sizeNeeded, int maxSizeSanityCheck)
        {
            int curLength = 0;
            // A null buffer counts as length 0, so any positive size forces an allocation.
            if (currentBuffer != null)
                curLength = currentBuffer.Length;

            // This function assumes that the passed in data length is > 0
            if (sizeNeeded > curLength)
            {
                // Ask for more memory...
                if (sizeNeeded > maxSizeSanityCheck)
                {
                    // Someone is getting out a lot of unexpected data - just throw an error and exit...
                    VsLogger.LogError(LOGTAG, $"Incoming message data length not sane.  messageType: {messageType}, sizeNeeded: {sizeNeeded}");
                    this.callbackTransportError(this.transportCallbackId);
                    return false;
                }

                // The old contents are not copied, since callers fill the buffer from offset 0.
                currentBuffer = new byte[sizeNeeded];
            }
            return true;
        }

        // Run in its own thread handling the writing to the socket...
        private void WriteThread(Object data)
        {
            // Builds and writes one frame for each queued request until cancelled or until an
            // error occurs.
            this.writeThreadId = Thread.CurrentThread.ManagedThreadId;

            using (new VsThreadInstance($"{this.debugName}Writer", "Handles writing data"))
            {
                VsLogger.LogDebug(LOGTAG, $"TransportBase - writeThreadId: {this.writeThreadId}");

                int header_length;
                int resendCount;
                Messages.EMessageType messageType;
                int requestId;
                bool isEncrypted;
                byte[] jsonData;
                int jsonDataLength;
                byte[] binaryData;
                int binaryDataLength;
                bool fLogMessage;

                // A local header array, kept apart from the field that the read thread decodes
                // into, so the two threads never share it.
                byte[] headerBuffer = new byte[MESSAGE_HEADER_SIZE];

                // Starts at 0 for each write thread and increases after every message written, so
                // it numbers the messages sent on this connection.
                resendCount = 0;

                try
                {
                    while (true)
                    {
                        // Pick up the next message off the queue - this will block when there's nothing to write!
                        WriteRequests writeRequest = this.writeQueue.Take(this.cancellationToken.Token);

                        // Extract the request bits so we can use them in the header (lengths need to not take the padding bytes into account)...
                        fLogMessage = writeRequest.fLogMessage;
                        // The flag comes from the request and is also written into header bit
                        // 0x40, so the receiver can log the same message.
                        if (fLogMessage == true)
                        {
                            VsLogger.LogDebug(LOGTAG, $"Item read from write queue - logId: {writeRequest.logId}, messageType:{writeRequest.messageType}, requestId: {writeRequest.requestId}");
                        }
                        messageType = writeRequest.messageType;
                        requestId = writeRequest.requestId;
                        isEncrypted = writeRequest.isEncrypted;
                        jsonData = writeRequest.jsonData;
                        // A null payload is sent as length 0, whatever length the request holds.
                        jsonDataLength = writeRequest.jsonData != null ? writeRequest.jsonDataLength : 0;
                        binaryData = writeRequest.binaryData;
                        binaryDataLength = writeRequest.binaryData != null ? writeRequest.binaryDataLength : 0;

                        // The remote machine will read headerLength = messageLength - 4 bytes before grabbing the header (so we can read the entire header)
                        header_length = MESSAGE_HEADER_SIZE + jsonDataLength + binaryDataLength - 4;
                        int messageTypeLocal = (int)messageType;
                        int requestIdLocal = requestId;

                        // Construct the 24 byte header...
                        headerBuffer[0] = (byte)((header_length & 0xff000000u) >> 24);
                        headerBuffer[1] = (byte)((header_length & 0xff0000u) >> 16);
                        headerBuffer[2] = (byte)((header_length & 0xff00u) >> 8);
                        headerBuffer[3] = (byte)((header_length & 0xff));

                        // For example, encrypted and logged gives 0xC0, and neither gives 0x00.
                        headerBuffer[4] =  (byte)(((isEncrypted == true) ? 0x80 : 0x00) | ((fLogMessage == true) ? 0x40 : 0x00));     // high bit indicates that the message is encrypted, next bit that it should be logged

                        // Only the low 24 bits are sent, so a count of 16,777,216 is sent as 0.
                        headerBuffer[5] = (byte)((resendCount & 0xff0000u) >> 16);
                        headerBuffer[6] = (byte)((resendCount & 0xff00u) >> 8);
                        headerBuffer[7] = (byte)((resendCount & 0xff));

                        // The enum is sent as its 32-bit integer value, and the reader casts it
                        // straight back.
                        headerBuffer[8] = (byte)((messageTypeLocal & 0xff000000u) >> 24);
                        headerBuffer[9] = (byte)((messageTypeLocal & 0xff0000u) >> 16);
                        headerBuffer[10] = (byte)((messageTypeLocal & 0xff00u) >> 8);
                        headerBuffer[11] = (byte)((messageTypeLocal & 0xffu));

                        headerBuffer[12] = (byte)((requestIdLocal & 0xff000000u) >> 24);
                        headerBuffer[13] = (byte)((requestIdLocal & 0xff0000u) >> 16);
                        headerBuffer[14] = (byte)((requestIdLocal & 0xff00u) >> 8);
                        headerBuffer[15] = (byte)((requestIdLocal & 0xffu));

                        headerBuffer[16] = (byte)((writeRequest.jsonDataLength & 0xff000000u) >> 24);
                        headerBuffer[17] = (byte)((writeRequest.jsonDataLength & 0xff0000u) >> 16);
                        headerBuffer[18] = (byte)((writeRequest.jsonDataLength & 0xff00u) >> 8);
                        headerBuffer[19] = (byte)((writeRequest.jsonDataLength & 0xffu));

                        headerBuffer[20] = (byte)((binaryDataLength & 0xff000000u) >> 24);
                        headerBuffer[21] = (byte)((binaryDataLength & 0xff0000u) >> 16);
                        headerBuffer[22] = (byte)((binaryDataLength & 0xff00u) >> 8);
                        headerBuffer[23] = (byte)((binaryDataLength & 0xffu));

                        // Write Message header...
                        if (this.WriteBytes(headerBuffer, 0, TransportBase.MESSAGE_HEADER_SIZE) == false)
                        {
                            // A failure during teardown is expected and ends the thread silently.
                            if (this.isDroppingConnection == true)
                            {
                                return;
                            }
                            // The error is reported; the message's remaining sections are not
                            // sent.
                            this.callbackTransportError(this.transportCallbackId);
                            return;
                        }


                        // An empty JSON section writes nothing and leaves the header's zero length
                        // to tell the reader.
                        if (jsonDataLength > 0)
                        {
                            // Write JSON...
                            if (this.WriteBytes(jsonData, 0, jsonDataLength) == false)
                            {
                                if (this.isDroppingConnection == true)
                                {
                                    return;
                                }
                                this.callbackTransportError(this.transportCallbackId);
                                return;
                            }
                        }

                        // An empty binary section is skipped the same way.
                        if (binaryDataLength > 0)
                        {
                            // Write Binary data...
                            if (this.WriteBytes(binaryData, 0, binaryDataLength) == false)
                            {
                                if (this.isDroppingConnection == true)
                                {
                                    return;
                                }
                                this.callbackTransportError(this.transportCallbackId);
                                return;
                            }
                        }

                        // Flush it (no-op for some protocols)
                        this.WriteFlush();


                        // Incremented only after a message has been fully written and flushed.
                        resendCount++;

                    }
                }
                catch (System.InvalidOperationException)
                {
                    // This is ok...  This stream may be inactive...
                    return;
                }
                catch (System.OperationCanceledException)
                {
                    // This is ok...  Just means the cancellation token triggered...
                    return;
                }
                catch (System.Exception ex)
                {
                    // Other exceptions, such as those thrown by WriteBytes, are reported unless
                    // the connection is being dropped.
                    if (this.isDroppingConnection == true)
                    {
                        return;
                    }
                    VsLogger.LogError(LOGTAG, $"WriteThread - Exception caught: {ex.ToString()}");
                    this.callbackTransportError(this.transportCallbackId);
                    return;
                }
            }

        }

        /// <summary>
        /// Queues a message for the write thread and returns without waiting. It returns false when
        /// the queue is full or an exception occurs. JSON is sent as UTF-8.
        /// </summary>
        public bool WriteMsg(Messages.EMessageType messageType, int requestId, bool encryptMessage,
            string jsonString, byte[] binaryData, int binaryDataLength,
            bool fLogMessage, string logString)
        {
            // Logs nextLogId before it is incremented below, so this line and the write thread's
            // line share the same logId.
            if (fLogMessage == true)
            {
                VsLogger.LogDebug(LOGTAG, $"Adding to write queue - logId: {this.nextLogId}, messageType:{messageType}, requestId: {requestId}, {logString}");
            }
            try
            {
                // An empty string is treated like null: no JSON section is sent.
                byte[] jsonData = jsonString != null && jsonString.Length > 0 ? Encoding.UTF8.GetBytes(jsonString) : null;

                // Plaintext is queued when encryption was not asked for or is not enabled. The
                // header flag is then clear, so the receiver does not decrypt.
                if ((encryptMessage == false) || (this.isEncryptionEnabled == false))
                {
                    // Returns TryAdd's result, which is false when 200 requests are already
                    // waiting.
                    return this.writeQueue.TryAdd(new WriteRequests(fLogMessage, this.nextLogId++, messageType, requestId, false, jsonData, jsonData != null ? jsonData.Length : 0, binaryData, binaryDataLength));
                }
                else
                {
                    byte[] encryptedJsonData = null;
                    int encryptedJsonDataLength = 0;

                    // Only a non-empty JSON string is encrypted; otherwise the section stays null
                    // with length 0.
                    if (jsonString != null && jsonString.Length > 0)
                    {
                        try
                        {
                            // Encrypt returns a new array, and its length is what goes into the
                            // header.
                            encryptedJsonData = encryptManager.Encrypt(jsonData, jsonData.Length);
                            encryptedJsonDataLength = encryptedJsonData.Length;
                        }
                        catch
                        {
                            // The JSON section is dropped, but the message is still queued, with
                            // the encrypted flag and a JSON length of 0.
                            VsLogger.LogError(LOGTAG, $"Unable to encrypt json data");
                            encryptedJsonData = null;
                            encryptedJsonDataLength = 0;
                        }
                    }

                    byte[] encryptedBinaryData = null;
                    int encryptedBinaryDataLength = 0;

                    if (binaryData != null && binaryDataLength > 0)
                    {
                        try
                        {
                            // Only the first binaryDataLength bytes of the caller's array are
                            // encrypted.
                            encryptedBinaryData = encryptManager.Encrypt(binaryData, binaryDataLength);
                            encryptedBinaryDataLength = encryptedBinaryData.Length;
                        }
                        catch
                        {
                            // The binary section is dropped the same way; any JSON part is still
                            // queued.
                            VsLogger.LogError(LOGTAG, $"Unable to encrypt binary data");
                            encryptedBinaryData = null;
                            encryptedBinaryDataLength = 0;
                        }
                    }

                    // Marked encrypted even if both sections ended up empty.
                    return this.writeQueue.TryAdd(new WriteRequests(fLogMessage, this.nextLogId++, messageType, requestId, true, encryptedJsonData, 
                        encryptedJsonDataLength,
                        encryptedBinaryData, encryptedBinaryDataLength));
                }
            }
            catch (Exception ex)
            {
                // Any exception here becomes false, the same result the caller sees for a full
                // queue.
                VsLogger.LogError(LOGTAG, $"Exception caught while trying to create/queue message - messageType: {messageType}, exception: {ex.ToString()}");
                return false;
            }
        }

        #endregion //  Shared methods and variables that most transports would want to use...

    }
}
