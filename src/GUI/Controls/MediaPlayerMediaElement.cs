/*
 * Plays video on a SurfaceView through one Android MediaPlayer that is reused across items.
 * Initialise creates the surface and registers this object for its callbacks, so it must run
 * before Play. Double buffering is off, so Enqueue only queues, and the timer receives the
 * execution during base Play. Play peeks at the next item, creates or resets the player, then sets
 * the data source and prepares it synchronously. Base Play then dequeues that same item and starts
 * the timer, and only without an error does playback begin at position 0. Player errors arrive in
 * OnError, are stored and are raised through the timer.
 */
using OpenSplash.Library;
using OpenSplash.Logging;
using OpenSplash.Playlist;

using System;

using Android.Media;
using Android.Content;
using Android.Widget;
using Android.Views;
using Android.Graphics;

using OpenSplash.GUI.Utilities;

namespace OpenSplash.GUI.Controls
{
	internal sealed class MediaPlayerMediaElement : BaseMediaElementFrameLayout, ISurfaceHolderCallback, MediaPlayer.IOnPreparedListener,
		MediaPlayer.IOnErrorListener, MediaPlayer.IOnVideoSizeChangedListener, MediaPlayer.IOnInfoListener,
		MediaPlayer.IOnCompletionListener
	{
		#region Fields
		private MediaPlayer mediaPlayer;
		private SurfaceView mediaPlayerSurface;
		private ISurfaceHolder mediaPlayerSurfaceHolder;
		#endregion Fields

		#region Constructors
		public MediaPlayerMediaElement(Context ctx)
			: base(ctx)
		{						
			LayoutParameters = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);
		}
		#endregion Constructors

		#region Properties
		public override string Name
		{
			get { return "MediaPlayerMediaElement"; }
		}

		public override MediaType SourceType
		{
			get { return MediaType.Video; }
		}

		public override bool SupportsDoubleBuffering
		{
			get { return false; }
		}
		#endregion Properties

		#region Methods
		public override void Initialise()
		{
			base.Initialise();			
						
			mediaPlayerSurface = new SurfaceView(Context);
			mediaPlayerSurface.LayoutParameters = new ViewGroup.LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);			

			mediaPlayerSurfaceHolder = mediaPlayerSurface.Holder;
			mediaPlayerSurfaceHolder.AddCallback(this);
			
			this.AddView(mediaPlayerSurface);			
		}

		public override void Enqueue(IExecution execution)
		{
			base.Enqueue(execution);			
		}

		public override void Play()
		{
			IExecution execution;
			if (executions.Count > 0)
			{
				// Peek rather than Dequeue: base.Play dequeues this same item, unless preparing it
				// fails below.
				execution = executions.Peek();
				try
				{
					// The first Play builds the player bound to the surface holder and routes all
					// its listener callbacks to this object.
					if (mediaPlayer == null)
					{
						mediaPlayer = new MediaPlayer();
						mediaPlayer.SetDisplay(mediaPlayerSurfaceHolder);					
						
						mediaPlayer.SetOnPreparedListener(this);
						mediaPlayer.SetOnErrorListener(this);
						mediaPlayer.SetOnVideoSizeChangedListener(this);
						mediaPlayer.SetOnInfoListener(this);
						mediaPlayer.SetOnCompletionListener(this);						
					}
					else
					{
						if (mediaPlayer.IsPlaying)
						{
							mediaPlayer.Stop();
						}
						
						// Reset returns the player to its idle state so a new data source can be
						// set; a playing player is stopped first.
						mediaPlayer.Reset();
					}

					mediaPlayer.SetDataSource(LibraryService.DesignPath(execution.Design.URN).LocalPath);
					// Prepare blocks until the file is ready, which is why OnPrepared has nothing
					// to do.
					mediaPlayer.Prepare();
				} 
				catch (Exception ex)
				{
					logger.ErrorFormat("Error Preparing the video for execution: {0}", ex.Message);
					error = ex;
					// The failed execution leaves the queue, so the next Play goes on with the one
					// queued after it.
					executions.Dequeue();
				}
		    }
			else
			{
				// Nothing queued: the current item is shown again, so the player is paused here
				// and rewound by SeekTo(0) below.
				execution = currentExecution;
				if (mediaPlayer != null)
				{
					mediaPlayer.Pause();
				}
			}

			// With an error stored, base.Play raises it through the timer and returns, and the
			// block below is skipped.
			base.Play();
			
			if (error == null)
			{
				mediaPlayer.SeekTo(0);
				// The design's volume is applied to both the left and right channels.
				mediaPlayer.SetVolume(execution.Design.Volume, execution.Design.Volume);
				mediaPlayer.Start();
				
				// Restores the surface size that Hide set to 0 x 0.
				mediaPlayerSurfaceHolder.SetSizeFromLayout();
			}
		}

		public override void Stop()
		{					
			base.Stop();

			mediaPlayer.Stop();
		}

		public override void Hide()
		{			
			base.Hide();
			
			// Shrinking the surface to 0 x 0 removes the video area from view while hidden.
			mediaPlayerSurfaceHolder.SetFixedSize(0, 0);
		}
		#endregion Methods

		#region ISurfaceHolderCallback Members

		public void SurfaceChanged(ISurfaceHolder holder, global::Android.Graphics.Format format, int width, int height)
		{
						
		}

		public void SurfaceChanged(ISurfaceHolder holder, int format, int width, int height)
		{
		}

		public void SurfaceCreated(ISurfaceHolder holder)
		{
		}

		public void SurfaceDestroyed(ISurfaceHolder holder)
		{	
		}

		#endregion

		#region IOnPreparedListener Members

		public void OnPrepared(MediaPlayer mp)
		{			
		}

		#endregion		

		#region IOnErrorListener Members

		public bool OnError(MediaPlayer mp, MediaError what, int extra)
		{
			logger.ErrorFormat("Error happened... {0}", what.ToString());
			// The extra code is kept on the exception; returning true tells MediaPlayer the error
			// is handled, so it does not go on to call OnCompletion.
			error = new VideoViewException(what.ToString(), extra);
			Timer.RaiseExecutionError(error);
			
			return true;
		}

		#endregion

		#region IOnVideoSizeChangedListener Members

		public void OnVideoSizeChanged(MediaPlayer mp, int width, int height)
		{
			logger.DebugFormat("Video Size was changed to {0} x {1}", width, height);

			// A new video size asks the surface to lay itself out again.
			mediaPlayerSurface.RequestLayout();
		}
		#endregion

		#region IOnInfoListener Members

		public bool OnInfo(MediaPlayer mp, MediaInfo what, int extra)
		{
			logger.InfoFormat("Media Player return the following info: {0}, {1}", what.ToString(), extra);
			return true;
		}

		#endregion

		#region OnCompletionListener Members

		public void OnCompletion(MediaPlayer mp)
		{
			logger.Debug("File playback completed");			
			// The player stops at end of file; the element stays visible until Stop or Hide.
			mp.Stop();					
		}

		#endregion
	}
}
