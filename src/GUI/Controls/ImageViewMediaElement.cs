/*
 * Shows a still image stretched over the whole layout. Initialise must run before Enqueue or Stop,
 * because it creates the ImageView they use. Enqueue decodes the file and puts it on screen when
 * the item is queued. Because double buffering is on, the base class sets the timer at that point
 * too. A failure is stored as the error, so the next Play raises it instead of throwing here.
 */
using OpenSplash.Library;
using OpenSplash.Logging;
using OpenSplash.Playlist;

using System;

using Android.Content;
using Android.Widget;
using Android.Views;
using Android.Graphics;

using OpenSplash.GUI.Utilities;

namespace OpenSplash.GUI.Controls
{
	internal sealed class ImageViewMediaElement : BaseMediaElementFrameLayout
	{
		#region Fields
		private ImageView imageView;
		#endregion Fields

		#region Constructors
		public ImageViewMediaElement(Context ctx)
			: base(ctx)
		{
			LayoutParameters = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
		}
		#endregion Constructors

		#region Properties
		public override string Name
		{
			get { return "ImageViewMediaElement"; }
		}

		public override MediaType SourceType
		{
			get { return MediaType.Image; }
		}

		public override bool SupportsDoubleBuffering
		{
			get { return true; }
		}
		#endregion Properties

		#region Methods
		public override void Initialise()
		{
			base.Initialise();

			imageView = new ImageView(Context);
			imageView.LayoutParameters = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
			// FitXy stretches the bitmap to the view's size without keeping its aspect ratio.
			imageView.SetScaleType(ImageView.ScaleType.FitXy);

			this.AddView(imageView);
		}

		public override void Enqueue(IExecution execution)
		{
			try
			{
				using (var bitmap = BitmapFactory.DecodeFile(LibraryService.DesignPath(execution.Design.URN).LocalPath))
				{
					// The decoder gives null for a file that is missing or does not decode.
					if (bitmap == null)
					{
						throw new Exception(string.Format("Image [{0}] could not be decoded", execution.Design.URN));
					}
					imageView.SetImageBitmap(bitmap);
				}
				// Reached only after the bitmap is set; on any failure the execution is not queued
				// and only the error is recorded.
				base.Enqueue(execution);
			}
			catch (Exception ex)
			{
				error = ex;
			}
		}

		public override void Stop()
		{					
			base.Stop();

			// A resource id of 0 clears the displayed image once the element has stopped.
			imageView.SetImageResource(0);
		}
		#endregion Methods
	}
}
