/*
 * Checks the running player's services through its database, its media folder and the server's log
 * text. The areas covered are check-in storage and purging, clock drift, layout changes,
 * playlists, configuration, event upload, server tasks and the management server. Progress is
 * measured in check-ins, by counting this player's TaskRequest lines in the log. Query reads the
 * player's database over a connection of its own. Tests that change content or subscribe to events
 * undo it in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;
using Newtonsoft.Json.Linq;
using OpenSplash.Configuration;
using OpenSplash.EventLog;
using OpenSplash.Layout;
using OpenSplash.ServiceStack;
using Xunit;

namespace OpenSplash.Tests
{
	/// <summary>
	/// The jobs of the running player's services, seen through what it stores and what the server
	/// stand-in receives.
	/// </summary>
	public class ServiceTests
	{
		public ServiceTests()
		{
			Host.Start();
		}

		static string Server { get { return Host.ServerLog.ToString(); } }

		internal static int Count(string text, string part)
		{
			int count = 0;
			// Restarts the search one character on, so overlapping matches count: "aa" in "aaa"
			// counts 2.
			for (int i = text.IndexOf(part); i >= 0; i = text.IndexOf(part, i + 1))
				count++;
			return count;
		}

		static void WaitForCheckIns(int checkIns)
		{
			var request = "TaskRequest from player " + ServiceManager.PlayerService.PlayerID;
			// Counts from the check-ins already logged, so the argument means that many more.
			int seen = Count(Server, request);
			Wait.Until(() => Count(Server, request) >= seen + checkIns, 60);
		}

		static List<string> Query(string sql)
		{
			using (var connection = new SqliteConnection("Data Source=" + Database.DatabaseService.DatabaseFile))
			{
				connection.Open();
				using (var command = new SqliteCommand(sql, connection))
				using (var reader = command.ExecuteReader())
				{
					var rows = new List<string>();
					// Joins a row's columns with |, e.g. Location|Lobby; a null column gives an
					// empty string.
					while (reader.Read())
						rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
					return rows;
				}
			}
		}

		[Fact]
		public void CheckInStoresWhatTheServerSendsAndSendsWhatThePlayerHas()
		{
			WaitForCheckIns(1);
			foreach (var request in new[] { "PlayerRequest", "LayoutRequest", "PlaylistRequest", "LibraryRequest", "EventLogRequest", "TaskRequest" })
				Assert.Contains(request + " from player " + ServiceManager.PlayerService.PlayerID, Server);

			var zones = ServiceManager.Get<LayoutService>().GetLayout().Faces.Single().Zones.Select(z => z.ZoneID);
			// Sorted, so the comparison ignores the order the layout lists its zones in.
			Assert.Equal(new[] { Host.ZoneA, Host.ZoneB }, zones.OrderBy(z => z));
			Assert.Equal(new[] { "Location|Lobby" }, Query("select Name, Value from CorePlayerVariables"));

			// Waits for clip.mp4, then all three files must match the server's copies byte for
			// byte.
			Wait.Until(() => File.Exists(Path.Combine(OpenSplash.Environment.Paths.MediaDirectory, "clip.mp4")), 30);
			foreach (var file in new[] { "red.png", "blue.png", "clip.mp4" })
				Assert.Equal(File.ReadAllBytes(Path.Combine(Host.ContentFolder, file)), File.ReadAllBytes(Path.Combine(OpenSplash.Environment.Paths.MediaDirectory, file)));
		}

		[Fact]
		public void MediaNoLongerNamedIsPurgedAndTheCheckInSucceeds()
		{
			var extra = Path.Combine(OpenSplash.Environment.Paths.MediaDirectory, "extra.png");
			// Copied into the content folder, overwriting any earlier copy, so the added design
			// has a file to download.
			File.Copy(Path.Combine(Host.ContentFolder, "red.png"), Path.Combine(Host.ContentFolder, "extra.png"), true);
			var content = Host.Content(1080);
			content.Designs.Add(new Common.Design { DesignID = Host.Id("de", 9), BundleID = Host.Id("b0", 9), URN = "extra.png", DurationMs = 2000 });
			Host.WriteContent(content);
			Wait.Until(() => File.Exists(extra), 30);

			var errors = new List<Exception>();
			// Raised off the test thread, so errors are added under a lock.
			Network.NetworkService.OnCheckedInHandler handler = (s, e) => { if (e.HasError) lock (errors) errors.Add(e.Error); };
			ServiceManager.NetworkService.OnCheckedIn += handler;
			try
			{
				// Writing the plain content again drops the design; its file must go, and the next
				// check-in must report no error.
				Host.WriteContent(Host.Content(1080));
				Wait.Until(() => !File.Exists(extra), 30);
				WaitForCheckIns(1);
				Assert.Empty(errors);
			}
			finally
			{
				ServiceManager.NetworkService.OnCheckedIn -= handler;
			}
		}

		[Fact]
		public void ClockDriftIsWarnedOfOnlyOverFiveMinutes()
		{
			// The responses are handled on the check-in thread, as the server's are, so that they
			// do not meet a check-in on the player's database.
			var player = (IRequestResponseService)ServiceManager.PlayerService;
			Exception error = null;
			bool handled = false;
			Network.NetworkService.OnCheckedInHandler handler = (s, e) =>
			{
				// Only the first check-in after subscribing sends the responses.
				if (handled)
					return;
				try
				{
					// Server times 4 and 6 minutes behind now; only the 6-minute one must be
					// warned of.
					foreach (var minutes in new[] { 4, 6 })
						player.OnResponse(new Common.PlayerResponse
						{
							ServerUtc = Hyena.DateTimeUtil.ToTimeT(DateTime.UtcNow.AddMinutes(-minutes)),
							PlayerVariables = new List<Common.PlayerVariable> { new Common.PlayerVariable { PlayerVariableID = Host.Id("0b", 1), Name = "Location", Value = "Lobby" } }
						});
				}
				catch (Exception ex)
				{
					// Kept for the assert below, as a throw here would stay on the check-in
					// thread.
					error = ex;
				}
				handled = true;
			};
			ServiceManager.NetworkService.OnCheckedIn += handler;
			try
			{
				Wait.Until(() => handled, 30);
			}
			finally
			{
				ServiceManager.NetworkService.OnCheckedIn -= handler;
			}
			Assert.Null(error);

			Wait.Until(() => Server.Contains("Time difference of ~[6] minute(s)"), 30);
			Assert.DoesNotContain("Time difference of ~[4] minute(s)", Server);
		}

		[Fact]
		public void LayoutIsStoredAndAChangeIsAnnounced()
		{
			var layoutService = ServiceManager.Get<LayoutService>();
			int changes = 0;
			OnLayoutChangedHandler handler = (s, e) => changes++;
			layoutService.OnLayoutChanged += handler;
			try
			{
				Host.WriteContent(Host.Content(720));
				Wait.Until(() => changes == 1, 30);
				var face = layoutService.GetLayout().Faces.Single();
				Assert.Equal(720, face.Bounds.Height);
				Assert.Equal(960, face.Zones.Single(z => z.ZoneID == Host.ZoneB).Bounds.X);
				// The zone view must follow, with zone B at x 960 in a 960x720 box.
				Wait.Until(() => ScreenTests.ZoneView(Host.ZoneB) != null && ScreenTests.ZoneView(Host.ZoneB).LayoutParameters.ToString() == "960x720+960+0", 30);

				// Two more check-ins with the same layout must not announce it again.
				WaitForCheckIns(2);
				Assert.Equal(1, changes);
			}
			finally
			{
				Host.WriteContent(Host.Content(1080));
				Wait.Until(() => changes == 2, 30);
				layoutService.OnLayoutChanged -= handler;
			}
		}

		[Fact]
		public void PlaylistGivesTheZonesLoopsInOrder()
		{
			var playlist = ServiceManager.PlaylistService;
			Wait.Until(() => playlist.GenerateLoop(Host.ZoneA, false).Count() == 3, 30);

			// Zone A's loop gives its spots in this order of their first bundles.
			Assert.Equal(new[] { Host.Id("b0", 2), Host.Id("b0", 6), Host.Id("b0", 1) }, playlist.GenerateLoop(Host.ZoneA, false).Select(s => s.Bundle.First().BundleID));

			var spot = playlist.GenerateLoop(Host.ZoneC, false).Single();
			var selector = playlist.GetDesignSelector(Host.ZoneC);
			// Each GetExecution with the same selector gives the spot's next design, alternating
			// between Host.Id("de", 4) and Host.Id("de", 5).
			var designs = Enumerable.Range(0, 3).Select(i => spot.GetExecution(selector).Design.DesignID);
			Assert.Equal(new[] { Host.Id("de", 4), Host.Id("de", 5), Host.Id("de", 4) }, designs);

			Assert.Empty(playlist.GenerateLoop(Host.ZoneD, false));
		}

		[Fact]
		public void ConfigurationValueSurvivesARestartAndUnsetKeysGiveTheNativeDefault()
		{
			ServiceManager.ConfigurationService.SetValue("OpenSplash.Tests", "Colour", "green");

			// A second instance, initialised on its own, must read the value back from storage; it
			// is disposed here.
			var restarted = new ConfigurationService();
			restarted.Initialise();
			Assert.Equal("green", restarted.GetValue("OpenSplash.Tests", "Colour"));
			// An unset key with a built-in default returns that default; an unknown key returns
			// null.
			Assert.Equal("10240", restarted.GetValue("OpenSplash.EventLog", "EventLogService.MaxEventLogUploadB"));
			Assert.Null(restarted.GetValue("OpenSplash.Tests", "Unset"));
			restarted.Dispose();
		}

		[Fact]
		public void EventIsUploadedOnceAndNotAfterTheServerAcknowledgedIt()
		{
			// A new source makes the event text unique in the server log.
			var source = Guid.NewGuid();
			var data = "test event " + source;
			ServiceManager.EventLogService.RegisterSource(source, "OpenSplash.Tests");
			ServiceManager.EventLogService.WriteEntry(source, Log.Application, Level.Warning, data);

			Wait.Until(() => Server.Contains(data), 30);
			// After two more check-ins the event must still appear just once.
			WaitForCheckIns(2);
			Assert.Equal(1, Count(Server, data));
		}

		[Fact]
		public void ServerTasksRunAndTheirLogsComeBack()
		{
			// Players started by other tests check in with the same server and run the same tasks.
			var set = "task log: task " + Host.Id("7a", 1) + " status 0 from player " + ServiceManager.PlayerService.PlayerID;
			Wait.Until(() => Server.Contains(set), 60);
			Assert.Equal("hello", ServiceManager.ConfigurationService.GetValue("OpenSplash.Tests", "Greeting"));

			// Task 2 lacks its Value parameter and must fail with status 1.
			Wait.Until(() => Server.Contains("task log: task " + Host.Id("7a", 2) + " status 1 from player " + ServiceManager.PlayerService.PlayerID), 60);
			Assert.Contains("Required parameter [Value] not found", Server);
			WaitForCheckIns(1);
			Assert.Equal(1, Count(Server, set));
		}

		[Fact]
		public void ManagementAnswersInfoAndUptime()
		{
			var info = JObject.Parse(Host.Manage(Host.ManagementPort, "info"));
			Assert.Equal(0, (int)info["Status"]);
			Assert.Contains("HardwareKey : " + ServiceManager.PlayerService.HardwareKey, (string)info["Details"]);

			var uptime = JObject.Parse(Host.Manage(Host.ManagementPort, "uptime"));
			Assert.True(double.Parse((string)uptime["Details"]) > 0);
		}

		[Fact]
		public void ManagementWithCredentialsRefusesCommandsWithoutThemAndStartsOnceItsPortIsFree()
		{
			var server = new Management.ManagementServer(System.Net.AuthenticationSchemes.Basic, "admin", "s3cret");
			var taken = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			taken.Start();
			int port = ((System.Net.IPEndPoint)taken.LocalEndpoint).Port;
			// The first Start meets the port held by taken and must not throw; once taken stops,
			// the second Start binds it.
			server.Start("127.0.0.1", port);
			taken.Stop();
			server.Start("127.0.0.1", port);
			try
			{
				// No credentials and a wrong password both get Status 1; the right ones get 0.
				Assert.Equal(1, (int)JObject.Parse(Host.Manage(port, "uptime"))["Status"]);
				Assert.Equal(1, (int)JObject.Parse(Host.Manage(port, "admin:wrong;uptime"))["Status"]);
				var uptime = JObject.Parse(Host.Manage(port, "admin:s3cret;uptime"));
				Assert.Equal(0, (int)uptime["Status"]);
				Assert.True(double.Parse((string)uptime["Details"]) > 0);
			}
			finally
			{
				server.Stop();
			}
		}
	}
}
