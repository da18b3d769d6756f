/*
 * Holds this player's ID, hardware key, primary MAC and last check-in time, with initialise and
 * save steps and refreshable named player variables.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Player
{
	public interface IPlayerManager : IDisposable
	{
		Guid PlayerID { get; }
		string HardwareKey { get; }
		string PrimaryMACAddress { get; }
		DateTime? LastCheckInUtc { get; set; }

		void Initialise();
		void Save();
		void RefreshPlayerVariables(IEnumerable<IPlayerVariable> playerVariables);
		string GetPlayerVariableValue(string name);
	}
}
