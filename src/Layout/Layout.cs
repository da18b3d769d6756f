/*
 * Models a layout rectangle that holds faces keyed by FaceID. AddFace inserts a face or replaces
 * one with the same ID. Equality needs the same runtime type and bounds, plus face sequences that
 * match element by element under each face's Equals. The hash is built from the bounds alone.
 */
using System;
using System.Collections.Generic;
using System.Linq
;
using System.Drawing;
using OpenSplash.Utils;
using System.Runtime.Serialization.Json;

namespace OpenSplash.Layout
{
	public class Layout : ILayout, IEquatable<ILayout>
	{
		private Dictionary<Guid, IFace> faces = new Dictionary<Guid,IFace>();
		public IEnumerable<IFace> Faces { get { return faces.Values; } }

		public Rectangle Bounds { get; protected set; }

		internal Layout(int x, int y, int width, int height) 
			: this(new Rectangle(x, y, width, height)) { }

		public Layout(Rectangle bounds)
		{
			this.Bounds = new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height);
		}

		public void AddFace(IFace face)
		{
			if (!faces.ContainsKey(face.FaceID))
				faces.Add(face.FaceID, face);
			else
				faces[face.FaceID] = face;
		}

		public bool Equals(ILayout layout)
		{
			if (layout == null)
				return false;

			// compare references only
			if (object.ReferenceEquals(layout, this))
				return true;

			// The runtime type must match exactly, so subclasses never compare equal to a base
			// Layout.
			if (layout.GetType() != GetType())
				return false;

			return this.Bounds == layout.Bounds
			       && this.Faces.SequenceEqual(layout.Faces);
		}

		public override bool Equals(object obj)
		{
			if (obj == null)
				return false;

			var other = obj as ILayout;

			return other != null && Equals(other);
		}

		/// <summary>
		/// Only the bounds are hashed, so layouts that differ only in their faces collide, while
		/// equal layouts still get equal hashes.
		/// </summary>
		public override int GetHashCode()
		{
			return this.Bounds.GetHashCode();
		}
	}
}
