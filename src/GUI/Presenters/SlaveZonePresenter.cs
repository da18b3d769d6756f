/*
 * Zone presenter for a slave player that follows a master over UDP broadcast. The constructor
 * binds a shared-address socket on udpPort, starts an asynchronous receive loop and starts a
 * timeout timer. MessageCallback parses slash-separated ASCII messages and ignores those not from
 * SynchronizationMasterID. It dispatches Play, Queue or GeneratePlaylist and restarts the timer.
 * Queue finds the master's design in the local playlist and queues it to run in sync, or falls
 * back to an unsynchronized or default spot. If the timer fires while nothing plays, fallback
 * content interrupts the view until the master's next Play.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Timers;

using OpenSplash.Common.Enums;
using OpenSplash.Playlist;
using OpenSplash.ServiceStack;
using OpenSplash.Library;
using OpenSplash.Utils;
using OpenSplash.GUI.Views;

namespace OpenSplash.GUI.Presenters
{
	public class SlaveZonePresenter : ZonePresenter
	{
		#region Fields
		/// <summary>
		/// Milliseconds to wait for the master at start-up; it is also the first value of
		/// currentExecutionDurationInMs.
		/// </summary>
		private const int InitialTimeToWaitForMaster = 15000;
		/// <summary>
		/// Added to each synced design's duration to give the timeout interval; a 10000 ms design
		/// yields 15000 ms.
		/// </summary>
		private const int MaxLatencyBetweenSpots = 5000;

		/// <summary>
		/// Static, so it is shared by every slave presenter; it keeps Play handling and the timeout
		/// handler from interleaving.
		/// </summary>
		private static readonly object mutex = new object();

        private readonly object generatePlaylistMutex = new object();
		private string lastReceivedPlaylist;

		// Time that the slave will wait if the master player is not playing
		private System.Timers.Timer masterPlayerTimeoutTimer;
		/// <summary>
		/// Set when the timeout shows fallback content and cleared, with StopInterrupt, at the
		/// master's next Play.
		/// </summary>
		private bool isMasterPlayerTimeout;
		private int currentExecutionDurationInMs = InitialTimeToWaitForMaster;

		protected UdpClient udp;
		/// <summary>
		/// Guards EndReceive, BeginReceive and Close so disposal cannot close the socket
		/// mid-receive.
		/// </summary>
		protected readonly object udpLock = new object();
		#endregion Fields

		#region Constructors
		public SlaveZonePresenter(IView presenterView)
			: base(presenterView)
		{
			udp = new UdpClient ();
			udp.Client.ExclusiveAddressUse = false;
			// Address reuse lets more than one socket bind the same UDP port.
			udp.Client.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			IPEndPoint localEp = new IPEndPoint (IPAddress.Any, udpPort);
			udp.Client.Bind (localEp);

			// Passed as receive state; EndReceive writes the sender into a local variable, so this
			// stored endpoint is not changed.
			IPEndPoint ep = new IPEndPoint (IPAddress.Broadcast, udpPort);
			UdpState state = new UdpState (udp, ep);
			udp.BeginReceive (MessageCallback, state);

			masterPlayerTimeoutTimer = new System.Timers.Timer();
			// Fires every InitialTimeToWaitForMaster ms unless a matching master message restarts
			// it.
			masterPlayerTimeoutTimer.Elapsed += new ElapsedEventHandler(MasterPlayerTimeout);
			masterPlayerTimeoutTimer.Interval = InitialTimeToWaitForMaster;
			masterPlayerTimeoutTimer.Start();
		}
		#endregion Constructors

		#region Properties
		public override string PresenterName
		{
			get { return "SlaveZonePresenter"; }
		}
		#endregion Properties

		#region Methods
		private void MessageCallback(IAsyncResult result)
		{
            byte[] receiveBytes;
            lock (udpLock)
            {
                UdpClient l_udp = ((UdpState)(result.AsyncState)).client;
                // A null Client means the socket was closed, so the callback returns without
                // re-arming and the receive loop ends.
                if (l_udp.Client == null) { return; }

                IPEndPoint l_endPoint = ((UdpState)(result.AsyncState)).endPoint;

                receiveBytes = udp.EndReceive(result, ref l_endPoint);
            }

            string receiveString = Encoding.ASCII.GetString(receiveBytes);
            try
            {
                // Fields: index 1 is the master GUID and index 2 the SyncEvent name. Queue adds
                // bundle, design, bundle order, sync port and design group at 3 to 7, and
                // GeneratePlaylist adds the identifier list at 3.
                string[] splitString = receiveString.Split('/');
                var receivedMasterId = new Guid(splitString[1]);

                if (SynchronizationMasterID.HasValue && receivedMasterId == SynchronizationMasterID.Value)
                {
                    logger.Debug("Sync - Master ID match, synchronizing...");

                    SyncEvent receivedSyncEvent = (SyncEvent)Enum.Parse(typeof(SyncEvent), splitString[2]);

                    // Set for any message from the matching master, whatever its event.
                    playlistService.HasSlaveHeardFromMaster = true;
                    switch (receivedSyncEvent)
                    {
                        case SyncEvent.Play:
                            logger.Debug("Sync - MessageCallback - Play event received");
                            lock (mutex)
                            {
                                // Runs under the same lock as the timeout handler; if fallback
                                // content was interrupting, it is stopped once the master's item
                                // plays.
                                Play();
                                if (isMasterPlayerTimeout)
                                {
                                    isMasterPlayerTimeout = false;
                                    View.StopInterrupt();
                                }
                            }
                            break;

                        case SyncEvent.Queue:
                            Guid bundleID = new Guid(splitString[3]);
                            Guid designID = new Guid(splitString[4]);
                            int bundleOrder = int.Parse(splitString[5]);
                            int executionUdpSyncPort = int.Parse(splitString[6]);
                            string designGroup = splitString[7];
                            logger.DebugFormat("Sync - MessageCallback - Queue event received: BundleID: {0}, DesignID: {1}, BundleOrder: {2}, ExecutionUdpSyncPort: {3}, DesignGroup: {4}", bundleID, designID, bundleOrder, executionUdpSyncPort, designGroup);
                            Queue(bundleID, designID, bundleOrder, executionUdpSyncPort, designGroup);
                            break;

                        case SyncEvent.GeneratePlaylist:
                            logger.Debug("Sync - MessageCallback - GeneratePlaylist event received: " + splitString[3]);
                            GeneratePlaylist(splitString[3]);
                            break;

                    }

                    // Restarting the timer begins a fresh countdown with the current Interval;
                    // only matching messages do this.
                    masterPlayerTimeoutTimer.Stop();
                    masterPlayerTimeoutTimer.Start();
                }
                else
                {
                    logger.Debug("Sync - Master ID did not match, ignoring this message.");
                }
            }
            catch (Exception ex)
            {
                // A bad GUID, a missing field or an unknown event name ends here; the packet is
                // dropped and receiving continues below.
                logger.Debug("Received an invalid Sync Packet: " + receiveString + ". Exception: " + ex.Message, ex);
            }

            lock (udpLock)
            {
                // Re-armed only after a message is fully handled, so messages are processed one at
                // a time in arrival order.
                udp.BeginReceive(MessageCallback, result.AsyncState);
            }
		}

		private void Play()
		{
			logger.Debug("Sync - Play - Terminating actual media element");
			// The running element's timer is ended before the view starts the next queued item.
			View.TerminatePlay();

			logger.Debug("Sync - Play - Actual media element stopped");

            logger.Debug("Sync - Play - Playing design - before");
            // Playing records what View.Play returns, and the timeout handler only acts when it is
            // false.
            this.Playing = View.Play();

			// update timer setting time to play of actual design
			masterPlayerTimeoutTimer.Interval = currentExecutionDurationInMs;

            logger.Debug("Sync - Play - Design design - after");

		}

		/// <summary>
		/// Every fallback execution is queued with RunInSync false.
		/// </summary>
		private void Queue(
			Guid bundleID, 
			Guid designID, 
			int bundleOrder, 
			int executionUdpSyncPort,
			string designGroup)
		{
			bool isDesignFound = false;
            bool queued = false;

			// An empty playlist is regenerated without filtering before the lookup.
			if (playlist.Count == 0)
			{				
				GeneratePlaylist(null);
			}

			// Three tiers in order: exact bundle and design; else a design triggered by that
			// bundle at the same bundle order; else a design in the same non-empty group. The same
			// tiers then pick the design inside the spot.
			ISpot spot = playlist.FirstOrDefault(x => x.Bundle.Any(y => y.BundleID == bundleID && y.DesignID == designID)) ??
						 playlist.FirstOrDefault(x => x.Bundle.Any(y => y.TriggeredByBundleID != null && y.TriggeredByBundleID == bundleID && y.BundleOrder == bundleOrder)) ??
						 playlist.FirstOrDefault(x => x.Bundle.Any(y => !String.IsNullOrEmpty(y.DesignGroup) && y.DesignGroup == designGroup));

			if (spot != null)
			{
				logger.Debug("Sync - Queue - Bundle found in playlist.");

				IDesign design = spot.Bundle.FirstOrDefault(x => x.BundleID == bundleID && x.DesignID == designID) ??
								 spot.Bundle.FirstOrDefault(x => x.TriggeredByBundleID != null && x.TriggeredByBundleID == bundleID && x.BundleOrder == bundleOrder) ??
								 spot.Bundle.FirstOrDefault(x => !String.IsNullOrEmpty(x.DesignGroup) && x.DesignGroup == designGroup);

				if (design != null)
				{
					logger.Debug(String.Format("Sync - Queue - Design found in playlist... next spot will be {0}", design.DesignID));
                    // Only designs already on disk, including their external folder when enabled,
                    // are queued in sync.
                    if (ServiceManager.LibraryService.IsDesignOnDisk(design.URN, design.EnableExternalAdditionalFiles ? design.ExternalAdditionalFilesFolderName : ""))
				    {
				    	var execution = spot.GetExecution(design);
				    	execution.RunInSync = true;
				    	// The master's sync port travels to the execution as a string in
				    	// CustomParams.
				    	execution.CustomParams = executionUdpSyncPort.ToString();
				    	// Read at the next Play to set the timeout; a 20000 ms adjusted duration
				    	// gives 25000 ms.
				    	currentExecutionDurationInMs = execution.AdjustedDurationInMs + MaxLatencyBetweenSpots;

                        View.Queue(execution, out queued, false);
				    	isDesignFound = true;

				    	logger.Debug("Sync - Queue - Queueing done");
				    }
				    else
				    {
					    logger.Info("Sync - Queue - Design was found in playlist but not fully downloaded. Displaying alternate content instead.");
				    }                
				}
			}
			else
			{
				logger.Debug("Sync - Queue - Design NOT found in playlist");
			}

			// The slave is late or has no usable copy. It tries an unsynchronized spot first and
			// then the default spot, and the timeout duration stays unchanged. If neither spot
			// exists, nothing is queued.
			if (!isDesignFound)
			{
				// it means the slave is late for a spot (delay, lose connection, etc ...) so find something to play
				// look into the playlist for the unsynchronization spot
				spot = playlistService.GetSpot(15, LibraryService.UnsynchronizedBundleID);
				if (spot != null)
				{
					var designToQueue = spot.GetExecution(designSelector);
					designToQueue.RunInSync = false;

					logger.Debug(String.Format("Sync - Queue - Queuing unsynchronized design {0}", designToQueue.Design.DesignID));
                    View.Queue(designToQueue, out queued, false);
				}
				else
				{
					spot = playlistService.GetDefaultSpot(15);
					if (spot != null)
					{
						var executionToQueue = spot.GetExecution(designSelector);
						executionToQueue.RunInSync = false;

						logger.Debug("Sync - Queue - Queuing default design");
                        View.Queue(executionToQueue, out queued, false);
					}
				}
			}
		}

		private void GeneratePlaylist(string receivedPlaylist)
		{
            lock (generatePlaylistMutex)
            {
                // The full playlist is always rebuilt first; a null argument, as from Queue, stops
                // here.
                GeneratePlaylist((int)timeoutSpotDequeue.TotalMilliseconds, true);

                if (receivedPlaylist != null)
                {
                    lastReceivedPlaylist = receivedPlaylist;
                    // Entries are split on '&' and fields on '|' as bundle, design and group.
                    // B1|D1|G1&B2|D2| gives two identifiers, the second with an empty group.
                    string[] splittedIdentifier = lastReceivedPlaylist.Split('&');
                    List<OpenSplash.Utils.Tuple<Guid, Guid, string>> identifiers = new List<OpenSplash.Utils.Tuple<Guid, Guid, string>>();
                    foreach (string strIdentifier in splittedIdentifier)
                    {
                        string[] item = strIdentifier.Split('|');
                        Guid bundleID = new Guid(item[0]);
                        Guid designID = new Guid(item[1]);
                        string designGroup = item[2];
                        identifiers.Add(new OpenSplash.Utils.Tuple<Guid, Guid, string>(bundleID, designID, designGroup));
                    }

                    // Iterates a copy so spots can be removed during the loop.
                    foreach (ISpot spot in playlist.ToArray())
                    {
                        // A spot is kept if it matches any identifier by exact pair, by being
                        // triggered by a listed bundle with no order check, or by a shared
                        // non-empty group.
                        bool match = identifiers.Any(x => spot.Bundle.Any(y => y.BundleID == x.First && y.DesignID == x.Second)) ||
                                     identifiers.Any(x => spot.Bundle.Any(y => y.TriggeredByBundleID != null && y.TriggeredByBundleID == x.First)) ||
                                     identifiers.Any(x => spot.Bundle.Any(y => !String.IsNullOrEmpty(y.DesignGroup) && y.DesignGroup == x.Third));

                        if (!match)
                        {
                            playlist.Remove(spot);
                        }
                    }

                    logger.Debug("Sync - GeneratePlaylist - Generated Playlist has " + playlist.Count + " spots while the original had " + identifiers.Count + " spots.");
                }
            }
		}

		/// <summary>
		/// Runs on a timer thread under the shared lock. While Playing is true it does nothing, so
		/// the timer keeps firing at its interval.
		/// </summary>
		private void MasterPlayerTimeout(Object stateInfo, ElapsedEventArgs e)
		{
			lock (mutex)
			{
				if (!Playing)
				{
					logger.Debug("Sync - MasterPlayerTimeout");
					// Stopped so the fallback is issued once; the next matching master message
					// restarts the timer.
					masterPlayerTimeoutTimer.Stop();
					isMasterPlayerTimeout = true;

					// it means the slave has not receive any play event from master during the timeout period, so it will takes over
					// look into the playlist for the unsynchronization spot
					var spot = playlistService.GetSpot(15, LibraryService.UnsynchronizedBundleID);
					if (spot == null)
					{
						spot = playlistService.GetDefaultSpot(15);
					}

					if (spot != null)
					{
						// Interrupts the view with the fallback execution.
						View.Interrupt(spot.GetExecution(designSelector));
					}
				}
			}
        }

        public override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // Waits up to 25 seconds for any receive step to finish; if the lock is not
                    // obtained, the socket is left open and a warning is logged.
                    if (Monitor.TryEnter(udpLock, 25000)) // Time out value - 25 seconds
                    {
                        try
                        {
                            udp.Close();
                        }
                        finally
                        {
                            Monitor.Exit(udpLock);
                        }
                    }
                    else
                    {
                        logger.WarnFormat("udp socket locked when attempting to dispose it, and remained so until the timeout");
                    }
                }
                catch (Exception ex)
                {
                    // Close failures are logged and not rethrown, so the timer and base disposal
                    // still run.
                    logger.Warn("Error in dispose ZonePresenter when closing socket", ex);
                }

                masterPlayerTimeoutTimer.Dispose();
            }   


            base.Dispose(disposing);
        }
		#endregion Methods
	}

	// State object for receiving data from asynchronous receive. used for UDP callback
	internal class UdpState
	{
		/// <summary>
		/// Created once in the constructor and passed back unchanged on every BeginReceive.
		/// </summary>
		internal UdpClient client;
		internal IPEndPoint endPoint;

		internal UdpState(UdpClient client, IPEndPoint endPoint)
		{
			this.client = client;
			this.endPoint = endPoint;
		}
	}
}
