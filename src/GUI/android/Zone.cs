using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.Content;
using Android.Widget;
using OpenSplash.GUI.Controls;
using OpenSplash.GUI.Presenters;
using OpenSplash.GUI.Views;
using OpenSplash.Library;
using OpenSplash.Playlist;
using OpenSplash.ServiceStack;

namespace OpenSplash.GUI.android
{
	/// <summary>
	/// One zone of a face. It owns the media elements that show its designs, by media type: two
	/// for images, which are double buffered, one for video, and one of each kept for interrupts.
	/// Its presenter is a slave when the zone follows another player's zone.
	/// </summary>
	public class Zone : FrameLayout, Views.IZone
	{
		#region Nested Types
		private class Queued
		{
			public BaseMediaElementFrameLayout Element;
			public IExecution Execution;
		}
		#endregion Nested Types

		#region Fields
		private readonly object mutex = new object();
		private readonly List<BaseMediaElementFrameLayout> elements = new List<BaseMediaElementFrameLayout>();
		private readonly List<BaseMediaElementFrameLayout> interruptElements = new List<BaseMediaElementFrameLayout>();
		private Queued pending, next, current, interrupt;
		private bool disposed;
		#endregion Fields

		#region Events
		public event OnLoadedHandler OnLoaded;
		public event OnStartedHandler OnStarted;
		public event OnStoppedHandler OnStopped;
		public event OnExecutionCompleteHandler OnExecutionComplete;
		public event OnExecutionErrorHandler OnExecutionError;
		#endregion Events

		#region Constructors
		public Zone(Context context, Layout.IZone zoneLayout)
			: base(context)
		{
			ZoneID = zoneLayout.ZoneID;
			Tag = "zone " + ZoneID;
			LayoutParameters = new FrameLayout.LayoutParams(zoneLayout.Bounds.Width, zoneLayout.Bounds.Height) { LeftMargin = zoneLayout.Bounds.X, TopMargin = zoneLayout.Bounds.Y };

			elements.Add(AddElement(new ImageViewMediaElement(context)));
			elements.Add(AddElement(new ImageViewMediaElement(context)));
			elements.Add(AddElement(new MediaPlayerMediaElement(context)));
			interruptElements.Add(AddElement(new ImageViewMediaElement(context)));
			interruptElements.Add(AddElement(new MediaPlayerMediaElement(context)));

			var masterID = zoneLayout.SynchronizationMasterID;
			if (zoneLayout.EnableSynchronization && masterID.HasValue && masterID.Value != ServiceManager.PlayerService.PlayerID)
				Presenter = new SlaveZonePresenter(this);
			else
				Presenter = new MasterZonePresenter(this);
		}
		#endregion Constructors

		#region Properties
		public Guid ZoneID { get; private set; }

		public BasePresenter Presenter { get; private set; }

		public bool InterruptMode { get; set; }
		#endregion Properties

		#region Methods
		private BaseMediaElementFrameLayout AddElement(BaseMediaElementFrameLayout element)
		{
			element.Tag = element.Name + " " + ZoneID;
			element.Initialise();
			element.Visibility = Android.Views.ViewStates.Invisible;
			element.Timer.OnExecutionComplete += Element_OnExecutionComplete;
			element.Timer.OnExecutionError += Element_OnExecutionError;
			AddView(element);
			return element;
		}

		public void Initialise()
		{
		}

		/// <summary>
		/// Hands the execution to a free element of its media type; false when there is none.
		/// </summary>
		public bool Queue(IExecution execution, out bool requiresValidationBeforePlay, bool dontDequeueMediaElement = false)
		{
			requiresValidationBeforePlay = false;
			if (execution == null)
				return false;

			BaseMediaElementFrameLayout element;
			lock (mutex)
			{
				var busy = new[] { current, next }.Where(q => q != null).Select(q => q.Element).ToList();
				var ofType = elements.Where(e => e.SourceType == execution.Design.MediaType).ToList();
				element = ofType.FirstOrDefault(e => !busy.Contains(e))
					?? ofType.FirstOrDefault(e => !e.SupportsDoubleBuffering && (next == null || next.Element != e));
				if (element == null)
					return false;
			}

			element.Enqueue(execution);

			lock (mutex)
			{
				pending = new Queued { Element = element, Execution = execution };
				if (!dontDequeueMediaElement)
					next = pending;
			}
			return true;
		}

