using System;
using OpenSplash.GUI.Views;
using OpenSplash.Layout;
using OpenSplash.Playlist;

namespace OpenSplash.GUI.Controls
{
	/// <summary>
	/// Execution time encapsulation for zones
	/// </summary>
	public interface IMediaElementTimer
	{
	    /// <summary>
		/// Designated controlling execution has completed.
		/// </summary>
		event OnExecutionCompleteHandler OnExecutionComplete;


		/// <summary>
		/// A run time error has occurred during execution.
		/// </summary>
		event OnExecutionErrorHandler OnExecutionError;

		/// <summary>
		/// Attached execution
		/// </summary>
		IExecution Execution { get; }


		/// <summary>
		/// Started flag
		/// </summary>
		bool Started { get; }


		/// <summary>
		/// Casts and assigns attached execution
		/// </summary>
		void Set(IExecution execution);


		/// <summary>
		/// Starts the underlying timer
		/// </summary>
		void Start();


		/// <summary>
		/// Stops the underlying timer
		/// </summary>
		void Stop();


		/// <summary>
		/// Resumes after pause
		/// </summary>
		void Resume();


		/// <summary>
		/// Raises an execution error
		/// </summary>
		void RaiseExecutionError(Exception error);


		/// <summary>
		/// Clears resources and terminates
		/// </summary>
		void TerminateTimer();
	}
}
