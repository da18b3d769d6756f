/*
 * An Android frame layout, sized and placed by the face layout's bounds, that creates its own
 * FacePresenter and hosts child Zone views. The zone list is locked for each change and Zones
 * returns a copy, while the child views are added and removed alongside the list. Start and Stop
 * only raise events for subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Widget;
using OpenSplash.GUI.Presenters;
using OpenSplash.GUI.Views;

namespace OpenSplash.GUI.android
{
	/// <summary>
	/// One face of the screen, at its place in the layout, holding its zones.
	/// </summary>
	public class Face : FrameLayout, Views.IFace
	{
		#region Fields
		private readonly List<Views.IZone> zones = new List<Views.IZone>();
		private bool disposed;
		#endregion Fields

		#region Events
		public event OnLoadedHandler OnLoaded;
		public event OnStartedHandler OnStarted;
		public event OnStoppedHandler OnStopped;
		#endregion Events

		#region Constructors
		public Face(Context context, Layout.IFace faceLayout)
			: base(context)
		{
			FaceID = faceLayout.FaceID;
			Tag = "face " + FaceID;
			LayoutParameters = new FrameLayout.LayoutParams(faceLayout.Bounds.Width, faceLayout.Bounds.Height) { LeftMargin = faceLayout.Bounds.X, TopMargin = faceLayout.Bounds.Y };
			Presenter = new FacePresenter(this, faceLayout);
		}
		#endregion Constructors

		#region Properties
		public Guid FaceID { get; private set; }

		public BasePresenter Presenter { get; private set; }

		public IEnumerable<Views.IZone> Zones
		{
			get { lock (zones) return zones.ToList(); }
		}

		public bool SupportsMultipleZones
		{
			get { return true; }
		}
		#endregion Properties

		#region Methods
		public void CreateZone(Layout.IZone zoneLayout)
		{
			var zone = new Zone(Context, zoneLayout);
			lock (zones)
				zones.Add(zone);
			AddView(zone);
		}

		public void DestroyZone(Views.IZone zone)
		{
			// The zone is stopped before it leaves the list and the view tree, and it is disposed
			// last, once this face no longer holds it.
			zone.Stop();
			lock (zones)
				zones.Remove(zone);
			RemoveView((Zone)zone);
			zone.Dispose();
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
			// Only the presenter is disposed here; zones are released through DestroyZone.
			Presenter.Dispose();
			disposed = true;
		}
		#endregion Methods
	}
}
