using System;
using System.Collections.Generic;

namespace OpenSplash.Utils
{
	/// <summary>
	/// Small helpers on sequences.
	/// </summary>
	public static class Extensions
	{
		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}
	}
}
