/*
 * Runs whole players as separate processes, each on a fresh root directory, and checks their
 * console output, player ID file and database. The tests cover service start order, schema
 * creation and migration, recovery of a damaged database, failed check-ins and master/slave
 * synchronisation. Run starts a player, hands it to a check, then requires a clean shutdown. A
 * root reused by a second Run gets the same management port. One test drives the database migrator
 * directly, on a file of its own, instead of through a player.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace OpenSplash.Tests
{
	/// <summary>
	/// Starts and ends of whole players, each in a process of its own.
	/// </summary>
	public class PlayerProcessTests
	{
		public PlayerProcessTests()
		{
			Host.Start();
		}

		/// <summary>
		/// Management port per root, filled on the root's first Run and guarded by a lock.
		/// </summary>
		static readonly System.Collections.Generic.Dictionary<string, int> ports = new System.Collections.Generic.Dictionary<string, int>();

		static string NewRoot()
		{
			return Path.Combine(Host.Root, "player-" + Guid.NewGuid().ToString("N"));
		}

		static string PlayerIDInFile(string root)
		{
			// Takes the text between the first '[' and the next ']' on the single PlayerID: line;
			// e.g. "PlayerID: [abc]" splits into "PlayerID: ", "abc" and "", giving "abc". Single
			// throws if there is no such line, or more than one.
			return File.ReadAllLines(Path.Combine(PlayerProcess.FilesDirectory(root), "etc", "player_id"))
				.Single(l => l.StartsWith("PlayerID:")).Split('[', ']')[1];
		}

		/// <summary>
		/// Runs a player on the root; the root keeps the management port of its first run, as the
		/// settings are stored in its database.
		/// </summary>
		static void Run(string root, Action<PlayerProcess> check)
		{
			int port;
			lock (ports)
				if (!ports.TryGetValue(root, out port))
					ports[root] = port = Host.FreePort();
			// The using disposes the player even when check throws; after the check, the exit code
			// must be 0 and the farewell line must be in the output.
			using (var player = new PlayerProcess(root, port))
			{
				check(player);
				Assert.Equal(0, player.Shutdown());
				Assert.Contains(player.Output, l => l.Contains("All services disposed. Goodbye."));
			}
		}

		[Fact]
		public void ServicesStartOnAFreshRootAndTheIdentitySurvivesALostDatabase()
		{
			var root = NewRoot();
			string playerID = null;
			Run(root, player =>
			{
				Assert.DoesNotContain(player.Output, l => l.StartsWith("W/") || l.StartsWith("E/"));
				// Keeps each initialised service's name from the first '[' after the marker to the
				// end of the line, so the list compared is in start order.
				var started = player.Output.Where(l => l.Contains("Service initialised [")).Select(l => l.Substring(l.IndexOf('[', l.IndexOf("Service initialised")))).ToList();
				Assert.Equal(new[] { "[OpenSplash.Database.DatabaseService]", "[OpenSplash.EventLog.EventLogService]", "[OpenSplash.Configuration.ConfigurationService]",
					"[OpenSplash.Player.PlayerService]", "[OpenSplash.Network.NetworkService]", "[OpenSplash.Download.DownloadService]", "[OpenSplash.Library.LibraryService]",
					"[OpenSplash.Layout.LayoutService]", "[OpenSplash.Layout.PlaylistService]", "[OpenSplash.Tasks.TaskService]", "[OpenSplash.Management.ManagementService]",
					"[OpenSplash.GUI.GUIService]" }, started);
				Assert.Equal("25", PlayerProcess.Query(root, "select Value from CoreMetadata where Property = 'Database.SchemaVersion'"));
				playerID = PlayerIDInFile(root);
				Assert.Equal(playerID, StoredPlayerID(root));
			});

			// With the database gone, the second run must still write the same player ID to the
			// file.
			File.Delete(PlayerProcess.DatabaseFile(root));
			Run(root, player => Assert.Equal(playerID, PlayerIDInFile(root)));
		}

		static string StoredPlayerID(string root)
		{
			var hex = PlayerProcess.Query(root, "select hex(PlayerID) from CorePlayer");
			// Turns the 32 hex digits into 16 bytes, e.g. "0A" into 10. new Guid(byte[]) reads the
			// first three fields little-endian, so this equals the file's ID only if the blob
			// holds Guid.ToByteArray order.
			return new Guid(Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray()).ToString();
		}

		[Fact]
		public void EmptyFileBecomesTheNewestSchemaAndAnOlderOneIsMigrated()
		{
			var root = NewRoot();
			Directory.CreateDirectory(PlayerProcess.FilesDirectory(root));
			// A zero-byte file stands where the database goes, and the player must turn it into
			// the newest schema.
			File.WriteAllBytes(PlayerProcess.DatabaseFile(root), new byte[0]);
			Run(root, player => Assert.Equal("25", PlayerProcess.Query(root, "select Value from CoreMetadata where Property = 'Database.SchemaVersion'")));

			// Dropping the column and lowering the stored version makes the file look older, so
			// the next run must migrate it.
			PlayerProcess.Query(root, "alter table CoreZoneLoopSpots drop column FollowedByBookingID");
			PlayerProcess.Query(root, "update CoreMetadata set Value = '24' where Property = 'Database.SchemaVersion'");

			Run(root, player =>
			{
				Assert.Contains(player.Output, l => l.Contains("Migrating database schema from version 24 to version 25"));
				Assert.Equal("25", PlayerProcess.Query(root, "select Value from CoreMetadata where Property = 'Database.SchemaVersion'"));
				// count(column) fails on a missing column, so getting 0 shows the column is back,
				// with no values set.
				Assert.Equal("0", PlayerProcess.Query(root, "select count(FollowedByBookingID) from CoreZoneLoopSpots"));
			});
		}

		/// <summary>A database of the player's own kind on a file of its own.</summary>
		class FileDalc : DataAccess.SqliteDalc
		{
			/// <summary>
			/// Static because the instance's Settings reads it; set it before constructing a
			/// FileDalc.
			/// </summary>
			public static string File;

			protected override DataAccess.ConnectionStringSettings Settings
			{
				get { return new DataAccess.ConnectionStringSettings("Test", "Data Source=" + File + ";", "Mono.Data.Sqlite"); }
			}
		}

		[Fact]
		public void MigrationsKeepContentCategoriesAndDropDesignsWithoutABundle()
		{
			FileDalc.File = Path.Combine(Host.Root, "migrated-" + Guid.NewGuid().ToString("N") + ".db");
			using (var dalc = new FileDalc())
			{
				var migrator = new Database.DatabaseMigrator(dalc);
				// Invokes a private instance method of the migrator by name; the steps run one
				// after another on the same dalc.
				Action<string> run = name => typeof(Database.DatabaseMigrator).GetMethod(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(migrator, null);
				run("CreateSchemaAndInitialise");
				for (int version = 1; version <= 22; version++)
				{
					// The two designs go in just before step 14: one with no bundle and one with a
					// bundle.
					if (version == 14)
					{
						dalc.Execute("insert into CoreDesigns ( DesignID, BundleID, URN, Checksum ) values ( x'01', null, 'loose.png', '' )");
						dalc.Execute("insert into CoreDesigns ( DesignID, BundleID, URN, Checksum ) values ( x'02', x'b0', 'red.png', '' )");
					}
					run("MigrateVersion" + version);
				}
				// Gives every design a category and puts the version back to 22, so Migrate
				// applies the later steps to this data.
				dalc.Execute("update CoreDesigns set ContentCategoryID = x'cc'");
				dalc.Execute("update CoreMetadata set Value = '22' where Property = 'Database.SchemaVersion'");
				migrator.Migrate();

				Assert.Equal("red.png", dalc.Query<string>("select group_concat(URN) from CoreDesigns"));
				// Only design 02 survives, so its ID and its category concatenate to "02" followed
				// by "CC".
				Assert.Equal("02CC", dalc.Query<string>("select group_concat(hex(DesignID) || hex(ContentCategoryID)) from CoreDesignContentCategories"));
			}
		}

		[Fact]
		public void DamagedDatabaseIsRebuiltFromItsJournal()
		{
			var root = NewRoot();
			string playerID = null;
			Run(root, player => playerID = PlayerIDInFile(root));

			// Damage an index page: the file still opens, but fails its integrity check.
			int page = int.Parse(PlayerProcess.Query(root, "select rootpage from sqlite_master where name = 'IX_CorePlayLog_CorePlayer'"));
			int pageSize = int.Parse(PlayerProcess.Query(root, "pragma page_size"));
			using (var file = new FileStream(PlayerProcess.DatabaseFile(root), FileMode.Open))
			{
				file.Position = (long)(page - 1) * pageSize;
				file.WriteByte(0xFF);
			}

			Run(root, player =>
			{
				Assert.Contains(player.Output, l => l.Contains("Database failed integrity check"));
				Assert.Contains(player.Output, l => l.Contains("Database recovered from journal"));
				Assert.Equal("ok", PlayerProcess.Query(root, "pragma integrity_check"));
				Assert.Equal(playerID, StoredPlayerID(root));
				// Exactly one file in the files directory may have a name starting with
				// OpenSplash.db.
				Assert.Single(Directory.GetFiles(PlayerProcess.FilesDirectory(root)), f => Path.GetFileName(f).StartsWith("OpenSplash.db."));
			});
		}

		[Fact]
		public void FailedCheckInIsLoggedAndRetriedAtTheNextInterval()
		{
			// This test starts no server on the last port, so check-ins fail; two logged errors
			// show the failure is retried.
			using (var player = new PlayerProcess(NewRoot(), Host.FreePort(), Host.FreePort()))
			{
				Wait.Until(() => player.Output.Count(l => l.StartsWith("E/") && l.Contains("checking in with the server")) >= 2, 60);
				Assert.Equal(0, player.Shutdown());
			}
		}

		/// <summary>
		/// The images a player showed in the synchronized zone, in order, with the time each was
		/// set; a slave sets each one when its master queues it.
		/// </summary>
		static List<KeyValuePair<DateTime, string>> Images(PlayerProcess player)
		{
			// Takes the fourth space-separated word of each line, and drops lines that end in
			// image none.
			return player.TimedOutput.Where(l => l.Value.StartsWith("SCREEN ImageView#") && l.Value.Contains(" image ") && !l.Value.EndsWith(" image none"))
				.Select(l => new KeyValuePair<DateTime, string>(l.Key, l.Value.Split(' ')[3])).ToList();
		}

		[Fact]
		public void SlavePlaysWhatItsMasterQueuesAndFallsBackWhenTheMasterStops()
		{
			// A server of their own: one synchronized zone showing red, then blue.
			var folder = Path.Combine(Host.Root, "sync-content");
			Directory.CreateDirectory(folder);
			foreach (var file in new[] { "red.png", "blue.png" })
				File.Copy(Path.Combine(Host.ContentFolder, file), Path.Combine(folder, file));
			var content = Host.Content(1080);
			var zone = content.Faces[0].Zones[0];
			// Keeps only the first zone, only its loop spots minus those of bundle Host.Id("b0",
			// 6), only designs of bundles Host.Id("b0", 1) and Host.Id("b0", 2), and no tasks.
			content.Faces[0].Zones.RemoveAt(1);
			zone.EnableSynchronization = true;
			content.ZoneLoopSpots.RemoveAll(z => z.ZoneLoopID != zone.ZoneID || z.BundleID == Host.Id("b0", 6));
			content.Designs.RemoveAll(d => d.BundleID != Host.Id("b0", 1) && d.BundleID != Host.Id("b0", 2));
			content.Tasks.Clear();
			Action write = () => File.WriteAllText(Path.Combine(folder, "content.json"), Newtonsoft.Json.JsonConvert.SerializeObject(content));
			write();
			int serverPort = Host.FreePort(), syncPort = Host.FreePort();
			Host.StartServer(serverPort, folder, TextWriter.Null);

			string masterRoot = NewRoot(), slaveRoot = NewRoot();
			using (var master = new PlayerProcess(masterRoot, Host.FreePort(), serverPort, syncPort))
			{
				// The master's ID is known only once its process has written the file. The content
				// naming it as master is therefore written again before the slave starts.
				zone.SynchronizationMasterID = new Guid(PlayerIDInFile(masterRoot));
				write();
				using (var slave = new PlayerProcess(slaveRoot, Host.FreePort(), serverPort, syncPort))
				{
					// Each image the slave sets is the one its master set at about the same time.
					Wait.Until(() => Images(slave).Count >= 6, 60);
					// For each slave image after the first, finds the nearest time at which the
					// master set the same image; Min throws if the master never set it.
					var lags = Images(slave).Skip(1).Select(shown => Images(master).Where(m => m.Value == shown.Value)
						.Min(m => Math.Abs((m.Key - shown.Key).TotalSeconds))).OrderBy(l => l).ToList();
					// Of the sorted lags, the middle one must be under 0.5 s and the largest under
					// 2 s; e.g. 0.1, 0.2, 0.3, 1.5 gives lags[2] = 0.3. The failure message lists
					// them all.
					Assert.True(lags[lags.Count / 2] < 0.5 && lags.Last() < 2, string.Join(", ", lags));
					Assert.Contains(slave.Output, l => l.Contains("Sync - Master ID match"));

					Assert.Equal(0, master.Shutdown());
					Wait.Until(() => Images(slave).Last().Value == "Default.png", 60);
					Assert.Equal(0, slave.Shutdown());
				}
			}
		}
	}
}
