using System.Text;

namespace OpenSplash.Logging.Mobile
{
	/// <summary>
	/// Keeps the last five non-debug lines and raises LogManager.LogAppended with all of them
	/// joined, oldest first, one per line.
	/// </summary>
	class OverlayAppender : BaseAppender
	{
		LimitedStack<string> messages = new LimitedStack<string> (5);

		public OverlayAppender (LoggingContext ctx)
			:base(ctx)
		{
			Enabled = true;
		}

		protected override void Render(string logString, LoggingEvent loggingEvent)
		{
			// DEBUG events are skipped so they do not push more useful lines out of the five-line
			// window.
			if (loggingEvent.Level != LoggingLevel.DEBUG) {
				var sb = new StringBuilder ();

				// Threads log at once, so the lines are pushed and joined under a lock; the event
				// is raised outside it.
				lock (messages) {
					messages.Push (logString);
					foreach (string element in messages.Stack) {
						sb.AppendLine (element);	
					}
				}
					
				if (LogManager.LogAppended != null) {
					LogManager.LogAppended(this, new LogAppendedEventArgs(sb.ToString()));
				}
			}
		}

		/// <summary>
		/// A shorter form for the on-screen overlay: time and message only, with no level, thread
		/// or exception.
		/// </summary>
		protected override string Format(LoggingEvent loggingEvent)
		{
			return string.Format("{0} - {1}", loggingEvent.TimeStamp, loggingEvent.Message);
		}
	}
}
