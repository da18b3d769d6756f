// The host's part of the Android stand-in: a launcher that reads the app's AndroidManifest.xml
// beside it, creates the application class and the launcher activity, calls their OnCreate, and
// runs the UI thread (the main looper) until the activity finishes; then, as Android does, it
// ends the app's process at once, whatever its other threads are doing.
//   mono Mono.Android.exe [start arguments]   (in the app's output folder)
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Android.Content;
using Android.OS;

namespace Android.App
{
	public static class Launcher
	{
		static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

		public static int Main(string[] args)
		{
			var activity = Launch(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AndroidManifest.xml"));
			Looper.MainLooper.Loop();
			activity.PerformDestroy();
			Console.Out.Flush();
			Console.Error.Flush();
			_exit(0);
			return 0;
		}

		[DllImport("libc")]
		static extern void _exit(int status);

		/// <summary>
		/// Creates the manifest's application and launcher activity and queues the activity's
		/// OnCreate for the UI thread.
		/// </summary>
		public static Activity Launch(string manifestPath)
		{
			Looper.MainLooper.Prepare();
			var manifest = XDocument.Load(manifestPath).Root;
			Context.HostPackageName = (string)manifest.Attribute("package");
			var application = manifest.Element("application");
			var launcher = application.Elements("activity").First(a => a.Descendants("category")
				.Any(c => (string)c.Attribute(android + "name") == "android.intent.category.LAUNCHER"));

			var folder = Path.GetDirectoryName(Path.GetFullPath(manifestPath));
			var app = (Application)Create(folder, (string)application.Attribute(android + "name") ?? typeof(Application).FullName);
			app.OnCreate();

			var activity = (Activity)Create(folder, (string)launcher.Attribute(android + "name"));
			Looper.MainLooper.Post(() => activity.PerformCreate(null));
			return activity;
		}

		static object Create(string folder, string typeName)
		{
			var type = Type.GetType(typeName) ?? Directory.GetFiles(folder, "*.dll").Concat(Directory.GetFiles(folder, "*.exe"))
				.Select(file => { try { return Assembly.LoadFrom(file); } catch (BadImageFormatException) { return null; } })
				.Where(a => a != null)
				.Select(a => a.GetType(typeName))
				.FirstOrDefault(t => t != null);
			if (type == null)
				throw new TypeLoadException("The manifest names a class that is not in the app: " + typeName);
			return Activator.CreateInstance(type, true);
		}
	}
}
