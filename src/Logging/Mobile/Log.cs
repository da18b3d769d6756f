/*
 * Concrete backend: GetLogger returns a small Logger that holds only a name. Each Logger call
 * builds a LoggingEvent and passes it, on the caller's thread, to each appender in one static
 * list. That list shares a single "splash" context and is built on the first log call, so
 * preferences and LogManager.Context are read then rather than at startup.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Logging.Mobile
{
	public class Log : Logging.Log
	{
		/// <summary>
		/// Shared by all three appenders; AndroidLogAppender sends its Tag to logcat.
		/// </summary>
		private static LoggingContext loggingContext;
		private static List<BaseAppender> appenders;
		private static readonly object mutex = new object ();
		/// <summary>
		/// Built lazily on first use, under a lock, so a second thread logging at the very start
		/// waits for the one list.
		/// </summary>
		internal static IEnumerable<BaseAppender> Appenders
		{
			// Returns the list itself, which nothing changes after AddAppenders fills it, so
			// callers iterate it outside the lock.
			get
			{
				lock (mutex) {
					if (appenders == null) {
						ConfigureAppenders ();
					}
					
					return appenders;
				}
			}
		}

		private static void ConfigureAppenders()
		{
			// Reached only from the Appenders getter under mutex, and only while appenders is
			// still null.
			loggingContext = new LoggingContext ("splash");
			
			appenders = new List<BaseAppender> ();
			
			AddAppenders ();
		}

		private static void AddAppenders()
		{
			// Events reach the appenders in this order. NetAppender's constructor starts its
			// connection thread here. If any constructor throws, the array is never added: the
			// list stays empty and is not rebuilt on later calls.
			appenders.AddRange (new BaseAppender[] {
				new Logging.Android.AndroidLogAppender (loggingContext),
				new Logging.Android.NetAppender (loggingContext),
				new OverlayAppender (loggingContext)
			});
		}

		/// <summary>
		/// Builds a new Logger on each call, named by the type's FullName; loggers are not cached.
		/// </summary>
		internal override ILogger GetLogger (Type type)
		{
			return new Logger (type);
		}

		internal override ILogger GetLogger(string name)
		{
			return new Logger(name);
		}

		public class Logger : Logging.ILogger
		{
			private string loggerName;

			internal Logger(Type type)
			{
				loggerName = type.FullName;
			}

			internal Logger(string name)
			{
				loggerName = name;
			}

			#region ILogger implementation
			
			private void Append(LoggingLevel level, object message)
			{
				Append (level, message, null);
			}
			
			private void Append(LoggingLevel level, object message, Exception error)
			{
				// UUID is read from LogManager on every call, so a value set later shows in later
				// events. Calling ToString on a null message throws here, before any appender
				// runs.
				var le = new LoggingEvent (DateTime.Now, LogManager.UUID, System.Threading.Thread.CurrentThread.ManagedThreadId, level, loggerName, message.ToString (), error);
				
				foreach (var appender in Appenders) {
					appender.Append (le);
				}
			}
			
			/// <summary>
			/// Every Is*Enabled property returns true. Filtering happens only inside appenders; for
			/// example, OverlayAppender ignores DEBUG.
			/// </summary>
			public bool IsDebugEnabled {
			    get {
			        return true;
			    }
			}
			
			public void Debug (object message)
			{
				Append (LoggingLevel.DEBUG, message);
			}
			
			public void Debug (object message, Exception exception)
			{
				Append (LoggingLevel.DEBUG, message, exception);
			}
			
			/// <summary>
			/// The *Format methods format eagerly, before any appender sees the event, so a format
			/// string that doesn't match its arguments throws FormatException to the caller.
			/// </summary>
			public void DebugFormat (string format, object arg0)
			{
				Append (LoggingLevel.DEBUG, String.Format (format, arg0));
			}
			
			public void DebugFormat (string format, object arg0, object arg1)
			{
				Append (LoggingLevel.DEBUG, String.Format (format, arg0, arg1));
			}
			
			public void DebugFormat (string format, object arg0, object arg1, object arg2)
			{
				Append (LoggingLevel.DEBUG, String.Format (format, arg0, arg1, arg2));
			}
			
			public void DebugFormat (string format, params object[] args)
			{
				Append (LoggingLevel.DEBUG, String.Format (format, args));
			}
			
			/// <summary>
			/// The provider controls culture-sensitive formatting of the arguments, for example
			/// decimal separators.
			/// </summary>
			public void DebugFormat (IFormatProvider provider, string format, params object[] args)
			{
				Append (LoggingLevel.DEBUG, String.Format (provider, format, args));
			}
			
			public bool IsInfoEnabled {
			    get {
			        return true;
			    }
			}
			
			public void Info (object message)
			{
				Append (LoggingLevel.INFO, message);
			}
			
			public void Info (object message, Exception exception)
			{
				Append (LoggingLevel.INFO, message, exception);
			}
			
			public void InfoFormat (string format, object arg0)
			{
				Append (LoggingLevel.INFO, String.Format (format, arg0));
			}
			
			public void InfoFormat (string format, object arg0, object arg1)
			{
				Append (LoggingLevel.INFO, String.Format (format, arg0, arg1));
			}
			
			public void InfoFormat (string format, object arg0, object arg1, object arg2)
			{
				Append (LoggingLevel.INFO, String.Format (format, arg0, arg1, arg2));
			}
			
			public void InfoFormat (string format, params object[] args)
			{
				Append (LoggingLevel.INFO, String.Format (format, args));
			}
			
			public void InfoFormat (IFormatProvider provider, string format, params object[] args)
			{
				Append (LoggingLevel.INFO, String.Format (provider, format, args));
			}
			
			public bool IsWarnEnabled {
			    get {
			        return true;
			    }
			}
			
			public void Warn (object message)
			{
				Append (LoggingLevel.WARN, message);
			}
			
			public void Warn (object message, Exception exception)
			{
				Append (LoggingLevel.WARN, message, exception);
			}
			
			public void WarnFormat (string format, object arg0)
			{
				Append (LoggingLevel.WARN, String.Format (format, arg0));
			}
			
			public void WarnFormat (string format, object arg0, object arg1)
			{
				Append (LoggingLevel.WARN, String.Format (format, arg0, arg1));
			}
			
			public void WarnFormat (string format, object arg0, object arg1, object arg2)
			{
				Append (LoggingLevel.WARN, String.Format (format, arg0, arg1, arg2));
			}
			
			public void WarnFormat (string format, params object[] args)
			{
				Append (LoggingLevel.WARN, String.Format (format, args));
			}
			
			public void WarnFormat (IFormatProvider provider, string format, params object[] args)
			{
				Append (LoggingLevel.WARN, String.Format (provider, format, args));
			}
			
			public bool IsErrorEnabled {
			    get {
			        return true;
			    }
			}
			
			public void Error (object message)
			{
				Append (LoggingLevel.ERROR, message);
			}
			
			public void Error (object message, Exception exception)
			{
				Append (LoggingLevel.ERROR, message, exception);
			}
			
			public void ErrorFormat (string format, object arg0)
			{
				Append (LoggingLevel.ERROR, String.Format (format, arg0));
			}
			
			public void ErrorFormat (string format, object arg0, object arg1)
			{
				Append (LoggingLevel.ERROR, String.Format (format, arg0, arg1));
			}
			
			public void ErrorFormat (string format, object arg0, object arg1, object arg2)
			{
				Append (LoggingLevel.ERROR, String.Format (format, arg0, arg1, arg2));
			}
			
			public void ErrorFormat (string format, params object[] args)
			{
				Append (LoggingLevel.ERROR, String.Format (format, args));
			}
			
			public void ErrorFormat (IFormatProvider provider, string format, params object[] args)
			{
				Append (LoggingLevel.ERROR, String.Format (provider, format, args));
			}
			
			public bool IsFatalEnabled {
			    get {
			        return true;
			    }
			}
			
			/// <summary>
			/// FATAL reaches logcat at Error priority, the same as ERROR.
			/// </summary>
			public void Fatal (object message)
			{
				Append (LoggingLevel.FATAL, message);
			}
			
			public void Fatal (object message, Exception exception)
			{
				Append (LoggingLevel.FATAL, message, exception);
			}
			
			public void FatalFormat (string format, object arg0)
			{
				Append (LoggingLevel.FATAL, String.Format (format, arg0));
			}
			
			public void FatalFormat (string format, object arg0, object arg1)
			{
				Append (LoggingLevel.FATAL, String.Format (format, arg0, arg1));
			}
			
			public void FatalFormat (string format, object arg0, object arg1, object arg2)
			{
				Append (LoggingLevel.FATAL, String.Format (format, arg0, arg1, arg2));
			}
			
			/// <summary>
			/// With no arguments, args is an empty array, and the format must then contain no
			/// placeholders.
			/// </summary>
			public void FatalFormat (string format, params object[] args)
			{
				Append (LoggingLevel.FATAL, String.Format (format, args));
			}
			
			public void FatalFormat (IFormatProvider provider, string format, params object[] args)
			{
				Append (LoggingLevel.FATAL, String.Format (provider, format, args));
			}
			
			#endregion
		}
	}
}
