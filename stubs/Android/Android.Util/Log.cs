// Stand-in for Android's logcat (Android.Util.Log): each line is printed to standard output in
// logcat's brief format, "L/tag(pid): message".
using System;

namespace Android.Util
{
	public static class Log
	{
		static readonly int pid = System.Diagnostics.Process.GetCurrentProcess().Id;

		public static int Debug(string tag, string msg) { return Print('D', tag, msg); }
		public static int Info(string tag, string msg) { return Print('I', tag, msg); }
		public static int Warn(string tag, string msg) { return Print('W', tag, msg); }
		public static int Error(string tag, string msg) { return Print('E', tag, msg); }

		static int Print(char level, string tag, string msg)
		{
			var line = string.Format("{0}/{1}({2,5}): {3}", level, tag, pid, msg);
			lock (typeof(Log))
				Console.Out.WriteLine(line);
			return line.Length;
		}
	}
}
