/*
 * Captures the application context once Android creates the app, and exposes it statically for
 * code that has no context of its own.
 */
using System;
using Android.App;
using Android.Content;
using Android.Runtime;

namespace OpenSplash.ServiceStack {

    [Application]
    public class AndroidApplication: global::Android.App.Application {
        private static Context ctx;
        /// <summary>
        /// Returns null until OnCreate has run.
        /// </summary>
        public static Context Ctx { get { return ctx; } }

        protected AndroidApplication(IntPtr javaReference, JniHandleOwnership transfer): base(javaReference, transfer) {}

        public AndroidApplication() {}

        public override void OnCreate() {
            base.OnCreate();
            ctx = ApplicationContext;
        }
    }
}
