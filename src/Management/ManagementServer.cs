/*
 * Turns the text that HttpServer reads from a socket into a management command and answers with a
 * JSON-serialized ManagementRequestStatus. The request is a list of fields separated by
 * semicolons. When the scheme isn't Anonymous, the first field must equal "username:password", and
 * the field after it names the command, matched case-insensitively. The interrupt command
 * remembers the last state it applied and raises OnInterruptCommand only when the state changes,
 * passing an optional third field along.
 */
#region Using Directives

using System;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using OpenSplash.ServiceStack;
using OpenSplash.Logging;
using System.IO;
using System.Threading;
using System.Linq;

#endregion

namespace OpenSplash.Management
{
    /// <summary>
    ///   Implements <see cref = "HttpServer" />. Used to handle and process management requests.
    /// </summary>
    internal class ManagementServer : HttpServer
    {
        private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Starts at the enum's default value and persists across requests. The interrupt command
        /// compares the new state against it.
        /// </summary>
        private InterruptState currentInterruptState;

        /// <summary>
        /// ManagementService subscribes to this when it starts the server.
        /// </summary>
        public event Action<InterruptState, string> OnInterruptCommand;

        /// <summary>
        ///     Initializes a new instance of the ManagementServer class.
        /// </summary>
        public ManagementServer(AuthenticationSchemes authentication, string username, string password)
            : base(authentication)
        {
            this.Username = username;
            this.Password = password;
        }

        private string Username { get; set; }

        private string Password { get; set; }

        /// <summary>
        /// Rejects a reqeust with 401 (Unauthorized) header.
        /// </summary>
        /// <param name="context">
        /// </param>
        private void Reject401(HttpListenerContext context)
        {
            // The status code is set before any body bytes are written to the output stream.
            context.Response.StatusCode = 401;

            var response = context.Response;
            const string responseString = "401 Unauthorized";
            byte[] buffer = Encoding.UTF8.GetBytes(responseString);
            response.ContentType = "text/plain";
            response.ContentLength64 = buffer.Length;

            logger.WarnFormat("Request from host {0} was unauthorized!", context.Request.RemoteEndPoint);

            using (Stream output = response.OutputStream)
            {
                output.Write(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        ///     Process requests form the server.
        /// </summary>
        /// <param name = "request">
        ///     The request to process.
        /// </param>
        /// <returns>
        ///     A <see cref = "ManagementRequestStatus" /> to describe status of reqeust.
        ///     If failed it should include some friendley error message.
        /// </returns>
        protected override string ProcessRequest(string request)
        {
            var requestStatus = new ManagementRequestStatus { Status = ManagementRequestStatus.RequestStatus.Success };

            // Example: "user:pass;interrupt;S;G" splits into four fields, and after the credential
            // field is removed, ["interrupt", "S", "G"] is left. A username or password containing
            // ';' is split as well, so it can never match.
            string[] requests = request.Split(';');

            // Under any scheme but Anonymous, the command comes after the credentials, as
            // "username:password;command".
            if (Authentication != AuthenticationSchemes.Anonymous)
            {
                // An exact, case-sensitive comparison against the whole first field.
                if (requests[0] != Username + ":" + Password)
                {
                    logger.Warn("Management request was unauthorized!");
                    return JsonConvert.SerializeObject(new ManagementRequestStatus { Status = ManagementRequestStatus.RequestStatus.Error, Details = "401 Unauthorized" });
                }

                requests = requests.Skip(1).ToArray();
            }

            // Reached only when the credential field was the only field, for example "user:pass".
            // Splitting an empty string still gives one empty field.
            if (requests.Length == 0)
            {
                return string.Empty;
            }

            string command = requests[0];

            switch (command.ToLower())
            {
                case "shutdown":
                    logger.Info("Shutdown command received. Processing Shutdown request.");
                    requestStatus.Details = "Shutdown command processed";

                    // Queued so that this method returns and its status is sent without waiting on
                    // Application.Shutdown.
                    System.Threading.ThreadPool.QueueUserWorkItem(ts =>
                    {
                        Application.Shutdown();
                    });

                    break;

                case "info":

                    logger.Info("Info command received. Processing info request.");

                    requestStatus.Details = string.Format("HardwareKey : {0}, MAC: {1}, LastCheckInUtc: {2}", ServiceManager.PlayerService.HardwareKey, ServiceManager.PlayerService.PrimaryMACAddress, ServiceManager.PlayerService.LastCheckInUtc);

                    break;

                case "interrupt":

                    if (OnInterruptCommand != null)
                    {
                        string stateString = string.Empty;
                        string interruptOption = string.Empty;

                        if (requests.Length > 1)
                        {
                            stateString = requests[1];
                        }

                        if (requests.Length > 2)
                        {
                            interruptOption = requests[2];
                        }

                        // Enum.Parse is case-sensitive and throws for an empty or unknown name,
                        // which happens when the state field is missing. HttpServer catches that
                        // and replies with an Error status.
                        InterruptState state = (InterruptState)Enum.Parse(typeof(InterruptState), stateString);

                        logger.InfoFormat("Info interrupt received. Processing interrupt request from state {0} to state {1}.", currentInterruptState, state.ToString());

                        // Repeating the current state changes nothing. The reply is Success with
                        // Details left null.
                        if (state != currentInterruptState)
                        {
                            currentInterruptState = state;

                            requestStatus.Details = "Executing OnZoneCommand";

                            OnInterruptCommand(state, interruptOption);
                        }
                        else
                        {
                            logger.InfoFormat("Info interrupt received. Already in interrupt state!!");
                        }
                    }
                    else
                    {
                        requestStatus.Details = "Zone Command not registered";

                        logger.Warn("Interrupt command received but Zone Command not registered.");
                    }

                    break;

                case "uptime":

                    logger.Info("Uptime command received. Processing Uptime request.");

                    // Seconds since ApplicationContext.Started, measured in local time and sent as
                    // a decimal number.
                    requestStatus.Details = (DateTime.Now.Subtract(ApplicationContext.Started).TotalSeconds).ToString();

                    break;

                case "lastplaytime":

                    DateTime dt = ServiceManager.LibraryService.GetLastPlayTime();

                    // The "o" format is the round-trip ISO 8601 form, so the value parses back
                    // exactly.
                    String dttString = dt.ToString("o");

                    logger.Info("Lastplay command received. Processing Lastplay request.");

                    requestStatus.Details = dttString;

                    break;

                default:
                    // An unknown command still returns Success, with Details null.
                    logger.InfoFormat("unknown command received: {0}. Ignoring request.", command.ToLower());
                    break;
            }

            return JsonConvert.SerializeObject(requestStatus);
        }
    }
}
