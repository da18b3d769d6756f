/*
 * Checks the player's logging from outside. Info lines must reach the on-screen overlay, the log
 * file and the console, and debug lines only the console. The network appender must connect and
 * send only when its preferences switch it on. The first test swaps Console.Out and subscribes to
 * LogAppended, restoring both in finally. The second test writes a preferences file before each
 * appender is built and deletes it afterwards. Parallel runs are off for the assembly, as these
 * tests share the console, the running player and that file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OpenSplash.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OpenSplash.Tests
{
	public class LoggingTests
	{
		public LoggingTests()
		{
			Host.Start();
		}

		const string LogFile = "/sdcard/Android/data/Elnero.Splash/files/tmp/log";

		[Fact]
		public void NonDebugLinesReachOverlayLogFileAndLogcat()
		{
			string overlay = null, onScreen = null;
			OnLogAppended handler = (s, e) => { if (e.LogMessage.Contains(" - line 6")) overlay = overlay ?? e.LogMessage; };
			LogManager.LogAppended += handler;
			var stdout = Console.Out;
			var logcat = new StringWriter();
			Console.SetOut(logcat);
			try
			{
				var logger = LogManager.GetLogger(typeof(LoggingTests));
				logger.Debug("debug line");
				for (int i = 1; i <= 6; i++)
					logger.InfoFormat("line {0}", i);
				// The overlay view, on top of the faces, shows line 6 once the UI thread has run what
				// was posted before this.
				var root = (Android.Views.ViewGroup)GUI.AndroidClient.MainActivity.ContentView;
				var read = new ManualResetEvent(false);
				// Views are read on the UI thread; the overlay is taken to be the root's last
				// child, and the wait is capped at 10000 ms.
				GUI.AndroidClient.MainActivity.RunOnUiThread(() => { onScreen = ((Android.Widget.TextView)root.GetChildAt(root.ChildCount - 1)).Text; read.Set(); });
				read.WaitOne(10000);
			}
			finally
			{
				Console.SetOut(stdout);
				LogManager.LogAppended -= handler;
			}

			// Other threads of the running player log too: the overlay shows the last five lines of
			// all, oldest first, when line 6 comes.
			var shown = overlay.Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			Assert.Equal(5, shown.Length);
			Assert.EndsWith(" - line 6", shown[4]);
			Assert.DoesNotContain(shown, l => l.EndsWith(" - line 1"));
			Assert.DoesNotContain("debug line", overlay);
			Assert.Contains(" - line 6", onScreen);
			// The running player appends to the file meanwhile: it is read sharing the writing.
			using (var log = new StreamReader(new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				Assert.Contains("-INFO OpenSplash.Tests.LoggingTests - line 6", log.ReadToEnd());
			Assert.Contains("-INFO OpenSplash.Tests.LoggingTests - line 6", logcat.ToString());
			Assert.Contains("-DEBUG OpenSplash.Tests.LoggingTests - debug line", logcat.ToString());
		}

		[Fact]
		public void RemoteLoggingSendsLinesOnlyWhenSwitchedOn()
		{
			// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			try
			{
				var off = NewNetAppender(null, port);
				off.Append(Event("not sent"));
				Thread.Sleep(500);
				Assert.False(listener.Pending());

				var on = NewNetAppender("true", port);
				// AcceptTcpClient blocks until a client connects, and Append comes after it, so
				// the appender must connect as soon as it is built.
				using (var client = listener.AcceptTcpClient())
				using (var reader = new StreamReader(client.GetStream()))
				{
					on.Append(Event("remote line"));
					// Bounds the ReadLine below, so a silent appender fails the test instead of
					// hanging it.
					client.ReceiveTimeout = 5000;
					Assert.EndsWith("- remote line", reader.ReadLine());
				}
			}
			finally
			{
				listener.Stop();
				File.Delete(PreferencesFile);
			}
		}

		static string PreferencesFile
		{
			get { return Path.Combine(Host.AppDirectory, "shared_prefs", "Elnero.Splash_preferences"); }
		}

		static Logging.Android.NetAppender NewNetAppender(string enabled, int port)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(PreferencesFile));
			// Deleting first makes null mean no preferences file at all, which keeps remote
			// logging off.
			File.Delete(PreferencesFile);
			if (enabled != null)
				File.WriteAllLines(PreferencesFile, new[] {
				"OpenSplash.Logging.iOS.Log.EnableRemoteLog=" + enabled,
				"OpenSplash.Logging.iOS.Log.LogServerIP=127.0.0.1",
				"OpenSplash.Logging.iOS.Log.LogServerPort=" + port });
			return new Logging.Android.NetAppender(new Logging.Mobile.LoggingContext("splash"));
		}

		static Logging.Mobile.LoggingEvent Event(string message)
		{
			return new Logging.Mobile.LoggingEvent(DateTime.Now, "test", 1, Logging.Mobile.LoggingLevel.INFO, "test", message);
		}
	}
}
