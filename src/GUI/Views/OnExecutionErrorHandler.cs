using OpenSplash.Playlist;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// On execution error event handler
	/// </summary>
	public delegate void OnExecutionErrorHandler(object sender, OnExecutionErrorEventArgs e);
}
