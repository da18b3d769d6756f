using System;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// On stopped event handler
	/// </summary>
	public delegate void OnStoppedHandler(object sender, EventArgs e);
}
