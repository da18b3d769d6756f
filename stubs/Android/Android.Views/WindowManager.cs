// Stand-in for Android's window manager and its default display. The display's size is a
// stand-in setting: the ANDROID_DISPLAY_SIZE environment variable, WIDTHxHEIGHT (default
// 1920x1080).
using System;

namespace Android.Views
{
	public interface IWindowManager
	{
		Display DefaultDisplay { get; }
	}

	class WindowManager : IWindowManager
	{
		public Display DefaultDisplay { get { return new Display(); } }
	}

	public class Display
	{
		public int DisplayId { get { return 0; } }

		public void GetSize(Android.Graphics.Point outSize)
		{
			var setting = (System.Environment.GetEnvironmentVariable("ANDROID_DISPLAY_SIZE") ?? "1920x1080").Split('x');
			outSize.X = int.Parse(setting[0]);
			outSize.Y = int.Parse(setting[1]);
		}
	}
}

namespace Android.Graphics
{
	public class Point
	{
		public int X;
		public int Y;
	}
}
