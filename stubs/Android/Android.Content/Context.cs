// Stand-in for Android's Context: the app's package name and its folders. The storage root is
// read from the EXTERNAL_STORAGE environment variable (default /sdcard), as on a device, so that
// every run can have a root of its own. Also Java.IO.File, as far as the app uses it.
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

		public virtual Android.Content.Res.Resources Resources { get { return new Android.Content.Res.Resources(); } }

		public const string WindowService = "window";
		public const string WifiService = "wifi";

		/// <summary>
		/// The app's own files folder on external storage, created when asked for.
		/// </summary>
		public virtual Java.IO.File GetExternalFilesDir(string type)
		{
			var path = Path.Combine(AppDataDirectory, "files");
			if (type != null)
				path = Path.Combine(path, type);
			Directory.CreateDirectory(path);
			return new Java.IO.File(path);
		}

		public virtual object GetSystemService(string name)
		{
			switch (name) {
			case WindowService:
				return new Android.Views.WindowManager();
			case WifiService:
				return new Android.Net.Wifi.WifiManager();
			default:
				return null;
			}
		}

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

namespace Java.IO
{
	public class File
	{
		public string AbsolutePath { get; private set; }

		public File(string path)
		{
			AbsolutePath = System.IO.Path.GetFullPath(path);
		}
	}
}
