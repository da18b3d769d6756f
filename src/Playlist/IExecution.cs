/*
 * One planned play of a design, with its booking, duration in seconds and adjusted milliseconds, a
 * sync flag, and hooks for its events.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace OpenSplash.Playlist
{
    public interface IExecution
    {
        IDesign Design { get; }

        Guid? BookingID { get; }
        int DurationS { get; }
        int AdjustedDurationInMs { get; }
        bool RunInSync { get; set; }
        string CustomParams { get; set; }

        void HandlePlayDesignEvents();
        void HandleDonePlayingDesignEvents();

    }
}
