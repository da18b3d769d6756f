using System;
using System.Reflection;
using OpenSplash.Logging;

namespace OpenSplash.Utils
{
	/// <summary>
	/// Thread bodies: each runs its action and logs whatever it throws, except a ThreadAbortException,
	/// so that no exception ends the process from a worker thread.
	/// </summary>
	public static class Threading
	{
		private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public static void ThreadStart(Action action)
		{
			try
			{
				action();
			}
			catch (System.Threading.ThreadAbortException)
			{
			}
			catch (Exception ex)
			{
				logger.Error("Unhandled exception on thread", ex);
			}
		}

		public static void ThreadStart<T>(Action<T> action, T state)
		{
			ThreadStart(() => action(state));
		}
	}
}
