/*
 * Base for every log sink. Append skips disabled sinks, builds the line with Format and passes the
 * text and the event to Render. With UUID "Unknown", thread 1, level INFO, logger "App" and
 * message "hi", the default line is "<time> [Unknown] [1] -INFO App - hi", followed by "
 * [<exception>]" when Error is set.
 */
namespace OpenSplash.Logging.Mobile
{
	abstract class BaseAppender
	{
		protected LoggingContext Context { get; private set; }
		protected bool Enabled { get; set; }

		public BaseAppender (LoggingContext ctx)
		{
			Context = ctx;
			Enabled = true;
		}

		protected abstract void Render(string logString, LoggingEvent loggingEvent);

		internal void Append(LoggingEvent loggingEvent)
		{
			if (Enabled) {
				Render (Format (loggingEvent), loggingEvent);
			}
		}

		protected virtual string Format(LoggingEvent loggingEvent)
		{
			var returnMessage = string.Format ("{0} [{1}] [{2}] -{3} {4} - {5}", loggingEvent.TimeStamp, loggingEvent.UserInfo, loggingEvent.ThreadID, loggingEvent.Level, loggingEvent.LoggerName, loggingEvent.Message);

			if (loggingEvent.Error != null) {
				returnMessage = string.Format ("{0} [{1}]", returnMessage, loggingEvent.Error);
			}

			return returnMessage;
		}
	}
}
