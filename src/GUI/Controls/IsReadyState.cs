namespace OpenSplash.GUI.Controls
{
	/// <summary>
	/// Execution readyness states
	/// </summary>
	public enum IsReadyState
	{
		/// <summary>
		/// No state
		/// </summary>
		None,


		/// <summary>
		/// Ready for action
		/// </summary>
		Ready,


		/// <summary>
		/// Currently playing and is actioning a skip once complete
		/// </summary>
		Skip,


		/// <summary>
		/// Currently playing and will need waiting for
		/// </summary>
		Wait
	}
}
