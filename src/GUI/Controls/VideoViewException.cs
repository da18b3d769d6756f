/*
 * Exception carrying a media player error name as its message and the extra code.
 */
using System;

using Android.Media;

namespace OpenSplash.GUI.Controls
{
	public sealed class VideoViewException : Exception
	{
		public int Extra
		{
			get;
			private set;
		}

		public VideoViewException(string message, int extra) : base(message)
		{
			Extra = extra;
		}
	}
}
