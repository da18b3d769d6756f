using System;
using OpenSplash.Download;

namespace OpenSplash.Library
{
	/// <summary>
	/// A download of a design's additional file, carrying the file's record for when it arrives
	/// or fails.
	/// </summary>
	internal class FileWithDesignAdditionalFile : File
	{
		public IDesignAdditionalFile DesignAdditionalFile { get; private set; }

		public FileWithDesignAdditionalFile(Guid fileID, Uri target, FileType fileType, IDesignAdditionalFile designAdditionalFile)
			: base(fileID, target, fileType)
		{
			this.DesignAdditionalFile = designAdditionalFile;
		}
	}
}
