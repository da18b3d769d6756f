/*
 * A task instance to run at a set time or immediately, with parameters.
 */
using System;

namespace OpenSplash.Tasks.Objects
{
	interface ITask
	{
		Guid TaskInstanceID { get; }
		string TaskID { get; }
		DateTime Run { get; }
		bool Immediately { get; }
		string Parameters { get; }
	}
}
