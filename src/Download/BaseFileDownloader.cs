/*
 * Gives concrete downloaders a common set of events: subclasses implement Start, Stop and Cancel
 * and call the protected Raise methods. Each Raise method invokes any subscribed handler with this
 * downloader as sender and does nothing when there is none. Errors are also logged as warnings
 * with the file's id. A static helper writes a chunk read from a stream into a file at a byte
 * offset.
 */
using System;
using System.IO;
using System.Reflection;
using OpenSplash.Logging;

namespace OpenSplash.Download
{
	public delegate void FileDownloadErrorHandler(object sender, Exception exception);

	/// <summary>
	/// Downloads one file and reports its progress through events.
	/// </summary>
	public abstract class BaseFileDownloader
	{
		protected static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public event EventHandler OnStarted, OnFinished, OnStopped, OnProgressChanged;
		public event FileDownloadErrorHandler OnError;

		protected BaseFileDownloader(IFileDownload download)
		{
			// This calls the abstract setter from the base constructor, so a subclass's setter
			// runs before that subclass's own constructor body.
			this.FileDownload = download;
		}

		public abstract IFileDownload FileDownload { get; set; }
		public abstract bool Cancelled { get; }

		public abstract void Start();
		public abstract void Stop();
		public abstract void Cancel();

		protected void RaiseOnStarted() { Raise(OnStarted); }
		protected void RaiseOnFinished() { Raise(OnFinished); }
		protected void RaiseOnStopped() { Raise(OnStopped); }
		protected void RaiseOnProgressChanged() { Raise(OnProgressChanged); }

		protected void RaiseOnError(Exception exception)
		{
			logger.Warn(string.Format("Error downloading file [{0}]", FileDownload.File.FileID), exception);
			if (OnError != null)
				OnError(this, exception);
		}

		private void Raise(EventHandler handler)
		{
			if (handler != null)
				handler(this, EventArgs.Empty);
		}
	}

	internal static class DownloadManagerFileHelper
	{
		/// <summary>
		/// Writes length bytes of the stream into the file at the offset, creating the file.
		/// </summary>
		public static void AppendStreamToFile(Stream stream, int offset, int length, string path)
		{
			// OpenOrCreate keeps existing content, so bytes outside the written range stay as they
			// were.
			using (var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
			{
				file.Seek(offset, SeekOrigin.Begin);
				var buffer = new byte[length];
				int read = 0, n;
				// Stops early when the stream ends, so only the bytes read are written; e.g.
				// length 100 with 60 bytes left in the stream writes 60 bytes at the offset.
				while (read < length && (n = stream.Read(buffer, read, length - read)) > 0)
					read += n;
				file.Write(buffer, 0, read);
			}
		}
	}
}
