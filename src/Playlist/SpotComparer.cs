/*
 * Supplies the equality rules used to compare spots and zone loop spot keys. Spots match when
 * their booking IDs agree (both missing, or equal), their bundles hold equal designs in the same
 * order, and their saturations are exactly equal. ZoneLoopSpotKey is a value-style key made of ID,
 * bundle, start and end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSplash.Playlist
{
    public class SpotComparer: IEqualityComparer<ISpot>
    {
        #region IEqualityComparer implementation

        public bool Equals(ISpot x, ISpot y)
        {
            //Compare x and y to handle the case when one spot is null
            if ((x == null && y != null) || (x != null && y == null))
            {
                return false;
            }

            var xBookingId = x.BookingID;
            var yBookingId = y.BookingID;

            // SequenceEqual depends on order and uses each design's own Equals, and the float
            // saturations are compared exactly.
            return (xBookingId.HasValue == yBookingId.HasValue &&
                (!xBookingId.HasValue || xBookingId.Value == yBookingId.Value)) && x.Bundle.SequenceEqual(y.Bundle) && x.Saturation == y.Saturation;
        }

        public int GetHashCode(ISpot obj) 
        {
            int bundleHashCode = 0;
            foreach (var design in obj.Bundle)
            {
                // XOR makes this hash ignore the order of designs, and two identical designs
                // cancel each other out.
                bundleHashCode ^= design.DesignID.GetHashCode() ^ design.BundleID.GetHashCode() ^ design.BundleOrder.GetHashCode();
            }
            // A BookingID with no value hashes to 0.
            return obj.BookingID.GetHashCode() ^ bundleHashCode ^ obj.Saturation.GetHashCode();
        }
        #endregion
    }

    class ZoneLoopSpotKey
    {
        public Guid ZoneLoopSpotID { get; private set; }

        public Guid BundleID { get; private set; }

        public DateTime Start { get; private set; }

        public DateTime End { get; private set; }

        public ZoneLoopSpotKey(Guid zoneLoopSpotID, Guid bundleID, DateTime start, DateTime end)
        {
            ZoneLoopSpotID = zoneLoopSpotID;
            BundleID = bundleID;
            Start = start;
            End = end;
        }

        public override int GetHashCode()
        {
            return ZoneLoopSpotID.GetHashCode() ^ BundleID.GetHashCode() ^ Start.GetHashCode() ^ End.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj is ZoneLoopSpotKey)
            {
                var key = (ZoneLoopSpotKey) obj;
                // All four fields must match, the same four that GetHashCode combines.
                return ZoneLoopSpotID == key.ZoneLoopSpotID && BundleID == key.BundleID && Start == key.Start && End == key.End;
            }
            return false;
        }
    }

}
