using System;
using System.Collections.Generic;

namespace OpenSplash.EventLog
{
	/// <summary>
	/// The log an event belongs to.
	/// </summary>
	public enum Log
	{
		Application,
		System,
		Security
	}

	/// <summary>
	/// How serious an event is.
	/// </summary>
	public enum Level
	{
		Information,
		Warning,
		Error
	}

	/// <summary>
	/// One event, written by a source.
	/// </summary>
	public interface IEventLog
	{
		Guid EventID { get; }
		Guid SourceID { get; }
		Log Log { get; }
		Level Level { get; }
		int Code { get; }
		string Data { get; }
		string Exception { get; }
		DateTime LoggedUtc { get; }
	}

	/// <summary>
	/// A named writer of events.
	/// </summary>
	public interface IEventSource
	{
		Guid SourceID { get; }
		string Name { get; }
	}

	/// <summary>
	/// Keeps the events and their sources until the server has them.
	/// </summary>
	public interface IEventLogManager : IDisposable
	{
		IEnumerable<IEventSource> Sources { get; }
		void Initialise();
		void WriteEntry(IEventLog log);
		void RegisterSource(IEventSource source);
		IEnumerable<IEventLog> LoadEventLogs();
	}
}
