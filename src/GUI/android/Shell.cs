/*
 * Makes a FrameLayout the activity's content and fills it with one view per face, keeping a log
 * text view on top. The constructor creates a ShellPresenter last. Start and Stop only raise
 * events. Faces are added and removed through CreateFace and DestroyFace, and Dispose tears down
 * once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Widget;
using OpenSplash.GUI.Presenters;
using OpenSplash.GUI.Views;
using OpenSplash.Layout;
using OpenSplash.Logging;

namespace OpenSplash.GUI.android
{
	/// <summary>
	/// The screen: the activity's content, holding one view per face of the layout and, above
	/// them, the log overlay with the last lines of LogManager.LogAppended.
	/// </summary>
	public class Shell : IShell
	{
		#region Fields
		private readonly Activity activity;
		private readonly FrameLayout root;
		private readonly TextView logOverlay;
		private readonly List<Views.IFace> faces = new List<Views.IFace>();
		private bool disposed;
		#endregion Fields

		#region Events
		public event OnLoadedHandler OnLoaded;
		public event OnStartedHandler OnStarted;
		public event OnStoppedHandler OnStopped;
		#endregion Events

		#region Constructors
		public Shell(Activity activity)
		{
			this.activity = activity;
			root = new FrameLayout(activity) { Tag = "shell" };
			logOverlay = new TextView(activity) { Tag = "log overlay" };
			root.AddView(logOverlay);
			LogManager.LogAppended += ShowLog;
			activity.SetContentView(root);
			Presenter = new ShellPresenter(this);
		}
		#endregion Constructors

		#region Properties
		public BasePresenter Presenter { get; private set; }

		public IEnumerable<Views.IFace> Faces
		{
			// A copy is returned, so a caller can loop over it while faces are added or destroyed,
			// such as when destroying each face in turn.
			get { lock (faces) return faces.ToList(); }
		}

		public bool SupportsMultipleFaces
		{
			get { return true; }
		}
		#endregion Properties

		#region Methods
		public void Layout(ILayout layout)
		{
			if (layout != null)
			{
				root.LayoutParameters = new FrameLayout.LayoutParams(layout.Bounds.Width, layout.Bounds.Height) { LeftMargin = layout.Bounds.X, TopMargin = layout.Bounds.Y };
			}
		}

		public void CreateFace(Layout.IFace faceLayout)
		{
			var face = new Face(activity, faceLayout);
			lock (faces)
				faces.Add(face);
			root.AddView(face);
			// Each new face is added above the overlay, so the overlay is raised again to stay
			// visible.
			logOverlay.BringToFront();
		}

		public void DestroyFace(Views.IFace face)
		{
			face.Stop();
			lock (faces)
				faces.Remove(face);
			// The cast needs a Face view, as CreateFace makes; any other IFace would throw an
			// InvalidCastException here.
			root.RemoveView((Face)face);
			face.Dispose();
		}

		public void Start()
		{
			if (OnStarted != null)
				OnStarted(this, EventArgs.Empty);
		}

		public void Stop()
		{
			if (OnStopped != null)
				OnStopped(this, EventArgs.Empty);
		}

		public void Dispose()
		{
			if (disposed)
				return;
			// Stop comes before the handler and presenter go, so OnStopped still reaches its
			// listeners; the disposed flag makes a second call do nothing.
			Stop();
			LogManager.LogAppended -= ShowLog;
			Presenter.Dispose();
			disposed = true;
		}

		/// <summary>
		/// Raised on the thread that logged: the overlay's text is replaced on the UI thread.
		/// </summary>
		private void ShowLog(object sender, LogAppendedEventArgs e)
		{
			// Each message replaces the overlay's whole text, so only the latest one shows.
			activity.RunOnUiThread(() => logOverlay.Text = e.LogMessage);
		}
		#endregion Methods
	}
}
