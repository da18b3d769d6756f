/*
 * Manages the local design library: setup and refresh, checking whether a design's files are on
 * disk, and storing and reading play logs.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Library
{
    public interface ILibaryManager : IDisposable
    {
        bool HasDefaultFile { get; }
        string DefaultFileURN { get; }

        void Initialise();
        void Refresh();

        bool IsDesignOnDisk(string URN, string externalAdditionalFilesFolderName);

        void SavePlayLog(IPlayLog playLog);
        IEnumerable<IPlayLog> LoadPlayLogs();

		DateTime GetLastPlayTime();
	}
}