		public void ConsumeMediaElement(IExecution execution)
		{
			lock (mutex)
			{
				if (pending != null && pending.Execution == execution)
					next = pending;
			}
		}

		/// <summary>
		/// Shows the queued execution in place of the current one; false when none is queued.
		/// </summary>
		public bool Play()
		{
			Queued playing, previous;
			lock (mutex)
			{
				if (next == null)
					return false;
				playing = next;
				previous = current;
				next = null;
				current = playing;
			}

			if (previous != null && previous.Element != playing.Element)
				previous.Element.Stop();
			playing.Element.Play();
			playing.Execution.HandlePlayDesignEvents();
			return true;
		}

		public IsReadyState IsExecutionReady()
		{
			return IsReadyState.Ready;
		}

		public void Clear()
		{
			Queued previous;
			lock (mutex)
			{
				previous = current;
				current = null;
			}
			if (previous != null)
				previous.Element.Stop();
		}

		public void TerminatePlay()
		{
			var playing = current;
			if (playing != null)
				playing.Element.TerminatePlay();
		}

		public void PausePlay()
		{
			var playing = current;
			if (playing != null)
				playing.Element.Timer.Stop();
		}

		public void ResumePlay()
		{
			var playing = current;
			if (playing != null)
				playing.Element.Timer.Resume();
		}

		/// <summary>
		/// Shows the execution at once over the loop, until StopInterrupt; what the loop had
		/// queued waits.
		/// </summary>
		public void Interrupt(IExecution execution)
		{
			if (execution == null)
				return;

			var element = interruptElements.First(e => e.SourceType == execution.Design.MediaType || (execution.Design.MediaType != MediaType.Video && e.SourceType == MediaType.Image));
			Queued previous, previousInterrupt;
			lock (mutex)
			{
				InterruptMode = true;
				previous = current;
				current = null;
				previousInterrupt = interrupt;
				interrupt = new Queued { Element = element, Execution = execution };
			}

			if (previousInterrupt != null)
				previousInterrupt.Element.Stop();
			if (previous != null)
				previous.Element.Stop();
			element.Enqueue(execution);
			element.Play();
		}

		/// <summary>
		/// Ends the interrupt: its execution counts as complete, so the loop goes on with what it
		/// had queued.
		/// </summary>
		public void StopInterrupt()
		{
			Queued ended;
			lock (mutex)
			{
				if (!InterruptMode)
					return;
				InterruptMode = false;
				ended = interrupt;
				interrupt = null;
			}

			if (ended != null)
			{
				ended.Element.Stop();
				if (OnExecutionComplete != null)
					OnExecutionComplete(this, new OnExecutionCompleteEventArgs(ended.Execution));
			}
		}

		private void Element_OnExecutionComplete(object sender, OnExecutionCompleteEventArgs e)
		{
			lock (mutex)
			{
				// Only the execution on show completes the zone's play.
				if (current == null || current.Execution != e.Execution)
					return;
			}
			if (OnExecutionComplete != null)
				OnExecutionComplete(this, e);
		}

		/// <summary>
		/// A failed decode leaves the element's timer with the execution before it, so the failed
		/// one is the execution that the zone shows on that element; none when it shows none there.
		/// </summary>
		private void Element_OnExecutionError(object sender, OnExecutionErrorEventArgs e)
		{
			Queued failed;
			lock (mutex)
			{
				failed = new[] { current, interrupt }.FirstOrDefault(q => q != null && q.Element.Timer == sender);
			}
			if (OnExecutionError != null)
				OnExecutionError(this, new OnExecutionErrorEventArgs(failed == null ? null : failed.Execution, e.Error));
		}

		/// <summary>
		/// Starts the presenter, on a thread of its own so that the UI thread is not held while
		/// the zone waits for its first design.
		/// </summary>
		public void Start()
		{
			new Thread(() => OpenSplash.Utils.Threading.ThreadStart(() =>
			{
				if (OnStarted != null)
					OnStarted(this, EventArgs.Empty);
			})) { IsBackground = true, Name = "Zone start " + ZoneID }.Start();
		}

		public void Stop()
		{
			if (OnStopped != null)
				OnStopped(this, EventArgs.Empty);

			foreach (var element in elements.Concat(interruptElements))
			{
				element.Timer.TerminateTimer();
				element.Hide();
			}
		}

		public void Dispose()
		{
			if (disposed)
				return;
			Presenter.Dispose();
			disposed = true;
		}
		#endregion Methods
	}
}
