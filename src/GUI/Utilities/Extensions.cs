using System;
using System.Threading;
using Android.Views;

namespace OpenSplash.GUI.Utilities
{
	/// <summary>
	/// Helpers for work on views, which belongs on the UI thread.
	/// </summary>
	public static class Extensions
	{
		/// <summary>
		/// Runs the action on the UI thread and waits for it; on the UI thread it runs at once.
		/// An exception it throws is thrown here.
		/// </summary>
		public static void InvokeSync(Action action)
		{
			var activity = AndroidClient.MainActivity;
			if (activity == null)
			{
				action();
				return;
			}

			Exception error = null;
			using (var done = new ManualResetEvent(false))
			{
				activity.RunOnUiThread(() =>
				{
					try
					{
						action();
					}
					catch (Exception ex)
					{
						error = ex;
					}
					finally
					{
						done.Set();
					}
				});
				done.WaitOne();
			}

			if (error != null)
			{
				throw new InvalidOperationException("Error on the UI thread", error);
			}
		}

		/// <summary>
		/// Dims the system bars while the view is shown.
		/// </summary>
		public static void LightsOut(this View view)
		{
			view.SystemUiVisibility = (StatusBarVisibility)SystemUiFlags.LowProfile;
		}
	}
}
