/*
 * Wraps a pluggable playlist manager as a service: Initialise loads the manager, and the public
 * lookup and loop methods pass their calls straight to it. Through the request/response interface
 * it hands out a PlaylistRequest and, when the response arrives, rebuilds the flat lists of
 * designs, additional files, events, content categories, zone loops and zone loop spots into
 * ZoneLoop objects, joined on their IDs. Designs that no spot references are gathered into an
 * extra ignorable loop, and the whole list is saved through the manager. playlistManager is null
 * until Initialise runs, so every delegating member and OnResponse depend on that call coming
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agatha.Common;
using OpenSplash.ServiceStack;
using OpenSplash.Logging;
using System.Reflection;

namespace OpenSplash.Playlist
{
    public class PlaylistService : IInitialiseService, IRegisterOnDemandService, IRequestResponseService, IDisposable
    {
        static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        IPlaylistManager playlistManager;
        bool disposed;

        #region Destructor

        ~PlaylistService()
        {
            Dispose(false);
        }

        #endregion

        #region IService implementation

        string IService.ServiceName
        {
            get { return "OpenSplash.Layout.PlaylistService"; }
        }

        #endregion

        #region IInitialiseService implementation

        void IInitialiseService.Initialise()
        {
            // This assignment is the only place the manager is set, and Dispose later disposes the
            // same instance.
            playlistManager = Addins.ExtensionLoader.LoadExtension<IPlaylistManager>("/OpenSplash/Playlist/PlaylistManager", typeof(PlaylistManager));
        }

        #endregion

        public IDesignSelector GetDesignSelector(Guid zoneID)
        {
            var dsType = this.playlistManager.DesignSelector;
            // The manager supplies a type rather than an instance, so each call builds a new
            // selector for the zone. That type needs a public constructor that takes a single
            // Guid, or CreateInstance throws.
            return (IDesignSelector) Activator.CreateInstance(dsType, zoneID);
        }

        public ISpot GetSpot(int durationS, Guid bundleID)
        {
            return playlistManager.GetSpot(durationS, bundleID);
        }

        public ISpot GetDefaultSpot(int durationS)
        {
            return playlistManager.GetDefaultSpot(durationS);
        }

        public ISpot GetDiagnosticsSpot(int durationS)
        {
            return playlistManager.GetDiagnosticsSpot(durationS);
        }

        public IEnumerable<ISpot> GenerateLoop(Guid zoneID, bool isSlavePlayer)
        {
            return playlistManager.GenerateLoop(zoneID, isSlavePlayer);
        }

        #region IRequestResponseService implementation

        Request IRequestResponseService.GetRequest()
        {
            return new OpenSplash.Common.PlaylistRequest();
        }

        /// <summary>
        /// Copies the scalar fields one by one and casts Stretch across enum types by its numeric
        /// value. Each child list is found by scanning the response's whole list for rows with this
        /// DesignID, so every call walks all additional files, events and categories. ToList makes
        /// each Design hold its own materialised lists.
        /// </summary>
        private static Design FromCommonDesign(OpenSplash.Common.Design d, OpenSplash.Common.PlaylistResponse playlistResponse)
        {
            return new Design
            {
                DesignID = d.DesignID,
                BundleID = d.BundleID,
                BundleOrder = d.BundleOrder,
                URN = d.URN,
                DurationMs = d.DurationMs,
                Checksum = d.Checksum,
                PlayToEnd = d.PlayToEnd,
                Volume = d.Volume,
                Stretch = (OpenSplash.Common.Enums.Stretch)d.Stretch,
                Width = d.Width,
                Height = d.Height,
                TriggeredByBundleID = d.TriggeredByBundleID,
                DisableTransitions = d.DisableTransitions,
                EnableExternalAdditionalFiles = d.EnableExternalAdditionalFiles,
                ExternalAdditionalFilesFolderName = d.ExternalAdditionalFilesFolderName,
                ValidFromUtc = d.ValidFromUtc,
                ValidUntilUtc = d.ValidUntilUtc,
                Saturation = d.Saturation,
                DoNotPlay = d.DoNotPlay,
                DesignGroup = d.DesignGroup,
                DesignAdditionalFiles = (
                    from daf in playlistResponse.DesignAdditionalFiles where daf.DesignID == d.DesignID
                    select new DesignAdditionalFile
                    {
                        DesignAdditionalFileID = daf.DesignAdditionalFileID,
                        DesignID = daf.DesignID,
                        Name = daf.Name,
                        Checksum = daf.Checksum,
                        LastModifiedOnUtc = daf.LastModifiedOnUtc,
                        FileID = daf.FileID
                    }).ToList(),
                DesignEvents = (
                    from de in playlistResponse.DesignEvents where de.DesignID == d.DesignID
                    select (IDesignEvent)new DesignEvent
                    {
                        DesignEventID = de.DesignEventID,
                        DesignID = de.DesignID,
                        TriggerCode = de.TriggerCode,
                        ActionCode = de.ActionCode,
                        Params = de.Params
                     }).ToList(),
                DesignContentCategories = (
                    from dcc in playlistResponse.DesignContentCategories where dcc.DesignID == d.DesignID
                    select (IDesignContentCategory)new DesignContentCategory
                    {
                        DesignContentCategoryID = dcc.DesignContentCategoryID,
                        DesignID = dcc.DesignID,
                        ContentCategoryID = dcc.ContentCategoryID
                    }).ToList()
            };
        }

        void IRequestResponseService.OnResponse(Response response)
        {
            var playlistResponse = response as OpenSplash.Common.PlaylistResponse;

            var playlist = new List<IZoneLoop>();
            if (playlistResponse.HasZoneLoops)
            {
                // Designs are converted once and reused by every spot, instead of being converted
                // again per spot.
                var allDesigns = playlistResponse.Designs.Select(d => FromCommonDesign(d, playlistResponse)).ToList();
                // Each zone loop takes the spots whose ZoneLoopID matches its own. Each spot gets
                // every design from allDesigns whose BundleID equals the spot's BundleID, so a
                // bundle used by several spots shares the same Design instances.
                playlist.AddRange(playlistResponse.ZoneLoops.Select(zl => new ZoneLoop(from zls in playlistResponse.ZoneLoopSpots where zls.ZoneLoopID == zl.ZoneLoopID select new ZoneLoopSpot(allDesigns.Where(x => x.BundleID == zls.BundleID))
                {
                    ZoneLoopSpotID = zls.ZoneLoopSpotID,
                    ZoneLoopID = zls.ZoneLoopID,
                    BookingID = zls.BookingID,
                    BundleID = zls.BundleID,
                    LengthS = zls.LengthS,
                    Start = Hyena.DateTimeUtil.ToDateTime(zls.Start),
                    End = Hyena.DateTimeUtil.ToDateTime(zls.End),
                    Order = zls.Order,
                    Saturation = zls.Saturation,
                    FollowedByBookingID = zls.FollowedByBookingID
                })
                {
                    ZoneLoopID = zl.ZoneLoopID,
                    ZoneID = zl.ZoneID,
                    Start = Hyena.DateTimeUtil.ToDateTime(zl.Start),
                    End = Hyena.DateTimeUtil.ToDateTime(zl.End),
                    LengthS = zl.LengthS,
                    FixedSpots = zl.FixedSpots,
                    Overbookable = zl.Overbookable
                }));
            }
            
            // Collects the DesignIDs reachable through any spot. Distinct is needed because one
            // design can sit in several spots, and ToDictionary throws on a duplicate key. If
            // HasZoneLoops is false, the playlist is still empty here, so this set is empty and
            // every design becomes ignorable below.
            var spotDesigns = playlist.SelectMany(zl => zl.ZoneLoopSpots.SelectMany(zls => zls.Bundle)).Select(b => b.DesignID).Distinct().ToDictionary(d => d);

            // Example: the response has designs A, B and C, and the spots reference only A and B,
            // so only C lands here. Such designs are converted afresh and are not the instances
            // held by the spots.
            var ignorableDesigns = from c in playlistResponse.Designs where !spotDesigns.ContainsKey(c.DesignID) select FromCommonDesign(c, playlistResponse);
            var ignorableSpot = new IgnorableZoneLoopSpot(ignorableDesigns);
            var ignorableZoneLoop = new IgnorableZoneLoop(new[] { ignorableSpot });
            // The ignorable loop is appended every time, even when it holds no designs, so the
            // saved list always ends with it.
            playlist.Add(ignorableZoneLoop);

            playlistManager.SavePlaylist(playlist);
        }

        public bool IsSynchronizationEnabled {get;set;}
        public bool IsSynchronizationMaster {get;set;}
        public bool HasSlaveHeardFromMaster { get; set; }
        #endregion

        #region IDisposable implementation

        /// <summary>
        /// SuppressFinalize runs only after the manager has been disposed, so the finalizer does
        /// not repeat the work.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The finalizer passes false, so the managed manager is left untouched on that path. The
        /// disposed flag turns every call after the first into a no-op.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                if (playlistManager != null)
                {
                    playlistManager.Dispose();
                }
            }

            disposed = true;
        }
        #endregion
    }
}
