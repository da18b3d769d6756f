// Stand-in for Android's default shared preferences: one plain text file per app,
// $EXTERNAL_STORAGE/Android/data/<package>/shared_prefs/<package>_preferences, one "key=value"
// a line, read each time preferences are asked for.
using System;
using System.Collections.Generic;
using System.IO;
using Android.Content;

namespace Android.Preferences
{
	public static class PreferenceManager
	{
		public static ISharedPreferences GetDefaultSharedPreferences(Context context)
		{
			if (context == null)
				throw new ArgumentNullException("context");
			return new FileSharedPreferences(Path.Combine(context.AppDataDirectory, "shared_prefs", context.PackageName + "_preferences"));
		}
	}

	class FileSharedPreferences : ISharedPreferences
	{
		readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public FileSharedPreferences(string path)
		{
			if (!File.Exists(path))
				return;
			foreach (var line in File.ReadAllLines(path)) {
				int eq = line.IndexOf('=');
				if (eq > 0)
					values[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
			}
		}

		public string GetString(string key, string defValue)
		{
			string value;
			return values.TryGetValue(key, out value) ? value : defValue;
		}
	}
}

namespace Android.Content
{
	/// <summary>
	/// Only GetString is declared here; Android's interface also has the other getters, Contains,
	/// All and Edit.
	/// </summary>
	public interface ISharedPreferences
	{
		string GetString(string key, string defValue);
	}
}
