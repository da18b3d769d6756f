using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security;
using System.ServiceModel;

using Agatha.Common;
using Hyena;
using OpenSplash.Common;
using OpenSplash.Utils;
using OpenSplash.EventLog;
using OpenSplash.Addins;
using OpenSplash.ServiceStack;

namespace OpenSplash.Player
{
	public class PlayerService
		: IRequiredService, IInitialiseService, IService, IRequestResponseService, IDisposable
	{
		#region Private Variables

		private static readonly OpenSplash.Logging.ILogger logger = OpenSplash.Logging.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		internal readonly static Guid EventSourceID = new Guid("47D71992-ECA7-4562-B584-03A77D8ED6C1");

		private IPlayerManager playerManager;

		private bool disposed = false;

		#endregion

		#region Constructor

		public PlayerService()
		{
			// Registered up front so OnResponse can write warnings under EventSourceID.
			ServiceManager.EventLogService.RegisterSource(EventSourceID, ((IService)this).ServiceName);
		}

		#endregion

		#region IService Members

		string IService.ServiceName
		{
			get { return "OpenSplash.Player.PlayerService"; }
		}

		#endregion

		#region IPlayerService Members

		public Guid PlayerID
		{
			get { return this.playerManager.PlayerID; }
		}

		public string HardwareKey
		{
			get
			{
				var hardwareKey = this.playerManager.HardwareKey;

				// Check values read from the player_id text file in etc
				if (string.IsNullOrEmpty(hardwareKey) || !CryptoUtil.IsMd5Encoded(hardwareKey))
				{
					// The key may come from the editable player_id file. This also makes
					// GetRequest throw, so check-in stops with a bad key.
					throw new SecurityException("Hardware key must be a valid MD5 hash");
				}

				return hardwareKey;
			}
		}

		public DateTime LastCheckInUtc
		{
			// A player that has never checked in yields DateTime.MinValue.
			get { return this.playerManager.LastCheckInUtc.GetValueOrDefault(); }
		}

		public string PrimaryMACAddress
		{
			get { return this.playerManager.PrimaryMACAddress; }
		}	
		
		#endregion

		#region IInitialiseService Members

		void IInitialiseService.Initialise()
		{
			#region Initialise the PlayerManager

			// Load the player manager
			this.playerManager = ExtensionLoader.LoadExtension<IPlayerManager>(@"/OpenSplash/Player/PlayerManager", typeof(PlayerManager));
			// Must run before any property here is read, since they all go through playerManager.
			this.playerManager.Initialise();

			#endregion
		}

		#endregion

		#region IRequestResponseService Members

		Request IRequestResponseService.GetRequest()
		{
			var request = new PlayerRequest
			{
				HardwareKey = this.HardwareKey,
				APIVersion = Application.APIVersion.ToString(),
				MACAddress = playerManager.PrimaryMACAddress,
				MustCreateConfigurationTasks = ServiceManager.DatabaseService.MustCreateConfigurationTasks,
			};

			return request;
		}

		/// <summary>
		/// Expects a PlayerResponse; any other type leaves playerResponse null.
		/// </summary>
		void IRequestResponseService.OnResponse(Response response)
		{
			// Get the response
			var playerResponse = response as PlayerResponse;

			// Check the datestamps
			var localUtc = DateTime.UtcNow;
			// The ticks are only relabelled as UTC, not converted, so ServerUtc must already hold
			// UTC for the drift check to mean anything.
			var serverUtc = new DateTime(DateTimeUtil.ToDateTime(playerResponse.ServerUtc).Ticks, DateTimeKind.Utc);

			// Calculate the maximum difference in timestamps between now and the server time against the check threshold.  If we exceed (even by a small amount), we will issue a warning.            
				var threshold = new TimeSpan(0, 5, 0); // 5 minutes                        
				var testTimeDifference = localUtc.Subtract(serverUtc);
			// Duration makes the check two-sided: a local clock 6 minutes ahead or 6 behind both
			// warn, while exactly 5 does not. The message rounds the drift, so 7.6 minutes shows
			// as 8.
			if (testTimeDifference.Duration() > threshold.Duration())
			{
				// Log a warning about the time difference
				var messageF = string.Format("Time difference of ~[{0}] minute(s) detected (Local Time UTC [{1}] | Server Time UTC [{2}])",
					Math.Round(testTimeDifference.Duration().TotalMinutes, 0),
					localUtc,
					serverUtc);

				logger.WarnFormat(messageF);

				// Record event
				ServiceManager.EventLogService.WriteEntry(
					EventSourceID,
					OpenSplash.EventLog.Log.Application,
					Level.Warning,
					messageF);
			}

			// Update player variables
			if (!playerResponse.SkipProcessingOfCheckIn)
			{
				var playerVariables = from x in playerResponse.PlayerVariables
									  select new PlayerVariable
									  {
										  PlayerVariableID = x.PlayerVariableID,
										  Name = x.Name,
										  Value = x.Value,
									  };

				this.playerManager.RefreshPlayerVariables(playerVariables.ToList<IPlayerVariable>());
			}

			// This is stamped with the local clock, not the server's, and saved even when
			// SkipProcessingOfCheckIn skips the variables.
			this.playerManager.LastCheckInUtc = localUtc;
			this.playerManager.Save();

			// Reset the MustCreateConfigurationTasks flag
			if (ServiceManager.DatabaseService.MustCreateConfigurationTasks)
			{
				// This is cleared only after the response is handled, so if anything above throws,
				// the next request asks again.
				ServiceManager.DatabaseService.MustCreateConfigurationTasks = false;
			}
		}

		#endregion

		#region IPlayerRulesetService Members
		public string GetPlayerVariableValue(string name)
		{
			return this.playerManager.GetPlayerVariableValue(name);
		}
		#endregion

		#region IDisposable Members

		public void Dispose()
		{
			this.Dispose(true);

			// This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to take this object off the finalization queue and prevent finalization code for this object from executing a second time.
            GC.SuppressFinalize(this);
        }

        // Do not make this method virtual.
        // A derived class should not be able to override this method
        public void Dispose(bool disposing)
        {
            // Check to see if Dispose has already been called.
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    if (this.playerManager != null)
                    {
                        playerManager.Dispose();
                    }
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

		#endregion
	}
}
