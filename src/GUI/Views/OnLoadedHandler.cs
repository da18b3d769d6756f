using System;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// On loaded event handler
	/// </summary>
	public delegate void OnLoadedHandler(object sender, EventArgs e);
}
