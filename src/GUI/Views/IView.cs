using System;
using OpenSplash.GUI.Presenters;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// Interface for views
	/// </summary>
	public interface IView : IDisposable
	{
		/// <summary>
		/// Raised when a view is fully loaded.
		/// </summary>
		event OnLoadedHandler OnLoaded;


		/// <summary>
		/// Raised when playback of media, or of a childs media, has started.
		/// </summary>
		event OnStartedHandler OnStarted;


		/// <summary>
		/// Raised when playback of media, or of a childs media, has stopped.
		/// </summary>
		event OnStoppedHandler OnStopped;


		/// <summary>
		/// Bound owning presenter
		/// </summary>
		BasePresenter Presenter { get; }



		/// <summary>
		/// Called to start the view
		/// </summary>
		void Start();

		/// <summary>
		/// Called to stop the view
		/// </summary>
		void Stop();
	}
}
