using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using static albeBex.ClientDataTypes;
using albeBex.Messaging;

namespace albeBex.Messaging
{
    /// <summary>
    /// Named-pipe transport on the local machine. Each instance holds either a server or a client
    /// stream and exposes it as pipeStream for reading and writing.
    /// </summary>
    public class TransportPipes : TransportBase
    {
        public const string LOGTAG = "PAPI-Pipes";

        public string pipeName = "";

        readonly int maximumNumberOfConnections;
        readonly int rxBufferRequested;
        readonly int txBufferRequested;

        NamedPipeServerStream pipeServerStream = null;
        NamedPipeClientStream pipeClientStream = null;

        public Stream pipeStream = null;

        /// <summary>
        /// Passes null for all four buffers, so the base allocates receive buffers to each
        /// message's size.
        /// </summary>
        public TransportPipes(Object transportCallbackId_,
            string pipeName_, int maxNumberOfSimultaneousConnections_, int rxBufferRequested_, int txBufferRequested_,
            CALLBACK_TRANSPORT_ERROR callbackTransportError_,
            TransportBase.CALLBACK_NEWCONNECTION callbackNewConnection_,
            TransportBase.CALLBACK_RXMESSAGE callbackRxMessage_, 
            TransportBase.CALLBACK_MEMORY_REQUEST callbackMemoryRequest_,
            TransportBase.CALLBACK_MEMORY_FREE callbackMemoryFree_) :
            base(transportCallbackId_, null, null, null, null,
            callbackTransportError_, callbackNewConnection_, callbackRxMessage_, 
            callbackMemoryRequest_, callbackMemoryFree_)
        {
            VsLogger.LogDebug(LOGTAG, "TransportPipes()");

            // Used as the prefix of the thread names built in the base class.
            this.debugName = "Pipe";        // Used for naming threads so we can have different thread descriptions for differnt transports (for debugging and transport performance profiling)

            this.pipeName = pipeName_;
            this.maximumNumberOfConnections = maxNumberOfSimultaneousConnections_;
            this.rxBufferRequested = rxBufferRequested_;
            this.txBufferRequested = txBufferRequested_;

        }

        // This allows authenticated users to use the pipe; only this process's user may create its instances...
        private PipeSecurity CreateSystemIOPipeSecurity()
        {
            PipeSecurity pipeSecurity = new PipeSecurity();

            // Allow authenticated users read and write access to the pipe. 
            var identity = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);

            pipeSecurity.SetAccessRule(new PipeAccessRule(identity, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            pipeSecurity.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.ReadWrite | PipeAccessRights.CreateNewInstance, AccessControlType.Allow));

            return pipeSecurity;
        }

        public override bool CreateServerEndpoint()
        {

            VsLogger.LogDebug(LOGTAG, "CreateServerEndpoint()");

            try
            {
                //  Create pipe in byte mode (the frames carry their own lengths) and send/receive buffer optionally user specified (can be large to handle images, for example)
                // Mono takes a PipeSecurity on Windows only; elsewhere the pipe keeps the file system's permissions.
                PipeSecurity pipeSecurity = Environment.OSVersion.Platform == PlatformID.Win32NT ? CreateSystemIOPipeSecurity() : null;
                // Byte transmission mode (the one every platform has) plus asynchronous options. rxBufferRequested and
                // txBufferRequested are passed through as the in and out buffer sizes.
                this.pipeServerStream = new NamedPipeServerStream(this.pipeName, PipeDirection.InOut, this.maximumNumberOfConnections, PipeTransmissionMode.Byte,
                                                PipeOptions.Asynchronous,
                                                this.rxBufferRequested, this.txBufferRequested, pipeSecurity);
                this.pipeStream = this.pipeServerStream;
                return true;
            }
            catch (Exception ex)
            {
                VsLogger.LogError(LOGTAG, $"Error creating NamedPipeServerStream - e: {ex.ToString()}");
                return false;
            }
        }

        /// <summary>
        /// Blocks the listen thread until a client connects. CloseListener or CloseSession
        /// disposing the stream ends the wait with false, not an exception.
        /// </summary>
        public override bool WaitForConnection()
        {
            VsLogger.LogDebug(LOGTAG, "WaitForConnection");

            try
            {
                this.pipeServerStream.WaitForConnection();
                return true;
            }
            catch (System.ObjectDisposedException ex)
            {
                VsLogger.LogDebug(LOGTAG, $"Pipe was closed - e: {ex.Message}");
                return false;
            }
            catch (System.IO.IOException ex)
            {
                VsLogger.LogDebug(LOGTAG, $"Pipe was broken - e: {ex.Message}");
                return false;
            }
            catch
            {
                return false;
            }
        }


