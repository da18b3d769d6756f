/*
 * Service that owns the Android shell window. DelayedInitialise creates the shell from the main
 * activity and must run before StartShell. Dispose stops the shell once, and only if it was
 * created.
 */
using System;

using OpenSplash.Common.Enums;
using OpenSplash.ServiceStack;
using OpenSplash.GUI.Views;

namespace OpenSplash.GUI
{
	public class GUIService : IDelayedInitialiseService, IRequiredService, IDisposable
	{		
		#region Fields
		private bool disposed;
		private IShell shell;
		#endregion Fields

		#region Destructor
		~GUIService()
		{
			Dispose(false);
		}
		#endregion Destructor

		#region Properties
		string IService.ServiceName
		{
			get { return "OpenSplash.GUI.GUIService"; }
		}
		#endregion Properties

		#region Methods
		public void StartShell()
		{
			shell.Start();
		}

		public virtual void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The disposed flag makes repeated calls no-ops; only explicit disposal stops the shell,
		/// while the finalizer path only marks it disposed.
		/// </summary>
		public void Dispose(bool disposing)
		{
			if (disposed)
			{
				return;
			}
			
			if (disposing)
			{
				// Make sure the window is non null because this can dispose SplashServices first because of service orders
				if (shell != null)
				{
					shell.Stop();
				}
			}

			disposed = true;
		}

		public void DelayedInitialise()
		{
			shell = new OpenSplash.GUI.android.Shell(AndroidClient.MainActivity);
		}
		#endregion Methods
	}
}
