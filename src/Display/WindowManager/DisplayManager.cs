/*
 * Reports the device's screen as the only display. It asks the Android window service for the
 * default display, reads its size in pixels and yields one primary entry at origin zero, named by
 * the display's numeric id.
 */
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Views;

namespace OpenSplash.Display.WindowManager
{
	/// <summary>
	/// The display that Android's window manager reports as its default.
	/// </summary>
	internal class DisplayManager : Display.DisplayManager
	{
		private class WindowDisplay : IDisplay
		{
			public int OriginX { get; set; }
			public int OriginY { get; set; }
			public int Width { get; set; }
			public int Height { get; set; }
			public string DeviceName { get; set; }
			public bool Primary { get; set; }
		}

		public override IEnumerable<IDisplay> GetAllDisplays()
		{
			var windowManager = (IWindowManager)global::Android.App.Application.Context.GetSystemService(Context.WindowService);
			var display = windowManager.DefaultDisplay;
			var size = new Point();
			display.GetSize(size);

			yield return new WindowDisplay { Width = size.X, Height = size.Y, DeviceName = display.DisplayId.ToString(), Primary = true };
		}
	}
}
