using System;
using System.Linq;
using Agatha.Common;
using Hyena;
using OpenSplash.Addins;
using OpenSplash.Common;
using OpenSplash.Utils;
using OpenSplash.ServiceStack;

namespace OpenSplash.EventLog
{
    /// <summary>
    /// This builds upload requests from the manager's pending entries. After a successful response
    /// it passes the server's logged time back to the manager.
    /// </summary>
    public class EventLogService : IInitialiseService, IRequiredService, IRequestResponseService, IDisposable
    {
        #region Private Members

        private IEventLogManager eventLogManager;
        private bool disposed;

        #endregion

        #region Destructor

        ~EventLogService()
        {
            this.Dispose(false);
        }

        #endregion

        #region Internal Events

        /// <summary>
        /// This receives the server's logged time as time_t. EventLogManager.Initialise assigns it.
        /// </summary>
        internal Action<Int64> OnEventLogUploaded;
        #endregion

        #region IService Implementation

        string IService.ServiceName
        {
            get 
            {
                return typeof (EventLogService).FullName;
            }
        }

        #endregion

        #region IInitialiseService Implementation

        void IInitialiseService.Initialise()
        {
            eventLogManager =
                ExtensionLoader.LoadExtension<IEventLogManager>(
                    "/OpenSplash/EventLog/EventLogManager", typeof (EventLogManager));
            eventLogManager.Initialise();
        }

        #endregion

        #region IRequestResponseService Implementation

        Request IRequestResponseService.GetRequest()
        {
            // Get all the Events Logs...
            var eventLogs = eventLogManager.LoadEventLogs().ToList();

            // The limit is in bytes. A setting that is not a number makes Convert.ToInt32 throw.
            var maxEventLogUploadSizeBytes = Convert.ToInt32( ServiceManager.ConfigurationService.GetValue( "OpenSplash.EventLog", "EventLogService.MaxEventLogUploadB", "10240" ) );
            var sizeB = 0;

            // Get as many as it takes to get us under the max event log upload size...
            var takeThese = (from x in eventLogs
                             orderby x.LoggedUtc
                             select x).TakeWhile(x =>
                             {
                                 // The casts assume the manager yields EventLog instances, as
                                 // EventLogManager does.
                                 sizeB += ((EventLog) x).DataSizeInBytes;
                                 // TakeWhile stops at the first entry that brings the running
                                 // total to the limit or beyond. With the default 10240 and entry
                                 // sizes 4000, 5000 and 3000, the totals are 4000, 9000 and 12000,
                                 // so only the first two are sent.
                                 return sizeB < maxEventLogUploadSizeBytes;
                             }).ToList();

            // If there are no log entries left after counting the size, and there were log entries to start
            // with, then just get the top one...
            if (eventLogs.Any () && !takeThese.Any ())
            {
                // If the oldest entry alone reaches the limit, nothing is taken, and every batch
                // would stall on it. Sending it by itself lets later entries follow.
                var top = (from x in eventLogs
                           orderby x.LoggedUtc
                           select x).First();

                takeThese.Add ((EventLog) top);
            }

            // Get round the error of not being able to map the enum to Android (when MonoTouch can do it fine)...
            var request = new EventLogRequest
            {
                EventSources = (from es in eventLogManager.Sources select new Common.EventSource{ SourceID = es.SourceID, Name = es.Name }).ToList (),
                EventLogs = (from x in takeThese
                             select new Common.EventLog
                             {
                                 EventID = x.EventID,
                                 SourceID = x.SourceID,
                                 Log = (int) x.Log,
                                 Level = (int) x.Level,
                                 Code = x.Code,
                                 Data = x.Data,
                                 Exception = x.Exception,
                                 LoggedUtc = DateTimeUtil.ToTimeT( x.LoggedUtc )
                             }).ToList ()
            };

            return request;
        }

        void IRequestResponseService.OnResponse( Response response )
        {
            var r = response as EventLogResponse;

            // Only do anything if there was no error. If there was an error then the Event Logs that have been 
            // uploaded will not be removed from the database until the next attempt, otherwise failed uploads 
            // will just lose log entries...
            if ((!r.HasError) && (OnEventLogUploaded != null))
            {
                // The manager then prunes entries logged before r.Logged and loads only entries
                // after it.
                OnEventLogUploaded (r.Logged);
            }
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Register as a new Event Log Source.
        /// </summary>
        /// <param name="sourceID">Source Identifier.</param>
        /// <param name="name">Source Name.</param>
        public void RegisterSource( Guid sourceID, string name )
        {
            eventLogManager.RegisterSource( new EventSource( sourceID, name ) );	
        }

        /// <summary>
        /// Write to an EventLog for this event source, that will be uploaded when network coverage is available.
        /// </summary>
        /// <param name="sourceID">Source Identifier.</param>
        /// <param name="log">Log.</param>
        /// <param name="level">Level.</param>
        public void WriteEntry( Guid sourceID, Log log, Level level)
        {
            // These overloads default code to 0 and data and exception to null.
            WriteEntry( sourceID, log, level, 0, null, null );
        }

        public void WriteEntry( Guid sourceID, Log log, Level level, int code )
        {
            WriteEntry( sourceID, log, level, code, null, null );
        }
        
        public void WriteEntry( Guid sourceID, Log log, Level level, string data )
        {
            WriteEntry( sourceID, log, level, 0, data, null );
        }
        
        public void WriteEntry( Guid sourceID, Log log, Level level, string data, Exception exception )
        {
            WriteEntry( sourceID, log, level, 0, data, exception );
        }
        
        public void WriteEntry( Guid sourceID, Log log, Level level, int code, string data, Exception exception )
        {
            // The exception is kept as its ToString text. LoggedUtc is taken now and sets the
            // entry's place in the upload order.
            eventLogManager.WriteEntry( new EventLog
             {
                 EventID = Guid.NewGuid(),
                 SourceID = sourceID,
                 Log = log,
                 Level = level,
                 Code = code,
                 Data = data,
                 Exception = exception == null ? null : exception.ToString(),
                 LoggedUtc = DateTime.UtcNow
             } );
        }
        #endregion

        #region Dispose

        public void Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Repeated calls do nothing. The manager is only disposed on the disposing path.
        /// </summary>
        public void Dispose( bool disposing )
        {
            if( this.disposed )
                return;
            
            if( disposing && ( this.eventLogManager != null ) )
                this.eventLogManager.Dispose();
            
            this.disposed = true;
        }

        #endregion

    }
}
