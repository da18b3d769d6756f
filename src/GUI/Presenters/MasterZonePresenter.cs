/*
 * Runs a display zone with two threads: a queue thread takes spots from the playlist, checks that
 * each design is on disk, gives video items a rotating UDP sync port and queues them in the view,
 * and a play thread tells the view to play what was queued. They take turns through events: the
 * queue thread waits on queue-next, then signals queue-ready and sometimes play-next, and the play
 * thread waits on play-next, plays, then sets queue-next again. Every wait array also holds the
 * stop event, so a stop signal ends each wait too. With player sync enabled, each queue, play and
 * playlist generation is broadcast as an ASCII UDP message. Interrupt commands from the management
 * service swap the output for a bundle's spot, the default spot or the diagnostics spot.
 */
using OpenSplash.GUI.Views;
using OpenSplash.Playlist;
using OpenSplash.ServiceStack;
using OpenSplash.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using OpenSplash.Management;
using OpenSplash.Library;
using OpenSplash.GUI.Controls;

namespace OpenSplash.GUI.Presenters
{
    /// <summary>
    /// Controller for the Zone View. This Presenter is the only one
    /// that should run its own parallel thread, as it initiates the core of the application
    /// </summary>
    public class MasterZonePresenter : ZonePresenter
    {
        #region Public Overrides
        public override string PresenterName { get { return "MasterZonePresenter"; } }
        #endregion

        #region Private Members

        /// <summary>
        /// Created in Start only after the queue thread has queued a first item, and joined in Stop
        /// before the queue thread.
        /// </summary>
        private Thread threadPlay;
        private Thread threadQueue;

        /// <summary>
        /// Starts set so the queue thread dequeues at once; the queue thread resets it after each
        /// successful queue and the play thread sets it after each play, which keeps the queue one
        /// item ahead of playback.
        /// </summary>
        private ManualResetEvent syncEventQueueNext = new ManualResetEvent(true);
        /// <summary>
        /// Starts unset; the queue thread sets it after queueing, which releases the wait in Start,
        /// and the play thread resets it each time it plays.
        /// </summary>
        private ManualResetEvent syncEventQueueReady = new ManualResetEvent(false);
        /// <summary>
        /// Auto-reset, so each Set releases exactly one play; it is set when an execution completes
        /// or when the queue thread queues while nothing is playing.
        /// </summary>
        private AutoResetEvent syncEventPlayNext = new AutoResetEvent(false);
        /// <summary>
        /// In each of these arrays index 0 is the stop event, so WaitAny returns on a stop as well
        /// as on the work signal.
        /// </summary>
        private WaitHandle[] syncEventsQueue = new WaitHandle[2];
        private WaitHandle[] syncEventsQueueReady = new WaitHandle[2];
        private WaitHandle[] syncEventsPlay = new WaitHandle[2];

        /// <summary>
        /// Five consecutive ports starting at the configured media sync port, handed to video
        /// executions in turn.
        /// </summary>
        private List<int> executionUdpSyncPorts = new List<int>();
        private int executionUdpSyncPortsIndex;

        /// <summary>
        /// Fetched once at construction and used for every DefaultOutput interrupt.
        /// </summary>
        private ISpot _defaultSpot;

        #endregion

        #region Constructors

        public MasterZonePresenter(IView presenterView)
            : base(presenterView)
        {
            this.syncEventsQueue[0] = this.syncEventStop;
            this.syncEventsQueue[1] = this.syncEventQueueNext;
            this.syncEventsQueueReady[0] = this.syncEventStop;
            this.syncEventsQueueReady[1] = this.syncEventQueueReady;
            this.syncEventsPlay[0] = this.syncEventStop;
            this.syncEventsPlay[1] = this.syncEventPlayNext;

            _defaultSpot = playlistService.GetDefaultSpot(int.MaxValue);

            // With the default value of 16000 the list becomes 16000 to 16004; int.Parse throws on
            // a non-integer setting, so construction fails.
            int syncPort = int.Parse(ServiceManager.ConfigurationService.GetValue("OpenSplash.Network", "NetworkService.MediaSyncPort", "16000"));
            for (int i = 0; i < 5; i++)
            {
                executionUdpSyncPorts.Add(syncPort + i);
            }

            // Dispose removes this handler again with an equal delegate.
            ServiceManager.ManagementService.OnInterruptCommand += new Action<InterruptState, Guid>(ManagementService_OnInterruptCommand);
        }

