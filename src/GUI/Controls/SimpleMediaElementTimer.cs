/*
 * Counts down an execution's adjusted duration with a one-shot threading timer and raises
 * OnExecutionComplete when the time runs out. Every state change happens under one mutex. Set
 * loads a new execution with its full duration, Stop subtracts the elapsed time from what remains,
 * and Start or Resume arms a new timer for the remainder. The completion event is raised outside
 * the lock, on a thread-pool thread.
 */
using System;
using System.Threading;
using OpenSplash.GUI.Views;
using OpenSplash.Playlist;

namespace OpenSplash.GUI.Controls
{
	/// <summary>
	/// One-shot timer for an execution: once started, it raises OnExecutionComplete after the
	/// execution's adjusted duration.
	/// </summary>
	public class SimpleMediaElementTimer : IMediaElementTimer
	{
		#region Fields
		private readonly object mutex = new object();
		private Timer timer;
		private DateTime startedAt;
		private long remainingMs;
		#endregion Fields

		#region Events
		public event OnExecutionCompleteHandler OnExecutionComplete;
		public event OnExecutionErrorHandler OnExecutionError;
		#endregion Events

		#region Properties
		public IExecution Execution { get; private set; }

		public bool Started { get; private set; }
		#endregion Properties

		#region Methods
		public void Set(IExecution execution)
		{
			lock (mutex)
			{
				Cancel();
				Execution = execution;
				remainingMs = execution.AdjustedDurationInMs;
			}
		}

		public void Start()
		{
			lock (mutex)
			{
				if (Execution == null || Started)
				{
					return;
				}

				Started = true;
				startedAt = DateTime.Now;
				var execution = Execution;
				// The due time is clamped to between 0 and int.MaxValue, so a remainder of -200
				// fires at once. Capturing execution lets Elapsed ignore a timer left over from an
				// earlier Set.
				timer = new Timer(_ => Elapsed(execution), null, Math.Max(0, Math.Min(remainingMs, int.MaxValue)), Timeout.Infinite);
			}
		}

		/// <summary>
		/// Stops the count; Resume goes on with what was left.
		/// </summary>
		public void Stop()
		{
			lock (mutex)
			{
				if (Started)
				{
					// E.g. with 10000 ms remaining and a stop after 3500 ms, 6500 ms are left for
					// Resume.
					remainingMs -= (long)(DateTime.Now - startedAt).TotalMilliseconds;
				}

				Cancel();
			}
		}

		public void Resume()
		{
			Start();
		}

		public void RaiseExecutionError(Exception error)
		{
			if (OnExecutionError != null)
			{
				OnExecutionError(this, new OnExecutionErrorEventArgs(Execution, error));
			}
		}

		public void TerminateTimer()
		{
			lock (mutex)
			{
				Cancel();
				Execution = null;
			}
		}

		private void Cancel()
		{
			Started = false;
			if (timer != null)
			{
				timer.Dispose();
				timer = null;
			}
		}

		private void Elapsed(IExecution execution)
		{
			lock (mutex)
			{
				// A timer stopped or set to another execution meanwhile does not complete.
				if (!Started || Execution != execution)
				{
					return;
				}

				Cancel();
			}

			if (OnExecutionComplete != null)
			{
				OnExecutionComplete(this, new OnExecutionCompleteEventArgs(execution));
			}
		}
		#endregion Methods
	}
}
