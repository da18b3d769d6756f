using System;

namespace OpenSplash.Player
{
	/// <summary>
	/// A named value that the server sets on the player.
	/// </summary>
	public class PlayerVariable : IPlayerVariable
	{
		public Guid PlayerVariableID { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }
	}
}
