/*
 * Result of one task run: when it ran, its status, its output and any exception text.
 */
using System;

namespace OpenSplash.Tasks
{
	interface ITaskLog
	{
		Guid TaskInstanceID { get; }
		DateTime Ran { get; }
		Status Status { get; }
		string Result { get; }
		string Exception { get; }
	}
}
