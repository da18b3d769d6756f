// Stand-in for Android's Activity: its content view, the UI thread and the end of its life.
using System;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.App
{
	public class Activity : ContextWrapper
	{
		public bool IsFinishing { get; private set; }

		public View ContentView { get; private set; }

		protected virtual void OnCreate(Bundle savedInstanceState) { }

		protected virtual void OnDestroy() { }

		internal void PerformCreate(Bundle savedInstanceState) { OnCreate(savedInstanceState); }

		internal void PerformDestroy() { OnDestroy(); }

		public void SetContentView(View view)
		{
			ContentView = view;
			Screen.Print(this, "content " + view);
		}

		public void RunOnUiThread(Action action)
		{
			Looper.MainLooper.Post(action);
		}

		/// <summary>Ends the activity: the UI thread stops once what was posted before has run.</summary>
		public void Finish()
		{
			if (IsFinishing)
				return;
			IsFinishing = true;
			Looper.MainLooper.Post(() => Looper.MainLooper.Quit());
		}

		public override string ToString()
		{
			return GetType().Name;
		}
	}
}
