using OpenSplash.Logging;

namespace OpenSplash.Tests
{
	/// <summary>
	/// Does what the launcher does before anything logs: hands the logging its Android context.
	/// </summary>
	static class Host
	{
		static Host()
		{
			LogManager.Context = new global::Android.App.Application();
		}

		public static void Start()
		{
		}
	}
}