        private void ManagementService_OnInterruptCommand(InterruptState state, Guid interruptBundleID)
        {
            // Interrupts are ignored unless the zone has a view and its State is Running; the log
            // prints the zone ID, or NULL when there is no view.
            if (View == null || State != ThreadState.Running)
            {
                logger.InfoFormat("Trying to interrupt view {2} with state {0}, and bundleid {1}, but playlist service is missing it.", state, interruptBundleID, (View == null) ? "NULL" : View.ZoneID.ToString());
                return;
            }

            switch (state)
            {
                case InterruptState.HideOutput:
                    View.StopInterrupt();
                    break;
                case InterruptState.InterruptOutput:
                    // An unknown bundle yields no spot, and then the current output is left
                    // unchanged.
                    ISpot spot = playlistService.GetSpot(int.MaxValue, interruptBundleID);
                    if (spot != null)
                        View.Interrupt(spot.GetExecution(designSelector));
                    break;
                case InterruptState.DefaultOutput:
                    // Uses the spot cached at construction, not a fresh lookup.
                    View.Interrupt(_defaultSpot.GetExecution(designSelector));
                    break;
                case InterruptState.Diagnostics:
                    ISpot diagnosticsSpot = playlistService.GetDiagnosticsSpot(int.MaxValue);
                    if (diagnosticsSpot != null)
                        View.Interrupt(diagnosticsSpot.GetExecution(designSelector));
                    break;
                default:
                    logger.Warn("Invalid override state: " + state);
                    break;
            }
        }

        #endregion

        #region Protected Overrides

        /// <summary>
        /// Starts the queue thread first and blocks the caller until it has queued a first item or
        /// the stop event fires; the play thread is started only if State is still Running, so in
        /// the normal path play begins with an item already queued.
        /// </summary>
        protected override void Start()
        {
            base.Start();

            if (State == ThreadState.Running)
            {
				// Because of the possible sync problem we always launch a queue
                // thread in the beginning this might add a min of delay after
                // reboot but favors a good design (since the player might be
                // restarted without the PC being rebooted and there is currently
                // no good way to keep track of last playing)
                this.threadQueue = new Thread((t) => Threading.ThreadStart(QueueNext));
                this.threadQueue.Name = string.Format("threadQueue [{0}]", View.ZoneID);
                this.threadQueue.Start();
                logger.DebugFormat("Zone waiting for queue ready [{0}]", this.View.ZoneID);
                // The State check below covers the case where this wait ended on the stop event.
                WaitHandle.WaitAny(syncEventsQueueReady);

                if (State == ThreadState.Running)
                {
                    this.threadPlay = new Thread((t) => Threading.ThreadStart(PlayNext));
                    this.threadPlay.Name = string.Format("threadPlay [{0}]", View.ZoneID);
                    this.threadPlay.Start();
                }
            }
        }

