/*
 * Builds spots for a bundle, for default content or for diagnostics, generates a zone's loop of
 * spots, and saves zone loops as the playlist.
 */
using System.Collections.Generic;
using System;

namespace OpenSplash.Playlist
{
	interface IPlaylistManager : IDisposable
	{
	    Type DesignSelector { get; }
        
		ISpot GetSpot(int durationS, Guid bundleID);
		ISpot GetDefaultSpot(int durationS);
		ISpot GetDiagnosticsSpot(int durationS);
		IEnumerable<ISpot> GenerateLoop(Guid zoneID, bool isSlavePlayer);
		void SavePlaylist(IEnumerable<IZoneLoop> zoneLoops);
    }
}
