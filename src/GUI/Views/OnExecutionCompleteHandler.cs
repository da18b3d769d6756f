using OpenSplash.Playlist;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// On execution complete event handler
	/// </summary>
	public delegate void OnExecutionCompleteHandler(object sender, OnExecutionCompleteEventArgs e);
}
