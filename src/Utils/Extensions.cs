using System;
using System.Collections.Generic;
using System.Data;

namespace OpenSplash.Utils
{
	/// <summary>
	/// Small helpers on sequences and on database records.
	/// </summary>
	public static class Extensions
	{
		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
		{
			foreach (var item in items)
				action(item);
		}

		/// <summary>
		/// A sequence holding the one item.
		/// </summary>
		public static IEnumerable<T> AsEnumerable<T>(this T item)
		{
			yield return item;
		}

		public static T GetValue<T>(this object[] values, int index)
		{
			return (T)FromDbFormat(typeof(T), values[index]);
		}

		public static T GetValue<T>(this IDataRecord record, string column)
		{
			return (T)FromDbFormat(typeof(T), record[column]);
		}

		public static void AddRange(this IDataParameterCollection collection, IEnumerable<IDbDataParameter> parameters)
		{
			if (parameters != null)
				foreach (var parameter in parameters)
					collection.Add(parameter);
		}

		/// <summary>
		/// Reads every remaining row through the projection, lazily.
		/// </summary>
		public static IEnumerable<T> Select<T>(this IDataReader reader, Func<IDataRecord, T> projection)
		{
			while (reader.Read())
				yield return projection(reader);
		}

		/// <summary>
		/// The conversions of BaseDalc: times are Hyena time_t, booleans 0 or 1, a NULL date is
		/// DateTime.MinValue and any other NULL the type's default; nullable types stay null.
		/// </summary>
		private static object FromDbFormat(Type type, object value)
		{
			if (Convert.IsDBNull(value))
				value = null;

			var underlying = Nullable.GetUnderlyingType(type);
			if (underlying != null)
				return value == null ? null : FromDbFormat(underlying, value);

			if (type == typeof(DateTime))
			{
				if (value == null)
					return DateTime.MinValue;
				return value is DateTime ? value : Hyena.DateTimeUtil.ToDateTime(Convert.ToInt64(value));
			}
			if (value == null)
				return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type == typeof(Guid))
			{
				if (value is Guid)
					return value;
				return value is byte[] ? new Guid((byte[])value) : new Guid(value.ToString());
			}
			if (type == typeof(bool))
				return value is bool ? value : Convert.ToInt64(value) == 1;
			if (type.IsEnum)
				return Enum.ToObject(type, value);
			return Convert.ChangeType(value, type);
		}
	}
}
