// Stand-in for the content-management server: answers each request of a check-in from the
// content folder, in order, and prints what the player uploads. Uploads are acknowledged with
// the watermarks the player expects: play logs before the mark are done (the newest play + 1),
// event and task logs up to the mark are done (the newest logged or run time).
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Agatha.Common;
using Hyena;
using OpenSplash.Common;
using OpenSplash.Network.Wcf;

namespace SplashServer
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class RequestProcessor : IWcfRequestProcessor
	{
		readonly Content content;
		readonly TextWriter log;

		public RequestProcessor(Content content, TextWriter log)
		{
			this.content = content;
			this.log = log;
		}

		public Response[] Process(Request[] requests)
		{
			// Each request is answered on its own, so a failed request does not affect the ones
			// after it. Agatha's own request processor differs: it answers every request after a
			// failed one with ExceptionType.EarlierRequestAlreadyFailed.
			return requests.Select(request => {
				try {
					return Answer(request);
				} catch (Exception ex) {
					Print("error answering {0}: {1}", request.GetType().Name, ex.Message);
					return new Response { Exception = new ExceptionInfo(ex), ExceptionType = ExceptionType.Unknown };
				}
			}).ToArray();
		}

		/// <summary>
		/// One-way requests are accepted and dropped here. Agatha's own WCF request processor
		/// instead passes them on to their handlers.
		/// </summary>
		public void ProcessOneWayRequests(OneWayRequest[] requests)
		{
		}

		Response Answer(Request request)
		{
			var player = request as BaseOpenSplashRequest;
			if (player != null && !(request is FileRequest))
				Print("{0} from player {1}", request.GetType().Name, player.PlayerID);

			if (request is PlayerRequest) {
				var r = (PlayerRequest)request;
				Print("  API {0}, hardware key {1}, MAC {2}, configuration tasks wanted: {3}", r.APIVersion, r.HardwareKey, r.MACAddress, r.MustCreateConfigurationTasks);
				return new PlayerResponse { ServerUtc = DateTimeUtil.ToTimeT(DateTime.UtcNow), PlayerVariables = content.Load().PlayerVariables };
			}
			if (request is LayoutRequest)
				return new LayoutResponse { Faces = content.Load().Faces };
			if (request is PlaylistRequest) {
				var description = content.Load();
				return new PlaylistResponse {
					ZoneLoops = description.ZoneLoops,
					ZoneLoopSpots = description.ZoneLoopSpots,
					Designs = description.Designs,
					DesignAdditionalFiles = description.DesignAdditionalFiles,
					DesignEvents = description.DesignEvents,
					DesignContentCategories = description.DesignContentCategories
				};
			}
			if (request is LibraryRequest) {
				var logs = ((LibraryRequest)request).PlayLogs ?? new System.Collections.Generic.List<PlayLog>();
				foreach (var playLog in logs)
					foreach (var played in playLog.Played)
						Print("  play log: design {0} played at {1}", playLog.DesignID, DateTimeUtil.FromTimeT(played));
				var plays = logs.SelectMany(l => l.Played).ToList();
				return new LibraryResponse { Played = plays.Any() ? plays.Max() + 1 : 0 };
			}
			if (request is EventLogRequest) {
				var logs = ((EventLogRequest)request).EventLogs ?? new System.Collections.Generic.List<EventLog>();
				foreach (var e in logs)
					Print("  event log: source {0} log {1} level {2} code {3}: {4}", e.SourceID, e.Log, e.Level, e.Code, e.Data);
				return new EventLogResponse { Logged = logs.Any() ? logs.Max(e => e.LoggedUtc) : 0 };
			}
			if (request is TaskRequest) {
				var logs = ((TaskRequest)request).TaskLogs ?? new System.Collections.Generic.List<TaskLog>();
				foreach (var t in logs)
					Print("  task log: task {0} status {1} from player {2}, result [{3}] {4}", t.TaskInstanceID, t.Status, player.PlayerID, t.Result, t.Exception);
				return new TaskResponse { Tasks = content.Load().Tasks, Logged = logs.Any() ? logs.Max(t => t.Ran) : 0 };
			}
			if (request is FileRequest)
				return Chunk((FileRequest)request);
			throw new NotSupportedException("Unknown request " + request.GetType().FullName);
		}

		FileResponse Chunk(FileRequest request)
		{
			var path = content.FileOf(request.FileID);
			if (path == null)
				throw new FileNotFoundException("No file " + request.FileID);
			using (var file = File.OpenRead(path)) {
				long offset = (long)request.ChunkIndex * request.ChunkSize;
				file.Position = Math.Min(offset, file.Length);
				var bytes = new byte[Math.Max(0, Math.Min(request.ChunkSize, file.Length - file.Position))];
				int read = 0, n;
				while (read < bytes.Length && (n = file.Read(bytes, read, bytes.Length - read)) > 0)
					read += n;
				bool last = file.Position >= file.Length;
				Print("file {0} chunk {1}: {2} bytes{3}", Path.GetFileName(path), request.ChunkIndex, read, last ? ", last" : "");
				return new FileResponse { Bytes = bytes, Length = read, LastChunk = last };
			}
		}

		void Print(string format, params object[] args)
		{
			lock (log) {
				log.WriteLine(format, args);
				log.Flush();
			}
		}
	}
}
