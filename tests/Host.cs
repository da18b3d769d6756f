using System;
using System.IO;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;

namespace OpenSplash.Tests
{
	/// <summary>
	/// Does what the launcher does before anything logs: gives the app a storage root of its own,
	/// creates the application and hands the logging its context.
	/// </summary>
	static class Host
	{
		public static readonly string Root = Path.Combine(Path.GetTempPath(), "opensplash-tests-" + Guid.NewGuid().ToString("N"));

		static Host()
		{
			System.Environment.SetEnvironmentVariable("EXTERNAL_STORAGE", Root);
			var application = new AndroidApplication();
			application.OnCreate();
			LogManager.Context = AndroidApplication.Ctx;
		}

		public static string AppDirectory
		{
			get { return Path.Combine(Root, "Android", "data", "Elnero.Splash"); }
		}

		public static void Start()
		{
		}
	}
}
