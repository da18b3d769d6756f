/*
 * A playable design within a bundle: its media and file identity, timing, display settings,
 * validity window, and the events and content categories attached to it. It can be compared with
 * other designs and cloned, and it carries per-play state such as DoNotPlay and a selection ID.
 */
using System;
using OpenSplash.Library;
using OpenSplash.Common.Enums;
using System.Collections.Generic;

namespace OpenSplash.Playlist
{
    public interface IDesign : IEquatable<IDesign>
    {
        Guid DesignID { get; }
        Guid BundleID { get; }
		/// <summary>
		/// Position within the bundle; settable, unlike BundleID.
		/// </summary>
		int BundleOrder { get; set; }
		string URN { get; }
		int DurationMs { get; }
		string Checksum { get; }
		MediaType MediaType { get; }
        bool PlayToEnd { get; }
        int Volume { get; }
        Stretch Stretch { get; }
        int Width { get; }
        int Height { get; }
        Guid? TriggeredByBundleID { get; set; }
        bool EnableExternalAdditionalFiles { get; set; }
        string ExternalAdditionalFilesFolderName { get; set; }
        bool DisableTransitions { get; set; }
        /// <summary>
        /// Nullable UTC bounds of the design's validity period.
        /// </summary>
        DateTime? ValidFromUtc { get; set; }
        DateTime? ValidUntilUtc { get; set; }
        int Saturation { get; }
        IDesign Clone();
        bool DoNotPlay { get; set; }
        Guid DesignSelectionID { get; }
        /// <summary>
        /// Takes a nullable ID, although the DesignSelectionID getter is not nullable.
        /// </summary>
        void SetDesignSelectionID(Guid? designSelectionID);
        bool AllowedToStartAtRandomDesign { get; }
        string DesignGroup { get; set; }
        List<IDesignEvent> DesignEvents { get; }
        List<IDesignContentCategory> DesignContentCategories { get; }

        void UpdateContentCategories(List<IDesignContentCategory> contentCategories);
    }
}
