/*
 * Checks the SQLite database at startup and restores it or sets it aside. If a journal.sql file
 * exists in the cache directory when an instance is constructed, Run first replays it as SQL and
 * deletes it. Run then checks integrity. On failure it dumps the database into the journal, moves
 * the database file to a timestamped backup, and throws DatabaseIntegrityException. A later
 * instance finds that journal and replays it.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using OpenSplash.DataAccess;
using OpenSplash.Environment;
using OpenSplash.Logging;

namespace OpenSplash.Database
{
	internal class DatabaseRecovery : IDisposable
	{
		public class DatabaseIntegrityException : Exception
		{
			public DatabaseIntegrityException() { }
			public DatabaseIntegrityException(string message) : base(message) { }
			public DatabaseIntegrityException(string message, Exception innerException) : base(message, innerException) { }
		}

		private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private bool needsRecovery;
		
		private OpenSplash.DataAccess.SqliteDalc dalc = new OpenSplash.DataAccess.SqliteDalc();
		private Uri journal = new Uri(Path.Combine(Paths.CacheDirectory, "journal.sql"));

		public DatabaseRecovery()
		{
			// This flag is fixed at construction. A journal written by Dump during the same Run is
			// therefore replayed only by a new instance.
			needsRecovery = OpenSplash.IO.File.Exists(journal);
		}

		public void Run()
		{
			if (needsRecovery)
			{
				Recover();
			}

			if (!CheckIntegrity())
			{
				Dump();

				Uri database = new Uri(DatabaseService.DatabaseFile);
				// The backup name appends local time in 12-hour yyyy-MM-dd_hh-mm-ss-tt form to the
				// database file name.
				Uri backup = new Uri(Path.Combine(Path.GetDirectoryName(database.LocalPath), string.Format("{0}.{1}", Path.GetFileName(database.LocalPath), DateTime.Now.ToString("yyyy-MM-dd_hh-mm-ss-tt"))));

				if (OpenSplash.IO.File.Exists(database))
				{
					// The connection is released before the move so the file is not held open.
					if (dalc != null)
					{
						dalc.Dispose();
					}

					OpenSplash.IO.File.Move(database, backup);
				}

				throw new DatabaseIntegrityException(string.Format("The database failed an integrity check. It was successfully journaled and backed up to {0}", backup));
			}
		}

		private void Recover()
		{
			logger.InfoFormat("Journal file exists at [{0}]. Recovering database from journal (this may take some time)", journal);

			using (Stream journalReader = OpenSplash.IO.File.OpenRead(journal))
			{
				using (StreamReader sr = new StreamReader(journalReader))
				{
					dalc.Execute(sr.ReadToEnd());
				}
			}

			logger.InfoFormat("Database recovered from journal");

			try
			{
				// If deletion fails, the failure is only logged, and the next instance replays the
				// same journal again.
				OpenSplash.IO.File.Delete(journal);
			}
			catch (Exception ex)
			{
				logger.Warn(string.Format("Failed to clean journal at [{0}]", journal), ex);
			}
		}

		private void Dump()
		{
			logger.InfoFormat("Dumping database to journal at [{0}] (this may take some time)", journal);

			using (Stream journalWriter = OpenSplash.IO.File.OpenWrite(journal, true))
			{
				using (StreamWriter sw = new StreamWriter(journalWriter))
				{
					sw.Write(dalc.Dump());
				}
			}
		}

		private bool CheckIntegrity()
		{
			string result = dalc.Query<string>("PRAGMA integrity_check");

			// integrity_check returns "ok" when no problem is found. The comparison ignores case.
			if (result.ToLower() != "ok")
			{
				logger.WarnFormat("Database failed integrity check: [{0}]", result);

				return false;
			}
			else
			{
				logger.Info("Database passed integrity check");

				return true;
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			if (dalc != null)
			{
				dalc.Dispose();
			}
		}

		#endregion
	}
}
