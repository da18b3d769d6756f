/*
 * Supplies SQLite-specific data access through a connection string built once from the database
 * service's file. It checks whether an object exists in both the permanent and temporary schema
 * catalogs. It also produces a text dump of each table's definition followed by insert statements
 * that recreate its rows.
 */
using System;
using System.Data;
using Mono.Data.Sqlite;
using OpenSplash.Database;
using OpenSplash.Logging;
using System.Text;

namespace OpenSplash.DataAccess
{
	internal class SqliteDalc : BaseDalc
	{
		static SqliteDalc()
		{
			// Runs once per type, so every instance shares this connection string, and a later
			// change to the database file is not picked up.
			settings = new ConnectionStringSettings("OpenSplash", string.Format("Data Source={0};", DatabaseService.DatabaseFile),
				"Mono.Data.Sqlite");
		}

		public SqliteDalc()
		{
		}

		public SqliteDalc(bool logAll)
			: base(logAll)
		{
		}

		static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		static ConnectionStringSettings settings;

		protected override ConnectionStringSettings Settings
		{
			get { return settings; }
		}

		protected override bool Exists(string type, string name)
		{
			// The non-short-circuit | queries both catalogs every time; the result is true when
			// either one has a matching object.
			return Exists(type, name, "sqlite_master") | Exists(type, name, "sqlite_temp_master");
		}

		private bool Exists(string type, string name, string master)
		{
			return Query<int>(string.Format("select count(*) from {0} where Type='{1}' and Name='{2}'", master, EscapeLiteral(type), EscapeLiteral(name))) > 0;
		}

		private static string EscapeLiteral(string value)
		{
			// Doubles single quotes so the value can sit inside a SQL literal, for example it's
			// becomes it''s; null passes through unchanged.
			return value == null ? null : value.Replace("'", "''");
		}

		internal string Dump()
		{
			StringBuilder dump = new StringBuilder();

			using (SqliteCommand command = (SqliteCommand)CreateCommand("PRAGMA writeable_schema = ON", CommandType.Text))
			{
				OpenConnection();
				command.ExecuteNonQuery();

				command.CommandText = "SELECT name, type, sql FROM sqlite_master WHERE sql NOT NULL AND type=='table'";
				using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
				{
					DataSet masters = new DataSet();
					adapter.Fill(masters);

					foreach (DataTable table in masters.Tables)
					{
						foreach (DataRow row in table.Rows)
						{
							if (row.ItemArray.Length > 0)
							{
								// Each table's CREATE text is appended with a semicolon but no
								// line break, and its generated inserts then follow one per line.
								dump.AppendFormat("{0};", row["sql"]);
								command.CommandText = string.Format("PRAGMA table_info({0})", row["name"]);

								using (SqliteDataAdapter tableAdapter = new SqliteDataAdapter(command))
								{
									DataSet tableInfo = new DataSet();
									tableAdapter.Fill(tableInfo);

									StringBuilder select = new StringBuilder();
									// Builds a query whose result rows are insert statements; for
									// table T with columns a and b it yields: select 'insert into
									// ' || '"T"' || ' VALUES(' || quote("a") || ',' || quote("b")
									// || ')' FROM "T".
									select.AppendFormat("select 'insert into ' || '\"{0}\"' || ' VALUES(' || ", row["name"]);
									foreach (DataTable info in tableInfo.Tables)
									{
										int count = 0;
										foreach (DataRow column in info.Rows)
										{
											if (column.ItemArray.Length > 0)
											{
												if (count > 0) select.Append(") || ',' || ");
												select.AppendFormat("quote(\"{0}\"", column["name"]); count++;
											}
										}
										select.Append(") ");
									}
									select.AppendFormat("|| ')' FROM  \"{0}\"", row["name"]);
									command.CommandText = select.ToString();

									try
									{
										using (SqliteDataReader insert = command.ExecuteReader())
										{
											while (insert.Read())
											{
												dump.AppendLine(insert[0].ToString() + ";");
											}
										}	
									}
									catch (Exception ex)
									{
										// A table whose insert query fails is logged and skipped,
										// so the dump continues with the remaining tables.
										logger.Warn(string.Format("Encountered an error dumping a record. The data may be corrupt [{0}]", select), ex);
									}
								}
							}
						}
					}
				}

			}

			return dump.ToString();
		}
	}
}
