using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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

		static readonly System.Collections.Generic.Dictionary<string, int> ports = new System.Collections.Generic.Dictionary<string, int>();

		static string NewRoot()
		{
			return Path.Combine(Host.Root, "player-" + Guid.NewGuid().ToString("N"));
		}

		static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static string PlayerIDInFile(string root)
		{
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
					ports[root] = port = FreePort();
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
				var started = player.Output.Where(l => l.Contains("Service initialised [")).Select(l => l.Substring(l.IndexOf('[', l.IndexOf("Service initialised")))).ToList();
				Assert.Equal(new[] { "[OpenSplash.Database.DatabaseService]", "[OpenSplash.EventLog.EventLogService]", "[OpenSplash.Configuration.ConfigurationService]",
					"[OpenSplash.Player.PlayerService]", "[OpenSplash.Network.NetworkService]", "[OpenSplash.Download.DownloadService]", "[OpenSplash.Library.LibraryService]",
					"[OpenSplash.Layout.LayoutService]", "[OpenSplash.Layout.PlaylistService]", "[OpenSplash.Tasks.TaskService]", "[OpenSplash.Management.ManagementService]",
					"[OpenSplash.GUI.GUIService]" }, started);
				Assert.Equal("25", PlayerProcess.Query(root, "select Value from CoreMetadata where Property = 'Database.SchemaVersion'"));
				playerID = PlayerIDInFile(root);
				Assert.Equal(playerID, StoredPlayerID(root));
			});

			File.Delete(PlayerProcess.DatabaseFile(root));
			Run(root, player => Assert.Equal(playerID, PlayerIDInFile(root)));
		}

		static string StoredPlayerID(string root)
		{
			var hex = PlayerProcess.Query(root, "select hex(PlayerID) from CorePlayer");
			return new Guid(Enumerable.Range(0, 16).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray()).ToString();
		}

		[Fact]
		public void EmptyFileBecomesTheNewestSchemaAndAnOlderOneIsMigrated()
		{
			var root = NewRoot();
			Directory.CreateDirectory(PlayerProcess.FilesDirectory(root));
			File.WriteAllBytes(PlayerProcess.DatabaseFile(root), new byte[0]);
			Run(root, player => Assert.Equal("25", PlayerProcess.Query(root, "select Value from CoreMetadata where Property = 'Database.SchemaVersion'")));

			PlayerProcess.Query(root, "alter table CoreZoneLoopSpots drop column FollowedByBookingID");
			PlayerProcess.Query(root, "update CoreMetadata set Value = '24' where Property = 'Database.SchemaVersion'");

			Run(root, player =>
			{
				Assert.Contains(player.Output, l => l.Contains("Migrating database schema from version 24 to version 25"));
				Assert.Equal("25", PlayerProcess.Query(root, "select Value from CoreMetadata where Property = 'Database.SchemaVersion'"));
				Assert.Equal("0", PlayerProcess.Query(root, "select count(FollowedByBookingID) from CoreZoneLoopSpots"));
			});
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
				Assert.Single(Directory.GetFiles(PlayerProcess.FilesDirectory(root)), f => Path.GetFileName(f).StartsWith("OpenSplash.db."));
			});
		}
	}
}
