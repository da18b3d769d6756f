/*
 * Keeps the player's identity row and its player variables in local database tables. Initialise
 * loads the first CorePlayer row and every CorePlayerVariables row. When no player row exists, it
 * builds one from the etc/player_id file, or else from a new random GUID and an MD5 of the
 * physical MAC addresses, and saves it. Each load then writes the identity back to player_id so
 * the readers can reuse it. The IPlayerManager getters dereference playerDataObject, so Initialise
 * must run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Net.NetworkInformation;

using Hyena;
using OpenSplash.Common;
using OpenSplash.DataAccess;
using OpenSplash.Environment;
using OpenSplash.ServiceStack;
using OpenSplash.Utils;
using OpenSplash.EventLog;
using OpenSplash.NetworkInfo;

namespace OpenSplash.Player
{
	internal class PlayerManager
		: IPlayerManager, IDisposable
	{
		#region PlayerDataObject Class

		/// <summary>
		/// Maps one CorePlayer row. GenerateParameters creates four empty typed parameters, and
		/// FillParameters copies an instance's values into them by name.
		/// </summary>
		private class PlayerDataObject
			: BaseDataObject
		{
			#region Properties

			internal Guid PlayerID { get; set; }
			internal string HardwareKey { get; set; }
			internal string PrimaryMacAddress { get; set; }
			internal DateTime? LastCheckInUtc { get; set; }

			#endregion

			#region Queries

			internal static Func<IDataRecord, PlayerDataObject> Read =
				record => new PlayerDataObject
				{
					PlayerID = record.GetValue<Guid>("PlayerID"),
					HardwareKey = record.GetValue<string>("HardwareKey"),
					PrimaryMacAddress = record.GetValue<string>("PrimaryMacAddress"),
					LastCheckInUtc = record.GetValue<DateTime?>("LastCheckInUtc"),
				};

			public static Func<PlayerDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
				(instance, dalc) => new List<IDbDataParameter>
				{
					dalc.CreateInParameter("@PlayerID", DbType.Guid),
					dalc.CreateInParameter("@HardwareKey", DbType.String),
					dalc.CreateInParameter("@PrimaryMacAddress", DbType.String),
					dalc.CreateInParameter("@LastCheckInUtc", DbType.DateTime)
				};

			public static Action<PlayerDataObject, IEnumerable<IDbDataParameter>> FillParameters =
				(instance, parameters) =>
				{
					// First throws if GenerateParameters stops yielding a parameter with this
					// exact name, so the names in both lambdas must stay in step.
					parameters.Where(p => p.ParameterName == "@PlayerID").First().Value = instance.PlayerID;
					parameters.Where(p => p.ParameterName == "@HardwareKey").First().Value = instance.HardwareKey;
					parameters.Where(p => p.ParameterName == "@PrimaryMacAddress").First().Value = instance.PrimaryMacAddress;
					parameters.Where(p => p.ParameterName == "@LastCheckInUtc").First().Value = instance.LastCheckInUtc;
				};

			#endregion
		}

		#endregion

		#region PlayerVariableDataObject Class

		private class PlayerVariableDataObject
			: BaseDataObject
		{
			/// <summary>
			/// Read uses this to turn each of the three column names into an index into the row's
			/// values, and its count sizes Read's buffer.
			/// </summary>
			private static Dictionary<string, int> selectColumnCache = new Dictionary<string, int>();

			private static string[] columns = new string[] { "PlayerVariableID", "Name", "Value" };
			private static string tableName = "CorePlayerVariables";

			#region Properties

			internal Guid PlayerVariableID { get; set; }
			internal string Name { get; set; }
			internal string Value { get; set; }

			#endregion

			#region Queries

			internal static string SelectSql;

			/// <summary>
			/// insert or replace overwrites a row that clashes on a unique key instead of failing.
			/// </summary>
			internal static string UpdateSql = @"insert or replace into CorePlayerVariables (
                                                    PlayerVariableID, Name, Value ) values (
                                                    @PlayerVariableID, @Name, @Value )";

			internal static Func<IDataRecord, PlayerVariableDataObject> Read =
				record =>
				{
					// The buffer length comes from the cache, so SelectSql must return the cached
					// columns; GetValues copies at most this many fields.
					var values = new object[selectColumnCache.Count];
					record.GetValues(values);

					return new PlayerVariableDataObject
					{
						PlayerVariableID = values.GetValue<Guid>(selectColumnCache["PlayerVariableID"]),
						Name = values.GetValue<string>(selectColumnCache["Name"]),
						Value = values.GetValue<string>(selectColumnCache["Value"]),
					};
				};

			public static Func<PlayerVariableDataObject, IDalc, IEnumerable<IDbDataParameter>> GenerateParameters =
				(instance, dalc) => new List<IDbDataParameter>
				{
					dalc.CreateInParameter("@PlayerVariableID", DbType.Guid),
					dalc.CreateInParameter("@Name", DbType.String),
					dalc.CreateInParameter("@Value", DbType.String)
				};

			public static Action<PlayerVariableDataObject, IEnumerable<IDbDataParameter>> FillParameters =
				(instance, parameters) =>
				{
					parameters.Where(p => p.ParameterName == "@PlayerVariableID").First().Value = instance.PlayerVariableID;
					parameters.Where(p => p.ParameterName == "@Name").First().Value = instance.Name;
					parameters.Where(p => p.ParameterName == "@Value").First().Value = instance.Value;
				};

			#endregion

			/// <summary>
			/// Runs before the class is first used, so SelectSql and the cache are ready when Load
			/// queries.
			/// </summary>
			static PlayerVariableDataObject()
			{
				PopulateSelectCache(columns, tableName, ref selectColumnCache, ref SelectSql);
			}
		}

		#endregion

		#region Memeber Variables

		private static readonly OpenSplash.Logging.ILogger logger = OpenSplash.Logging.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Created with the instance and released by Dispose(true); every query and write in this
		/// class goes through it.
		/// </summary>
		private BaseDalc dalc = (BaseDalc)ServiceManager.DatabaseService.CreateDalc();
		private PlayerDataObject playerDataObject;
		/// <summary>
		/// The in-memory copy that GetPlayerVariableValue searches, set by Load and replaced by
		/// RefreshPlayerVariables.
		/// </summary>
		private List<PlayerVariableDataObject> playerVariables;
		private string hardwareKey;
		
		private bool disposed = false;

		#endregion

		#region Constructor

		public PlayerManager()
		{
		}

		#endregion

		#region IPlayerManager Members

		Guid IPlayerManager.PlayerID { get { return playerDataObject.PlayerID; } }
		string IPlayerManager.HardwareKey { get { return playerDataObject.HardwareKey; } }
		string IPlayerManager.PrimaryMACAddress { get { return playerDataObject.PrimaryMacAddress; } }
		DateTime? IPlayerManager.LastCheckInUtc
		{
			get { return playerDataObject.LastCheckInUtc; }
			set { playerDataObject.LastCheckInUtc = value; }
		}

		/// <summary>
		/// Computed once per instance and then cached in hardwareKey. Addresses are sorted before
		/// lowercasing and joined without separators, then hashed: ["BB22", "AA11"] sorts to
		/// "AA11", "BB22" and becomes "aa11bb22". Being virtual, a subclass can supply another
		/// derivation.
		/// </summary>
		protected virtual string CalculateHardwareKey()
		{
			if (hardwareKey == null)
			{
				var allMacAddresses = NetworkInfoManager.Instance.GetAllPhysicalMacAddresses().ToList();
				allMacAddresses.Sort();

				var sb = new StringBuilder();
				foreach (var macAddress in allMacAddresses)
				{
					sb.Append(macAddress.ToLower());
				}

				hardwareKey = CryptoUtil.Md5Encode(sb.ToString());
			}

			return hardwareKey;
		}

		public void Initialise()
		{
			Load();

			if (playerDataObject == null)
			{
				throw new NullReferenceException("playerDataObject should not be null");
			}
		}

		private void Load()
		{
			var sql = "select PlayerID, HardwareKey, PrimaryMacAddress, LastCheckInUtc from CorePlayer limit 1";
			// Only the first row, if any, is used; none means this database has no player yet.
			playerDataObject = dalc.Query(sql, PlayerDataObject.Read).FirstOrDefault();
			
			playerVariables = dalc.Query(PlayerVariableDataObject.SelectSql, PlayerVariableDataObject.Read).ToList();			
			
			// Prefer the values recorded in player_id so a rebuilt database keeps the same player
			// ID and hardware key.
			if (playerDataObject == null)
			{
				// Nothing to delete (as we have no local data)

				playerDataObject = new PlayerDataObject();			
				playerDataObject.PlayerID = this.GetPlayerIDFromDumpIDInfo();
				playerDataObject.HardwareKey = this.GetHardwareKeyFromDumpIDInfo();
				
				try
				{
					playerDataObject.PrimaryMacAddress = NetworkInfoManager.Instance.GetPrimaryMacAddress();
				}
				catch (NotSupportedException ex)
				{
					// No interface of the kind the manager reads: the player is kept without one.
					logger.Warn("No primary MAC address", ex);
					playerDataObject.PrimaryMacAddress = string.Empty;
				}
								
				playerDataObject.LastCheckInUtc = null;

			    // Persist the new row so the next Load finds it and skips this branch.
			    Save();
			}

			// Runs on every load, writing the current identity in the "Label: [value]" layout that
			// the two readers below parse.
			DumpIDInfo();
		}

		/// <summary>
		/// Scans player_id line by line in lowercase, so DumpIDInfo's "PlayerID:" label matches
		/// "playerid:". The first matching line has its label and brackets stripped: "PlayerID:
		/// [x]" gives "x". A missing file or line yields a new random GUID.
		/// </summary>
		private Guid GetPlayerIDFromDumpIDInfo()
		{
			try
			{
				var path = new Uri(System.IO.Path.Combine(OpenSplash.Environment.Paths.EtcDirectory, "player_id"));

				if (OpenSplash.IO.File.Exists(path))
				{
					using (var fs = OpenSplash.IO.File.OpenRead(path))
					{
						using (var sr = new StreamReader(fs))
						{
							while (sr.Peek() >= 0)
							{
								var line = sr.ReadLine().ToLower();

								if (line.StartsWith("playerid:"))
								{
									// A malformed value throws FormatException, which the catch
									// below logs before a new GUID is returned.
									return new Guid(line.Replace("playerid:", "").Replace("[", "").Replace("]", "").Trim());
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Warn("Failed to read ID info", ex);
			}

			return Guid.NewGuid();
		}

		/// <summary>
		/// Same scan as GetPlayerIDFromDumpIDInfo, but for the "hardwarekey:" line; the returned
		/// key is lowercase.
		/// </summary>
		private string GetHardwareKeyFromDumpIDInfo()
		{
			try
			{
				var path = new Uri(System.IO.Path.Combine(OpenSplash.Environment.Paths.EtcDirectory, "player_id"));

				if (OpenSplash.IO.File.Exists(path))
				{
					using (var fs = OpenSplash.IO.File.OpenRead(path))
					{
						using (var sr = new StreamReader(fs))
						{
							while (sr.Peek() >= 0)
							{
								var line = sr.ReadLine().ToLower();

								if (line.StartsWith("hardwarekey:"))
								{
									return line.Replace("hardwarekey:", "").Replace("[", "").Replace("]", "").Trim();
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				logger.Warn("Failed to read ID info", ex);
			}

			// Reached both after an error and when the file has no hardware key line.
			return CalculateHardwareKey();
		}

		/// <summary>
		/// Failures are only logged, so a read-only or missing etc directory does not stop Load.
		/// </summary>
		private void DumpIDInfo()
		{
			try
			{
				var path = new Uri(System.IO.Path.Combine(OpenSplash.Environment.Paths.EtcDirectory, "player_id"));

				using (var fs = OpenSplash.IO.File.OpenWrite(path, true))
				using (var sw = new StreamWriter(fs))
				{
					sw.WriteLine("******************************************************");
					sw.WriteLine(string.Format("Generated:      [{0}]", DateTime.Now));
					// The casts are needed because the IPlayerManager properties are implemented
					// explicitly.
					sw.WriteLine(string.Format("PlayerID:       [{0}]", ((IPlayerManager)this).PlayerID));
					sw.WriteLine(string.Format("HardwareKey:    [{0}]", ((IPlayerManager)this).HardwareKey));
					sw.WriteLine(string.Format("Primary MAC:    [{0}]", ((IPlayerManager)this).PrimaryMACAddress));
					sw.WriteLine("******************************************************");
				}
			}
			catch (Exception ex)
			{
				logger.Warn("Failed to dump ID info", ex);
			}
		}

		/// <summary>
		/// Writes the single playerDataObject, wrapped as a one-item sequence, so callers that
		/// change LastCheckInUtc must call this for the change to persist.
		/// </summary>
		public void Save()
		{
			var sql = @"insert or replace into CorePlayer ( PlayerID, HardwareKey, PrimaryMacAddress, LastCheckInUtc ) 
                           values ( @PlayerID, @HardwareKey, @PrimaryMacAddress, @LastCheckInUtc )";
			
			dalc.Update(sql, playerDataObject.AsEnumerable(), PlayerDataObject.GenerateParameters, PlayerDataObject.FillParameters);
		}

		/// <summary>
		/// Replaces rather than merges. The list is rebuilt, the table is emptied, and then each
		/// incoming variable is inserted. An empty input leaves both the list and the table empty.
		/// </summary>
		public void RefreshPlayerVariables(IEnumerable<IPlayerVariable> playerVariables)
		{
			this.playerVariables = (from x in playerVariables
									select new PlayerVariableDataObject
									{
										PlayerVariableID = x.PlayerVariableID,
										Name = x.Name,
										Value = x.Value,
									}).ToList();

			dalc.Execute("delete from CorePlayerVariables");
			dalc.Update(PlayerVariableDataObject.UpdateSql, this.playerVariables, PlayerVariableDataObject.GenerateParameters, PlayerVariableDataObject.FillParameters);
		}

		/// <summary>
		/// A linear, case-sensitive search for the first name match, returning null when there is
		/// none. It reads only memory, so it reflects the last Load or RefreshPlayerVariables.
		/// </summary>
		public string GetPlayerVariableValue(string name)
		{
			var variable = this.playerVariables.FirstOrDefault(x => x.Name == name);

			if (variable != null)
			{
				return variable.Value;
			}

			return null;
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Passes false so the finalizer never touches dalc, which may already have been finalized.
		/// </summary>
		~PlayerManager()
		{
			this.Dispose(false);
		}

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
                // Only an explicit Dispose releases dalc; the disposed flag makes repeat calls do
                // nothing.
                if (disposing)
                {
                    // Dispose managed resources.
                    if (dalc != null)
                    {
                        dalc.Dispose();
                    }
                }

                // Note disposing has been done.
                disposed = true;
            }
        }

		#endregion
	}
}
