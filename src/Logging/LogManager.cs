/*
 * Static entry point: its static constructor builds one Mobile.Log backend, and both GetLogger
 * overloads forward to it. It also holds host-set values: the UUID stamped into each event, the
 * Android Context, the Activity and the LogAppended callback.
 */
using System;
using Android.Content;
using Android.App;

namespace OpenSplash.Logging
{
	public static class LogManager
	{
		private static readonly Log log;
		public static OnLogAppended LogAppended;
		private static string uuid = "Unknown";
		private static Context ctx;
		private static Activity activity;
		

		public static string LogFileDirectory
		{ 
			set
			{
				log.LogFileDirectory = value; 
			}
		}

		static LogManager ()
		{
			log = Create();
		}

		public static ILogger GetLogger(Type type)
		{
			return log.GetLogger(type);
		}

		public static ILogger GetLogger(string name)
		{
			return log.GetLogger(name);
		}
		
		private static Log Create()
		{
			return new Logging.Mobile.Log();
		}

		public static string UUID
		{
			internal get
			{
				return uuid;
			}
			set
			{
				uuid = value;
			}
		}

		/// <summary>
		/// NetAppender's constructor reads preferences through this value when the appenders are
		/// first built, so set it before the first log call.
		/// </summary>
		public static Context Context
		{
			internal get
			{
				return ctx;
			}
			set
			{
				ctx = value;
			}
		}

		public static Activity Activity
		{
			internal get
			{
				return activity;
			}
			set
			{
				activity = value;
			}
		}
	}
}
