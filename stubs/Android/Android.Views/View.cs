// Stand-in for Android's views: each view keeps its state (visibility, size and place, children,
// what it shows) and prints each visible change on one line of standard output, "SCREEN <view>
// <change>", so that a run shows what the screen would show.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.Views
{
	public enum ViewStates
	{
		Visible = 0,
		Invisible = 4,
		Gone = 8
	}

	[Flags]
	public enum StatusBarVisibility
	{
		Visible = 0,
		Hidden = 1
	}

	[Flags]
	public enum SystemUiFlags
	{
		Visible = 0,
		LowProfile = 1,
		HideNavigation = 2
	}

	public static class Screen
	{
		static readonly object sync = new object();

		public static void Print(object view, string change)
		{
			lock (sync)
				Console.Out.WriteLine("SCREEN {0} {1}", view, change);
		}
	}

	public class View
	{
		static int lastId;
		readonly int viewId = System.Threading.Interlocked.Increment(ref lastId);
		ViewStates visibility = ViewStates.Visible;
		ViewGroup.LayoutParams layoutParameters;

		public View(Context context)
		{
			Context = context;
		}

		public Context Context { get; private set; }

		public ViewGroup Parent { get; internal set; }

		/// <summary>A name for the view in what is printed: its type and number.</summary>
		public string Tag { get; set; }

		public ViewStates Visibility
		{
			get { return visibility; }
			set {
				if (visibility == value)
					return;
				visibility = value;
				Screen.Print(this, value.ToString().ToLowerInvariant());
			}
		}

		/// <summary>Whether the view and every view around it are visible.</summary>
		public bool IsShown
		{
			get { return visibility == ViewStates.Visible && (Parent == null || Parent.IsShown); }
		}

		public ViewGroup.LayoutParams LayoutParameters
		{
			get { return layoutParameters; }
			set {
				layoutParameters = value;
				Screen.Print(this, "layout " + value);
			}
		}

		/// <summary>
		/// The value is only stored, so no bars are hidden and nothing is printed, unlike Android,
		/// which applies the flags to the system bars.
		/// </summary>
		public StatusBarVisibility SystemUiVisibility { get; set; }

		public void BringToFront()
		{
			if (Parent != null)
				Parent.MoveToFront(this);
		}

		/// <summary>
		/// Does nothing here, unlike Android, which schedules a new layout pass of the view tree.
		/// </summary>
		public void RequestLayout()
		{
		}

		public override string ToString()
		{
			return string.Format("{0}#{1}{2}", GetType().Name, viewId, Tag == null ? "" : "(" + Tag + ")");
		}
	}

	public class ViewGroup : View
	{
		readonly List<View> children = new List<View>();

		public ViewGroup(Context context) : base(context) { }

		public int ChildCount { get { lock (children) return children.Count; } }

		/// <summary>
		/// An index out of range throws here, unlike Android, which returns null.
		/// </summary>
		public View GetChildAt(int index)
		{
			lock (children)
				return children[index];
		}

		/// <summary>
		/// A child that already has a parent is added without a check, unlike Android, which throws
		/// IllegalStateException.
		/// </summary>
		public void AddView(View child)
		{
			lock (children)
				children.Add(child);
			child.Parent = this;
			Screen.Print(this, "add " + child);
		}

		public void RemoveView(View child)
		{
			lock (children)
				children.Remove(child);
			child.Parent = null;
			Screen.Print(this, "remove " + child);
		}

		internal void MoveToFront(View child)
		{
			lock (children) {
				if (!children.Remove(child))
					return;
				children.Add(child);
			}
			Screen.Print(this, "front " + child);
		}

		public class LayoutParams
		{
			public const int MatchParent = -1;
			public const int WrapContent = -2;

			public int Width;
			public int Height;

			public LayoutParams(int width, int height)
			{
				Width = width;
				Height = height;
			}

			static string Size(int size)
			{
				return size == MatchParent ? "match" : size == WrapContent ? "wrap" : size.ToString();
			}

			public override string ToString()
			{
				return Size(Width) + "x" + Size(Height);
			}
		}

		public class MarginLayoutParams : LayoutParams
		{
			public int LeftMargin;
			public int TopMargin;

			public MarginLayoutParams(int width, int height) : base(width, height) { }

			public override string ToString()
			{
				return base.ToString() + "+" + LeftMargin + "+" + TopMargin;
			}
		}
	}

	public interface ISurfaceHolder
	{
		void AddCallback(ISurfaceHolderCallback callback);
		void SetSizeFromLayout();
		void SetFixedSize(int width, int height);
	}

	public interface ISurfaceHolderCallback
	{
		void SurfaceChanged(ISurfaceHolder holder, Android.Graphics.Format format, int width, int height);
		void SurfaceCreated(ISurfaceHolder holder);
		void SurfaceDestroyed(ISurfaceHolder holder);
	}

	/// <summary>A surface that video would be drawn on; it keeps its size.</summary>
	public class SurfaceView : View, ISurfaceHolder
	{
		readonly List<ISurfaceHolderCallback> callbacks = new List<ISurfaceHolderCallback>();

		public SurfaceView(Context context) : base(context) { }

		public ISurfaceHolder Holder { get { return this; } }

		/// <summary>
		/// SurfaceCreated is called at once here, and SurfaceChanged and SurfaceDestroyed never
		/// are, unlike Android, which calls all three as the surface is created, resized and
		/// destroyed.
		/// </summary>
		public void AddCallback(ISurfaceHolderCallback callback)
		{
			callbacks.Add(callback);
			callback.SurfaceCreated(this);
		}

		public void SetSizeFromLayout()
		{
			Screen.Print(this, "surface size from layout");
		}

		public void SetFixedSize(int width, int height)
		{
			Screen.Print(this, "surface size " + width + "x" + height);
		}
	}
}
