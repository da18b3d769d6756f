// Stand-in for Android's app resources. A raw resource is a file of the app's
// Resources/raw/ folder, copied beside the program; its id is mapped back to its name through
// the app's generated Resource.Raw class, as aapt made it. Like a runtime resource overlay on a
// device, a folder named by the ANDROID_RESOURCE_OVERLAY environment variable may hold
// raw/<name>.* files that replace the app's own for one run.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Android.Content.Res
{
	public class Resources
	{
		public Stream OpenRawResource(int id)
		{
			var name = AppDomain.CurrentDomain.GetAssemblies()
				.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException) { return new Type[0]; } })
				.Where(t => t.IsNested && t.Name == "Raw" && t.DeclaringType.Name == "Resource")
				.SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
				.Where(f => f.IsLiteral && f.FieldType == typeof(int) && (int)f.GetRawConstantValue() == id)
				.Select(f => f.Name)
				.FirstOrDefault();
			if (name == null)
				throw new NotFoundException(string.Format("Resource ID #0x{0:x}", id));
			var overlay = System.Environment.GetEnvironmentVariable("ANDROID_RESOURCE_OVERLAY");
			var folders = new[] { overlay == null ? null : Path.Combine(overlay, "raw"), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "raw") };
			var file = folders.Where(f => f != null && Directory.Exists(f)).SelectMany(f => Directory.GetFiles(f, name + ".*")).FirstOrDefault();
			if (file == null)
				throw new NotFoundException(string.Format("Resource ID #0x{0:x} ({1}) has no file", id, name));
			return File.OpenRead(file);
		}

		public class NotFoundException : Exception
		{
			public NotFoundException(string message) : base(message) { }
		}
	}
}
