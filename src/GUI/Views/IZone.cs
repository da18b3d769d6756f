using System;
using System.Collections.Generic;
using OpenSplash.GUI.Controls;
using OpenSplash.Playlist;

namespace OpenSplash.GUI.Views
{
	/// <summary>
	/// Zone interface
	/// </summary>
	public interface IZone : IView,
		IDisposable
	{
		/// <summary>
		/// Designated controlling execution has completed.
		/// </summary>
		event OnExecutionCompleteHandler OnExecutionComplete;


		/// <summary>
		/// A run time error has occurred during execution.
		/// </summary>
		event OnExecutionErrorHandler OnExecutionError;


		#region Properties

		/// <summary>
		/// Unique zone identifier
		/// </summary>
		Guid ZoneID { get; }

		/// <summary>
		/// Whether zone is in interruptable mode
		/// </summary>
		bool InterruptMode { get; set; }
		#endregion


		#region Methods

		/// <summary>
		/// Called to run some initialisation work
		/// </summary>
		void Initialise();

		/// <summary>
		/// Queues the specified execution.
		/// </summary>
		/// <remarks>
		/// Returns false if the incoming execution's configured time exceeds this zone's currently playing execution
		/// </remarks>
		/// <param name="execution">The execution.</param>
		/// <param name="requiresValidationBeforePlay">Notifies whether any validations are to be carried out</param>
		/// <param name="dontDequeueMediaElement">Prevents the freeing of currently playing execution even though the incoming execution will be consumed</param>
		/// <returns>Success/Failure</returns>
		bool Queue(IExecution execution, out bool requiresValidationBeforePlay, bool dontDequeueMediaElement = false);


	    /// <summary>
	    /// Actions an execution on the zone, returning false if the zone is busy already or no queued execution exists
	    /// </summary>
	    bool Play();


		/// <summary>
		/// Consumes incoming execution's media element updating isplaying execution
		/// </summary>
		/// <param name="execution">Execution</param>
		void ConsumeMediaElement(IExecution execution);


		/// <summary>
		/// Ready time preview for selected execution
		/// </summary>
		/// <returns>Execution ready state</returns>
		IsReadyState IsExecutionReady();


		/// <summary>
		/// Clears all associated transitions and elements thus leaving a transition-ready-zone
		/// </summary>
		/// <remarks>
		/// StopImmediate cannot be used here, as the drawtimer/animations do not really exist
		/// so callbacks will fail to invoke correctly even though the animations 'appear' to
		/// have completed
		/// </remarks>
		void Clear();


		/// <summary>
		/// Terminates play - used for tidying up when Stop may not occur (such as events where no stop transition can exist)
		/// </summary>
		void TerminatePlay();


		/// <summary>
		/// Provides a method for pausing play at run time
		/// </summary>
		void PausePlay();


		/// <summary>
		/// Provides a method for resuming from a paused state at run time
		/// </summary>
		void ResumePlay();


		/// <summary>
		/// Queues an interrupt exeuction to play immediately once pending work reaches an absolute stop point
		/// </summary>
		/// <param name="execution">The execution.</param>
		void Interrupt(IExecution execution);


		/// <summary>
		/// Mediatime is being reset to zero (probably user repositioning timeline)
		/// so reset any state they may have applied which was utilising extended play time
		/// </summary>
		void StopInterrupt();

		#endregion
	}
}
