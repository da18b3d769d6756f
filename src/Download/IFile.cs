/*
 * Describes a file to fetch, by server id and local target, and the mutable record of one attempt
 * to fetch it: its status, the bytes received and its timing. DownloadService creates a
 * FileDownload for each queued file and reads Status afterwards to choose between the success and
 * failure paths.
 */
using System;

namespace OpenSplash.Download
{
	public enum FileType
	{
		Media
	}

	/// <summary>
	/// A file of the server's, to be downloaded to Target.
	/// </summary>
	public interface IFile
	{
		Guid FileID { get; }
		Uri Target { get; }
	}

	public class File : IFile
	{
		public Guid FileID { get; private set; }
		public Uri Target { get; private set; }
		public FileType FileType { get; private set; }

		public File(Guid fileID, Uri target, FileType fileType)
		{
			this.FileID = fileID;
			this.Target = target;
			this.FileType = fileType;
		}
	}

	public enum FileDownloadStatus
	{
		/// <summary>
		/// This is the enum's default value, so a new FileDownload starts as NotStarted.
		/// </summary>
		NotStarted,
		Completed,
		Failed,
		Cancelled
	}

	/// <summary>
	/// The state of one file's download.
	/// </summary>
	public interface IFileDownload
	{
		IFile File { get; }
		FileDownloadStatus Status { get; set; }
		long BytesDownloaded { get; set; }
		DateTime Started { get; set; }
		DateTime Completed { get; set; }
	}

	public class FileDownload : IFileDownload
	{
		public IFile File { get; private set; }
		public FileDownloadStatus Status { get; set; }
		public long BytesDownloaded { get; set; }
		public DateTime Started { get; set; }
		public DateTime Completed { get; set; }

		public FileDownload(IFile file)
		{
			this.File = file;
		}
	}
}
