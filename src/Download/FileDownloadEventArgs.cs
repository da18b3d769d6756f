/*
 * Event data for a download event, holding the file it concerns.
 */
using System;

namespace OpenSplash.Download
{
	public class FileDownloadEventArgs : EventArgs
	{
		public IFile File { get; private set; }

		internal FileDownloadEventArgs(IFile file)
		{
			this.File = file;
		}
	}
}
