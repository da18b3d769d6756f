/*
 * Base for presenters: it keeps the view it drives and fetches the shared LayoutService from the
 * service manager when constructed. Dispose follows the standard pattern and calls the virtual
 * Dispose(true), which subclasses override to release their own resources.
 */
using System;
using OpenSplash.GUI.Views;
using OpenSplash.Layout;
using OpenSplash.ServiceStack;

namespace OpenSplash.GUI.Presenters
{
    /// <summary>
    /// Base of the presenters: each drives one view.
    /// </summary>
    public abstract class BasePresenter : IDisposable
    {
        protected IView view;
        protected LayoutService layoutService;

        protected BasePresenter(IView presenterView)
        {
            view = presenterView;
            layoutService = ServiceManager.Get<LayoutService>();
        }

        public abstract string PresenterName { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public virtual void Dispose(bool disposing)
        {
        }
    }
}