        /// <summary>
        /// Calls the base first, then joins the play thread and then the queue thread; each join
        /// blocks until that loop sees a State other than Running.
        /// </summary>
        protected override void Stop()
        {
            base.Stop();

            if (this.threadPlay != null && this.threadPlay.IsAlive)
            {
                logger.DebugFormat("Zone waiting for thread [{0}]", this.threadPlay.Name);
                this.threadPlay.Join();
            }

            if (this.threadQueue != null && this.threadQueue.IsAlive)
            {
                logger.DebugFormat("Zone waiting for thread [{0}]", this.threadQueue.Name);
                this.threadQueue.Join();
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each round waits for queue-next or stop, unless the view refused the previous item. It
        /// then tries up to 1000 times to get a spot whose design is on disk. The item gets a sync
        /// port and is queued and consumed in the view. Finally queue-next is reset, so the next
        /// round waits until the play thread has played.
        /// </summary>
        private void QueueNext()
        {
            // Set when View.Queue refuses an item, so the next round skips the wait and tries
            // another spot at once.
            bool forceImmediateNext = false;
            // Seconds left for the last consumed execution; each one-second sleep below takes one
            // away, and this decides whether there is time to wait for a slow item to get ready.
            int remainingToDisplay = 0;
            bool waitExecution = false;
            while (State == ThreadState.Running)
            {
                logger.DebugFormat("Zone waiting for queue ready [{0}]", this.threadQueue.Name);
                if (!forceImmediateNext)
                {
                    WaitHandle.WaitAny(syncEventsQueue);
                }

                forceImmediateNext = false;

                if (State == ThreadState.Running)
                {
                    IExecution execution = null;

                    bool queueCleared = false;
                    logger.DebugFormat("Zone attempting to dequeue spot from playlist [{0}]", this.threadQueue.Name);
                    int dequeueRetries = 0;
                    // After 1000 failed tries execution stays null and the round ends; queue-next
                    // was not reset, so the wait at the top returns at once and a new round
                    // begins.
                    while (execution == null && dequeueRetries < 1000)
                    {
                        dequeueRetries++;
                        // Get the next spot in the playlist
                        ISpot spot = GetNextSpot((int)this.timeoutSpotDequeue.TotalMilliseconds);
                        if (spot != null)
                        {
                            // Since the playlist service might be in the process of generating new stuff, this method always returns
                            // immediatly. To avoid thread spinlock wait for a while if no spot is found.
                            execution = spot.GetExecution(this.designSelector);
                        }

                        if (execution != null)
                        {
                            // Check if the design is already on disk to prevent blank displaying
                            if (!ServiceManager.LibraryService.IsDesignOnDisk(execution.Design.URN, execution.Design.EnableExternalAdditionalFiles ? execution.Design.ExternalAdditionalFilesFolderName : string.Empty))
                                execution = null;
                        }

                        // The view is cleared at most once per round, and only when nothing is
                        // playing, so a failed dequeue does not clear a zone that is still showing
                        // an item.
                        if (execution == null && !this.Playing)
                        {
                            // Since we cannot get a spot to play and were not actually playing something
                            // we should therefore clear the zone
                            if (!queueCleared)
                            {
                                logger.DebugFormat("QueueNext - Flush Zone [{0}]", this.threadQueue.Name);
                                this.View.Clear();
                                queueCleared = true;
                            }
                        }

                        // Ends the thread as soon as State leaves Running, even in the middle of
                        // the retries.
                        if (State != ThreadState.Running)
                        {
                            return;
                        }
                    }

                    if (execution != null)
                    {
                        logger.DebugFormat("Zone dequeued spot from playlist [{0}]", this.threadQueue.Name);

                        // Prepare execution before queueing
                        execution.RunInSync = false;
                        int executionUdpSyncPort = 0;

                        // Only video designs take a port from the rotating list, and every other
                        // execution carries 0. Example: once 16000 to 16004 are handed out the
                        // index wraps, and the sixth video gets 16000 again.
                        if (execution.Design != null && execution.Design.MediaType == MediaType.Video)
                        {
                            // Create sync broadcasting port
                            executionUdpSyncPort = this.executionUdpSyncPorts[executionUdpSyncPortsIndex];
                            executionUdpSyncPortsIndex++;

                            if (executionUdpSyncPortsIndex >= executionUdpSyncPorts.Count) executionUdpSyncPortsIndex = 0;
                        }
                        // The port travels as text in CustomParams, and BroadcastQueue parses it
                        // back.
                        execution.CustomParams = executionUdpSyncPort.ToString();

                        // And finally queue the execution
                        if (this.View.Queue(execution, out waitExecution, true))
                        {
                            if (waitExecution)
                            {
                                // Only when the previous item had five or more seconds left is
                                // there time to wait; each one-second sleep is taken off
                                // remainingToDisplay (5 becomes 4, then 3). Skip abandons this
                                // execution, and Wait gives it one more second. The continue skips
                                // consuming and signalling, and because queue-next is still set
                                // the next round starts at once.
                                if (remainingToDisplay >= 5)
                                {
                                    Thread.Sleep(1000);
                                    remainingToDisplay--;

                                    var state = this.View.IsExecutionReady();
                                    logger.Info("Was the execution ready? " + state);

                                    if (state == IsReadyState.Skip)
                                    {
                                        logger.Info("Skipping spot");
                                        continue;
                                    }
                                    else if(state == IsReadyState.Wait)
                                    {
                                        logger.Info("Waiting a little longer for spot to become ready");
                                        Thread.Sleep(1000);
                                        remainingToDisplay--;
                                        state = this.View.IsExecutionReady();
                                        logger.Info("2nd time: Was the execution ready? " + state);
                                        if (state == IsReadyState.Skip || state == IsReadyState.Wait)
                                        {
                                            logger.Info("Skipping spot");
                                            continue;
                                        }
                                    }
                                    
                                }
                            }

                            this.View.ConsumeMediaElement(execution);

                            // This item's duration is kept for the readiness wait of the next
                            // queued item.
                            remainingToDisplay = execution.DurationS;

                            // Queue next media
                            this.syncEventQueueNext.Reset();
                            // Queue-next was reset just above, so this thread now waits for the
                            // play thread; setting ready releases the first wait in Start.
                            this.syncEventQueueReady.Set();

                            // Broadcast queue order
                            BroadcastQueue(execution);

                            // Make sure we start to display whenever the zone is not playing
                            if (!this.Playing)
                            {
                                logger.DebugFormat("QueueNext - Zone is not playing : setting syncEventPlayNext [{0}]", this.threadQueue.Name);
                                // With nothing running, no completion event would come to set
                                // play-next, so the queue thread starts playback itself.
                                this.syncEventPlayNext.Set();
                            }
                        }
                        else
                        {
                            // The view refused the item, so the next round dequeues again without
                            // waiting for queue-next.
                            forceImmediateNext = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Each play-next signal resets queue-ready, broadcasts the play and plays the queued item,
        /// then sets queue-next so the queue thread prepares the next one.
        /// </summary>
        private void PlayNext()
        {
            while (State == ThreadState.Running)
            {
                logger.DebugFormat("Zone waiting for play ready [{0}]", this.threadPlay.Name);
                WaitHandle.WaitAny(syncEventsPlay);

                if (State == ThreadState.Running)
                {
                    // First make sure that no queue is waiting
                    this.syncEventQueueReady.Reset();

                    // Displaying current zone media
                    logger.DebugFormat("Zone playing spot [{0}]", this.threadPlay.Name);

                    // Broadcast that we have started to display this zone item
                    BroadcastPlay();

                    // The queue thread reads Playing to decide whether to clear the zone and
                    // whether to set play-next itself.
                    this.Playing = this.View.Play();

                    // and queue the next zone
                    this.syncEventQueueNext.Set();
                }
                else
                {
                    logger.DebugFormat("PlayNext - State is not Running [{0}]", this.threadPlay.Name);
                }
            }
        }

        /// <summary>
        /// Sends one datagram, SplashPlayerBroadcast/playerID/Execute command number, to the
        /// broadcast address and port, using a new UdpClient that is disposed after sending; it
        /// does nothing when player sync is off.
        /// </summary>
        private void BroadcastPlay()
        {
            if (!EnablePlayerSync)
                return;

            logger.Debug("Sync - Broadcasting what is playing now");

            IPEndPoint endpoint = new IPEndPoint(this.broadcastAddress, this.udpPort);
            string message = string.Format("SplashPlayerBroadcast/{0}/{1}", this.PlayerID, (int)SyncSupportCommand.Execute);

            byte[] bytes = Encoding.ASCII.GetBytes(message);

            using (UdpClient udpClient = new UdpClient())
            {
                udpClient.Send(bytes, bytes.Length, endpoint);
            }
        }

        /// <summary>
        /// The message fields after the prefix are player ID, Queue command number, bundle ID,
        /// design ID, bundle order, sync port and design group.
        /// </summary>
        private void BroadcastQueue(IExecution execution)
        {
            if (!EnablePlayerSync)
                return;

            int originalPort = 0;
            // If CustomParams is not an integer, originalPort stays 0.
            int.TryParse(execution.CustomParams, out originalPort);

            logger.Debug("Sync - Broadcasting next execution playing " + execution.Design.DesignID);

            IPEndPoint endpoint = new IPEndPoint(this.broadcastAddress, this.udpPort);
            string message = string.Format("SplashPlayerBroadcast/{0}/{1}/{2}/{3}/{4}/{5}/{6}", this.PlayerID, (int)SyncSupportCommand.Queue, execution.Design.BundleID, execution.Design.DesignID, execution.Design.BundleOrder, originalPort, execution.Design.DesignGroup);

            byte[] bytes = Encoding.ASCII.GetBytes(message);
            using (UdpClient udpClient = new UdpClient())
            {
                udpClient.Send(bytes, bytes.Length, endpoint);
            }
        }

        /// <summary>
        /// Like the other broadcasts, but the joined playlist string is the fourth segment.
        /// </summary>
        private void BroadcastGeneratePlaylist(string masterPlaylist)
        {
            if (!EnablePlayerSync)
                return;

            logger.Debug("Sync - Broadcasting playlist generation");

            IPEndPoint endpoint = new IPEndPoint(this.broadcastAddress, this.udpPort);
            string message = string.Format("SplashPlayerBroadcast/{0}/{1}/{2}", this.PlayerID, (int)SyncSupportCommand.GeneratePlaylist, masterPlaylist);

            byte[] bytes = Encoding.ASCII.GetBytes(message);

            using (UdpClient udpClient = new UdpClient())
            {
                udpClient.Send(bytes, bytes.Length, endpoint);
            }
        }

        /// <summary>
        /// In interrupt mode a completion neither reaches the base handler nor sets play-next, so
        /// the queued item does not start during an interrupt.
        /// </summary>
        protected override void View_OnExecutionComplete(object sender, OnExecutionCompleteEventArgs e)
        {
            if (this.View.InterruptMode)
            {
                // While interrupted, the next element in the zone is not dequeued
                return;
            }

            base.View_OnExecutionComplete(sender, e);
            // Each completion releases the auto-reset play-next event once, which plays the item
            // already queued.
            this.syncEventPlayNext.Set();
        }

        protected override void View_OnExecutionError(object sender, OnExecutionErrorEventArgs e)
        {
            base.View_OnExecutionError(sender, e);
        }

        /// <summary>
        /// Regenerates the playlist only when it is empty; with sync enabled and spots present, the
        /// new playlist is broadcast first. Example: two spots give B1|D1|G1&amp;B2|D2|G2, each
        /// part holding bundle ID, design ID and design group. Spots whose PeekExecution returns
        /// null are left out.
        /// </summary>
        private ISpot GetNextSpot(int timeoutMs)
        {
            if (!this.playlist.Any())
            {
                this.GeneratePlaylist(timeoutMs, false);

                if (this.EnablePlayerSync && this.playlist.Any())
                {
                    List<OpenSplash.Utils.Tuple<Guid, Guid, string>> urns = new List<OpenSplash.Utils.Tuple<Guid, Guid, string>>();
                    foreach (ISpot spot in this.playlist)
                    {
                        IExecution execution = spot.PeekExecution(this.designSelector);

                        if (execution != null)
                        {
                            OpenSplash.Utils.Tuple<Guid, Guid, string> urn = new OpenSplash.Utils.Tuple<Guid, Guid, string>(execution.Design.BundleID, execution.Design.DesignID, execution.Design.DesignGroup);
                            urns.Add(urn);
                        }
                    }

                    BroadcastGeneratePlaylist(string.Join("&", urns.Select(x => string.Format("{0}|{1}|{2}", x.First.ToString(), x.Second.ToString(), x.Third)).ToArray()));
                }
            }

            // The dequeue runs even if generation left the playlist empty; a null spot makes
            // QueueNext try again.
            return playlist.Dequeue(timeoutMs);
        }

        /// <summary>
        /// Detaches the interrupt handler only when disposing is true, then runs the base disposal.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ServiceManager.ManagementService.OnInterruptCommand -= new Action<InterruptState, Guid>(ManagementService_OnInterruptCommand);
            }

            base.Dispose(disposing);
        }

        #endregion
    }
}
