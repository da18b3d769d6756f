/*
 * Minimal TCP server: it reads a whole request as ASCII text, passes it to the subclass's
 * ProcessRequest, writes the returned string back and closes the connection. No HTTP parsing
 * happens here. Start opens the listener and begins an asynchronous accept. Each accept callback
 * queues the next accept before serving its own client, so the listener keeps accepting. Stop
 * clears the listener, and any later callback then returns early. Authentication is stored only
 * for subclasses to read.
 */
#region Using Directives

using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using OpenSplash.Logging;

#endregion

namespace OpenSplash.Management
{
    /// <summary>
    ///   Custom http server.
    /// </summary>
    public abstract class HttpServer
    {
        private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private TcpListener listener;

        /// <summary>
        /// Makes a second Start a no-op. A failed start resets it, and so does Stop.
        /// </summary>
        protected bool IsStarted;
        protected AuthenticationSchemes Authentication;

        /// <summary>
        /// Initializes a new instance of the HttpServer class.
        /// </summary>
        public HttpServer(AuthenticationSchemes authentication)
        {
            Authentication = authentication;
        }

        protected abstract string ProcessRequest(string request);

        /// <summary>
        ///     Starts the Http listener on the defined port and ip address.
        /// </summary>
        /// <param name = "ipAddress">
        ///     The ip address the listener should listen on.
        /// </param>
        /// <param name = "port">
        ///     The port the listener should listen on.
        /// </param>
        public void Start(string ipAddress, int port)
        {
            if (IsStarted)
            {
                return;
            }

            IsStarted = true;

            IPAddress address = IPAddress.Parse(ipAddress);

            logger.Info("Starting TCP listener...");
            try
            {
                listener = new TcpListener(address, port);

                listener.Start();
                // The listener is passed as the async state so the callback ends the accept on the
                // listener that began it.
                listener.BeginAcceptTcpClient(HandleAsyncConnection, listener);
            }
            catch (Exception ex)
            {
                // Not started, so a later Start tries again.
                IsStarted = false;
                logger.Error(string.Format("Failed to start TCP listener on {0}:{1}", ipAddress, port), ex);
            }
        }

        private void HandleAsyncConnection(IAsyncResult res)
        {
            TcpListener local = (TcpListener)res.AsyncState;

            // After Stop nulls the field, the pending accept completes and returns here, and no
            // new accept is queued.
            if (local == null || listener == null)
            {
                return;
            }

            try
            {
                // The next accept is queued first, so the next client can connect while this
                // callback serves its client synchronously.
                listener.BeginAcceptTcpClient(HandleAsyncConnection, listener);
                TcpClient client = local.EndAcceptTcpClient(res);
                // We are connected successfully.  
                HandleClient(client);
                client.Close();
            }
            catch (Exception ex)
            {
                logger.Error("HandleAsyncConnection error", ex);
            }
        }

        private void HandleClient(TcpClient client)
        {
            byte[] buffer = new byte[1024];
            string request = string.Empty;
            string response = string.Empty;

            using (NetworkStream networkStream = client.GetStream())
            {
                int readBytes;
                do
                {
                    // The request ends when no more bytes are buffered at that moment, not at a
                    // delimiter or a length. ASCII decoding turns each byte above 127 into '?'.
                    readBytes = networkStream.Read(buffer, 0, buffer.Length);
                    request += Encoding.ASCII.GetString(buffer, 0, readBytes);
                }
                while (networkStream.DataAvailable);

                logger.DebugFormat("Received TCP request : {0}", request);

                try
                {
                    response = this.ProcessRequest(request);
                }
                catch (Exception ex)
                {
                    logger.ErrorFormat("Request Failed to process because :{0}", ex);
                    // Any exception from ProcessRequest becomes a JSON Error status carrying the
                    // exception message, so the client always gets a reply.
                    response = JsonConvert.SerializeObject(new ManagementRequestStatus { Status = ManagementRequestStatus.RequestStatus.Error, Details = ex.Message });
                }

                logger.DebugFormat("Send TCP response : {0}", response);

                // wirte back.

                Byte[] sendBytes = Encoding.ASCII.GetBytes(response);
                networkStream.Write(sendBytes, 0, sendBytes.Length);
            }
        }

        /// <summary>
        ///     Stops the Http listener
        /// </summary>
        public void Stop()
        {
            // Cleared first so Start can run again after the listener is released.
            this.IsStarted = false;

            if (this.listener != null)
            {
                this.listener.Stop();
                this.listener = null;
            }
        }
    }
}
