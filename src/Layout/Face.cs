/*
 * Models a rectangular face that holds zones keyed by ZoneID. The constructors copy the bounds and
 * load the given zones, and AddZone inserts or replaces a zone by its ID. Two faces are equal when
 * their runtime type, FaceID and bounds match and their zone sequences match element by element.
 * Hashing uses only the ID and the bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Drawing;
using OpenSplash.Utils;

namespace OpenSplash.Layout
{
	public class Face : IFace, IEquatable<IFace>
	{
		public Guid FaceID { get; protected set; }
		public Rectangle Bounds { get; protected set; }

		private Dictionary<Guid, IZone> zones = new Dictionary<Guid, IZone>();
		public IEnumerable<IZone> Zones { get { return zones.Values; } }

		internal Face(Guid faceId, int x, int y, int width, int height)
			:this(faceId, new Rectangle(x, y, width, height)) { }

		internal Face(Guid faceId, int x, int y, int width, int height, IEnumerable<IZone> faceZones)
			:this(faceId, new Rectangle(x, y, width, height), faceZones) { }

		internal Face(Guid faceId, Rectangle bounds)
			:this(faceId, bounds, new List<IZone>()) { }

		internal Face(Guid faceId, Rectangle bounds, IEnumerable<IZone> faceZones)
		{
			this.FaceID = faceId;
			this.Bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);

			// Dictionary.Add throws if two incoming zones share a ZoneID, whereas AddZone later
			// replaces a duplicate.
			faceZones.ForEach((fz) => 
			{
				zones.Add(fz.ZoneID, fz);
			});
		}

		internal void AddZone(IZone zone)
		{
			if (!zones.ContainsKey(zone.ZoneID))
				zones.Add(zone.ZoneID, zone);
			else
				zones[zone.ZoneID] = zone;
		}

		public bool Equals(IFace face)
		{
			if (face == null)
				return false;

			// compare references only
			if (object.ReferenceEquals(face, this))
				return true;

			// The runtime type must match exactly, so a subclass instance never equals a plain
			// Face even when it holds the same data.
			if (face.GetType() != GetType())
				return false;

			// Zones are compared in each face's dictionary enumeration order, using each zone's
			// own Equals.
			return this.FaceID == face.FaceID
			       && this.Bounds == face.Bounds
			       && this.Zones.SequenceEqual(face.Zones);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			var other = obj as IFace;

			return other != null && Equals(other);
		}

		/// <summary>
		/// Zones are left out of the hash, which stays consistent because equal faces must already
		/// share FaceID and Bounds.
		/// </summary>
		public override int GetHashCode()
		{
			return this.FaceID.GetHashCode()
			^ this.Bounds.GetHashCode();
		}
	}
}
