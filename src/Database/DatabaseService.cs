using System;
using System.IO;
using System.Reflection;
using OpenSplash.DataAccess;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;

namespace OpenSplash.Database
{
	/// <summary>
	/// The player's SQLite database. On start it is recovered if needed, then migrated to the
	/// newest schema.
	/// </summary>
	public class DatabaseService : IInitialiseService, IRequiredService
	{
		private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// The database file, in the player's root folder.
		/// </summary>
		public static string DatabaseFile
		{
			get { return Path.Combine(OpenSplash.Environment.Paths.RootDirectory, "OpenSplash.db"); }
		}

		/// <summary>
		/// Set when the schema was created on this start, so that the server sends the
		/// configuration tasks again; cleared once it has.
		/// </summary>
		public bool MustCreateConfigurationTasks { get; set; }

		public string ServiceName
		{
			get { return "OpenSplash.Database.DatabaseService"; }
		}

		public IDalc CreateDalc()
		{
			return new SqliteDalc();
		}

		public void Initialise()
		{
			try
			{
				Recover();
			}
			catch (DatabaseRecovery.DatabaseIntegrityException ex)
			{
				// The damaged file is moved aside and journaled: a second run rebuilds it.
				logger.Warn("Rebuilding the database from its journal", ex);
				Recover();
			}

			using (var dalc = new SqliteDalc())
			{
				var migrator = new DatabaseMigrator(dalc);
				migrator.OnDatabaseSchemaCreated += (sender, e) => MustCreateConfigurationTasks = true;
				migrator.Migrate();
			}
		}

		private static void Recover()
		{
			using (var recovery = new DatabaseRecovery())
			{
				recovery.Run();
			}
		}
	}
}
