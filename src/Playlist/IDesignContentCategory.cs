/*
 * Links a design to a content category by their IDs.
 */
using System;

namespace OpenSplash.Playlist
{
    public interface IDesignContentCategory
	{
		Guid DesignContentCategoryID { get; set; }
		Guid DesignID { get; set; }
		Guid ContentCategoryID { get; set; }
	}
}
