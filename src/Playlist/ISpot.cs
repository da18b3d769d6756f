/*
 * A timed slot holding a bundle of designs with its booking and saturation. Executions are drawn
 * from it either through a selector or for a given design.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Playlist
{
    public interface ISpot
    {
        IEnumerable<IDesign> Bundle { get; }
        Guid? BookingID { get; }
        int DurationS { get; set; }
        float Saturation { get; set; }
        Guid? FollowedByBookingID { get; }
        IExecution GetExecution(IDesignSelector selector);
        IExecution GetExecution(IDesign d);
        IExecution PeekExecution(IDesignSelector selector);
        void UpdateBundleDesigns(List<IDesign> bundleDesigns);
    }
}
