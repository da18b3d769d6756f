using System;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// On started event handler
	/// </summary>
	public delegate void OnStartedHandler(object sender, EventArgs e);
}