        public override bool CreateClientEndpoint()
        {
            VsLogger.LogDebug(LOGTAG, "CreateClientEndpoint()");

            try
            {
                // "." names the local machine. This only creates the stream; ConnectToServer
                // creates and connects its own.
                this.pipeClientStream = new NamedPipeClientStream(".", this.pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                this.pipeStream = this.pipeClientStream;
                return true;
            }
            catch (Exception ex)
            {
                VsLogger.LogError(LOGTAG, "CreateClientEndpoint() exception e: {0}", ex.ToString());
                return false;
            }
        }


        public override EErrorCode ConnectToServer(List<string> remoteAddressList, int remotePort, SocketConnectErrorInformation donotuse)
        {
            VsLogger.LogError(LOGTAG, "Pipes do not support multiple addresses on Connect");
            return EErrorCode.NotImplemented;
        }

        /// <summary>
        /// remotePort and the error information argument are not used. The pipeName argument
        /// overrides the pipeName field.
        /// </summary>
        public override EErrorCode ConnectToServer(string pipeName, int remotePort, SocketConnectErrorInformation donotuse)
        {
            VsLogger.LogDebug(LOGTAG, "ConnectToServer()");

            try
            {
                this.pipeClientStream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                this.pipeStream = this.pipeClientStream;

                // 1 Seconds timeout...
                this.pipeClientStream.Connect(1000);
            }
            catch (TimeoutException)
            {
                VsLogger.LogError(LOGTAG, $"Pipe connect timeout");
                return EErrorCode.ConnectTimeout;
            }
            catch (IOException ex)
            {
                VsLogger.LogErrorException(LOGTAG, $"Pipe connect I/O exception", ex);
                return EErrorCode.ConnectOtherError;
            }

            if (this.pipeClientStream.IsConnected == true)
            {
                VsLogger.LogDebug(LOGTAG, $"Pipe connected");

                // We are connected and ready to go.
                this.OnConnectedClient();

                return EErrorCode.Success;
            }
            else
            {
                return EErrorCode.NotConnected;
            }
        }


        /// <summary>
        /// Closing the stream makes a blocked Read on the read thread return or throw, which is how
        /// DropConnection wakes it.
        /// </summary>
        protected override void CloseSession()
        {
            VsLogger.LogDebug(LOGTAG, $"CloseSession()");

            if (this.pipeStream != null)
            {
                this.pipeStream.Close();
            }
        }

        public override bool ReadBytes(byte[] buffer, int offset, int length)
        {
            int nb;

            // Loops until exactly length bytes are read. It returns only true; failure comes as an
            // exception that ReadThread catches.
            while (length > 0)
            {
                nb = this.pipeStream.Read(buffer, offset, length);
                if (nb == 0)
                {
                    // Workflow: This is a bit strange, but a Windows bug...
                    // If we are using a server pipe stream (not a client stream), and the 
                    // remote machine disconnects, read will return 0 bytes instead of triggering an exception.
                    // Lets look for and trigger the correct exception when we are using a server stream...
                    // Elsewhere (Mono) 0 bytes is the end of the stream, while IsConnected stays true.
                    if ((this.pipeStream == this.pipeServerStream && this.pipeServerStream.IsConnected == false) || Environment.OSVersion.Platform != PlatformID.Win32NT)
                    {
                        throw new System.IO.IOException("Pipe was disconnected - discovered by test");
                    }
                }
                // Sleeps after every read, including successful ones. This delays each message
                // part by 50 ms and stops a zero-byte result from spinning the loop.
                Thread.Sleep(50);
                if (nb == 0)
                    continue;       // Found if using a named pipe, we will hit 0 bytes advanced once and a while.  We need to try it again...
                offset += nb;
                length -= nb;
            }

            return true;
        }

        /// <summary>
        /// Returns true or throws; the write thread treats any exception as a transport error
        /// unless the connection is being dropped.
        /// </summary>
        public override bool WriteBytes(byte[] buffer, int offset, int length)
        {
            this.pipeStream.Write(buffer, offset, length);
            return true;
        }

        public override void WriteFlush()
        {
            this.pipeStream.Flush();
        }

    }
}
