/*
 * Holds the tag the appenders share; AndroidLogAppender uses it as the logcat tag.
 */
namespace OpenSplash.Logging.Mobile
{
	internal class LoggingContext
	{
		public string Tag { get; private set; }
		
		public LoggingContext(string tag)
		{
			Tag = tag;
		}
	}
}
