using OpenSplash.GUI.Views;
using OpenSplash.Layout;
using OpenSplash.Library;
using OpenSplash.Playlist;

namespace OpenSplash.GUI.Controls
{
	/// <summary>
	/// Elements shown in zones
	/// </summary>
	public interface IMediaElement
	{
		/// <summary>
		/// Element name
		/// </summary>
		string Name { get; }

		/// <summary>
		/// Indicates whether double buffering is supported by this element
		/// </summary>
		bool SupportsDoubleBuffering { get; }

		/// <summary>
		/// Indicates whether transitions should be applied to this zone type
		/// </summary>
		bool DisableTransitions { get; }


		/// <summary>
		/// Indicates whether the media element is supported on the device
		/// </summary>
		bool Supported { get; }


		/// <summary>
		/// Transition duration value
		/// </summary>
		int TransitionDurationMs { get; set; }


		/// <summary>
		/// Notified registration order (within a supported media type enum)
		/// </summary>
		int SourceRegistrationOrder { get; }


		/// <summary>
		/// Projects underlying media type into library interface for address calculations
		/// </summary>
		MediaType SourceType { get; }

		/// <summary>
		/// Timer for the attached execution
		/// </summary>
		IMediaElementTimer Timer { get; }


		/// <summary>
		/// Initialisation work to be carried out immediately before use
		/// </summary>
		void Initialise();


	    /// <summary>Enqueues given execution</summary>
	    /// <param name="execution">The execution.</param>
		void Enqueue(IExecution execution);


		/// <summary>Plays this instance.</summary>
		void Play();

		/// <summary>Stops this instance.</summary>
		void Stop();


		/// <summary>
		/// Pauses this instance.
		/// </summary>
		void Pause();


		/// <summary>
		/// Resumes this instance.
		/// </summary>
		void Resume();


		/// <summary>
		/// Hides the concrete view
		/// </summary>
		void Hide();


		/// <summary>
		/// Terminates play - used for tidying up when Stop may not occur (such as events where no stop transition can exist)
		/// </summary>
		void TerminatePlay();


		/// <summary>The current execution.</summary>
		IExecution CurrentExecution { get; }


		/// <summary>Method indicating whether validations needs to be carried out before executing Play</summary>
		/// <returns>Validation result</returns>
		bool RequiresValidationBeforePlay();


		/// <summary>Method previewing execution readyness for prior execution</summary>
		/// <returns>Execution readyness indication</returns>
		IsReadyState IsReadyForPlay();
	}
}
