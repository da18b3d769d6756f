/*
 * A named string value stored per player, identified by its own ID.
 */
using System;

namespace OpenSplash.Player
{
	public interface IPlayerVariable
	{
		Guid PlayerVariableID { get; set; }
		string Name { get; set; }
		string Value { get; set; }
	}
}
