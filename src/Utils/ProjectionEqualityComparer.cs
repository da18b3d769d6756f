/*
 * Create wraps a projection in a private comparer whose Equals and GetHashCode both go through the
 * key type's default comparer, so the two stay consistent as hashing collections require.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Utils
{
	/// <summary>
	/// Compares items by a key projected from each.
	/// </summary>
	public static class ProjectionEqualityComparer<T>
	{
		public static IEqualityComparer<T> Create<K>(Func<T, K> projection)
		{
			return new Comparer<K>(projection);
		}

		private class Comparer<K> : IEqualityComparer<T>
		{
			private readonly Func<T, K> projection;

			public Comparer(Func<T, K> projection)
			{
				this.projection = projection;
			}

			public bool Equals(T x, T y)
			{
				// The projection runs on every call; for example, projecting strings by Length
				// makes "ab" and "cd" equal.
				return EqualityComparer<K>.Default.Equals(projection(x), projection(y));
			}

			public int GetHashCode(T obj)
			{
				return EqualityComparer<K>.Default.GetHashCode(projection(obj));
			}
		}
	}
}
