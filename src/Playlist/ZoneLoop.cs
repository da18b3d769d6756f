/*
 * Data objects for a playlist: a zone loop with its time span, length and settings holds its
 * spots, and each spot holds its bundle of designs. The Ignorable subclasses only narrow the
 * constructor types. The spot and design lists are fixed when an object is built, while every
 * other property stays settable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSplash.Playlist
{
    public class ZoneLoop : IZoneLoop
    {
        public Guid ZoneLoopID { get; set; }
        public Guid ZoneID { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int LengthS { get; set; }
        public bool FixedSpots { get; set; }
        public bool Overbookable { get; set; }
        public IEnumerable<IZoneLoopSpot> ZoneLoopSpots { get; private set; }

        public ZoneLoop(IEnumerable<IZoneLoopSpot> zoneLoopSpots)
        {
            // ToList keeps a separate list, so later changes to the passed sequence don't show
            // here; a null sequence throws ArgumentNullException.
            ZoneLoopSpots = zoneLoopSpots.ToList();
        }
    }

    public class ZoneLoopSpot : IZoneLoopSpot
    {
        public Guid ZoneLoopSpotID { get; set; }
        public Guid ZoneLoopID { get; set; }
        public Guid? BookingID { get; set; }
        public Guid BundleID { get; set; }
        public int LengthS { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int Order { get; set; }
        public float Saturation { get; set; }
        public Guid? FollowedByBookingID { get; set; }
        public IEnumerable<IDesign> Bundle { get; private set; }

        public ZoneLoopSpot(IEnumerable<IDesign> bundle)
        {
            Bundle = bundle.ToList();
        }
    }

    /// <summary>
    /// Holds the designs that no spot plays, so that they are kept with the playlist; it belongs
    /// to no zone and is never played.
    /// </summary>
    public class IgnorableZoneLoopSpot : ZoneLoopSpot
    {
        public IgnorableZoneLoopSpot(IEnumerable<Design> bundle)
            : base(bundle)
        {
        }
    }

    public class IgnorableZoneLoop : ZoneLoop
    {
        /// <summary>
        /// Accepts only ignorable spots, which the base constructor takes as its spot sequence.
        /// </summary>
        public IgnorableZoneLoop(IgnorableZoneLoopSpot[] zoneLoopSpots)
            : base(zoneLoopSpots)
        {
        }
    }
}
