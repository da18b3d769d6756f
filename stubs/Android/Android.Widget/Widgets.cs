// Stand-in for Android's FrameLayout, ImageView and TextView: an ImageView keeps the bitmap it
// shows and a TextView its text, and each prints every change of it.
using System;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace Android.Widget
{
	public class FrameLayout : ViewGroup
	{
		public FrameLayout(Context context) : base(context) { }

		public new class LayoutParams : ViewGroup.MarginLayoutParams
		{
			public LayoutParams(int width, int height) : base(width, height) { }
		}
	}

	public class ImageView : View
	{
		public ImageView(Context context) : base(context) { }

		public Bitmap Bitmap { get; private set; }

		public void SetScaleType(ScaleType scaleType)
		{
		}

		public void SetImageBitmap(Bitmap bitmap)
		{
			Bitmap = bitmap;
			Screen.Print(this, "image " + (bitmap == null ? "none" : bitmap.ToString()));
		}

		/// <summary>Resource 0 shows nothing.</summary>
		public void SetImageResource(int resId)
		{
			Bitmap = null;
			Screen.Print(this, "image " + (resId == 0 ? "none" : "resource " + resId));
		}

		public enum ScaleType
		{
			Center,
			FitXy,
			FitCenter
		}
	}

	public class TextView : View
	{
		string text;

		public TextView(Context context) : base(context) { }

		/// <summary>Printed on one line, its lines joined by " | ".</summary>
		public string Text
		{
			get { return text; }
			set {
				if (text == value)
					return;
				text = value;
				Screen.Print(this, "text " + string.Join(" | ", (value ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)));
			}
		}
	}
}
