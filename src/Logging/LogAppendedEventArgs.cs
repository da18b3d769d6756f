/*
 * Carries the text handed to LogManager.LogAppended subscribers.
 */
using System;
namespace OpenSplash.Logging
{
	public class LogAppendedEventArgs : EventArgs
	{
		public string LogMessage { get; private set; }

		public LogAppendedEventArgs(string logMessage)
		{
			LogMessage = logMessage;
		}
	}
}
