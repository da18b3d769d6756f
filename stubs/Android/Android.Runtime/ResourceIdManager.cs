// Stand-in for Xamarin's resource id manager: the ids that aapt wrote into the app's Resource
// class are already final here, so there is nothing to update.
namespace Android.Runtime
{
	public static class ResourceIdManager
	{
		public static void UpdateIdValues()
		{
		}
	}
}
