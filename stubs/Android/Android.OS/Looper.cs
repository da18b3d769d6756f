// Stand-in for Android's main looper: one UI thread that runs the actions posted to it, in
// order, until the app quits. Once it has quit, what is posted runs on the caller's thread.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Android.OS
{
	public sealed class Looper
	{
		static readonly Looper main = new Looper();
		readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
		Thread thread;

		public static Looper MainLooper { get { return main; } }

		public bool IsCurrentThread { get { return thread == Thread.CurrentThread; } }

		internal bool Running { get { return thread != null && !queue.IsAddingCompleted; } }

		internal void Post(Action action)
		{
			if (!Running || IsCurrentThread) {
				action();
				return;
			}
			try {
				queue.Add(action);
			} catch (InvalidOperationException) {
				action();
			}
		}

		/// <summary>Makes the calling thread the UI thread.</summary>
		internal void Prepare()
		{
			thread = Thread.CurrentThread;
		}

		/// <summary>Runs posted actions on the calling thread until Quit.</summary>
		internal void Loop()
		{
			Prepare();
			foreach (var action in queue.GetConsumingEnumerable()) {
				try {
					action();
				} catch (Exception ex) {
					Console.Error.WriteLine("Uncaught exception on the UI thread: {0}", ex);
				}
			}
			thread = null;
		}

		internal void Quit()
		{
			queue.CompleteAdding();
		}
	}

	public class Bundle
	{
	}
}
