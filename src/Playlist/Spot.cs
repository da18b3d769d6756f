/*
 * Represents one playable slot that has a length in seconds, an optional booking and a read-only
 * bundle of candidate designs. One of the GetExecution or PeekExecution calls picks the design,
 * and it then serves as the execution. Until that pick, the Design property throws, so
 * AdjustedDurationInMs and the event handlers need one of those calls to happen first. The chosen
 * design drives the play length and fires the design's start and end events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using OpenSplash.ServiceStack;
using System.Diagnostics;

namespace OpenSplash.Playlist
{

	[DebuggerDisplay("Name = {DebuggerDetails()}")]
    public class Spot : ISpot, IExecution
    {
        public bool RunInSync { get; set; }

        public string CustomParams { get; set; }

        IDesign design;
        ReadOnlyCollection<IDesign> bundle;

        public IEnumerable<IDesign> Bundle
        {
            get { return bundle; }
        }

        /// <summary>
        /// Throws until a design has been chosen.
        /// </summary>
        public IDesign Design
        {
            get
            {
                if (design == null)
                {
                    throw new InvalidOperationException();
                }
                return design;
            }
        }

        public Guid? BookingID { get; protected internal set; }

        public int DurationS { get; set; }
        public float Saturation { get; set; }
        public Guid? FollowedByBookingID { get; set; } 

        public Spot(int durationS)
        {
            DurationS = durationS;
            RunInSync = false;

        }

        /// <summary>
        /// The bundle is copied into a read-only list, so later changes to the caller's sequence do
        /// not reach this spot.
        /// </summary>
        public Spot(int durationS, IEnumerable<IDesign> bundle) : this(durationS)
        {
            if (bundle == null)
            {
                throw new ArgumentNullException("bundle cannot be null");
            }
            this.bundle = new ReadOnlyCollection<IDesign>(bundle.ToList());
        }

        public Spot(int durationS, IEnumerable<IDesign> bundle, Guid? bookingID, float saturation, Guid? followedByBookingID)
            : this(durationS, bundle)
        {

            BookingID = bookingID;
            Saturation = saturation;

            FollowedByBookingID = followedByBookingID;

        }
        /// <summary>
        /// Membership is checked by DesignID, but the instance that is stored is the d passed in,
        /// not the matching member of the bundle.
        /// </summary>
        public IExecution GetExecution(IDesign d)
        {
            if (d == null)
            {
                return null;
            }
            if (Bundle.Any(x => x.DesignID == d.DesignID))
            {
                design = d;
                return this;
            }
            return null;
        }

        public IExecution GetExecution(IDesignSelector selector)
        {
            design = selector.Select(Bundle);

            if (design != null)
            {
                return this;
            }
                
            return null;
        }

        /// <summary>
        /// Uses the selector's Peek instead of Select, yet it still overwrites the chosen design,
        /// exactly as GetExecution does.
        /// </summary>
        public IExecution PeekExecution(IDesignSelector selector)
        {
            design = selector.Peek(Bundle);
            if (design != null)
            {
                return this;
            }
            return null;
        }

        public int AdjustedDurationInMs
        {
            get
            {
                // int.MaxValue is passed through unchanged, without being multiplied, because
                // DurationS*1000 would overflow.
                if (DurationS == int.MaxValue)
                    return DurationS;

                // Example: with DurationS 10 this is 10000. A video lasting 8000 ms returns 8000.
                // A PlayToEnd design lasting 12000 ms returns 12000. Anything else returns 10000
                // minus the configured reduction, which defaults to "0".
                var returnValue = DurationS*1000;
                // Don't do this if the image that has been scheduled takes longer to play
                // Also don't reduce in case it is for video
                if (Design.MediaType == Library.MediaType.Video && Design.DurationMs < returnValue) {
                    return Design.DurationMs;
                }
                else if (Design.DurationMs > returnValue && Design.PlayToEnd)
                {
                    return Design.DurationMs;
                }
                else
                {
                    var reduceByMs = Convert.ToInt32(ServiceManager.ConfigurationService.GetValue("OpenSplash.Playlist", "PlaylistService.SpotDurationReductionMs", "0"));
                    return returnValue - reduceByMs;
                }
            }
        }

        public void HandlePlayDesignEvents()
        {
            // Only events whose trigger code is "DesignStartPlaying" run, and each is passed to
            // its own handler. This reads the design field directly, so it needs a design to have
            // been chosen already.
            foreach (var e in design.DesignEvents.Where(x => (x.TriggerCode == "DesignStartPlaying")))
            {
                e.DesignEventHandler.HandleDesignEvent(e);
            }
        }

        public void HandleDonePlayingDesignEvents()
        {
            foreach (var e in design.DesignEvents.Where(x => (x.TriggerCode == "DesignEndPlaying")))
            {
                e.DesignEventHandler.HandleDesignEvent(e);
            }
        }

        public string DebuggerDetails()
        {
            string designType; 
            string designID;
            // The first design's BundleID is matched against two fixed IDs to pick a label, and
            // any other ID counts as Advertising.
            if (bundle.Any()) {
                if (bundle.First().BundleID == new Guid("{8EB96262-8935-4212-8B24-765863730978}"))
                    designType = "Editorial";
                else if (bundle.First().BundleID == new Guid("{2791ACE9-35FF-4928-9E54-C830A32CE576}"))
                    designType = "Filler";
                else designType = "Advertising";
                designID = bundle.First().DesignID.ToString();
            }
            else
            {
                designType = "<empty>";
                designID = "<none>";
            }
            return string.Format("{0} designs in Bundle {1} {2}. Design: {3}", bundle.Count, designType, bundle.Any() ? bundle.First().BundleID.ToString() : "<no ID>", designID);
        }
        /// <summary>
        /// Replaces the bundle with a copy of the list but leaves the chosen design as it is.
        /// </summary>
        public void UpdateBundleDesigns(List<IDesign> bundleDesigns)
        {
            bundle = new ReadOnlyCollection<IDesign>(bundleDesigns.ToList());
        }
    }
}
