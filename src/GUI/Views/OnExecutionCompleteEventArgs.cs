/*
 * Event arguments for execution outcomes: completion carries the execution, and the error variant
 * adds the exception.
 */
using System;

using OpenSplash.Playlist;

namespace OpenSplash.GUI.Views
{
	public class OnExecutionCompleteEventArgs : EventArgs
	{		
		public IExecution Execution
		{
			get;
			private set;
		}

		public OnExecutionCompleteEventArgs(IExecution execution)
		{
			Execution = execution;
		}
	}

	/// <summary>
	/// Derives from the completion arguments, so an error can be handled wherever completion
	/// arguments are expected.
	/// </summary>
	public class OnExecutionErrorEventArgs : OnExecutionCompleteEventArgs
	{
		public Exception Error
		{
			get;
			private set;
		}

		public OnExecutionErrorEventArgs(IExecution execution, Exception error)
			: base(execution)
		{
			Error = error;
		}
	}
}
