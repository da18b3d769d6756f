/*
 * Writes each formatted line to two places: it appends it to a text file on external storage, then
 * sends it to logcat at a priority chosen from the event's level. BaseAppender.Append formats the
 * event and calls Render, so none of this runs while Enabled is false.
 */
using System.IO;
using Android.Util;

namespace OpenSplash.Logging.Android
{
	/// <summary>
	/// Sends log messages to the output provided by the Android logs (adb logcat.)
	/// </summary>
	internal class AndroidLogAppender : Logging.Mobile.BaseAppender
	{
		public AndroidLogAppender (Logging.Mobile.LoggingContext ctx)
			:base(ctx)
		{
		}

		/// <summary>
		/// Static, so one lock is shared by every instance and threads don't interleave directory
		/// creation or file appends.
		/// </summary>
		public static object hacklock = 123;
		protected override void Render (string logString, Logging.Mobile.LoggingEvent loggingEvent)
		{
			lock (hacklock) {
				// The folders are checked on every call before the append, so the file's path
				// exists even if something removed a folder in the meantime.
				if (!System.IO.Directory.Exists ("/sdcard/Android/data/Elnero.Splash"))
					System.IO.Directory.CreateDirectory ("/sdcard/Android/data/Elnero.Splash");

				if (!System.IO.Directory.Exists ("/sdcard/Android/data/Elnero.Splash/files"))
					System.IO.Directory.CreateDirectory ("/sdcard/Android/data/Elnero.Splash/files");

				if (!System.IO.Directory.Exists ("/sdcard/Android/data/Elnero.Splash/files/tmp"))
					System.IO.Directory.CreateDirectory ("/sdcard/Android/data/Elnero.Splash/files/tmp");

				using (TextWriter w = File.AppendText ("/sdcard/Android/data/Elnero.Splash/files/tmp/log")) {
					w.WriteLine (logString);
					w.Flush ();
					w.Close ();
				}
			}

			// FATAL goes to the same Error priority as ERROR, and DEBUG or any other level falls
			// to Debug.
			switch (loggingEvent.Level) {
				case Logging.Mobile.LoggingLevel.INFO:
					global::Android.Util.Log.Info (Context.Tag, logString);
					break;
				case Logging.Mobile.LoggingLevel.WARN:
					global::Android.Util.Log.Warn(Context.Tag, logString);
					break;
				case Logging.Mobile.LoggingLevel.ERROR:
					global::Android.Util.Log.Error(Context.Tag, logString);
					break;
				case Logging.Mobile.LoggingLevel.FATAL:
					global::Android.Util.Log.Error(Context.Tag, logString);
					break;
				default:
					global::Android.Util.Log.Debug(Context.Tag, logString);
					break;
			}
		}
	}
}
