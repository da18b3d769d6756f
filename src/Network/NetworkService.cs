/*
 * Runs periodic and on-demand check-ins with a server. Each check-in gathers requests from the
 * player, five core services and request/response extensions into one synchronous dispatcher, then
 * hands each response back to the service whose request produced it. Initialise loads the request
 * processor and, once the client starts, submits a recurring scheduler job; its callback runs a
 * synchronous check-in and then reschedules the job, switching to a core-only check-in after an
 * extension failure. A busy flag guarded by busyMutex lets only one check-in or custom request run
 * at a time, and callers that find it set get an InvalidOperationException. OnCheckingIn fires
 * before a check-in and OnCheckedIn after it, carrying the exception when one ended it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Agatha.Common;
using Hardcodet.Scheduling;
using OpenSplash.Addins;
using OpenSplash.Common;
using OpenSplash.Kernel;
using OpenSplash.Library;
using OpenSplash.Player;
using OpenSplash.Playlist;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;
using OpenSplash.Tasks;
using OpenSplash.Utils;
using OpenSplash.Layout;
using OpenSplash.EventLog;
using OpenSplash.Network.Wcf;

using Agatha.TinyIoC;

namespace OpenSplash.Network
{
    /// <summary>
    /// Service used to communicate with an Open Splash server.
    /// </summary>
    public class NetworkService : IInitialiseService, IService, IDisposable
    {
        /// <summary>
        /// Named after the declaring type and shared by all instances and by the static lambdas
        /// below.
        /// </summary>
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Identifies this service as an event log source. The constructor registers it, and
        /// ScheduledCheckIn uses it for error entries.
        /// </summary>
        internal static readonly Guid EventSourceID = new Guid("0b3be050-bcdd-46eb-b98a-906bb3bd534b");

        /// <summary>
        /// Sends requests to the server. Initialise loads it, and Dispose(true) disposes it.
        /// </summary>
        private IRequestProcessor requestProcessor;
        /// <summary>
        /// Replaced by every check-in and SendRequest inside a using block. PrepareRequests and
        /// DispatchResponses read it and refuse to run when it is null.
        /// </summary>
        private IRequestDispatcher requestDispatcher;

        /// <summary>
        /// True while a check-in or custom request runs. It is set under busyMutex and cleared in
        /// finally blocks, so a failure still frees the service.
        /// </summary>
        private bool busy;
        private readonly object busyMutex = new object();
        private bool disposed;
        /// <summary>
        /// Counts calls rejected while busy and is shown in the rejection message. CheckInSync
        /// resets it once it holds the busy flag.
        /// </summary>
        private int busyInARow;

        #region Events

        public delegate void OnCheckingInHandler(object sender, EventArgs e);
        /// <summary>
        /// Raised on the check-in thread before any request is prepared.
        /// </summary>
        public event OnCheckingInHandler OnCheckingIn;
        public delegate void OnCheckedInHandler(object sender, CheckedInEventArgs e);
        /// <summary>
        /// Raised once per check-in, on its thread, whether it succeeded or failed.
        /// </summary>
        public event OnCheckedInHandler OnCheckedIn;

        #endregion

        #region Lambdas

        /// <summary>
        /// Tells whether a failure came from a core service or an extension. ScheduledCheckIn uses
        /// it to choose a quicker, core-only retry.
        /// </summary>
        private enum RequestResponseType
        {
            Core,
            Extension
        }

        /// <summary>
        /// Gets an extension's request on a separate thread, so a service that never returns cannot
        /// stall the check-in. If the request has not arrived within timeout, the thread is aborted
        /// and TimeoutException is thrown. A null result is returned as is, and the caller skips
        /// it.
        /// </summary>
        private static Func<IRequestResponseService, TimeSpan, ExtensionRequest> TryGetExtensionRequest = (service, timeout) =>
        {
            ExtensionRequest result = null;
            bool requestCompleted = false;

            Thread thread = new Thread(new ParameterizedThreadStart(ts =>
            {
                Threading.ThreadStart(() =>
                {
                    result = (ExtensionRequest)service.GetRequest();
                });
            }));

            thread.Start();
            // Join returns false if the thread is still running when timeout expires, which is 30
            // s for the value PrepareRequests passes.
            requestCompleted = thread.Join(timeout);
            if (!requestCompleted)
            {
                thread.Abort();
                throw new TimeoutException();
            }

            return result;
        };

        /// <summary>
        /// Adds a core service's request to the dispatcher. Any failure is wrapped in a
        /// PrepareRequestException tagged Core with the service's type, so ScheduledCheckIn can
        /// tell core failures from extension failures.
        /// </summary>
        private static Action<IRequestDispatcher, IRequestResponseService> TryAttachCoreRequest = (dispatcher, service) =>
        {
            try
            {
                dispatcher.Add(service.GetRequest());
            }
            catch (Exception e)
            {
                throw new PrepareRequestException(
                    message: "Error preparing request",
                    innerException: e,
                    type: RequestResponseType.Core,
                    source: service.GetType()
                    );
            }
        };

        /// <summary>
        /// Fetches a core response through get, raises an error if the server marked it as failed,
        /// and passes it to the owning service. WCF communication failures are rewrapped as this
        /// class's own CommunicationException. Every other failure, including a failed cast,
        /// becomes a DispatchResponseException tagged Core.
        /// </summary>
        private static Action<IRequestResponseService, Func<Response>> TryDispatchCoreResponse = (service, get) =>
        {
            try
            {
                Response r = get();

                // The cast requires every core response to derive from BaseOpenSplashResponse. If
                // one does not, the InvalidCastException surfaces as a DispatchResponseException.
                BaseOpenSplashResponse openSplashResponse = (BaseOpenSplashResponse)get();
                if (openSplashResponse.HasError)
                {
                    // This only throws when the response also carries an Exception. A response
                    // with HasError but no Exception still reaches OnResponse.
                    HandleResponseException(r);
                }

                // Runs only when the response passed the check above.
                service.OnResponse(r);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // Thrown from a catch clause, so the general catch below does not rewrap it, and
                // ScheduledCheckIn sees it as a communication error.
                throw new CommunicationException("A communication error occurred. Check the inner exception.", e);
            }
            catch (Exception e)
            {
                throw new DispatchResponseException(
                        message: "Error dispatching response",
                        innerException: e,
                        type: RequestResponseType.Core,
                        source: service.GetType()
                    );
            }
        };

        #endregion

        #region Handlers

        #region Exception Handlers

        /// <summary>
        /// Base type for failures tied to one service's request or response. It records whether the
        /// source was core or an extension, and the type involved. ScheduledCheckIn catches this
        /// base type.
        /// </summary>
        private abstract class RequestResponseException : Exception
        {
            public RequestResponseType Type { get; set; }
            public Type SourceType { get; set; }

            public RequestResponseException(string message, Exception innerException, RequestResponseType type, Type source)
                : base(message, innerException)
            {
                this.Type = type;
                this.SourceType = source;
            }
        }

        private class PrepareRequestException : RequestResponseException
        {
            public PrepareRequestException(string message, Exception innerException, RequestResponseType type, Type source)
                : base(message, innerException, type, source) { }
        }

        private class DispatchResponseException : RequestResponseException
        {
            public DispatchResponseException(string message, Exception innerException, RequestResponseType type, Type source)
                : base(message, innerException, type, source) { }
        }

        /// <summary>
        /// Shadows System.ServiceModel.CommunicationException inside this class, which is why the
        /// WCF type is written with its full name in TryDispatchCoreResponse.
        /// </summary>
        private class CommunicationException : Exception
        {
            public CommunicationException(string message, Exception innerException) : base(message, innerException) { }
        }

        private class HandlerException : Exception
        {
            public HandlerException(string message, Exception innerException) : base(message, innerException) { }
        }

        #endregion

        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new <see cref="NetworkService"/>.
        /// </summary>
        public NetworkService()
        {
            // Registers the event source when the service is constructed, so later error entries
            // can use EventSourceID.
            ServiceManager.EventLogService.RegisterSource(EventSourceID, ((IService)this).ServiceName);
        }

        ~NetworkService()
        {
            // The finalizer path only marks the instance disposed; it leaves the request processor
            // alone.
            this.Dispose(false);
        }

        #endregion

        #region Properties

        private TimeSpan SinceLastCheckIn
        {
            get
            {
                // Duration makes the result positive even if the stored check-in time is later
                // than now.
                return DateTime.UtcNow.Subtract(ServiceManager.PlayerService.LastCheckInUtc).Duration();
            }
        }

        private TimeSpan CurrentCheckInInterval
        {
            get
            {
                // Read from configuration on every access, so a changed setting applies at the
                // next reschedule. The default of "600" gives a ten-minute interval.
                // Convert.ToInt32 throws on a non-numeric value.
                return new TimeSpan(0, 0, Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network", "NetworkService.CheckInIntervalSeconds", "600")));
            }
        }

        public bool Busy
        {
            get
            {
                // Read without taking busyMutex, so it is only a snapshot for callers outside the
                // lock.
                return this.busy;
            }
        }

        string IService.ServiceName
        {
            get { return "OpenSplash.Network.NetworkService"; }
        }

        #endregion

        #region Interface IInitialiseService

        void IInitialiseService.Initialise()
        {
            // Sets up the Agatha client for the request types in the assembly of
            // BaseOpenSplashRequest, using the TinyIoC container, before the processor is loaded.
            Agatha.Common.ClientConfiguration clientConfiguration = new ClientConfiguration(typeof(BaseOpenSplashRequest).Assembly, typeof(Agatha.TinyIoC.Container));
            clientConfiguration.Initialize();

            string overrideEndpointUrl = ServiceManager.ConfigurationService.GetValue("OpenSplash.Network", "NetworkService.OverrideEndpointUrl");
            // A non-empty override URL takes precedence over the default endpoint URL.
            string endpointUrl = string.IsNullOrEmpty(overrideEndpointUrl) ? ServiceManager.ConfigurationService.GetValue("OpenSplash.Network", "NetworkService.DefaultEndpointUrl") : overrideEndpointUrl;

            // Loads the configured processor extension, falling back to the WCF agent type, and
            // passes it the chosen endpoint URL.
            this.requestProcessor = ExtensionLoader.LoadExtension<IRequestProcessor>("/OpenSplash/Network/RequestProcessor", typeof(RequestProcessorWcfAgent), endpointUrl, true);

            // Scheduling waits until the client has started. The first job starts at the current
            // time and repeats at the configured interval.
            Application.ClientStartedInternal += new Action<Client>((client) =>
            {
                DateTime checkInTime = DateTime.Now;
                var checkinJob = new KernelJob<CheckInType>("NetworkServiceCheckIn");
                // Data holds the type of the next check-in. It starts as Full, and
                // ScheduledCheckIn rewrites it after each run.
                checkinJob.Data = CheckInType.Full;
                checkinJob.Run.From(checkInTime).Every.TimeSpan(this.CurrentCheckInInterval);
                Action<KernelJob> callback = (j) =>
                {
                    // The scheduler passes the base KernelJob, so the callback casts back to read
                    // the check-in type.
                    KernelJob<CheckInType> realJob = (KernelJob<CheckInType>)j;
                    this.ScheduledCheckIn(realJob, realJob.Data);
                };
                Scheduling.Scheduler.SubmitJob(checkinJob, callback);
                logger.InfoFormat("Next check in scheduled (UTC [{0}])", checkInTime.ToUniversalTime());
            });
        }

        #endregion

        #region Schedules

        private void ScheduledCheckIn(KernelJob<CheckInType> checkinJob, CheckInType type)
        {
            // Pauses the job so it cannot fire again while this check-in runs. The finally block
            // reschedules and resumes it whatever happens.
            checkinJob.Pause();

            string exceptionMessage = string.Empty;
            Exception exceptionDetail = null;
            DateTime? checkInDateTime = null;
            // These defaults apply after success and after core, communication or other errors:
            // the next check-in is Full, one interval from now.
            CheckInType nextCheckInType = CheckInType.Full;

            logger.InfoFormat("Checking in with server. Type is [{0}].", type.ToString());

            try
            {
                this.CheckInSync(type);
            }
            catch (RequestResponseException e)
            {
                // Only extension failures change the plan. The next check-in becomes Core, which
                // skips extensions. If the interval is over 60 s, it also runs in 60 s instead.
                // With the default 600 s, that is a retry after one minute rather than ten.
                exceptionMessage = "A request/response caused an error checking in with the server. Check the inner exception. Busy state: " + busy;
                if (e.Type == RequestResponseType.Extension)
                {
                    if (this.CurrentCheckInInterval.TotalSeconds > 60)
                    {
                        checkInDateTime = DateTime.Now.AddSeconds(60);
                    }
                    nextCheckInType = CheckInType.Core;
                    exceptionMessage = "An extension caused an error checking in with the server. Check the inner exception. Busy state: " + busy;
                }

                exceptionDetail = e;
            }
            catch (CommunicationException e)
            {
                exceptionMessage = "An communication error occurred checking in with the server. Check the inner exception. Busy state: " + busy;
                exceptionDetail = e;
            }
            catch (Exception e)
            {
                // This also catches the InvalidOperationException CheckInSync throws when another
                // check-in or request holds the busy flag.
                exceptionMessage = "An error occurred checking in with the server";
                exceptionDetail = e;
            }
            finally
            {
                // Only the extension branch sets this. Otherwise the next run is one full interval
                // from now.
                if (!checkInDateTime.HasValue)
                {
                    checkInDateTime = DateTime.Now.Add(this.CurrentCheckInInterval);
                }
                // Reapplies the interval as well, so a configuration change made since the last
                // run takes effect.
                checkinJob.Run.From((DateTime)checkInDateTime).Every.TimeSpan(this.CurrentCheckInInterval);
                checkinJob.Data = nextCheckInType;
                logger.InfoFormat("Next check in scheduled ([{0}] UTC)", checkInDateTime.Value.ToUniversalTime());

                checkinJob.Resume();

                // Logging happens after Resume, so a failure while writing the log entry cannot
                // leave the job paused.
                if (exceptionDetail != null)
                {
                    NetworkService.logger.Error(exceptionMessage, exceptionDetail);
                    ServiceManager.EventLogService.WriteEntry(EventSourceID, OpenSplash.EventLog.Log.System, Level.Error, exceptionMessage, exceptionDetail);
                }
            }
        }
        #endregion

        #region Check In

        /// <summary>
        /// Checks into the server on a separate thread. 
        /// </summary>
        public void CheckIn()
        {
            this.CheckIn(CheckInType.Full);
        }

        /// <summary>
        /// Checks into the server on a separate thread. 
        /// </summary>
        /// <param name="type">The <see cref="CheckInType"/>.</param>
        public void CheckIn(CheckInType type)
        {
            // Some validation/preparation. The check and the set are one step under busyMutex.
            lock (this.busyMutex)
            {
                // The check and the set share one lock, so two callers cannot both start. A
                // rejected caller gets an InvalidOperationException and increments busyInARow.
                if (this.Busy)
                {
                    this.busyInARow++;
                    throw new InvalidOperationException("NetworkService is currently busy at CheckIn. Number of Busy errors since last checkin: " + this.busyInARow);
                }
                this.busy = true;
            }

            // The check-in runs on a new thread. CheckInInternal clears busy when it ends, and
            // callers learn the outcome through OnCheckedIn.
            Thread thread = new Thread(new ParameterizedThreadStart((ts) =>
            {
                Threading.ThreadStart<CheckInType>(this.CheckInInternal, type);
            }));

            thread.Start();
        }

        /// <summary>
        /// Checks into the server synchronously.
        /// </summary>
        public void CheckInSync()
        {
            this.CheckInSync(CheckInType.Full);
        }

        /// <summary>
        /// Checks into the server synchronously.
        /// </summary>
        public void CheckInSync(CheckInType type)
        {
            lock (this.busyMutex)
            {
                if (this.Busy)
                {
                    this.busyInARow++;
                    throw new InvalidOperationException("NetworkService is currently busy at CheckInSync. Number of Busy errors since last checkin: " + this.busyInARow);
                }
                this.busy = true;
            }
            // Reset only after this caller owns the busy flag.
            this.busyInARow = 0;

            // Runs on the caller's thread. A failure is reported through OnCheckedIn and then
            // propagates to the caller.
            this.CheckInInternal(type);
        }

        /// <summary>
        /// Sends a custom request to an Open Splash server and returns a response.
        /// </summary>
        public Response SendRequest(Request request)
        {
            lock (this.busyMutex)
            {
                // Same rule as a check-in: a custom request cannot overlap a check-in, and a
                // check-in cannot overlap a custom request.
                if (this.Busy)
                {
                    this.busyInARow++;
                    throw new InvalidOperationException("NetworkService is currently busy at SendRequest. Number of Busy errors since last checkin: " + this.busyInARow);
                }
                this.busy = true;
            }

            try
            {
                // A fresh dispatcher replaces the field. First returns the response to the single
                // request added, and throws InvalidOperationException if there is none.
                using (this.requestDispatcher = new SynchronousRequestDispatcher(this.requestProcessor))
                {
                    this.requestDispatcher.Add(request);
                    return this.requestDispatcher.Responses.First();
                }
            }
            finally
            {
                // Cleared even when sending throws, so a failed request does not block later
                // check-ins.
                this.busy = false;
            }
        }

        /// <summary>
        /// Runs one check-in with busy already set by the caller. It raises OnCheckingIn, builds
        /// all requests into one dispatcher, processes the responses and times the exchange. Any
        /// failure is reported through OnCheckedIn and rethrown, and busy is cleared in every case.
        /// </summary>
        private void CheckInInternal(CheckInType type)
        {
            try
            {
                this.RaiseOnCheckingIn();

                Stopwatch sw = Stopwatch.StartNew();
                // Preparing and dispatching share this dispatcher: it holds the requests
                // PrepareRequests adds, and DispatchResponses reads its responses.
                using (this.requestDispatcher = new SynchronousRequestDispatcher(this.requestProcessor))
                {
                    this.PrepareRequests(type);
                    this.DispatchResponses(type);
                }
                sw.Stop();
                logger.InfoFormat("Checked in in [{0}]ms", sw.ElapsedMilliseconds);

                this.RaiseOnCheckedIn();
            }
            catch (Exception e)
            {
                // We need to raise CheckIn here because if an exception is thrown the application wont know that the 
                // process has finished
                this.RaiseOnCheckedIn(e);
                throw;
            }
            finally
            {
                this.busy = false;
            }
        }

        #endregion

        #region Prepare/Dispatch Requests

        /// <summary>
        /// Adds requests by type. The player request is always added, the five core services are
        /// added for Core or Full, and request/response extensions only for Full. A core failure
        /// stops preparation at that service. An extension failure or 30-second timeout becomes a
        /// PrepareRequestException tagged Extension, which makes the next scheduled check-in Core.
        /// </summary>
        private void PrepareRequests(CheckInType type)
        {
            if (this.requestDispatcher == null)
            {
                throw new InvalidOperationException("requestDispatcher cannot be null");
            }

            // PlayerService
            TryAttachCoreRequest(this.requestDispatcher, ServiceManager.Get<PlayerService>());

            if (type == CheckInType.Core || type == CheckInType.Full)
            {
                // LayoutService
                TryAttachCoreRequest(this.requestDispatcher, ServiceManager.Get<LayoutService>());

                // PlaylistService
                TryAttachCoreRequest(this.requestDispatcher, ServiceManager.Get<PlaylistService>());

                // LibraryService
                TryAttachCoreRequest(this.requestDispatcher, ServiceManager.Get<LibraryService>());

                // EventLogService
                TryAttachCoreRequest(this.requestDispatcher, ServiceManager.Get<EventLogService>());

                // TaskService
                TryAttachCoreRequest(this.requestDispatcher, ServiceManager.Get<TaskService>());
            }

            if (type == CheckInType.Full)
            {
                // loop for ExtensionRequests
                foreach (IExtensionService service in ServiceManager.GetMany<IExtensionService>())
                {
                    // Some Extensions may need to know about the check in process
                    if (typeof(IRequestResponseService).IsAssignableFrom(service.GetType()))
                    {
                        try
                        {
                            ExtensionRequest extensionRequest = TryGetExtensionRequest((IRequestResponseService)service, TimeSpan.FromSeconds(30));
                            // A null request means the extension has nothing to send this time.
                            if (extensionRequest != null)
                            {
                                requestDispatcher.Add(extensionRequest.RequestResponseProviderKey.ToString(), extensionRequest);
                            }
                        }
                        catch (Exception e)
                        {
                            throw new PrepareRequestException(
                                message: "Error preparing request",
                                innerException: e,
                                type: RequestResponseType.Extension,
                                source: service.GetType()
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hands responses back in the same order the requests were added: player, then core
        /// services, then extensions. If the player response has SkipProcessingOfCheckIn set, no
        /// core or extension service receives its response.
        /// </summary>
        private void DispatchResponses(CheckInType type)
        {
            if (this.requestDispatcher == null)
            {
                throw new InvalidOperationException("requestDispatcher cannot be null");
            }

            // PlayerService
            TryDispatchCoreResponse(ServiceManager.Get<PlayerService>(), this.requestDispatcher.Get<PlayerResponse>);

            // Read again after dispatch to check the skip flag.
            PlayerResponse playerResponse = this.requestDispatcher.Get<PlayerResponse>();
            if (!playerResponse.SkipProcessingOfCheckIn)
            {
                if (type == CheckInType.Core || type == CheckInType.Full)
                {
                    // LayoutService
                    TryDispatchCoreResponse(ServiceManager.Get<LayoutService>(), this.requestDispatcher.Get<LayoutResponse>);

                    // PlaylistService
                    TryDispatchCoreResponse(ServiceManager.Get<PlaylistService>(), this.requestDispatcher.Get<PlaylistResponse>);

                    // LibraryService
                    TryDispatchCoreResponse(ServiceManager.Get<LibraryService>(), this.requestDispatcher.Get<LibraryResponse>);

                    // EventLogService
                    TryDispatchCoreResponse(ServiceManager.Get<EventLogService>(), this.requestDispatcher.Get<EventLogResponse>);

                    // TaskService
                    TryDispatchCoreResponse(ServiceManager.Get<TaskService>(), this.requestDispatcher.Get<TaskResponse>);
                }

                if (type == CheckInType.Full)
                {
                    // loop for ExtensionResponses
                    var services = ServiceManager.GetMany<IRequestResponseService>().ToList();
                    foreach (ExtensionResponse extensionResponse in this.requestDispatcher.Responses.OfType<ExtensionResponse>())
                    {
                        try
                        {
                            // A failed extension response throws here, which ends the loop, so
                            // later extension responses are not delivered.
                            if (extensionResponse.HasError)
                            {
                                NetworkService.HandleResponseException(extensionResponse);
                            }

                            // Finds the service whose RequestResponseProviderKeyAttribute key
                            // equals the response's key. First throws when none matches, and that
                            // also becomes a DispatchResponseException.
                            IRequestResponseService service = services.Where(x => Reflection.GetCustomAttribute<RequestResponseProviderKeyAttribute>(x.GetType()) != null && Reflection.GetCustomAttribute<RequestResponseProviderKeyAttribute>(x.GetType()).RequestResponseProviderKey == extensionResponse.RequestResponseProviderKey).First();
                            ExtensionResponse response = extensionResponse;
                            // Each handler runs on the thread pool, so the check-in does not wait
                            // for it. Handler errors are only logged and never fail the check-in.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(ts =>
                            {
                                try
                                {
                                    service.OnResponse(response);
                                }
                                catch (Exception e)
                                {
                                    logger.Error("Unhandled error in extension response handler", e);
                                }
                            }));
                        }
                        catch (Exception e)
                        {
                            throw new DispatchResponseException(
                                message: "Error dispatching response",
                                innerException: e,
                                type: RequestResponseType.Extension,
                                source: extensionResponse.GetType()
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Turns a server-side error into an exception whose message names the ExceptionType member
        /// and the server's message. A null response, or one without an Exception, is ignored.
        /// </summary>
        private static void HandleResponseException(Response errorResponse)
        {
            if (errorResponse == null || errorResponse.Exception == null)
                return;
            else
            {
                var e = new Exception(
                    String.Format("Unexpected error of type [{0}] in server response ([{1}])", Enum.GetName(typeof(ExceptionType), errorResponse.ExceptionType), errorResponse.Exception.Message)
                );
                throw e;
            }
        }
        #endregion

        #region Raise Events

        private void RaiseOnCheckingIn()
        {
            if (this.OnCheckingIn != null)
            {
                this.OnCheckingIn(this, new EventArgs());
            }
        }

        private void RaiseOnCheckedIn()
        {
            this.RaiseOnCheckedIn(null);
        }

        private void RaiseOnCheckedIn(Exception e)
        {
            if (this.OnCheckedIn != null)
            {
                // HasError is true exactly when e is not null.
                this.OnCheckedIn(this, new CheckedInEventArgs((e != null), e));
            }
        }
        #endregion

        #region Disposable

        public void Dispose()
        {
            Dispose(true);
            // Skips the finalizer, which would otherwise call Dispose(false) later.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the request processor only when disposing is true. Once disposed is set, later
        /// calls return at once.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (this.disposed)
                return;

            if (disposing)
            {
                if (this.requestProcessor != null)
                {
                    this.requestProcessor.Dispose();
                }
            }
            this.disposed = true;
        }
        #endregion
    }
}
