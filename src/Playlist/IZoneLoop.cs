/*
 * A scheduled loop for one zone between Start and End, with its length, spot flags and the spots
 * it contains.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Playlist
{
    public interface IZoneLoop
    {
        Guid ZoneLoopID { get; }
        Guid ZoneID { get; }
        DateTime Start { get; }
        DateTime End { get; }
        int LengthS { get; }
        bool FixedSpots { get; }
        bool Overbookable { get; }
        IEnumerable<IZoneLoopSpot> ZoneLoopSpots { get; }
    }
}
