/*
 * Runs a single background worker that takes queued files one at a time and downloads each
 * synchronously. DownloadFile adds to a linked-list queue under a shared mutex and uses a set of
 * file ids to drop a request for a file that is queued or still downloading. The worker waits on
 * that mutex until work arrives or the service is disposed. After each download, OnFileDownloaded
 * or the request's failure callback runs on the worker thread, and only then is the id freed.
 * Initialise must be called before any queued file is processed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;

namespace OpenSplash.Download
{
	public delegate void FileDownloadedHandler(object sender, FileDownloadEventArgs e);

	/// <summary>
	/// Downloads the files asked for, one after another on a worker thread. A file already
	/// queued or downloading is not queued again.
	/// </summary>
	public class DownloadService : IInitialiseService, IDisposable
	{
		private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private class QueuedFile
		{
			public IFile File;
			public Action<IFile> OnFailure;
		}

		private readonly LinkedList<QueuedFile> queue = new LinkedList<QueuedFile>();
		private readonly HashSet<Guid> pending = new HashSet<Guid>();
		private readonly object mutex = new object();
		private Thread worker;
		private bool disposed;

		public event FileDownloadedHandler OnFileDownloaded;

		public string ServiceName
		{
			get { return "OpenSplash.Download.DownloadService"; }
		}

		public void Initialise()
		{
			worker = new Thread(() => Utils.Threading.ThreadStart(Work)) { IsBackground = true, Name = "DownloadService" };
			worker.Start();
		}

		public void DownloadFile(IFile file)
		{
			DownloadFile(file, false, null);
		}

		/// <summary>
		/// Queues the file; a priority file goes ahead of those waiting. onFailure is called when
		/// its download fails.
		/// </summary>
		public void DownloadFile(IFile file, bool priority, Action<IFile> onFailure)
		{
			lock (mutex)
			{
				// The id stays in pending until the worker has finished that file, so a second
				// request in that time is ignored, even a priority one, and its onFailure is never
				// registered.
				if (!pending.Add(file.FileID))
					return;

				var queued = new QueuedFile { File = file, OnFailure = onFailure };
				if (priority)
					queue.AddFirst(queued);
				else
					queue.AddLast(queued);

				Monitor.PulseAll(mutex);
			}
		}

		private void Work()
		{
			while (true)
			{
				QueuedFile next;
				lock (mutex)
				{
					// Loops because Wait can return while the queue is still empty; disposal ends
					// the wait even when no work arrives.
					while (queue.Count == 0 && !disposed)
						Monitor.Wait(mutex);
					if (disposed)
						return;
					next = queue.First.Value;
					queue.RemoveFirst();
				}

				try
				{
					Download(next);
				}
				finally
				{
					// Freed in finally, so the file can be requested again even when the download
					// or a callback throws; that exception still propagates out of Work.
					lock (mutex)
						pending.Remove(next.File.FileID);
				}
			}
		}

		private void Download(QueuedFile queued)
		{
			var download = new FileDownload(queued.File);
			logger.InfoFormat("Downloading file [{0}] to [{1}]", queued.File.FileID, queued.File.Target.LocalPath);

			new RequestProcessorFileDownloader(download).Start();

			if (download.Status == FileDownloadStatus.Completed)
			{
				if (OnFileDownloaded != null)
					OnFileDownloaded(this, new FileDownloadEventArgs(queued.File));
			}
			else if (queued.OnFailure != null)
			{
				queued.OnFailure(queued.File);
			}
		}

		public void Dispose()
		{
			lock (mutex)
			{
				disposed = true;
				queue.Clear();
				Monitor.PulseAll(mutex);
			}
		}
	}
}
