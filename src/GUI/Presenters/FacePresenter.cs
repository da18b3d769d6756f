using System;
using System.Linq;
using OpenSplash.GUI.Views;

namespace OpenSplash.GUI.Presenters
{
    /// <summary>
    /// Creates a face's zones from its layout, starts them with the face and destroys them when
    /// the face stops.
    /// </summary>
    public class FacePresenter : BasePresenter
    {
        protected IFace View { get { return (IFace)view; } }

        public override string PresenterName { get { return "FacePresenter"; } }

        public FacePresenter(IFace presenterView, OpenSplash.Layout.IFace faceLayout)
            : base(presenterView)
        {
            foreach (OpenSplash.Layout.IZone zoneLayout in faceLayout.Zones)
            {
                presenterView.CreateZone(zoneLayout);

                // A view without multi-zone support gets only the first zone of the face.
                if (!presenterView.SupportsMultipleZones)
                    break;
            }

            presenterView.OnStarted += new OnStartedHandler(presenterView_OnStarted);
            presenterView.OnStopped += new OnStoppedHandler(presenterView_OnStopped);
        }

        private void presenterView_OnStarted(object sender, EventArgs e)
        {
            foreach (IZone zone in View.Zones)
            {
                zone.Start();
            }
        }

        private void presenterView_OnStopped(object sender, EventArgs e)
        {
            foreach (IZone zone in View.Zones.ToList())
            {
                View.DestroyZone(zone);
            }
        }
    }
}
