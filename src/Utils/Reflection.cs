using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenSplash.Utils
{
	/// <summary>
	/// Attribute look-ups on a type, its own declarations only.
	/// </summary>
	public static class Reflection
	{
		/// <summary>
		/// The attributes of type T in declaration order, or null when the type has none.
		/// </summary>
		public static List<T> GetCustomAttributes<T>(Type type) where T : Attribute
		{
			var attributes = type.GetCustomAttributes(typeof(T), false).Cast<T>().ToList();
			return attributes.Count == 0 ? null : attributes;
		}

		/// <summary>
		/// The first attribute of type T, or null.
		/// </summary>
		public static T GetCustomAttribute<T>(Type type) where T : Attribute
		{
			var attributes = GetCustomAttributes<T>(type);
			return attributes == null ? null : attributes[0];
		}
	}
}
