// Stand-in for Android's Application: a plain object whose OnCreate the host's launcher calls.
using System;
using Android.Content;
using Android.Runtime;

namespace Android.App
{
	public class Application : ContextWrapper
	{
		/// <summary>The application's context: the last application created.</summary>
		public static Context Context { get; private set; }

		public Application() { Context = this; }

		protected Application(IntPtr javaReference, JniHandleOwnership transfer) : this() { }

		public virtual void OnCreate() { }
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class ApplicationAttribute : Attribute
	{
	}
}

namespace Android.Runtime
{
	public enum JniHandleOwnership
	{
		DoNotTransfer,
		TransferLocalRef,
		TransferGlobalRef
	}
}
