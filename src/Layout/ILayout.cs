using System;
using System.Collections.Generic;
using System.Drawing;

namespace OpenSplash.Layout
{
	/// <summary>
	/// The screen: its faces within its bounds.
	/// </summary>
	public interface ILayout
	{
		IEnumerable<IFace> Faces { get; }
		Rectangle Bounds { get; }
	}

	/// <summary>
	/// A part of the screen, divided into zones.
	/// </summary>
	public interface IFace
	{
		Guid FaceID { get; }
		Rectangle Bounds { get; }
		IEnumerable<IZone> Zones { get; }
	}

	/// <summary>
	/// A part of a face that plays its own loop, possibly in step with another player's zone.
	/// </summary>
	public interface IZone
	{
		Guid ZoneID { get; }
		Rectangle Bounds { get; }
		bool EnableSynchronization { get; }
		Guid? SynchronizationMasterID { get; }
		bool EnableTransitions { get; }
		int TransitionDurationMs { get; }
	}

	public delegate void OnLayoutChangedHandler(object sender, EventArgs e);

	/// <summary>
	/// Keeps the layout the server sent and tells when it changes.
	/// </summary>
	public interface ILayoutManager : IDisposable
	{
		event OnLayoutChangedHandler OnLayoutChanged;
		ILayout GetLayout();
		void SaveLayout(IEnumerable<IFace> faces);
	}
}
