using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using OpenSplash.Common;
using OpenSplash.ServiceStack;
using SplashServer;

namespace OpenSplash.Tests
{
	/// <summary>
	/// The player as a user runs it, once for all tests of the process: the server stand-in on a
	/// free loopback port with the test content, and the player started through the launcher
	/// activity on the Android stand-in, on a root of its own, with settings that point it at
	/// the server, check it in every two seconds and open its management port.
	/// </summary>
	static class Host
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "opensplash-tests-" + Guid.NewGuid().ToString("N"));
		public static readonly string ContentFolder = Path.Combine(Root, "content");
		public static readonly StringWriter ServerLog = new StringWriter();
		public static readonly int ServerPort = FreePort(), ManagementPort = FreePort();

		public static readonly Guid ZoneA = new Guid("0a0e0000-0000-4000-8000-00000000000a"), ZoneB = new Guid("0a0e0000-0000-4000-8000-00000000000b");
		public static readonly Guid ZoneC = new Guid("0a0e0000-0000-4000-8000-00000000000c"), ZoneD = new Guid("0a0e0000-0000-4000-8000-00000000000d");
		public static readonly Guid Red = Id("de", 1), Blue = Id("de", 2), Clip = Id("de", 3);

		static Host()
		{
			// This process hosts two servers, a player and the readers of the players' output,
			// each holding pool threads while it waits; Mono adds pool threads only slowly.
			ThreadPool.SetMinThreads(64, 64);
			Directory.CreateDirectory(ContentFolder);
			foreach (var file in Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "media")))
				File.Copy(file, Path.Combine(ContentFolder, Path.GetFileName(file)));
			File.WriteAllText(Path.Combine(ContentFolder, "broken.png"), "not an image");
			File.WriteAllText(Path.Combine(ContentFolder, "broken.mp4"), "not a video");
			WriteContent(Content(1080));
			StartServer(ServerPort, ContentFolder, TextWriter.Synchronized(ServerLog));

			var overlay = WriteSettings(Path.Combine(Root, "overlay"), ManagementPort);
			System.Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Path.Combine(Root, "player"));
			System.Environment.SetEnvironmentVariable("ANDROID_RESOURCE_OVERLAY", overlay);
			new Thread(() => global::Android.App.Launcher.Main(new string[0])) { IsBackground = true, Name = "UI" }.Start();
			Wait.Until(() => GUI.AndroidClient.MainActivity != null && ServiceManager.Get<GUI.GUIService>() != null, 60);
			Wait.Until(() => ServerLog.ToString().Contains("TaskRequest from player"), 60);
		}

		public static void Start()
		{
		}

		/// <summary>
		/// Starts a server stand-in. Mono's ServiceHost.Open leaves an ambient transaction on its
		/// thread, which would hold the database writes made later on that thread: it opens on a
		/// thread of its own.
		/// </summary>
		public static void StartServer(int port, string folder, TextWriter log)
		{
			var server = new Thread(() => SplashServer.Program.Start(port, folder, log));
			server.Start();
			server.Join();
		}

		public static string AppDirectory
		{
			get { return Path.Combine(Root, "player", "Android", "data", "Elnero.Splash"); }
		}

		/// <summary>
		/// The player's settings with the server, a check-in every two seconds, and the management
		/// port and the zones' sync messages on this machine; written as a resource overlay folder.
		/// </summary>
		public static string WriteSettings(string folder, int managementPort, int serverPort = 0, int syncPort = 16000)
		{
			var settings = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "raw", "preferences.ini"))
				.Replace("http://127.0.0.1:8090/", string.Format("http://127.0.0.1:{0}/", serverPort == 0 ? ServerPort : serverPort))
				.Replace("MediaSyncPort=16000", "MediaSyncPort=" + syncPort)
				.Replace("MediaSyncBroadcastAddress=255.255.255.255", "MediaSyncBroadcastAddress=127.0.0.1")
				.Replace("CheckInIntervalSeconds=600", "CheckInIntervalSeconds=2")
				+ string.Format("OpenSplash.Management.IPAddress=127.0.0.1\nOpenSplash.Management.Port={0}\n", managementPort);
			Directory.CreateDirectory(Path.Combine(folder, "raw"));
			File.WriteAllText(Path.Combine(folder, "raw", "preferences.ini"), settings);
			return folder;
		}

		/// <summary>
		/// One face of two zones, A showing blue, a broken image and red, and B the clip and a
		/// broken video; zone C, outside the layout, plays one bundle of two designs, and zone D's
		/// loop has ended. Two tasks: a value to set, and one lacking its value.
		/// </summary>
		public static ContentDescription Content(int height)
		{
			long ended = Hyena.DateTimeUtil.ToTimeT(DateTime.Now.AddDays(-1));
			var content = new ContentDescription();
			content.Faces.Add(new Face { FaceID = Id("0f", 1), Width = 1920, Height = height, Zones = new List<Zone> {
				new Zone { ZoneID = ZoneA, Width = 960, Height = height },
				new Zone { ZoneID = ZoneB, X = 960, Width = 960, Height = height } } });
			foreach (var zone in new[] { ZoneA, ZoneB, ZoneC, ZoneD })
				content.ZoneLoops.Add(new ZoneLoop { ZoneLoopID = zone, ZoneID = zone, LengthS = 10, End = zone == ZoneD ? ended : 0 });
			content.ZoneLoopSpots.Add(Spot(1, ZoneA, 1, 3));
			content.ZoneLoopSpots.Add(Spot(2, ZoneA, 2, 1));
			content.ZoneLoopSpots.Add(Spot(6, ZoneA, 6, 2));
			content.ZoneLoopSpots.Add(Spot(3, ZoneB, 3, 1));
			content.ZoneLoopSpots.Add(Spot(7, ZoneB, 7, 2));
			content.ZoneLoopSpots.Add(Spot(4, ZoneC, 4, 1));
			content.ZoneLoopSpots.Add(Spot(5, ZoneD, 1, 1));
			content.Designs.Add(Design(Red, 1, 1, "red.png"));
			content.Designs.Add(Design(Blue, 2, 1, "blue.png"));
			content.Designs.Add(Design(Clip, 3, 1, "clip.mp4"));
			content.Designs.Add(Design(Id("de", 6), 6, 1, "broken.png"));
			content.Designs.Add(Design(Id("de", 7), 7, 1, "broken.mp4"));
			content.Designs.Add(Design(Id("de", 5), 4, 2, "blue.png"));
			content.Designs.Add(Design(Id("de", 4), 4, 1, "red.png"));
			content.PlayerVariables.Add(new PlayerVariable { PlayerVariableID = Id("0b", 1), Name = "Location", Value = "Lobby" });
			content.Tasks.Add(new Task { TaskInstanceID = Id("7a", 1), TaskID = "OpenSplash.Tasks.CommonTasks.ConfigurationSetValue", Parameters = "{\"Name\":\"OpenSplash.Tests\",\"Key\":\"Greeting\",\"Value\":\"hello\"}" });
			content.Tasks.Add(new Task { TaskInstanceID = Id("7a", 2), TaskID = "OpenSplash.Tasks.CommonTasks.ConfigurationSetValue", Parameters = "{\"Name\":\"OpenSplash.Tests\",\"Key\":\"Greeting\"}" });
			return content;
		}

		public static void WriteContent(ContentDescription content)
		{
			File.WriteAllText(Path.Combine(ContentFolder, "content.json"), JsonConvert.SerializeObject(content));
		}

		static ZoneLoopSpot Spot(int n, Guid zone, int bundle, int order)
		{
			return new ZoneLoopSpot { ZoneLoopSpotID = Id("5b", n), ZoneLoopID = zone, BundleID = Id("b0", bundle), LengthS = 2, Order = order, Saturation = 1 };
		}

		static Design Design(Guid id, int bundle, int order, string urn)
		{
			return new Design { DesignID = id, BundleID = Id("b0", bundle), BundleOrder = order, URN = urn, DurationMs = 2000, Volume = 50, Stretch = 1, Saturation = 1 };
		}

		public static Guid Id(string prefix, int n)
		{
			return new Guid(string.Format("{0}000000-0000-4000-8000-{1:d12}", prefix, n));
		}

		public static int FreePort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		/// <summary>
		/// Sends one management command to the port on this machine and returns the answer.
		/// </summary>
		public static string Manage(int port, string command)
		{
			using (var client = new TcpClient("127.0.0.1", port))
			{
				var stream = client.GetStream();
				var bytes = Encoding.ASCII.GetBytes(command);
				stream.Write(bytes, 0, bytes.Length);
				return new StreamReader(stream).ReadToEnd();
			}
		}
	}

	static class Wait
	{
		public static void Until(Func<bool> condition, int seconds)
		{
			var deadline = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				if (DateTime.Now > deadline)
					throw new TimeoutException("Condition not met in " + seconds + " s");
				Thread.Sleep(100);
			}
		}
	}
}
