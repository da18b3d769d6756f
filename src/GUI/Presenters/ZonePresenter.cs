using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using OpenSplash.GUI.Views;
using OpenSplash.Library;
using OpenSplash.Logging;
using OpenSplash.Playlist;
using OpenSplash.ServiceStack;

namespace OpenSplash.GUI.Presenters
{
    /// <summary>
    /// What a master broadcasts; sent as its number, which the slave reads as a SyncEvent.
    /// </summary>
    public enum SyncSupportCommand
    {
        Execute = 0,
        Queue = 1,
        GeneratePlaylist = 2
    }

    /// <summary>
    /// What a slave hears; the numbers match SyncSupportCommand.
    /// </summary>
    public enum SyncEvent
    {
        Play = 0,
        Queue = 1,
        GeneratePlaylist = 2
    }

    /// <summary>
    /// The spots a zone has yet to play, in order; Dequeue waits for one.
    /// </summary>
    public class SpotQueue : IEnumerable<ISpot>
    {
        private readonly List<ISpot> spots = new List<ISpot>();

        public int Count
        {
            get { lock (spots) return spots.Count; }
        }

        public void Fill(IEnumerable<ISpot> items)
        {
            lock (spots)
            {
                spots.Clear();
                spots.AddRange(items);
                Monitor.PulseAll(spots);
            }
        }

        public void Remove(ISpot spot)
        {
            lock (spots)
                spots.Remove(spot);
        }

        /// <summary>
        /// The first spot, waiting up to timeoutMs for one; null when none came.
        /// </summary>
        public ISpot Dequeue(int timeoutMs)
        {
            lock (spots)
            {
                if (spots.Count == 0)
                    Monitor.Wait(spots, timeoutMs);
                if (spots.Count == 0)
                    return null;
                var spot = spots[0];
                spots.RemoveAt(0);
                return spot;
            }
        }

        public IEnumerator<ISpot> GetEnumerator()
        {
            lock (spots)
                return spots.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Drives a zone view: it plays the zone's loop, records a play log for each design played,
    /// and reads the zone's synchronization from its layout.
    /// </summary>
    public abstract class ZonePresenter : BasePresenter
    {
        protected static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected PlaylistService playlistService;
        protected IDesignSelector designSelector;
        protected ManualResetEvent syncEventStop = new ManualResetEvent(false);
        protected TimeSpan timeoutSpotDequeue = TimeSpan.FromSeconds(1);
        protected SpotQueue playlist = new SpotQueue();

        /// <summary>
        /// The port that the zones of players in step talk on: the media sync port setting.
        /// </summary>
        protected int udpPort;

        /// <summary>
        /// Where a master sends its messages: the media sync broadcast address setting.
        /// </summary>
        protected IPAddress broadcastAddress;

        protected ZonePresenter(IView presenterView)
            : base(presenterView)
        {
            State = ThreadState.Unstarted;
            playlistService = ServiceManager.PlaylistService;
            designSelector = playlistService.GetDesignSelector(View.ZoneID);
            udpPort = int.Parse(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network", "NetworkService.MediaSyncPort", "16000"));
            broadcastAddress = IPAddress.Parse(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network", "NetworkService.MediaSyncBroadcastAddress", IPAddress.Broadcast.ToString()));

            var layout = layoutService.GetLayout();
            var zoneLayout = layout == null ? null : layout.Faces.SelectMany(f => f.Zones).FirstOrDefault(z => z.ZoneID == View.ZoneID);
            if (zoneLayout != null)
            {
                EnablePlayerSync = zoneLayout.EnableSynchronization;
                SynchronizationMasterID = zoneLayout.SynchronizationMasterID;
            }

            View.OnStarted += (s, e) => Start();
            View.OnStopped += (s, e) => Stop();
            View.OnExecutionComplete += (s, e) => View_OnExecutionComplete(s, e);
            View.OnExecutionError += (s, e) => View_OnExecutionError(s, e);
        }

        public IZone View { get { return (IZone)view; } }

        public ThreadState State { get; protected set; }

        protected bool Playing { get; set; }

        /// <summary>
        /// Whether the zone is synchronized with other players' zones.
        /// </summary>
        protected bool EnablePlayerSync { get; private set; }

        /// <summary>
        /// The player whose zone this one follows; null when it follows none.
        /// </summary>
        protected Guid? SynchronizationMasterID { get; private set; }

        protected Guid PlayerID
        {
            get { return ServiceManager.PlayerService.PlayerID; }
        }

        protected virtual void Start()
        {
            syncEventStop.Reset();
            State = ThreadState.Running;
        }

        protected virtual void Stop()
        {
            State = ThreadState.Stopped;
            syncEventStop.Set();
        }

        /// <summary>
        /// Fills the playlist with the zone's loop as it is valid now.
        /// </summary>
        protected void GeneratePlaylist(int timeoutMs, bool isSlavePlayer)
        {
            playlist.Fill(playlistService.GenerateLoop(View.ZoneID, isSlavePlayer));
        }

        /// <summary>
        /// A design played to its end gets its play log and its end-of-play events; the zone
        /// plays nothing until the next one.
        /// </summary>
        protected virtual void View_OnExecutionComplete(object sender, OnExecutionCompleteEventArgs e)
        {
            Playing = false;
            if (e is OnExecutionErrorEventArgs || e.Execution == null)
            {
                return;
            }

            try
            {
                ServiceManager.LibraryService.SavePlayLog(new PlayLog(e.Execution.Design.DesignID, DateTime.Now, e.Execution.BookingID));
                e.Execution.HandleDonePlayingDesignEvents();
            }
            catch (Exception ex)
            {
                logger.Warn("Error recording the play of a design", ex);
            }
        }

        /// <summary>
        /// A design that cannot be shown is skipped: the zone goes on as if it had ended.
        /// </summary>
        protected virtual void View_OnExecutionError(object sender, OnExecutionErrorEventArgs e)
        {
            logger.Warn(string.Format("Skipping design [{0}] in zone [{1}]", e.Execution == null ? "?" : e.Execution.Design.URN, View.ZoneID), e.Error);
            View_OnExecutionComplete(sender, e);
        }
    }
}
