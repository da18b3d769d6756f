/*
 * Holds the playlist's designs as plain mutable objects: a Design with its settings and three
 * child lists, for its additional files, events and content categories, where each child links
 * back by DesignID. PlaylistManager fills these from storage and writes them back. A design's
 * identity is the triple of DesignID, BundleID and BundleOrder, which is used for both equality
 * and hashing. Clone copies the child lists, so a clone's lists can change without touching the
 * original's. LogDesignEventHandler is the handler attached to each loaded event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenSplash.Common.Enums;
using OpenSplash.Library;

namespace OpenSplash.Playlist
{
    /// <summary>
    /// One playable file of a bundle, as the server sent it.
    /// </summary>
    public class Design : IDesign
    {
        private Guid? designSelectionID;

        public Guid DesignID { get; set; }
        public Guid BundleID { get; set; }
        public int BundleOrder { get; set; }
        public string URN { get; set; }
        public int DurationMs { get; set; }
        public string Checksum { get; set; }
        public bool PlayToEnd { get; set; }
        public int Volume { get; set; }
        public Stretch Stretch { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public Guid? TriggeredByBundleID { get; set; }
        public bool EnableExternalAdditionalFiles { get; set; }
        public string ExternalAdditionalFilesFolderName { get; set; }
        public bool DisableTransitions { get; set; }
        public DateTime? ValidFromUtc { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
        public int Saturation { get; set; }
        public bool DoNotPlay { get; set; }
        public string DesignGroup { get; set; }
        /// <summary>
        /// Internal, so only this assembly sees the additional files; PlaylistManager reads them
        /// through the Design type.
        /// </summary>
        internal List<DesignAdditionalFile> DesignAdditionalFiles { get; set; }
        public List<IDesignEvent> DesignEvents { get; set; }
        public List<IDesignContentCategory> DesignContentCategories { get; set; }

        public Design()
        {
            // The lists start empty, not null, so SelectMany over them and Clone's ToList work on
            // a new design.
            DesignAdditionalFiles = new List<DesignAdditionalFile>();
            DesignEvents = new List<IDesignEvent>();
            DesignContentCategories = new List<IDesignContentCategory>();
        }

        /// <summary>
        /// Read from the file's extension (MediaExtensions); an unknown one is taken as an image.
        /// </summary>
        public MediaType MediaType
        {
            get
            {
                // A null URN and a missing extension both give an empty string; the extension
                // keeps its leading dot and is upper-cased, e.g. movie.mp4 gives .MP4, which is
                // then looked up in each MediaExtensions set in turn.
                var extension = (Path.GetExtension(URN ?? string.Empty) ?? string.Empty).ToUpperInvariant();
                if (MediaExtensions.Video.Contains(extension))
                    return MediaType.Video;
                if (MediaExtensions.Shockwave.Contains(extension))
                    return MediaType.Shockwave;
                // Video and Shockwave are checked first, so an extension found in more than one
                // set gets the earlier type.
                if (MediaExtensions.Url.Contains(extension) || MediaExtensions.Html.Contains(extension))
                    return MediaType.Url;
                return MediaType.Image;
            }
        }

        /// <summary>
        /// The selection the design was chosen under; Guid.Empty when none.
        /// </summary>
        public Guid DesignSelectionID
        {
            get { return designSelectionID.GetValueOrDefault(); }
        }

        public void SetDesignSelectionID(Guid? designSelectionID)
        {
            this.designSelectionID = designSelectionID;
        }

        public bool AllowedToStartAtRandomDesign
        {
            get { return false; }
        }

        public IDesign Clone()
        {
            // MemberwiseClone copies every field, designSelectionID included; the lists are then
            // replaced with copies, but the items in them are still shared with the original.
            var clone = (Design)MemberwiseClone();
            clone.DesignAdditionalFiles = DesignAdditionalFiles.ToList();
            clone.DesignEvents = DesignEvents.ToList();
            clone.DesignContentCategories = DesignContentCategories.ToList();
            return clone;
        }

        public void UpdateContentCategories(List<IDesignContentCategory> contentCategories)
        {
            // Stores a copy, so later changes to the caller's list are not seen here.
            DesignContentCategories = contentCategories.ToList();
        }

        public bool Equals(IDesign other)
        {
            // Only the three key fields count, so equal designs can differ in every other setting;
            // another IDesign type with the same triple also compares equal from this side.
            return other != null && other.DesignID == DesignID && other.BundleID == BundleID && other.BundleOrder == BundleOrder;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as IDesign);
        }

        public override int GetHashCode()
        {
            // XOR of the same three fields gives equal designs equal hashes.
            return DesignID.GetHashCode() ^ BundleID.GetHashCode() ^ BundleOrder.GetHashCode();
        }
    }

    /// <summary>
    /// A further file that a design needs, kept in the library beside it.
    /// </summary>
    internal class DesignAdditionalFile : IDesignAdditionalFile
    {
        public Guid DesignAdditionalFileID { get; set; }
        public Guid DesignID { get; set; }
        public string Name { get; set; }
        public string Checksum { get; set; }
        public DateTime LastModifiedOnUtc { get; set; }
        public Guid FileID { get; set; }
        public string URN { get; set; }
        public bool EnableExternalAdditionalFiles { get; set; }
        public string ExternalAdditionalFilesFolderName { get; set; }
    }

    public class DesignEvent : IDesignEvent
    {
        public Guid DesignEventID { get; set; }
        public Guid DesignID { get; set; }
        public string TriggerCode { get; set; }
        public string ActionCode { get; set; }
        public string Params { get; set; }
        public IDesignEventHandler DesignEventHandler { get; set; }
    }

    public class DesignContentCategory : IDesignContentCategory
    {
        public Guid DesignContentCategoryID { get; set; }
        public Guid DesignID { get; set; }
        public Guid ContentCategoryID { get; set; }
    }

    /// <summary>
    /// Handles a design's events by writing each to the player's log.
    /// </summary>
    internal class LogDesignEventHandler : IDesignEventHandler
    {
        private static readonly OpenSplash.Logging.ILogger logger = OpenSplash.Logging.LogManager.GetLogger(typeof(LogDesignEventHandler));

        public void HandleDesignEvent(IDesignEvent designEvent)
        {
            logger.InfoFormat("Design event [{0}] -> [{1}] for design [{2}] ([{3}])", designEvent.TriggerCode, designEvent.ActionCode, designEvent.DesignID, designEvent.Params);
        }
    }
}
