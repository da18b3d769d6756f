/*
 * One record of a design being played, optionally tied to a booking.
 */
using System;

namespace OpenSplash.Library
{
    public interface IPlayLog
    {
        Guid DesignID { get; }
        Guid? BookingID { get; }
        DateTime Played { get; }
    }
}
