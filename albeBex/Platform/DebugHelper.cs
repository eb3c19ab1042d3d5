/*
 * Serves a small HTML status page over a loopback TCP socket from a background thread that the
 * constructor starts. Each accepted connection is read once and matched by prefix against a few
 * GET commands: the icon request is ignored, Close ends the session, and ClearTopmost clears
 * topmost windows. Any other request is answered with a page holding the request count and the
 * request manager's debug HTML. The thread and Stop share the listener, fSocketOpen and
 * fThreadStop. Stop raises the flag and closes the listener so a blocked Accept ends. After a
 * socket error not caused by stopping, the listener is dropped and rebuilt on the next loop.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace albeBex.Platform
{
    internal class DebugHelper
    {
        private LocalRequestManager requestManager;
        private bool isOnRemoteServer;

        private const string LOGTAG = "PAPI-Debug";

        /// <summary>
        /// Kept so Stop can optionally join it; set to null once Stop has run.
        /// </summary>
        private Thread debugHelperThread = null;
        /// <summary>
        /// True while a listener exists; the loop creates and binds a new listener only when this
        /// is false.
        /// </summary>
        private bool fSocketOpen = false;
        private Socket listener = null;
        private bool fThreadStop = false;
        private readonly object listenerLock = new object();    // Stop closes any listener made, or none is made after it

        private string htmlHeader = @"
<head>
<style>
table, th, td {
    border: 1px solid black;
    border-collapse: collapse;
    text-align: left;
    padding: 8px;
}

tr:nth-child(even) {
    background-color: Beige;
}
</style>
</head>
";

        private string responseFormatString = @"
<html>
{0}
<body>
<h1>DebugHelper Requests: {1}</h1>
{2}
</body>
</html>";

        /// <summary>
        /// The listener thread starts at once, so every instance runs until Stop is called or a
        /// Close command arrives.
        /// </summary>
        public DebugHelper(LocalRequestManager requestManager_, bool isOnRemoteServer_)
        {
            requestManager = requestManager_;
            isOnRemoteServer = isOnRemoteServer_;

            debugHelperThread = new Thread(() => DebugHelperThread());
            debugHelperThread.Start();
        }

        public void Stop(bool fWaitForThreadToStop)
        {
            VsLogger.LogDebug(LOGTAG, string.Format("Stop(fWaitForThreadToStop: {0}) called",fWaitForThreadToStop));
            lock (listenerLock) fThreadStop = true;
            if (fSocketOpen)
            {
                try
                {
                    // Shutdown can throw on a socket that only listens and was never connected;
                    // the error is swallowed so Close still runs.
                    listener.Shutdown(SocketShutdown.Both);
                }
                catch
                {
                }
                // Closing the listener makes a blocking Accept in the thread throw a
                // SocketException, which the thread treats as the signal to exit.
                listener.Close();
                fSocketOpen = false;
            }
            if (fWaitForThreadToStop && debugHelperThread!=null)
            {
                debugHelperThread.Join();
            }
            // When fWaitForThreadToStop is false, the thread may still be running when Stop
            // returns.
            debugHelperThread = null;
            VsLogger.LogDebug(LOGTAG, string.Format("Stop(fWaitForThreadToStop: {0}) complete", fWaitForThreadToStop));
        }

        private void DebugHelperThread()
        {
            using (new VsThreadInstance("DebugHelper", "Web page for debugging"))
            {
                string data = null;

                // Data buffer for incoming data.
                byte[] bytes = new Byte[8192];

                // Establish the local endpoint for the socket.
                IPAddress ipAddress = System.Net.IPAddress.Parse("127.0.0.1");
                // Binds to loopback only, on port 8889 when isOnRemoteServer is set and 8888
                // otherwise.
                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, isOnRemoteServer ? 8889 : 8888);

                int requestCount = 0;

                // Incoming data from the client. 
                // Loop to catch all connection requests.
                while (true)
                {
                    // Checked once per connection, so a stop request is seen before the next
                    // Accept.
                    if (fThreadStop)
                    {
                        if (fSocketOpen)
                        {
                            listener.Shutdown(SocketShutdown.Both);
                            listener.Close();
                        }
                        return;
                    }

                    try
                    {
                        if (!fSocketOpen)
                        {
                            // Create a TCP/IP socket.
                            lock (listenerLock)
                            {
                                // Rechecking under the lock means no listener is created once Stop
                                // has set the flag.
                                if (fThreadStop) return;
                                listener = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                                fSocketOpen = true;
                            }

                            // Bind the socket to the local endpoint and 
                            // listen for incoming connections.
                            listener.Bind(localEndPoint);
                        }

                        // Called on every pass, with a backlog of 10 pending connections.
                        listener.Listen(10);

                        // Start listening for connections.
                        Socket handler = listener.Accept();

                        // An incoming connection needs to be processed.
                        data = null;
                        // A single Receive of up to 8192 bytes; only the start of the request line
                        // is needed for the prefix checks.
                        int bytesRec = handler.Receive(bytes);
                        // An empty read is skipped and no reply is sent.
                        if (bytesRec == 0) 
                        {
                            // If we've received a 0 OR we timed out...
                            continue; 
                        }
                        // data was reset to null, so the += leaves just this request's decoded
                        // text.
                        data += Encoding.ASCII.GetString(bytes, 0, bytesRec);

                        // Ignore icon requests
                        if (data.StartsWith("GET /favicon.ico")) 
                        {
                            continue;
                        }

                        // Close Current Session
                        if (data.StartsWith("GET /?Command=Close")) 
                        {
                            // No reply is sent; the thread ends and later requests are not served.
                            requestManager.SimulateCloseAPI();
                            return;
                        }

                        // Clear the Topmost bit.
                        if (data.StartsWith("GET /?Command=ClearTopmost")) 
                        {
                            AlbeBexDLL.TurnOffTopmostOnAllWindows();
                            continue;
                        }
                        // requestCount counts only pages actually served, so the third served page
                        // shows 3.
                        string responseBody = string.Format(responseFormatString, htmlHeader, ++requestCount, requestManager.GetDebugHtml());
                        // Headers end with a blank line; Content-Length is the body's character
                        // count, which matches its ASCII byte count.
                        string response = string.Format("HTTP/1.1 200 OK\n" +
                            "Date: Fri, 13 Jul 2018 12:28:53 GMT\n" +
                            "Server: Apache/2.2.14(Win32)\n" +
                            "Cache-Control: max-age=1, must-revalidate\n" +
                            "Last-Modified: Wed, 13 Jul 2018 19:15:56 GMT\n" +
                            "Content-Length: {0}\n" +
                            "Content-Type: text/html\n\n", responseBody.Length);

                        byte[] msg = Encoding.ASCII.GetBytes(response);
                        handler.Send(msg);
                        msg = Encoding.ASCII.GetBytes(responseBody);
                        handler.Send(msg);

                        // One request per connection: the handler is closed after the body is
                        // sent.
                        handler.Shutdown(SocketShutdown.Both);
                        handler.Close();

                    }
                    catch (SocketException e)
                    {
                        // During Stop, closing the listener lands here with the flag set, and the
                        // thread ends quietly.
                        if (fThreadStop)
                        {
                            return;
                        }
                        VsLogger.LogWarning(LOGTAG, string.Format("Socket Exception by debug helper:  Exception: {0}", e.ToString()));
                        try
                        {
                            listener.Shutdown(SocketShutdown.Both);
                            listener.Close();
                        }
                        catch
                        {
                        }

                        // Clearing the flag makes the next iteration create, bind and listen on a
                        // fresh socket.
                        fSocketOpen = false;
                    }
                    catch (Exception e)
                    {
                        // Other errors are logged and the loop goes on unless a stop was
                        // requested.
                        VsLogger.LogWarning(LOGTAG, string.Format("Exception by debug helper:  Exception: {0}", e.ToString()));
                        if (fThreadStop) break;
                    }
                }
            }

        }
    }
}
