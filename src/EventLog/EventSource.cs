/*
 * Immutable pair of source identifier and name, set once through the constructor.
 */
using System;

namespace OpenSplash.EventLog
{
	class EventSource : IEventSource
	{
		public Guid             SourceID        { get; private set; }
		public string           Name            { get; private set; }

		public EventSource(Guid sourceID, string name)
		{
			SourceID = sourceID;
			Name = name;
		}
	}
}
