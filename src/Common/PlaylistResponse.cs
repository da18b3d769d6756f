/*
 * Delivers a player's schedule as six flat lists rather than a nested tree: zone loops, their
 * spots, designs, and the designs' additional files, events and content categories. Child records
 * point to parents by Guid, such as ZoneLoopSpot.ZoneLoopID and DesignEvent.DesignID, so a reader
 * joins them itself. The four Has properties report for their lists whether there is anything to
 * read, treating null and empty alike.
 */
namespace OpenSplash.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    [DataContract]
    public sealed class PlaylistResponse : BasePlayerResponse
    {
        [DataMember]
        public List<ZoneLoop> ZoneLoops { get; set; }

        [DataMember]
        public List<ZoneLoopSpot> ZoneLoopSpots { get; set; }

        [DataMember]
        public List<Design> Designs { get; set; }

        [DataMember]
        public List<DesignAdditionalFile> DesignAdditionalFiles { get; set; }

        [DataMember]
        public List<DesignEvent> DesignEvents { get; set; }

        [DataMember]
        public List<DesignContentCategory> DesignContentCategories { get; set; }

        /// <summary>
        /// Each Has property needs both checks because a list left out of the serialized message
        /// stays null after deserialization.
        /// </summary>
        public bool HasZoneLoops
        {
            get { return this.ZoneLoops != null && this.ZoneLoops.Any(); }
        }

        public bool HasZoneLoopSpots
        {
            get { return this.ZoneLoopSpots != null && this.ZoneLoopSpots.Any(); }
        }

        public bool HasDesigns
        {
            get { return this.Designs != null && this.Designs.Any(); }
        }

        public bool HasDesignAdditionalFiles
        {
            get { return this.DesignAdditionalFiles != null && this.DesignAdditionalFiles.Any(); }
        }
    }

    /// <summary>
    /// A loop tied to one Zone by ZoneID, with long Start and End values and an int LengthS; its
    /// spots point back to it through ZoneLoopSpot.ZoneLoopID.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class ZoneLoop : BaseDataTransferObject
    {
        [DataMember]
        public Guid ZoneLoopID { get; set; }

        [DataMember]
        public Guid ZoneID { get; set; }

        [DataMember]
        public long Start { get; set; }

        [DataMember]
        public long End { get; set; }

        [DataMember]
        public int LengthS { get; set; }

        [DataMember]
        public float Saturation { get; set; }

        [DataMember]
        public bool FixedSpots { get; set; }

        [DataMember]
        public bool Overbookable { get; set; }
    }

    /// <summary>
    /// One slot in a zone loop, linked through ZoneLoopID; unlike the other records here it has no
    /// base class.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class ZoneLoopSpot
    {
        [DataMember]
        public Guid ZoneLoopSpotID { get; set; }

        [DataMember]
        public Guid ZoneLoopID { get; set; }

        /// <summary>
        /// BookingID and FollowedByBookingID are nullable Guids, so a spot may carry neither.
        /// </summary>
        [DataMember]
        public Guid? BookingID { get; set; }

        [DataMember]
        public Guid BundleID { get; set; }

        [DataMember]
        public int LengthS { get; set; }

        [DataMember]
        public long Start { get; set; }

        [DataMember]
        public long End { get; set; }

        [DataMember]
        public int StartTimeS { get; set; }

        [DataMember]
        public int EndTimeS { get; set; }

        /// <summary>
        /// A weekday bit mask readable with DaysOfTheWeekExtensions; for example Days on 31 yields
        /// Monday through Friday and then All, and on 96 yields Saturday, Sunday and All.
        /// </summary>
        [DataMember]
        public int WeekDays { get; set; }

        [DataMember]
        public int Order { get; set; }

        [DataMember]
        public float Saturation { get; set; }

        [DataMember]
        public Guid? FollowedByBookingID { get; set; }
    }

    /// <summary>
    /// One playable item: DesignID is the key that the additional file, event and content category
    /// records refer to, and BundleID with BundleOrder places it within a bundle.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class Design : BaseDataTransferObject
    {
        [DataMember]
        public Guid DesignID { get; set; }

        [DataMember]
        public Guid BundleID { get; set; }

        [DataMember]
        public int BundleOrder { get; set; }

        [DataMember]
        public string URN { get; set; }

        [DataMember]
        public int DurationMs { get; set; }

        [DataMember]
        public string Checksum { get; set; }

        [DataMember]
        public bool PlayToEnd { get; set; }

        [DataMember]
        public int Volume { get; set; }

        [DataMember]
        public int Stretch { get; set; }

        [DataMember]
        public int Width { get; set; }

        [DataMember]
        public int Height { get; set; }

        [DataMember]
        public Guid? TriggeredByBundleID { get; set; }

        [DataMember]
        public bool EnableExternalAdditionalFiles { get; set; }

        [DataMember]
        public string ExternalAdditionalFilesFolderName { get; set; }

        [DataMember]
        public bool DisableTransitions { get; set; }

        /// <summary>
        /// Nullable DateTime values, unlike the long Start and End of loops and spots, so comparing
        /// the two kinds needs a conversion.
        /// </summary>
        [DataMember]
        public DateTime? ValidFromUtc { get; set; }

        [DataMember]
        public DateTime? ValidUntilUtc { get; set; }

        [DataMember]
        public int Saturation { get; set; }

        [DataMember]
        public string DesignGroup { get; set; }

        [DataMember]
        public bool DoNotPlay { get; set; }

        [DataMember]
        public bool BundleFilterDesignsByAspectRatio { get; set; }

        /// <summary>
        /// Nullable; DesignContentCategory records can also tie a design to categories through
        /// separate DesignID and ContentCategoryID pairs.
        /// </summary>
        [DataMember]
        public Guid? ContentCategoryID { get; set; }
    }

    /// <summary>
    /// An extra file for one design, found through DesignID; FileID is a Guid of the same name that
    /// FileRequest takes to fetch chunks.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class DesignAdditionalFile : BaseDataTransferObject
    {
        [DataMember]
        public Guid DesignAdditionalFileID { get; set; }

        [DataMember]
        public Guid DesignID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Checksum { get; set; }

        [DataMember]
        public Guid FileID { get; set; }

        [DataMember]
        public DateTime LastModifiedOnUtc { get; set; }
    }

    /// <summary>
    /// An event on one design, found through DesignID; TriggerCode, ActionCode and Params are free
    /// strings with no format enforced here.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class DesignEvent : BaseDataTransferObject
    {
        [DataMember]
        public Guid DesignEventID { get; set; }

        [DataMember]
        public Guid DesignID { get; set; }

        [DataMember]
        public string TriggerCode { get; set; }

        [DataMember]
        public string ActionCode { get; set; }

        [DataMember]
        public string Params { get; set; }
    }

    /// <summary>
    /// A join row linking one design to one content category, so a design can have several
    /// categories.
    /// </summary>
    [DataContract(Namespace = "http://schemas.signage.example/player/")]
    public sealed class DesignContentCategory : BaseDataTransferObject
    {
        [DataMember]
        public Guid DesignContentCategoryID { get; set; }

        [DataMember]
        public Guid DesignID { get; set; }

        [DataMember]
        public Guid ContentCategoryID { get; set; }
    }
}
