/*
 * Immutable record of one playback: which design played, when it played, and an optional booking.
 * The two-argument constructor leaves BookingID null.
 */
#region Using directives

using System;

#endregion

namespace OpenSplash.Library
{
    public class PlayLog : IPlayLog
    {
        public Guid DesignID { get; private set; }

        public Guid? BookingID { get; private set; }

        public DateTime Played { get; private set; }

        public PlayLog(Guid designID, DateTime played)
        {
            this.DesignID = designID;
            this.Played = played;
        }

        public PlayLog(Guid designID, DateTime played, Guid? bookingID) :
            this(designID, played)
        {
            this.BookingID = bookingID;
        }
    }
}
