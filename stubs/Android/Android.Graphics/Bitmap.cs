// Stand-in for Android's bitmaps: BitmapFactory really decodes the file (System.Drawing), and for
// a file that is missing or not an image it gives null, as on a device.
using System;
using System.IO;

namespace Android.Graphics
{
	public class Bitmap : IDisposable
	{
		internal Bitmap(string path, int width, int height)
		{
			Path = path;
			Width = width;
			Height = height;
		}

		public string Path { get; private set; }
		public int Width { get; private set; }
		public int Height { get; private set; }

		public void Dispose()
		{
		}

		public override string ToString()
		{
			return string.Format("{0} {1}x{2}", System.IO.Path.GetFileName(Path), Width, Height);
		}
	}

	public static class BitmapFactory
	{
		public static Bitmap DecodeFile(string pathName)
		{
			try {
				using (var stream = File.OpenRead(pathName))
				using (var image = System.Drawing.Image.FromStream(stream))
					return new Bitmap(pathName, image.Width, image.Height);
			} catch (IOException) {
				return null;
			} catch (ArgumentException) {
				return null;
			}
		}
	}

	public enum Format
	{
		Unknown = 0,
		Opaque = -1,
		Translucent = -3
	}
}
