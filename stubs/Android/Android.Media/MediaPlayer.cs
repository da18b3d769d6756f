// Stand-in for Android's MediaPlayer: it checks and opens the file, reads its duration from the
// MP4 container (the movie header), plays nothing, and reports completion through its listener
// once the duration has passed. A file it cannot read fails to prepare, as on a device.
using System;
using System.IO;
using System.Text;
using System.Threading;
using Android.Views;

namespace Android.Media
{
	public enum MediaError
	{
		Unknown = 1,
		ServerDied = 100
	}

	public enum MediaInfo
	{
		Unknown = 1,
		VideoRenderingStart = 3
	}

	public class MediaPlayer
	{
		public interface IOnPreparedListener { void OnPrepared(MediaPlayer mp); }
		public interface IOnErrorListener { bool OnError(MediaPlayer mp, MediaError what, int extra); }
		public interface IOnVideoSizeChangedListener { void OnVideoSizeChanged(MediaPlayer mp, int width, int height); }
		public interface IOnInfoListener { bool OnInfo(MediaPlayer mp, MediaInfo what, int extra); }
		public interface IOnCompletionListener { void OnCompletion(MediaPlayer mp); }

		readonly object sync = new object();
		IOnPreparedListener prepared;
		IOnCompletionListener completion;
		string path;
		int durationMs, positionMs;
		DateTime startedAt;
		Timer timer;

		public bool IsPlaying { get; private set; }

		public int Duration { get { return durationMs; } }

		/// <summary>
		/// Draws nothing on the holder, unlike Android, which renders the video onto that surface.
		/// </summary>
		public void SetDisplay(ISurfaceHolder holder) { }
		public void SetOnPreparedListener(IOnPreparedListener listener) { prepared = listener; }
		/// <summary>
		/// This setter and the next two drop their listener, so no error, video size or info
		/// callback ever comes, unlike Android, which calls them.
		/// </summary>
		public void SetOnErrorListener(IOnErrorListener listener) { }
		public void SetOnVideoSizeChangedListener(IOnVideoSizeChangedListener listener) { }
		public void SetOnInfoListener(IOnInfoListener listener) { }
		public void SetOnCompletionListener(IOnCompletionListener listener) { completion = listener; }

		public void SetDataSource(string path)
		{
			if (this.path != null)
				throw new InvalidOperationException("setDataSource called in state Initialized");
			this.path = path;
		}

		public void Prepare()
		{
			if (path == null)
				throw new InvalidOperationException("prepare called in state Idle");
			using (var file = File.OpenRead(path))
				durationMs = ReadMp4DurationMs(file);
			if (durationMs <= 0)
				throw new IOException("Prepare failed.: status=0x1");
			positionMs = 0;
			Screen.Print(this, string.Format("prepared {0} {1}ms", Path.GetFileName(path), durationMs));
			if (prepared != null)
				prepared.OnPrepared(this);
		}

		public void Start()
		{
			lock (sync) {
				if (IsPlaying)
					return;
				IsPlaying = true;
				startedAt = DateTime.Now;
				timer = new Timer(_ => Complete(), null, Math.Max(0, durationMs - positionMs), Timeout.Infinite);
			}
			Screen.Print(this, "playing " + Path.GetFileName(path));
		}

		public void Pause()
		{
			lock (sync) {
				if (!IsPlaying)
					return;
				positionMs += (int)(DateTime.Now - startedAt).TotalMilliseconds;
				StopTimer();
			}
			Screen.Print(this, "paused " + Path.GetFileName(path));
		}

		/// <summary>
		/// Here Start after Stop resumes from the kept position; on Android a stopped player must
		/// be prepared again before Start.
		/// </summary>
		public void Stop()
		{
			lock (sync)
				StopTimer();
			Screen.Print(this, "stopped " + Path.GetFileName(path));
		}

		public void Reset()
		{
			lock (sync) {
				StopTimer();
				path = null;
				durationMs = positionMs = 0;
			}
		}

		/// <summary>
		/// While playing, this changes the position but the completion timer keeps its time, unlike
		/// Android, where seeking moves playback.
		/// </summary>
		public void SeekTo(int msec)
		{
			lock (sync)
				positionMs = Math.Max(0, Math.Min(msec, durationMs));
		}

		public void SetVolume(float leftVolume, float rightVolume) { }

		void StopTimer()
		{
			IsPlaying = false;
			if (timer != null)
				timer.Dispose();
			timer = null;
		}

		void Complete()
		{
			lock (sync) {
				if (!IsPlaying)
					return;
				StopTimer();
				positionMs = durationMs;
			}
			Screen.Print(this, "completed " + Path.GetFileName(path));
			if (completion != null)
				completion.OnCompletion(this);
		}

		/// <summary>The duration in the movie header (moov/mvhd) of an MP4 file; 0 when there is none.</summary>
		static int ReadMp4DurationMs(Stream stream)
		{
			var reader = new BinaryReader(stream);
			long end = stream.Length;
			while (stream.Position + 8 <= end) {
				long start = stream.Position;
				long size = ReadUInt32(reader);
				var type = Encoding.ASCII.GetString(reader.ReadBytes(4));
				if (size == 1)
					size = (long)ReadUInt64(reader);
				if (size < 8 || start + size > end)
					return 0;
				if (type == "moov") {
					end = start + size;
					continue;
				}
				if (type == "mvhd") {
					int version = reader.ReadByte();
					reader.ReadBytes(3);
					if (version == 1) {
						reader.ReadBytes(16);
						long timescale = ReadUInt32(reader);
						return timescale == 0 ? 0 : (int)((long)ReadUInt64(reader) * 1000 / timescale);
					} else {
						reader.ReadBytes(8);
						long timescale = ReadUInt32(reader);
						return timescale == 0 ? 0 : (int)(ReadUInt32(reader) * 1000 / timescale);
					}
				}
				stream.Position = start + size;
			}
			return 0;
		}

		static long ReadUInt32(BinaryReader reader)
		{
			var b = reader.ReadBytes(4);
			return b.Length < 4 ? 0 : ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
		}

		static ulong ReadUInt64(BinaryReader reader)
		{
			return ((ulong)ReadUInt32(reader) << 32) | (ulong)ReadUInt32(reader);
		}

		public override string ToString()
		{
			return "MediaPlayer";
		}
	}
}
