using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace OpenSplash.Addins
{
	/// <summary>
	/// Extension points by path. Types registered at a path replace the default type given when
	/// the extension is loaded; the last one registered wins.
	/// </summary>
	public static class ExtensionLoader
	{
		private static readonly Dictionary<string, List<Type>> registered = new Dictionary<string, List<Type>>();

		public static void RegisterType(string path, Type type)
		{
			lock (registered)
			{
				List<Type> types;
				if (!registered.TryGetValue(path, out types))
					registered[path] = types = new List<Type>();
				types.Add(type);
			}
		}

		/// <summary>
		/// Creates the extension registered at the path, or else the default type, passing the
		/// arguments to its constructor.
		/// </summary>
		public static T LoadExtension<T>(string path, Type defaultType, params object[] args)
		{
			var type = GetTypes(path).LastOrDefault() ?? defaultType;
			return Create<T>(type, args);
		}

		/// <summary>
		/// Creates one of each type registered at the path, in registration order.
		/// </summary>
		public static IEnumerable<T> LoadExtensions<T>(string path)
		{
			return GetTypes(path).Select(type => Create<T>(type, new object[0])).ToList();
		}

		private static List<Type> GetTypes(string path)
		{
			lock (registered)
			{
				List<Type> types;
				return registered.TryGetValue(path, out types) ? types.ToList() : new List<Type>();
			}
		}

		private static T Create<T>(Type type, object[] args)
		{
			return (T)Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
		}
	}
}
