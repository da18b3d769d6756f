/*
 * A read-only record of one log call, built by Logger.Append and read by each appender's Format
 * and Render. AndroidLogAppender and OverlayAppender branch on its level, declared here from DEBUG
 * up to FATAL.
 */
using System;

namespace OpenSplash.Logging.Mobile
{
	enum LoggingLevel
	{
		DEBUG,
		INFO,
		WARN,
		ERROR,
		FATAL
	}

	internal class LoggingEvent
	{
		public DateTime TimeStamp { get; private set; }
		public string UserInfo { get; private set; }
		public int ThreadID { get; private set; }
		public LoggingLevel Level { get; private set; }
		public string LoggerName { get; private set; }
		public string Message { get; private set; }
		public Exception Error { get; private set; }
		
		public LoggingEvent(DateTime timeStamp, string userInfo, int threadId, LoggingLevel level, string loggerName, string message)
		{
			TimeStamp = timeStamp;
			UserInfo = userInfo;
			ThreadID = threadId;
			Level = level;
			LoggerName = loggerName;
			Message = message;
		}
		
		/// <summary>
		/// Chains to the shorter constructor, which leaves Error null; BaseAppender.Format then
		/// adds no exception section.
		/// </summary>
		public LoggingEvent(DateTime timeStamp, string userInfo, int threadId, LoggingLevel level, string loggerName, string message, Exception error) : this(timeStamp, userInfo, threadId, level, loggerName, message)
		{
			Error = error;
		}
	}
}
