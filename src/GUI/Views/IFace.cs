using System;
using System.Collections.Generic;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// Face interface
	/// </summary>
	public interface IFace : IView,
		IDisposable
	{
		/// <summary>
		/// Unique face identifier
		/// </summary>
		Guid FaceID { get; }


		/// <summary>
		/// An enumeration of zones within this face
		/// </summary>
		IEnumerable<IZone> Zones { get; }


		/// <summary>
		/// Whether this face instance supports multiple zones
		/// </summary>
		bool SupportsMultipleZones { get; }


		/// <summary>
		/// Creates a new zone
		/// </summary>
		/// <param name="zoneLayout">Layout seed for zone</param>
		void CreateZone(OpenSplash.Layout.IZone zoneLayout);


		/// <summary>
		/// Destroys and removes <paramref name="zone"/>.
		/// </summary>
		/// <param name="zone">The zone.</param>
		void DestroyZone(IZone zone);
	}
}
