/*
 * One spot within a zone loop, placed by Order, with its bundle, optional booking, timing,
 * saturation and the booking that follows it.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Playlist
{
    public interface IZoneLoopSpot
    {
        Guid ZoneLoopSpotID { get; }
        Guid ZoneLoopID { get; }
        Guid? BookingID { get; }
        Guid BundleID { get; }
        int LengthS { get; }
        DateTime Start { get; }
        DateTime End { get; }
        int Order { get; }
        float Saturation { get; }
        Guid? FollowedByBookingID { get; }
        IEnumerable<IDesign> Bundle { get; }
    }
}
