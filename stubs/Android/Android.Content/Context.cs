// Stand-in for Android's Context: the app's package name and its folders. The storage root is
// read from the EXTERNAL_STORAGE environment variable (default /sdcard), as on a device, so that
// every run can have a root of its own.
using System;
using System.IO;

namespace Android.Content
{
	public abstract class Context
	{
		/// <summary>The package that the launcher read from the app's manifest.</summary>
		public static string HostPackageName = "Elnero.Splash";

		public virtual string PackageName { get { return HostPackageName; } }

		public virtual Context ApplicationContext { get { return this; } }

		internal static string ExternalStorageRoot
		{
			get { return System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? "/sdcard"; }
		}

		/// <summary>$EXTERNAL_STORAGE/Android/data/&lt;package&gt;: the app's own folder.</summary>
		internal string AppDataDirectory
		{
			get { return Path.Combine(ExternalStorageRoot, "Android", "data", PackageName); }
		}
	}

	public class ContextWrapper : Context
	{
	}
}
