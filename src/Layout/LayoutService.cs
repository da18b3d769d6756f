/*
 * Connects the display hardware to a pluggable layout manager. Once DelayedInitialise has loaded
 * the manager, the request/response exchange sends out the current displays' positions and sizes.
 * The faces and zones that come back are turned into objects and saved through the manager. Layout
 * reads also go through the manager, and its change notifications are re-raised as this service's
 * own event. GetVirtualDesktop and Accumulate compute the bounding rectangle of all displays.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OpenSplash.Addins;
using OpenSplash.Common;
using OpenSplash.Display;
using OpenSplash.ServiceStack;
using OpenSplash.Logging;
using System.Reflection;

namespace OpenSplash.Layout
{
   /// <summary>
   /// Represents a <see cref= "OpenSplash.ServiceStack.IService" /> for interacting with the physical layout of displays and their faces.
   /// </summary>
   public class LayoutService : IService, IRequestResponseService, IDelayedInitialiseService, IRegisterOnDemandService, IDisposable
   {
      private static readonly ILogger logger = LogManager.GetLogger( MethodInfo.GetCurrentMethod().DeclaringType );

      /// <summary>
      /// Stays null until DelayedInitialise runs; GetLayout and OnResponse both call into it.
      /// </summary>
      private ILayoutManager layoutManager;

      /// <summary>
      /// Set by the first Dispose call so that later calls, including the finalizer's, do nothing.
      /// </summary>
      private bool disposed = false;

      public event OnLayoutChangedHandler OnLayoutChanged;

      public static Guid DefaultID
      {
         get { return Guid.Empty; }
      }

      /// <summary>
      /// Runs only if Dispose() was never called; it passes false, so only the flag is set and the
      /// layout manager is not disposed from here.
      /// </summary>
      ~LayoutService()
      {
         Dispose( false );
      }

      #region IService Members

      string IService.ServiceName
      {
         get { return "OpenSplash.Layout.LayoutService"; }
      }

      #endregion

      #region IDelayedInitialiseService Members

      public void DelayedInitialise()
      {
         // Loads the manager through ExtensionLoader from the /OpenSplash/Layout/LayoutManager
         // path, with LayoutManager given as the type argument; this must happen before any other
         // use of layoutManager.
         this.layoutManager = ExtensionLoader.LoadExtension< ILayoutManager >(
                              "/OpenSplash/Layout/LayoutManager",
                              typeof( LayoutManager ) );

         // Subscribing here lets the manager's change notifications reach this service's
         // OnLayoutChanged subscribers.
         this.layoutManager.OnLayoutChanged += new OnLayoutChangedHandler( layoutManager_OnLayoutChanged );
      }

      #endregion

      #region IRequestResponseService Members

      Agatha.Common.Request IRequestResponseService.GetRequest()
      {
         // Snapshots every display at call time; ToList materialises the projection, so later
         // display changes do not alter the request, and OriginX and OriginY become X and Y.
         Common.LayoutRequest request = new Common.LayoutRequest
         {
            IsEmpty = false,
            Displays = DisplayManager.Instance.GetAllDisplays()
                                             .Select( d => new Common.Display
                                                     {
                                                        Height = d.Height,
                                                        Width = d.Width,
                                                        X = d.OriginX,
                                                        Y = d.OriginY,
                                                        DeviceName = d.DeviceName,
                                                        Primary = d.Primary
                                                     } )
                                             .ToList()
         };

         return request;
      }

      void IRequestResponseService.OnResponse( Agatha.Common.Response response )
      {
         // The response is expected to be a LayoutResponse; for any other type the cast yields
         // null.
         Common.LayoutResponse layoutResponse = response as Common.LayoutResponse;

         // When the response has no faces, SaveLayout is still called, with this empty sequence.
         IEnumerable< IFace > faces = Enumerable.Empty< IFace >();

         if( layoutResponse.HasFaces )
         {
            // Select is deferred, so the Face objects are built only when SaveLayout enumerates
            // the sequence, and are built again on each further enumeration.
            faces = layoutResponse.Faces
                                  .Select( f => new Face( f.FaceID,
                                                          f.X,
                                                          f.Y,
                                                          f.Width,
                                                          f.Height,
                                                          f.Zones.Select( z => new Zone( z.ZoneID,
                                                                                         z.X,
                                                                                         z.Y,
                                                                                         z.Width,
                                                                                         z.Height,
                                                                                         z.EnableSynchronization,
                                                                                         z.SynchronizationMasterID,
                                                                                         z.EnableTransitions,
                                                                                         z.TransitionDurationMs ) ) ) );
         }

         this.layoutManager.SaveLayout( faces );
      }

      #endregion

      public ILayout GetLayout()
      {
         // This only logs; with a null manager the call below throws a NullReferenceException, so
         // DelayedInitialise must have run first.
         if( this.layoutManager == null )
         {
            logger.Debug( "LayoutService - GetLayout - layoutManager is null ... expect a crash" );
         }

         return this.layoutManager.GetLayout();
      }

      /// <summary>
      /// Re-raises the manager's event with this service as the sender; the null check skips the
      /// call when nobody has subscribed.
      /// </summary>
      private void layoutManager_OnLayoutChanged( object sender, EventArgs e )
      {
         if( OnLayoutChanged != null )
         {
            OnLayoutChanged( this, e );
         }
      }

      /// <summary>
      /// Maps each display to its rectangle and unions them, e.g. displays (0,0,1920,1080) and
      /// (1920,0,1280,1024) give (0,0,3200,1080).
      /// </summary>
      internal static Rectangle GetVirtualDesktop()
      {
         IEnumerable< IDisplay > displays = DisplayManager.Instance.GetAllDisplays();

         return LayoutService.Accumulate( displays.Select( d => new Rectangle(
                                                                       d.OriginX,
                                                                       d.OriginY,
                                                                       d.Width,
                                                                       d.Height ) ) );
      }

      internal static Rectangle Accumulate( IEnumerable< Rectangle > rectangles )
      {
         // The seed's X and Y are Int32.MaxValue and its right and bottom edges wrap to -1, so the
         // first Union takes the first rectangle's edges; (0,0,1920,1080) yields exactly
         // (0,0,1920,1080). With no rectangles the seed itself is returned, with negative width
         // and height.
         Rectangle desktop = new Rectangle( Int32.MaxValue, Int32.MaxValue, Int32.MinValue, Int32.MinValue );

         if( rectangles.Any() )
         {
            foreach( var rectangle in rectangles )
            {
               desktop = System.Drawing.Rectangle.Union( desktop, rectangle );
            }
         }

         return desktop;
      }

      #region IDisposable Members

      public void Dispose()
      {
         Dispose( true );
         // Managed cleanup is already done, so the finalizer need not run.
         GC.SuppressFinalize( this );
      }

      public void Dispose( bool disposing )
      {
         if( disposed )
         {
            return;
         }

         if( disposing )
         {
            if( this.layoutManager != null )
            {
               this.layoutManager.Dispose();
            }
         }

         disposed = true;
      }

      #endregion
   }
}
