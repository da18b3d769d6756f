using System;
using System.Linq;
using OpenSplash.GUI.Views;
using OpenSplash.ServiceStack;

namespace OpenSplash.GUI.Presenters
{
    /// <summary>
    /// Controller for the Shell Views e.g. MainForm/MainWindow.
    /// handles the visualization of the zones, and uses the LayoutService.
    /// </summary>
    public class ShellPresenter : BasePresenter
    {
        #region Internal Properties

        /// <summary>
        /// Gets a casted instance of the MainForm
        /// </summary>
        /// <remarks>
        /// The Class Contructor ensures the type safety.
        /// </remarks>
        protected IShell View { get { return (IShell)view; } }

        #endregion

        #region Public Overrides

        public override string PresenterName { get { return "ShellPresenter"; } }
        
        #endregion

        #region Constructors

        public ShellPresenter(IShell presenterView)
            : base(presenterView)
        {
            presenterView.OnStarted += new OnStartedHandler(presenterView_OnStarted);
            presenterView.OnStopped += new OnStoppedHandler(presenterView_OnStopped);
        }

        #endregion

        #region Event handling

        private void presenterView_OnStarted(object sender, EventArgs e)
        {
            // Lay out the screen when loaded
            this.Layout(layoutService.GetLayout());

            // Register for changes to the layout to be able to layout the screen after a refresh
            layoutService.OnLayoutChanged += new OpenSplash.Layout.OnLayoutChangedHandler(layoutService_OnLayoutChanged);
        }

        private void presenterView_OnStopped(object sender, EventArgs e)
        {
            // A stopped view follows no more layout changes, until it is started again.
            layoutService.OnLayoutChanged -= new OpenSplash.Layout.OnLayoutChangedHandler(layoutService_OnLayoutChanged);

            // ToList copies the faces first because DestroyFace changes the collection being
            // enumerated.
            foreach (IFace face in View.Faces.ToList())
            {
                View.DestroyFace(face);
            }
        }

        private void layoutService_OnLayoutChanged(object sender, EventArgs e)
        {
            // Lay out the screen when the layout changes
            this.Layout(layoutService.GetLayout());
        }

		#endregion
        private void Layout(OpenSplash.Layout.ILayout layout)
        {
            // Get a lock to avoid multiple layouting at the same time
            lock (LayoutMutex)
            {
                foreach (IFace face in View.Faces.ToList())
                {
                    View.DestroyFace(face);
                }

                // Called even with a null layout, leaving the view with no faces.
                View.Layout(layout);
                
                // draw new elements
                if (layout != null && layout.Faces.Any())
                {
                    foreach (OpenSplash.Layout.IFace faceLayout in layout.Faces)
                    {
                        View.CreateFace(faceLayout);
                        // A view without multi-face support gets only the first face of the
                        // layout.
                        if (!View.SupportsMultipleFaces)
                            break;
                    }
                }

                // Faces are started only once all are created, so none runs against a half-built
                // screen.
                foreach (IFace face in View.Faces)
                {
                    face.Start();
                }
            }             
        }

        public static readonly object LayoutMutex = new object();
    }
}
