using System;
using System.Collections.Generic;
using OpenSplash.Layout;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// Shell interface
	/// </summary>
	public interface IShell : IView,
		IDisposable
	{
		#region Properties

		/// <summary>
		/// An enumeration of faces this instance supports
		/// </summary>
		IEnumerable<IFace> Faces { get; }


		/// <summary>
		/// Whether this shell instance supports multiple faces
		/// </summary>
		bool SupportsMultipleFaces { get; }

		#endregion


		#region Methods

		/// <summary>
		/// Entry-point layout call.
		/// </summary>
		/// <param name="layout">The media layout.</param>
		void Layout(ILayout layout);


		/// <summary>
		/// Creates a new face
		/// </summary>
		/// <param name="faceLayout">Layout seed</param>
		void CreateFace(OpenSplash.Layout.IFace faceLayout);


		/// <summary>
		/// Destroys and removes <paramref name="face"/>.
		/// </summary>
		/// <param name="face">The face.</param>
		void DestroyFace(IFace face);

		#endregion
	}
}
