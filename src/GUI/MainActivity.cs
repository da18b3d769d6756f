using System;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.OS;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;

namespace OpenSplash.GUI
{
	/// <summary>
	/// The Android client of the player; MainActivity is its launcher activity.
	/// </summary>
	public class AndroidClient : Client
	{
		public static Activity MainActivity { get; internal set; }
	}
}

namespace OpenSplash.GUI.android
{
	/// <summary>
	/// The launcher activity: it starts the services off the UI thread, then the client and the
	/// screen, and stops the services when it ends.
	/// </summary>
	public class MainActivity : Activity
	{
		private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private bool shutDown;

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Logging needs the context before anything logs.
			LogManager.Context = AndroidApplication.Ctx;
			LogManager.Activity = this;
			AndroidClient.MainActivity = this;

			OpenSplash.ServiceStack.Application.OnShutdown += () =>
			{
				shutDown = true;
				Finish();
			};

			new Thread(() => OpenSplash.Utils.Threading.ThreadStart(StartPlayer)) { Name = "Player start" }.Start();
		}

		private void StartPlayer()
		{
			try
			{
				ServiceManager.DefaultInitialise();
				ServiceManager.RegisterService<GUIService>();
				ServiceManager.Run();
			}
			catch (Exception ex)
			{
				logger.Fatal("The player could not start", ex);
				Finish();
				return;
			}

			RunOnUiThread(() =>
			{
				OpenSplash.ServiceStack.Application.RaiseClientStarted(new AndroidClient());
				ServiceManager.Get<GUIService>().StartShell();
			});
		}

		protected override void OnDestroy()
		{
			if (!shutDown)
			{
				shutDown = true;
				OpenSplash.ServiceStack.Application.Shutdown();
			}

			base.OnDestroy();
		}
	}
}
