/*
 * Builds the player's folder paths by joining a fixed subfolder name to the app's external files
 * folder. Each value is recomputed on every read, and no folder is created here.
 * OpenSplash.Environment.Paths reads these values once, creates the folders and caches the paths.
 */
using System.IO;

namespace OpenSplash.Bootstrapper
{
	/// <summary>
	/// The player's folders, all under the app's external files folder.
	/// </summary>
	public static class Paths
	{
		public static string RootDirectory
		{
			// Passing null asks Android for the root of the app's external files folder rather
			// than a typed subfolder.
			get { return global::Android.App.Application.Context.GetExternalFilesDir(null).AbsolutePath; }
		}

		public static string TempDirectory { get { return Path.Combine(RootDirectory, "tmp"); } }
		public static string MediaDirectory { get { return Path.Combine(RootDirectory, "media"); } }
		public static string CacheDirectory { get { return Path.Combine(RootDirectory, "cache"); } }
		public static string LogDirectory { get { return Path.Combine(RootDirectory, "log"); } }
		public static string BinaryDirectory { get { return Path.Combine(RootDirectory, "bin"); } }
		public static string AddinDirectory { get { return Path.Combine(RootDirectory, "addins"); } }
		public static string EtcDirectory { get { return Path.Combine(RootDirectory, "etc"); } }
		public static string AwaitingOverwriteDirectory { get { return Path.Combine(RootDirectory, "awaiting_overwrite"); } }
	}
}
