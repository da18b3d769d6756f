/*
 * A trigger and action pair on a design, with a parameter string and an attached handler.
 */
using System;

namespace OpenSplash.Playlist
{
    public interface IDesignEvent
	{
		Guid DesignEventID { get; set; }
		Guid DesignID { get; set; }
		string TriggerCode { get; set; }
		string ActionCode { get; set; }
		string Params { get; set; }
        IDesignEventHandler DesignEventHandler { get; set; }
    }
}
