/*
 * Android frame layout base for the elements that show playlist executions, holding a queue of
 * executions, a timer and a stored load error. Enqueue clears any stored error and queues the
 * execution. Elements that support double buffering hand the execution to the timer at enqueue,
 * and the others hand it over in Play. Play raises a stored error through the timer instead of
 * showing anything. Otherwise it dequeues, starts the timer and shows the view on the UI thread.
 * Stop stops the timer and hides the view, while TerminatePlay only ends the timer.
 */
using OpenSplash.Library;
using OpenSplash.Logging;
using OpenSplash.Playlist;

using System;
using System.Collections.Generic;
using System.Reflection;

using Android.Content;
using Android.Widget;
using Android.Views;

using OpenSplash.GUI.Utilities;

namespace OpenSplash.GUI.Controls
{
	public abstract class BaseMediaElementFrameLayout : FrameLayout, IMediaElement
	{
		#region Static Fields
        protected static readonly OpenSplash.Logging.ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#endregion Static Fields

		#region Fields
		/// <summary>
		/// Set by subclasses when loading fails and reported by HasError; Play raises it through
		/// the timer rather than showing the element.
		/// </summary>
		protected Exception error;
		
		private IMediaElementTimer timer = new SimpleMediaElementTimer();

		/// <summary>
		/// Filled by Enqueue and drained by Play; currentExecution keeps the last item Play took
		/// out.
		/// </summary>
		protected Queue<IExecution> executions = new Queue<IExecution>();
		protected IExecution currentExecution;
		#endregion Fields

		#region Constructors
		public BaseMediaElementFrameLayout(Context ctx)
			: base(ctx)
		{			
		}
		#endregion Constructors

		#region Properties
		public abstract string Name { get; }

		public abstract MediaType SourceType { get; }

		public abstract bool SupportsDoubleBuffering { get; }

		public int SourceRegistrationOrder
		{
			get { return 0; }
		}
		#endregion Properties

		#region Methods
		public virtual void Initialise() {}

		/// <summary>
		/// A new execution clears the previous error, so one failed item does not block later ones.
		/// </summary>
		public virtual void Enqueue(IExecution execution)
		{
			if (execution == null)
			{
				throw new ArgumentNullException("execution cannot be null");
			}

			error = null;

			executions.Enqueue(execution);
			if (SupportsDoubleBuffering)
			{
				timer.Set(execution);	
			}
		}

		public virtual void Play()
		{
			if (error != null)
			{
				Timer.RaiseExecutionError(error);
				return;
			}
			
			// With nothing queued, the current execution plays again; with none either, Dequeue
			// throws InvalidOperationException.
			if (executions.Count > 0 || currentExecution == null)
			{
				currentExecution = executions.Dequeue();
			}
			
			// Elements without double buffering get the timer set only here, once the execution to
			// show is fixed.
			if (!SupportsDoubleBuffering)
			{
				timer.Set(currentExecution);
			}
			
			timer.Start();

			// The element is made visible and brought in front of its sibling views before
			// LightsOut is applied.
			Extensions.InvokeSync(() => 
			{
				Visibility = ViewStates.Visible;
				BringToFront();

				this.LightsOut();
			});
		}

		public virtual void Stop() 
		{
			// The timer stops before the view is hidden.
			timer.Stop();

			Hide();
		}

		/// <summary>
		/// Only the timer is ended; visibility is left unchanged.
		/// </summary>
		public virtual void TerminatePlay()
		{
			timer.TerminateTimer();
		}		

		public virtual void Hide()
		{
			Extensions.InvokeSync(() =>
			{
				Visibility = ViewStates.Invisible;
			});
		}
		#endregion Methods

		#region IMediaElement Members

		public IMediaElementTimer Timer
		{
			get { return timer; }
		}

		public bool Supported
		{
			get { return true; }
		}

		public bool HasError
		{
			get { return (error != null); }
		}

		#region Not Implemented or used for Android Yet.

		public bool DisableTransitions
		{
			get { throw new NotImplementedException(); }
		}

		public int TransitionDurationMs
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public void Pause()
		{
			throw new NotImplementedException();
		}

		public void Resume()
		{
			throw new NotImplementedException();
		}

		public IExecution CurrentExecution
		{
			get { throw new NotImplementedException(); }
		}

		public bool RequiresValidationBeforePlay()
		{
			throw new NotImplementedException();
		}

		public IsReadyState IsReadyForPlay()
		{
			throw new NotImplementedException();
		}

		#endregion Not Implemented or used for Android Yet.

		#endregion
	}
}
