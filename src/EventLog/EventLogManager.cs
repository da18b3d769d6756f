/*
 * Keeps a local database log of events. It remembers which event sources are registered, both in
 * memory and in CoreEventSource, and notes the time of the last upload in CoreMetadata. Entries go
 * to CoreEventLog, and LoadEventLogs returns only those logged after the last upload. Initialise
 * reads the stored upload time, restores persisted sources and hooks the EventLogService upload
 * callback, which moves that time forward and prunes old rows. One mutex serialises every use of
 * the shared dalc, the sources dictionary and the upload time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Hyena;
using OpenSplash.DataAccess;
using OpenSplash.Logging;
using OpenSplash.Utils;

namespace OpenSplash.EventLog
{
	class EventLogManager : IEventLogManager
	{
		/// <summary>
		/// One logger shared by all instances, named after the declaring type.
		/// </summary>
		private static ILogger logger = LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

		#region Private Fields

		/// <summary>
		/// Registered sources keyed by SourceID; WriteEntry rejects any entry whose SourceID is not
		/// a key here.
		/// </summary>
		private Dictionary<Guid, IEventSource> sources = new Dictionary<Guid, IEventSource> ();
		/// <summary>
		/// Null until Initialise restores it; GetValueOrDefault then treats null as
		/// DateTime.MinValue, so the first upload always counts as newer.
		/// </summary>
		private DateTime? lastEventLogUpload;
		private BaseDalc dalc;
		/// <summary>
		/// Guards sources, lastEventLogUpload and every dalc call, including those made from the
		/// upload callback.
		/// </summary>
		private readonly object mutex = new object ();
		private bool disposed;

		#endregion

		#region Public Properties

		public IEnumerable<IEventSource> Sources {
			get
			{
				lock (mutex)
				{
					// Returns a copied list, so callers can enumerate it while other threads
					// register sources.
					return sources.Values.ToList();
				}
			}
		}

		#endregion

		#region Constructor & Destructor

		public EventLogManager()
		{
			// The data access object is created once and held until Dispose.
			dalc = (BaseDalc) OpenSplash.ServiceStack.ServiceManager.DatabaseService.CreateDalc ();
		}

		~EventLogManager()
		{
			// Passes false so the finalizer never touches dalc, which may already have been
			// finalised.
			this.Dispose (false);
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Until this runs, only sources registered in this process pass the check in WriteEntry,
		/// and LoadEventLogs filters from DateTime.MinValue.
		/// </summary>
		public void Initialise()
		{
			// Restore the last event log upload...
			lastEventLogUpload = DateTimeUtil.ToDateTime (dalc.Query<long> ("select value from CoreMetadata where Property = @Property",
					new [] { dalc.CreateInParameter ("@Property", System.Data.DbType.String, "EventLogManager.LastEventLogUpload")}));

			// Load the Event Log Sources...
			LoadEventLogSources();

			// Register to receive an event when the upload has completed...
			OpenSplash.ServiceStack.ServiceManager.EventLogService.OnEventLogUploaded = (upload) =>
			{
				// The callback arrives from the service's response handling, possibly alongside
				// writes, so it takes the same lock.
				lock (mutex)
				{
					var uploaded = DateTimeUtil.FromTimeT (upload);

					// A response carrying an older or equal time is ignored, so the stored time
					// never moves backwards.
					if( uploaded > lastEventLogUpload.GetValueOrDefault () )
					{
						lastEventLogUpload = uploaded;
						
						dalc.Execute ("insert or replace into CoreMetadata ( Property, Value ) values ( @Property, @Value )", new List<System.Data.IDbDataParameter>
	                      {
	                          dalc.CreateInParameter ("@Property", System.Data.DbType.String, "EventLogManager.LastEventLogUpload"),
	                          dalc.CreateInParameter ("@Value", System.Data.DbType.String, upload)
						});
						
						// Removes at most the 1000 oldest rows logged before the upload time in
						// one callback; LoadEventLogs already skips those rows because they fall
						// before lastEventLogUpload.
						dalc.Execute ("delete from CoreEventLog where EventID in (select EventID from CoreEventLog where LoggedUtc < @LoggedUtc order by LoggedUtc limit 1000)", new List<System.Data.IDbDataParameter>
	                      {
	                          dalc.CreateInParameter ("@LoggedUtc", System.Data.DbType.Int64, upload)
						});
					}
				}
			};
		}

		public void WriteEntry( IEventLog log )
		{
			lock (mutex)
			{
				// Precondition: the source must be registered, either by RegisterSource or by
				// loading persisted sources in Initialise.
				if (!sources.ContainsKey (log.SourceID))
					throw new InvalidOperationException ("Unrecognised event source. Register event sources before attempting to write to the event log.");
			}

			// Database failures are logged and swallowed, so callers never see write errors; only
			// the unregistered-source check throws.
			try
			{
				lock (mutex)
				{
					dalc.Update<EventLogDataObject> (EventLogDataObject.UpdateSql,
					                                   new[]
					                                   {
					                                       new EventLogDataObject
					                                       {
					                                           // Enums are stored as ints and LoggedUtc as a long
					                                           // from DateTimeUtil.ToTimeT; LoadEventLogs reverses
					                                           // both conversions.
					                                           EventID = log.EventID,
					                                           SourceID = log.SourceID,
					                                           Log = (int) log.Log,
					                                           Level = (int) log.Level,
					                                           Code = log.Code,
					                                           Data = log.Data,
					                                           Exception = log.Exception,
					                                           LoggedUtc = DateTimeUtil.ToTimeT (log.LoggedUtc)
					                                       }
					                                   },
					                                 EventLogDataObject.GenerateParameters,
					                                 EventLogDataObject.FillParameters);
				}
			}
			catch( Exception ex )
			{
				logger.Error ("Error writing event log entry", ex);
			}
		}

		public void RegisterSource( IEventSource source )
		{
			lock (mutex)
			{
				// The row is written first, so if Update throws, the in-memory dictionary is left
				// unchanged.
				dalc.Update<EventSourceDataObject> (EventSourceDataObject.UpdateSql,
				                                    new[]
				                                    {
				                                        new EventSourceDataObject
				                                        {
				                                            SourceID = source.SourceID,
				                                            Name = source.Name
				                                        }
				                                    },
				                                    EventSourceDataObject.GenerateParameters,
				                                    EventSourceDataObject.FillParameters);	

				// Registering an existing SourceID again replaces the stored name and the
				// in-memory source.
				if (sources.ContainsKey (source.SourceID))
					sources [source.SourceID] = source;
				else
					sources.Add( source.SourceID, source );
			}
		}

		public IEnumerable<IEventLog> LoadEventLogs()
		{
			lock (mutex)
			{
				// The column order here has to match the order Read expects from
				// selectColumnCache. The projection and sorting are deferred until the caller
				// enumerates the result, and that happens after the lock has been released.
				return from eldo in dalc.Query<EventLogDataObject>( "select EventID, SourceID, Log, Level, Code, Data, Exception, LoggedUtc from CoreEventLog where LoggedUtc > @LoggedUtc", 
				                                                    new[] { dalc.CreateInParameter( "@LoggedUtc", System.Data.DbType.Int64, DateTimeUtil.ToTimeT( lastEventLogUpload.GetValueOrDefault() ) ) }, EventLogDataObject.Read )
					   select new EventLog
					   {
					       EventID = eldo.EventID,
					       SourceID = eldo.SourceID,
					       Log = (Log) eldo.Log,
					       Level = (Level) eldo.Level,
					       Code = eldo.Code,
					       Data = eldo.Data,
					       Exception = eldo.Exception,
					       LoggedUtc = DateTimeUtil.ToDateTime( eldo.LoggedUtc )
					   } into eldo
				       orderby eldo.LoggedUtc
				       select eldo;
			}
		}

		#endregion

		#region Private Methods

		private void LoadEventLogSources()
		{
			lock (mutex)
			{
				// Copies persisted sources into the dictionary, replacing any entry with the same
				// SourceID.
				dalc.Query<EventSourceDataObject>( EventSourceDataObject.SelectSql, EventSourceDataObject.Read ).ToList().ForEach (els =>
				{
					var es = new EventSource (els.SourceID, els.Name);

					if (sources.ContainsKey (es.SourceID))
						sources [es.SourceID] = es;
					else
					sources.Add (es.SourceID, es);
				});
			}
		}

		#endregion

		public void Dispose()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Repeated calls do nothing after the first; dalc is disposed only when called with true.
		/// </summary>
		public void Dispose( bool disposing )
		{
			if (this.disposed)
				return;
			if (disposing && (dalc != null))
				dalc.Dispose ();
			this.disposed = true;
		}

		#region EventLogManager.EventSourceDataObject Class

		/// <summary>
		/// Maps rows of CoreEventSource to and from the dalc's parameter and reader delegates.
		/// </summary>
		private class EventSourceDataObject : BaseDataObject
		{
			#region Private Static Fields

			private static Dictionary<string, int> selectColumnCache = new Dictionary<string, int>();
			private static string[] columns = { "SourceID", "Name" };
			private static string tableName = "CoreEventSource";

			#endregion

			#region Static Methods

			static EventSourceDataObject()
			{
				// Passes the cache and SelectSql by ref, so the base helper can set both once per
				// type, before any Read or query.
				PopulateSelectCache( columns, tableName, ref selectColumnCache, ref SelectSql );
			}

			#endregion

			#region Internal Properties

			internal Guid SourceID { get; set; }
			internal string Name { get; set; }

			#endregion

			#region Internal Static Fields

			internal static string SelectSql;
			internal static string UpdateSql = @"insert or replace into CoreEventSource (
                                                    SourceID, Name ) values ( 
                                                    @SourceID, @Name )";

			#endregion

			#region Public Static Fields

			public static Func< IDataRecord, EventSourceDataObject > Read = 
			
				record =>
				{
					// The values array is sized by the cache count, and each field is then picked
					// by the position stored in the cache under its column name.
					var values = new object[ selectColumnCache.Count ];
					record.GetValues( values );

					return new EventSourceDataObject
					{
						SourceID = values.GetValue<Guid>( selectColumnCache[ "SourceID" ] ),
						Name = values.GetValue<string>( selectColumnCache[ "Name" ] )
					};
				};

			/// <summary>
			/// Parameters are created without values; FillParameters then sets each one by name.
			/// </summary>
			public static Func< EventSourceDataObject, IDalc, IEnumerable< IDbDataParameter > > GenerateParameters = 
			
				( instance, dalc ) => new List< IDbDataParameter >
				{
					dalc.CreateInParameter( "@SourceID", System.Data.DbType.Guid ),
					dalc.CreateInParameter( "@Name", System.Data.DbType.String )

				};

			public static Action< EventSourceDataObject, IEnumerable< IDbDataParameter > > FillParameters = 
			
				( instance, parameters ) =>
				{
					// First throws if GenerateParameters did not create a parameter with this
					// name.
					parameters.Where( p => p.ParameterName == "@SourceID" ).First().Value = instance.SourceID;
					parameters.Where( p => p.ParameterName == "@Name" ).First().Value = instance.Name;

				};

			#endregion
		}

		#endregion

		#region EventLogManager.EventLogDataObject Class

		private class EventLogDataObject : BaseDataObject
		{
			#region Private Static Fields

			private static Dictionary<string, int> selectColumnCache = new Dictionary<string, int>();
			/// <summary>
			/// Same order as the explicit select list in LoadEventLogs.
			/// </summary>
			private static string[] columns = { "EventID", "SourceID", "Log", "Level", "Code", "Data", "Exception", "LoggedUtc" };
			private static string tableName = "CoreEventLog";

			#endregion

			#region Static Methods

			static EventLogDataObject()
			{
				PopulateSelectCache( columns, tableName, ref selectColumnCache, ref SelectSql );
			}

			#endregion

			#region Internal Properties

			internal Guid EventID { get; set; }
			internal Guid SourceID { get; set; }
			internal int Log { get; set; }
			internal int Level { get; set; }
			internal int Code { get; set; }
			internal string Data { get; set; }
			internal string Exception { get; set; }
			/// <summary>
			/// Time stored as a long produced by DateTimeUtil.ToTimeT, compared numerically in the
			/// SQL filters.
			/// </summary>
			internal long LoggedUtc { get; set; }

			#endregion

			#region Internal Static Fields

			internal static string SelectSql;
			internal static string UpdateSql = @"insert or replace into CoreEventLog (
                                                    EventID, SourceID, Log, Level, Code, Data, Exception, LoggedUtc ) values ( 
                                                    @EventID, @SourceID, @Log, @Level, @Code, @Data, @Exception, @LoggedUtc )";

			#endregion

			#region Public Static Fields

			public static Func< IDataRecord, EventLogDataObject > Read = 
			
				record =>
				{
					var values = new object[ selectColumnCache.Count ];
					record.GetValues( values );

					return new EventLogDataObject
					{
						EventID = values.GetValue<Guid>( selectColumnCache[ "EventID" ] ),
						SourceID = values.GetValue<Guid>( selectColumnCache[ "SourceID" ] ),
						Log = values.GetValue<int>( selectColumnCache[ "Log" ] ),
						Level = values.GetValue<int>( selectColumnCache[ "Level" ] ),
						Code = values.GetValue<int>( selectColumnCache[ "Code" ] ),
						Data = values.GetValue<string>( selectColumnCache[ "Data" ] ),
						Exception = values.GetValue<string>( selectColumnCache[ "Exception" ] ),
						LoggedUtc = values.GetValue<long>( selectColumnCache[ "LoggedUtc" ] )
					};
				};

			public static Func< EventLogDataObject, IDalc, IEnumerable< IDbDataParameter > > GenerateParameters = 
			
				( instance, dalc ) => new List< IDbDataParameter >
				{
					dalc.CreateInParameter( "@EventID", System.Data.DbType.Guid ),
					dalc.CreateInParameter( "@SourceID", System.Data.DbType.Guid ),
					dalc.CreateInParameter( "@Log", System.Data.DbType.Int32 ),
					dalc.CreateInParameter( "@Level", System.Data.DbType.Int32 ),
					dalc.CreateInParameter( "@Code", System.Data.DbType.Int32 ),
					dalc.CreateInParameter( "@Data", System.Data.DbType.String ),
					dalc.CreateInParameter( "@Exception", System.Data.DbType.String ),
					dalc.CreateInParameter( "@LoggedUtc", System.Data.DbType.Int64 )

				};

			public static Action< EventLogDataObject, IEnumerable< IDbDataParameter > > FillParameters = 
			
				( instance, parameters ) =>
				{
					parameters.Where( p => p.ParameterName == "@EventID" ).First().Value = instance.EventID;
					parameters.Where( p => p.ParameterName == "@SourceID" ).First().Value = instance.SourceID;
					parameters.Where( p => p.ParameterName == "@Log" ).First().Value = instance.Log;
					parameters.Where( p => p.ParameterName == "@Level" ).First().Value = instance.Level;
					parameters.Where( p => p.ParameterName == "@Code" ).First().Value = instance.Code;
					parameters.Where( p => p.ParameterName == "@Data" ).First().Value = instance.Data;
					parameters.Where( p => p.ParameterName == "@Exception" ).First().Value = instance.Exception;
					parameters.Where( p => p.ParameterName == "@LoggedUtc" ).First().Value = instance.LoggedUtc;

				};

			#endregion
		}

		#endregion
	}
}
