/*
 * Runs a player as its own mono process, with the environment pointing it at a given root and at a
 * settings overlay written by Host.WriteSettings. Standard output is read asynchronously into two
 * lists guarded by one lock, which the Output and TimedOutput views copy. The constructor returns
 * only once the player reports all services started. Shutdown goes through the management port,
 * and Query reads the player's SQLite file directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace OpenSplash.Tests
{
	/// <summary>
	/// A player run the way the README runs one: mono Mono.Android.exe in the app's folder, on a
	/// root of its own, pointed at the tests' server stand-in, with its own management port.
	/// </summary>
	class PlayerProcess : IDisposable
	{
		readonly Process process;
		readonly List<string> output = new List<string>();
		/// <summary>
		/// Kept parallel to output: both are appended under the same lock, so index i in each
		/// belongs to the same line.
		/// </summary>
		readonly List<DateTime> times = new List<DateTime>();

		public PlayerProcess(string root, int managementPort, int serverPort = 0, int syncPort = 16000)
		{
			Root = root;
			ManagementPort = managementPort;
			var start = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Mono.Android.exe"))
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardInput = true
			};
			start.EnvironmentVariables["EXTERNAL_STORAGE"] = root;
			// A serverPort of 0 makes WriteSettings use Host.ServerPort.
			start.EnvironmentVariables["ANDROID_RESOURCE_OVERLAY"] = Host.WriteSettings(Path.Combine(root, "overlay"), managementPort, serverPort, syncPort);
			process = Process.Start(start);
			// A null Data marks the end of the stream and is skipped.
			process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) { output.Add(e.Data); times.Add(DateTime.Now); } };
			process.BeginOutputReadLine();
			// Gives up after 60 s; an exit before the startup line throws with up to 40 lines not
			// starting "D/".
			Wait.Until(() => Output.Any(l => l.Contains("All services are started")) || process.HasExited, 60);
			if (process.HasExited)
				throw new InvalidOperationException("The player ended at its start:\n" + string.Join("\n", Output.Where(l => !l.StartsWith("D/")).Take(40)));
		}

		public string Root { get; private set; }
		public int ManagementPort { get; private set; }

		public List<string> Output
		{
			// Returns a copy, so callers can enumerate it while lines keep arriving.
			get { lock (output) return output.ToList(); }
		}

		/// <summary>The lines printed so far with the time each came.</summary>
		public List<KeyValuePair<DateTime, string>> TimedOutput
		{
			get { lock (output) return times.Zip(output, (t, l) => new KeyValuePair<DateTime, string>(t, l)).ToList(); }
		}

		public static string FilesDirectory(string root)
		{
			return Path.Combine(root, "Android", "data", "Elnero.Splash", "files");
		}

		public static string DatabaseFile(string root)
		{
			return Path.Combine(FilesDirectory(root), "OpenSplash.db");
		}

		/// <summary>Stops the player with the management shutdown command; it must end by itself.</summary>
		public int Shutdown()
		{
			Host.Manage(ManagementPort, "shutdown");
			if (!process.WaitForExit(60000))
				throw new TimeoutException("The player did not end");
			// The call without a timeout also waits for the asynchronous output handlers to
			// finish.
			process.WaitForExit();
			if (process.ExitCode != 0)
				File.WriteAllLines(Path.Combine(Root, "player-output.txt"), Output);
			return process.ExitCode;
		}

		public void Dispose()
		{
			if (!process.HasExited)
				process.Kill();
		}

		public static string Query(string root, string sql)
		{
			using (var connection = new SqliteConnection("Data Source=" + DatabaseFile(root)))
			{
				connection.Open();
				using (var command = new SqliteCommand(sql, connection))
				using (var reader = command.ExecuteReader())
					return reader.Read() ? Convert.ToString(reader.GetValue(0)) : null;
			}
		}
	}
}
