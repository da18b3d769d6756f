/*
 * Brings the database schema up to the newest version defined by the migration methods below.
 * Migrate first checks for CoreMetadata, and if it is missing creates the base tables with a
 * stored schema version of 0. It then reads the stored version and finds, by reflection, every
 * private instance method marked with the migration attribute. Each method whose version is above
 * the stored one runs in increasing order, and the stored version is updated after each one
 * returns true, so steps already recorded are not run again. A stored version above the highest
 * method, or a method returning false, raises DatabaseMigrationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using OpenSplash.DataAccess;
using OpenSplash.Logging;

namespace OpenSplash.Database
{
	/// <summary>
	/// The only state is the data access object passed in. Handlers for OnDatabaseSchemaCreated
	/// must be attached before Migrate is called, or they will not see the event when the base
	/// schema is created.
	/// </summary>
	internal class DatabaseMigrator
	{
		/// <summary>
		/// Migrate throws this for a stored version that is too high or a migration that returns
		/// false. CreateSchemaAndInitialise throws it to wrap any failure while creating the
		/// schema, with the original exception as InnerException.
		/// </summary>
		public class DatabaseMigrationException : Exception
		{
			public DatabaseMigrationException()
			{
			}

			public DatabaseMigrationException(string message) : base(message)
			{
			}

			public DatabaseMigrationException(string message, Exception innerException) : base(message, innerException)
			{
			}
		}

		/// <summary>
		/// Tags a migration method with the schema version it produces. Migrate reads the tag with
		/// GetCustomAttributes(false). Because the attribute is a private nested class, only
		/// methods of this class can carry it.
		/// </summary>
		private sealed class DatabaseMigrationMethodAttribute : Attribute
		{
			public int Version { get; private set; }

			public DatabaseMigrationMethodAttribute(int version)
			{
				Version = version;
			}
		}

		private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Every statement in this class goes through this object. The migrator receives it from
		/// the caller and never disposes it.
		/// </summary>
		private BaseDalc dalc;


		public DatabaseMigrator(BaseDalc dataAccess)
		{
			dalc = dataAccess;
		}

		/// <summary>
		/// Checks the schema version and upgrades the schema if necessary
		/// </summary>
		public void Migrate()
		{
			// The presence of CoreMetadata is the only test for an existing schema. When it is
			// missing, every base table is dropped and created again at version 0, so every
			// migration below then runs starting from 1.
			if (!dalc.TableExists("CoreMetadata"))
			{
				CreateSchemaAndInitialise();
			}

			// Get the version
			int schemaVersion = dalc.Query<int>("select Value from CoreMetadata where Property = 'Database.SchemaVersion'");

			// Get a list of all the migrations that have been defined
			var migrations = GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
						 .Where(m => m.GetCustomAttributes(false).Any(x => x is DatabaseMigrationMethodAttribute))
						 .Select(m => new
						 {
							 Method = m,
							 Version = ((DatabaseMigrationMethodAttribute)m.GetCustomAttributes(false).Where(x => x is DatabaseMigrationMethodAttribute).First()).Version
						 });

			// With no tagged methods there is nothing to compare against, so the stored version is
			// only logged.
			if (migrations.Any())
			{
				// The highest tagged version is the target. For example, with methods 1 to 25 and
				// a stored version of 22, the loop below runs versions 23, 24 and 25.
				int highestMigrationVersion = migrations.Max(x => x.Version);

				// A stored version above every defined method cannot be brought down by this code,
				// so Migrate stops before touching any table.
				if (schemaVersion > highestMigrationVersion)
				{
					throw new DatabaseMigrationException(string.Format("Database schema version {0} is too high", schemaVersion));
				}
				else if (schemaVersion < highestMigrationVersion)
				{
					logger.InfoFormat("Migrating database schema from version {0} to version {1}", schemaVersion, highestMigrationVersion);

					// Iterate through each version (from ( current + 1 ) to version) and execute the migration method
					for (var version = schemaVersion + 1; version <= highestMigrationVersion; version++)
					{
						// migrations is a deferred query, so this rescans the class's methods on
						// every pass. If no method has this version, First throws
						// InvalidOperationException, so versions must run from 1 to the highest
						// with no gap. If two methods share a version, whichever one reflection
						// lists first runs.
						var function = migrations.Where(m => m.Version == version).Select(m => m.Method).First();

						// The methods take no arguments, and the boxed result is cast to bool. An
						// exception thrown inside a method reaches the caller wrapped in
						// TargetInvocationException, and the stored version stays at the last
						// completed step. The version row is written after every successful step:
						// from 22, it reads '23' before MigrateVersion24 starts.
						if ((bool)function.Invoke(this, null))
						{
							// Update the database schema version number
							dalc.Execute(string.Format("update CoreMetadata set Value = '{0}' where Property = 'Database.SchemaVersion'", version));
						}
						else
						{
							// A false return stops the loop; later versions are not attempted and
							// the stored version stays at version minus one.
							throw new DatabaseMigrationException(string.Format("Unexpected error migrating database schema at version [{0}]", version));
						}
					}
				}
				else
				{
					logger.InfoFormat("Database schema version {0} is up-to-date", schemaVersion);
				}
			}
			else
			{
				// Reached only when the class defines no tagged methods at all.
				logger.InfoFormat("Database schema version {0} is up-to-date", schemaVersion);
			}
		}

		/// <summary>
		/// Raised synchronously, with the migrator as sender, once every base-schema statement has
		/// executed and before any migration runs. A handler that throws makes schema creation fail
		/// with DatabaseMigrationException.
		/// </summary>
		public event System.EventHandler OnDatabaseSchemaCreated;

		/// <summary>
		/// Builds the version 0 layout as one ordered list of statements: drops first, then
		/// creates. A table is always created before any table whose foreign key refers to it.
		/// Later columns and tables arrive only through the migrations.
		/// </summary>
		private void CreateSchemaAndInitialise()
		{
			logger.Info("Creating and initialising database schema");

			var statements = new List<string>();

			// Drop any tables that exist
			statements.Add("drop table if exists CoreMetadata");
			// Using "if exists" keeps these drops from failing on a fresh file. Any of these
			// tables left from an earlier schema that lacks CoreMetadata is removed with its data.
			statements.Add("drop table if exists CoreConfiguration");
			statements.Add("drop table if exists CorePlayer");
			statements.Add("drop table if exists CoreFaceLayout");
			statements.Add("drop table if exists CoreZoneLayout");
			statements.Add("drop table if exists CoreZoneLoops");
			statements.Add("drop table if exists CoreZoneLoopSpots");
			statements.Add("drop table if exists CoreDesigns");
			statements.Add("drop table if exists CorePlayLog");
			statements.Add("drop table if exists CoreEventSource");
			statements.Add("drop table if exists CoreEventLog");
			statements.Add("drop table if exists CoreTasks");
			statements.Add("drop table if exists CoreTaskLog");

			// Create the tables
			statements.Add(@"
                create table CoreMetadata (
                    Property    varchar not null,
                    Value       varchar not null,
                    primary key ( Property )
                );");

			// Insert the initial metadata
			statements.Add("insert into CoreMetadata (Property, Value) values ('Database.SchemaVersion', '0');");

			// Create the tables
			statements.Add(@"
                create table CoreConfiguration (
                    Key     varchar not null,
                    Value   varchar not null,
                    primary key ( Key )
                );");

			// The fixed lengths hold a 32-character key and a MAC address written as six hex pairs
			// with five separators.
			statements.Add(@"
                create table CorePlayer (
                    PlayerID            guid not null,
                    HardwareKey         char(32) not null,
                    PrimaryMacAddress   char(17) not null,
                    LastCheckInUtc      datetime null,
                    primary key ( PlayerID )
                );");

			statements.Add(@"
                create table CoreFaceLayout (
                    FaceID      guid not null,
                    PlayerID    guid not null,
                    Height      int not null,
                    Width       int not null,
                    X           int not null,
                    Y           int not null,
                    primary key ( FaceID ),
                    foreign key ( PlayerID ) references CorePlayer ( PlayerID )
                );");
			// Each foreign-key column used for lookups gets its own index, as here and on the
			// tables below.
			statements.Add("create index IX_CoreFaceLayout_CorePlayer on CoreFaceLayout ( PlayerID );");

			statements.Add(@"
                create table CoreZoneLayout (
                    ZoneID  guid not null,
                    FaceID  guid not null,
                    Height  int not null,
                    Width   int not null,
                    X       int not null,
                    Y       int not null,
                    primary key ( ZoneID ),
                    foreign key ( FaceID ) references CoreFaceLayout ( FaceID )
                );");
			statements.Add("create index IX_CoreZoneLayout_CoreFaceLayout on CoreZoneLayout ( FaceID );");

			// In this layout BundleID is nullable and outside the key. Version 14 makes it part of
			// the primary key.
			statements.Add(@"
                create table CoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null,
                    primary key ( DesignID )
                );");

			// A zone loop belongs to one zone through ZoneID. Deleting a zone's layout row would
			// conflict with this reference.
			statements.Add(@"
                create table CoreZoneLoops (
                    ZoneLoopID      guid not null,
                    ZoneID          guid not null,
                    Start           bigint not null,
                    End             bigint not null,
                    LengthS         int not null,
                    FixedSpots      bit not null,
                    Overbookable    bit not null,
                    primary key ( ZoneLoopID ),
                    foreign key ( ZoneID ) references CoreZoneLayout ( ZoneID )
                );");
			statements.Add("create index IX_CoreZoneLoops_CoreZoneLayout on CoreZoneLoops ( ZoneID );");

			// The key covers ZoneLoopSpotID alone here. Version 5 widens it to four columns.
			statements.Add(@"
                create table CoreZoneLoopSpots (
                    ZoneLoopSpotID  guid not null,
                    ZoneLoopID      guid not null,
                    BookingID       guid null,
                    BundleID        guid null,
                    LengthS         int not null,
                    Start           bigint not null,
                    End             bigint not null,
                    StartTimeS      int null,
                    EndTimeS        int null,
                    WeekDays        int null,
                    PlayOrder       int null,
                    primary key ( ZoneLoopSpotID ),
                    foreign key ( ZoneLoopID ) references CoreZoneLoops ( ZoneLoopID ),
                    foreign key ( BundleID ) references CoreDesigns ( BundleID )
                );");
			statements.Add("create index IX_CoreZoneLoopSpots_CoreZoneLoops on CoreZoneLoopSpots ( ZoneLoopID );");
			statements.Add("create index IX_CoreZoneLoopSpots_CoreDesigns on CoreZoneLoopSpots ( BundleID );");

			// With no primary key, identical play rows can be stored more than once.
			statements.Add(@"
                    create table CorePlayLog (
                        PlayerID    guid not null,
                        DesignID    guid not null,
                        BookingID   guid null,
                        Played      long not null,
                        foreign key ( PlayerID ) references CorePlayer ( PlayerID )
                );");
			statements.Add("create index IX_CorePlayLog_CorePlayer on CorePlayLog ( PlayerID );");

			statements.Add(@"
                    create table CoreEventSource (
                        SourceID    guid not null,
                        Name        varchar not null,
                        primary key ( SourceID )
                );");

			// Each event row must name a source that already exists in CoreEventSource.
			statements.Add(@"
                    create table CoreEventLog (
                        EventID     guid not null,
                        SourceID    guid not null,
                        Log         int not null,
                        Level       int not null,
                        Code        int null,
                        Data        varchar null,
                        Exception   varchar null,
                        LoggedUtc   bigint not null,
                        primary key ( EventID ),
                        foreign key ( SourceID ) references CoreEventSource ( SourceID )
                );");
			statements.Add("create index IX_CoreEventLog_CoreEventSource on CoreEventLog ( SourceID );");

			// Tasks are keyed by instance, so the same TaskID can be queued several times.
			statements.Add(@"
                    create table CoreTasks (
                        TaskInstanceID  guid not null,
                        TaskID          varchar not null,
                        Run             bigint not null,
                        Immediately     bit not null,
                        Parameters      varchar null,
                        primary key ( TaskInstanceID )
                );");

			// Keyed by TaskInstanceID alone, this table holds at most one log row per task
			// instance.
			statements.Add(@"
                    create table CoreTaskLog (
                        TaskInstanceID  guid not null,
                        Ran             long not null,
                        Status          int not null,
                        Result          varchar null,
                        Exception       varchar null,
                        primary key ( TaskInstanceID )
                );");

			try 
			{
				// The whole list is passed in one call. Execution order is list order, so each
				// drop precedes the matching create.
				dalc.Execute(statements);

				// The event is raised inside the try block, so a failing handler is reported the
				// same way as a failing statement.
				if (OnDatabaseSchemaCreated != null)
				{
					OnDatabaseSchemaCreated.Invoke(this, new System.EventArgs());
				}
			}
			catch (Exception ex)
			{
				// The original exception is kept as InnerException. The success message below is
				// logged only if no exception occurred.
				throw new DatabaseMigrationException("An unexpected error occurred creating and initialising the database schema. Check the InnerException for details.", ex);
			}

			// Only reached when every statement and any event handler completed without throwing.
			logger.Info("Database schema created and initialised");
		}

		//
		// List the migration methods in increasing order, with no gaps
		//

		[DatabaseMigrationMethod(1)]
		private bool MigrateVersion1()
		{
			// Makes no schema change, but returning true still advances the stored version to 1.
			return true;
		}

		[DatabaseMigrationMethod(2)]
		private bool MigrateVersion2()
		{
			// SQLite only accepts a NOT NULL column added by ALTER TABLE if it has a default.
			// Existing rows take that default, here 0, and the same holds for each column addition
			// below.
			dalc.Execute("alter table CoreDesigns add column Locked bit not null default 0");
			return true;
		}

		[DatabaseMigrationMethod(3)]
		private bool MigrateVersion3()
		{
			dalc.Execute("alter table CoreDesigns add column LockedBy guid null");
			return true;
		}

		[DatabaseMigrationMethod(4)]
		private bool MigrateVersion4()
		{
			// Like version 1, this only advances the stored version, here to 4.
			return true;
		}

		/// <summary>
		/// SQLite cannot change a primary key in place. The table is therefore copied out, dropped,
		/// created again with the wider key, and copied back.
		/// </summary>
		[DatabaseMigrationMethod(5)]
		private bool MigrateVersion5()
		{
			//
			// Primary key on CoreZoneLoopSpots only includes ZoneLoopSpotID, but BundleID needs to be added
			//
			dalc.Execute(@"
                create table TmpZoneLoopSpots (
                    ZoneLoopSpotID  guid not null,
                    ZoneLoopID      guid not null,
                    BookingID       guid null,
                    BundleID        guid null,
                    LengthS         int not null,
                    Start           bigint not null,
                    End             bigint not null,
                    StartTimeS      int null,
                    EndTimeS        int null,
                    WeekDays        int null,
                    PlayOrder       int null
                );");

			// select * depends on the temporary table listing the same columns, in the same order,
			// as CoreZoneLoopSpots at version 4.
			dalc.Execute("insert into TmpZoneLoopSpots select * from CoreZoneLoopSpots");
			// Dropping the table also drops its two indexes, so both are created again below under
			// the same names.
			dalc.Execute("drop table CoreZoneLoopSpots");

			dalc.Execute(@"
                create table CoreZoneLoopSpots (
                    ZoneLoopSpotID  guid not null,
                    ZoneLoopID      guid not null,
                    BookingID       guid null,
                    BundleID        guid null,
                    LengthS         int not null,
                    Start           bigint not null,
                    End             bigint not null,
                    StartTimeS      int null,
                    EndTimeS        int null,
                    WeekDays        int null,
                    PlayOrder       int null,
                    primary key ( ZoneLoopSpotID, BundleID, Start, End ),
                    foreign key ( ZoneLoopID ) references CoreZoneLoops ( ZoneLoopID ),
                    foreign key ( BundleID ) references CoreDesigns ( BundleID )
                );");

			dalc.Execute("create index IX_CoreZoneLoopSpots_CoreZoneLoops on CoreZoneLoopSpots ( ZoneLoopID );");
			dalc.Execute("create index IX_CoreZoneLoopSpots_CoreDesigns on CoreZoneLoopSpots ( BundleID );");
			// Rows that share the same ZoneLoopSpotID, BundleID, Start and End would break the new
			// key and make this insert fail.
			dalc.Execute("insert into CoreZoneLoopSpots select * from TmpZoneLoopSpots");

			// The temporary table is removed only after the copy back succeeds.
			dalc.Execute("drop table TmpZoneLoopSpots");

			return true;
		}

		[DatabaseMigrationMethod(6)]
		private bool MigrateVersion6()
		{
			dalc.Execute("alter table CoreDesigns add column PlayToEnd bit not null default 0");
			return true;
		}

		[DatabaseMigrationMethod(7)]
		private bool MigrateVersion7()
		{
			// Existing designs take a Volume of 50.
			dalc.Execute("alter table CoreDesigns add column Volume int not null default 50");
			return true;
		}

		[DatabaseMigrationMethod(8)]
		private bool MigrateVersion8()
		{
			dalc.Execute("alter table CoreDesigns add column Stretch int not null default 1");
			return true;
		}

		[DatabaseMigrationMethod(9)]
		private bool MigrateVersion9()
		{
			dalc.Execute("alter table CoreDesigns add column Width int not null default 0");
			return true;
		}

		[DatabaseMigrationMethod(10)]
		private bool MigrateVersion10()
		{
			dalc.Execute("alter table CoreDesigns add column Height int not null default 0");
			return true;
		}

		[DatabaseMigrationMethod(11)]
		private bool MigrateVersion11()
		{
			// Stands alone, with no foreign key to any other table.
			dalc.Execute(@"
                    create table CorePartialDownloads (
                        TempFileID             guid not null,
                        ServerFileID           guid not null,
                        BytesDownloaded        bigint not null,
                        CurrentChunkIndex      int null,
                        primary key ( TempFileID )
                );");

			return true;
		}

		[DatabaseMigrationMethod(12)]
		private bool MigrateVersion12()
		{
			// Both zone columns belong to version 12. Its version is recorded only after both
			// statements succeed.
			dalc.Execute("alter table CoreZoneLayout add column EnableSynchronization bit not null default 0");
			dalc.Execute("alter table CoreZoneLayout add column SynchronizationMasterID guid null");
			return true;
		}

		[DatabaseMigrationMethod(13)]
		private bool MigrateVersion13()
		{
			dalc.Execute("alter table CoreDesigns add column TriggeredByBundleID guid null");
			return true;
		}

		/// <summary>
		/// Makes BundleID part of the primary key of CoreDesigns. This uses the same copy, drop,
		/// recreate and copy-back sequence as version 5.
		/// </summary>
		[DatabaseMigrationMethod(14)]
		private bool MigrateVersion14()
		{
			// The columns follow CoreDesigns after versions 2, 3, 6 to 10 and 13, in the order
			// those versions added them, so select * lines up.
			dalc.Execute(@"
                create table TmpCoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null, 
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    PlayToEnd bit not null default 0, 
                    Volume int not null default 50, 
                    Stretch int not null default 1, 
                    Width int not null default 0, 
                    Height int not null default 0, 
                    TriggeredByBundleID guid null,
                    primary key ( DesignID )
                );");

			dalc.Execute("insert into TmpCoreDesigns select * from CoreDesigns;");
			dalc.Execute("drop table CoreDesigns;");

			// With the key now (DesignID, BundleID), one design can be stored once under each
			// bundle it belongs to.
			dalc.Execute(@"
                create table CoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid not null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null, 
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    PlayToEnd bit not null default 0, 
                    Volume int not null default 50, 
                    Stretch int not null default 1, 
                    Width int not null default 0, 
                    Height int not null default 0, 
                    TriggeredByBundleID guid null,
                    primary key ( DesignID, BundleID )
                );");

			// A row with a null BundleID has no place under the new key and is not copied; the
			// server sends its design again at the next check-in.
			dalc.Execute("insert into CoreDesigns select * from TmpCoreDesigns where BundleID is not null;");
			// The temporary table is removed only after the filtered copy back succeeds.
			dalc.Execute("drop table TmpCoreDesigns;");

			return true;
		}

		[DatabaseMigrationMethod(15)]
		private bool MigrateVersion15()
		{
			dalc.Execute(@"
                create table CoreDesignAdditionalFiles (
                    DesignAdditionalFileID guid not null,
                    DesignID guid not null,
                    Name varchar not null,
                    Checksum varchar not null,
                    LastModifiedOnUtc datetime not null,
                    FileID guid not null,
                    primary key ( DesignAdditionalFileID )
                );");

			// Existing designs start with external additional files turned off.
			dalc.Execute("alter table CoreDesigns add column EnableExternalAdditionalFiles bit not null default 0;");
			dalc.Execute("alter table CoreDesigns add column ExternalAdditionalFilesFolderName varchar null;");
			return true;
		}

		[DatabaseMigrationMethod(16)]
		private bool MigrateVersion16()
		{
			// Existing zones start with transitions off and a duration of 0 ms, and existing
			// designs do not disable transitions.
			dalc.Execute("alter table CoreZoneLayout add column EnableTransitions bit not null default 0;");
			dalc.Execute("alter table CoreZoneLayout add column TransitionDurationMs int not null default 0;");
			dalc.Execute("alter table CoreDesigns add column DisableTransitions bit not null default 0;");
			return true;
		}

		[DatabaseMigrationMethod(17)]
		private bool MigrateVersion17()
		{
			// Both validity bounds are nullable, so existing designs get no bounds.
			dalc.Execute("alter table CoreDesigns add column ValidFromUtc datetime null;");
			dalc.Execute("alter table CoreDesigns add column ValidUntilUtc datetime null;");
			return true;
		}

		[DatabaseMigrationMethod(18)]
		private bool MigrateVersion18()
		{
			dalc.Execute("alter table CoreDesigns add column Saturation int not null default 1;");
			return true;
		}

		[DatabaseMigrationMethod(19)]
		private bool MigrateVersion19()
		{
			dalc.Execute("alter table CoreDesigns add column DesignGroup varchar null;");
			return true;
		}

		[DatabaseMigrationMethod(20)]
		private bool MigrateVersion20()
		{
			dalc.Execute("alter table CoreDesigns add column DoNotPlay bit not null default 0;");
			return true;
		}

		[DatabaseMigrationMethod(21)]
		private bool MigrateVersion21()
		{
			// Variables are keyed by a generated ID, not by Name, so two rows can share a name.
			dalc.Execute(@"
                create table CorePlayerVariables (
                    PlayerVariableID  guid not null,
                    Name varchar not null,
                    Value varchar not null,
                    primary key ( PlayerVariableID )
                );");

			dalc.Execute(@"
                create table CoreDesignEvents (
                    DesignEventID  guid not null,
                    DesignID guid not null,
                    TriggerCode varchar not null,
                    ActionCode varchar not null,
                    Params varchar null,
                    primary key ( DesignEventID ),
                    foreign key ( DesignID ) references CoreDesigns ( DesignID )
                );");

			// Version 23 drops this index and creates it again.
			dalc.Execute("create index IX_CoreDesignEvents_CoreDesigns on CoreDesignEvents ( DesignID );");
			return true;
		}

		[DatabaseMigrationMethod(22)]
		private bool MigrateVersion22()
		{
			dalc.Execute("alter table CoreDesigns add column ContentCategoryID guid null;");
			return true;
		}

		/// <summary>
		/// Moves ContentCategoryID out of CoreDesigns into a table of its own. SQLite cannot drop a
		/// column here, so CoreDesigns is rebuilt without it.
		/// </summary>
		[DatabaseMigrationMethod(23)]
		private bool MigrateVersion23()
		{
			dalc.Execute(@"
                create table CoreDesignContentCategories (
                    DesignContentCategoryID  guid not null,
                    DesignID  guid not null,
                    ContentCategoryID  guid not null,
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    primary key ( DesignContentCategoryID )
                );");

			// The columns match CoreDesigns after version 22, ContentCategoryID included, in the
			// order versions 14 to 22 produced them.
			dalc.Execute(@"CREATE TABLE TmpCoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid not null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null, 
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    PlayToEnd bit not null default 0, 
                    Volume int not null default 50, 
                    Stretch int not null default 1, 
                    Width int not null default 0, 
                    Height int not null default 0, 
                    TriggeredByBundleID guid null, 
                    EnableExternalAdditionalFiles bit not null default 0, 
                    ExternalAdditionalFilesFolderName varchar null, 
                    DisableTransitions bit not null default 0, 
                    ValidFromUtc datetime null, 
                    ValidUntilUtc datetime null, 
                    Saturation int not null default 1,
                    DesignGroup varchar null,
                    DoNotPlay bit not null default 0,
                    ContentCategoryID guid null,
                    primary key ( DesignID, BundleID )
                );");
			// TmpCoreDesigns feeds both the category copy and the final reinsert. Because the copy
			// takes distinct pairs, design D under bundles B1 and B2, both with category C, yields
			// one row. D with C under B1 and E under B2 yields two rows.
			dalc.Execute("insert into TmpCoreDesigns select * from CoreDesigns;");
			// Each design's category moves into the new table, once per design, under a new ID.
			dalc.Execute("insert into CoreDesignContentCategories ( DesignContentCategoryID, DesignID, ContentCategoryID ) select randomblob(16), DesignID, ContentCategoryID from ( select distinct DesignID, ContentCategoryID from TmpCoreDesigns where ContentCategoryID is not null );");
			// The index is dropped and created again after the copy, on CoreDesignEvents, whichever
			// table the database had it on.
			dalc.Execute("drop index IX_CoreDesignEvents_CoreDesigns");
			// The copy in TmpCoreDesigns holds every row, so the table can be dropped and rebuilt
			// without ContentCategoryID.
			dalc.Execute("drop table CoreDesigns;");
			dalc.Execute(@"
                create table CoreDesigns (
                    DesignID    guid not null,
                    BundleID    guid not null,
                    BundleOrder int null,
                    URN varchar not null,
                    DurationMs  int null,
                    Checksum    varchar not null, 
                    Locked bit not null default 0, 
                    LockedBy guid null, 
                    PlayToEnd bit not null default 0, 
                    Volume int not null default 50, 
                    Stretch int not null default 1, 
                    Width int not null default 0, 
                    Height int not null default 0, 
                    TriggeredByBundleID guid null, 
                    EnableExternalAdditionalFiles bit not null default 0, 
                    ExternalAdditionalFilesFolderName varchar null, 
                    DisableTransitions bit not null default 0, 
                    ValidFromUtc datetime null, 
                    ValidUntilUtc datetime null, 
                    Saturation int not null default 1,
                    DesignGroup varchar null,
                    DoNotPlay bit not null default 0,
                    primary key ( DesignID, BundleID )
                );");
			// The column list is explicit because TmpCoreDesigns has one column more than the new
			// table, and select * would not match.
			dalc.Execute("insert into CoreDesigns select DesignID, BundleID, BundleOrder, URN, DurationMs, Checksum, Locked, LockedBy, PlayToEnd, Volume, Stretch, Width, Height, TriggeredByBundleID, EnableExternalAdditionalFiles, ExternalAdditionalFilesFolderName, DisableTransitions, ValidFromUtc, ValidUntilUtc, Saturation, DesignGroup, DoNotPlay from TmpCoreDesigns;");
			// The temporary table is removed only after the copy back succeeds.
			dalc.Execute("drop table TmpCoreDesigns;");
			// Recreated under the same name that version 21 used, so later steps and lookups find
			// it unchanged.
			dalc.Execute("create index IX_CoreDesignEvents_CoreDesigns on CoreDesignEvents ( DesignID );");

			return true;
		}

		[DatabaseMigrationMethod(24)]
		private bool MigrateVersion24()
		{
			// Unlike the int Saturation on CoreDesigns, this column is a float, with a default of
			// 1.
			dalc.Execute("alter table CoreZoneLoopSpots add column Saturation float not null default 1;");
			return true;
		}

		[DatabaseMigrationMethod(25)]
		private bool MigrateVersion25()
		{
			// Nullable, so existing spots have no following booking.
			dalc.Execute("alter table CoreZoneLoopSpots add column FollowedByBookingID guid null;");
			return true;
		}
	}
}
