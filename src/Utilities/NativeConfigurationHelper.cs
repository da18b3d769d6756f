/*
 * Reads the platform's default settings from an Android raw resource, parses them into sections of
 * keys and values, and keeps the result in a static field. GetNativeConfiguration opens the
 * resource and passes a reader over it to Parse while holding one lock, so two calls never parse
 * at once. Every caller shares the same dictionaries until a reload swaps in new ones.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenSplash.Utilities
{
    /// <summary>
    /// The platform's default settings: the app's raw resource "preferences", an INI text of
    /// [section] lines followed by key=value lines.
    /// </summary>
    public static class NativeConfigurationHelper
    {
        /// <summary>
        /// Null until the first call; afterwards the parsed result handed to every caller, shared
        /// and mutable.
        /// </summary>
        private static IDictionary<string, IDictionary<string, string>> nativeConfiguration;
        private static readonly object mutex = new object();

        /// <summary>
        /// Sections by name, each with its keys and values. The resource is read once; reload
        /// reads it again.
        /// </summary>
        public static IDictionary<string, IDictionary<string, string>> GetNativeConfiguration(bool reload)
        {
            lock (mutex)
            {
                if (nativeConfiguration == null || reload)
                {
                    using (var stream = global::Android.App.Application.Context.Resources.OpenRawResource(OpenSplash.Player.Android.Resource.Raw.preferences))
                    {
                        nativeConfiguration = Parse(new StreamReader(stream));
                    }
                }

                return nativeConfiguration;
            }
        }

        private static IDictionary<string, IDictionary<string, string>> Parse(TextReader reader)
        {
            var sections = new Dictionary<string, IDictionary<string, string>>();
            IDictionary<string, string> section = null;
            string line;

            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                // A header starts a new, empty section, and a repeated name replaces the earlier
                // section with all its keys; for example "[ net ]" is stored as "net".
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = new Dictionary<string, string>();
                    sections[line.Substring(1, line.Length - 2).Trim()] = section;
                    continue;
                }

                // Only the first '=' splits the line, so "url = a=b" gives key "url" and value
                // "a=b". A line with no '=', one that starts with '=', or one that comes before
                // any header throws.
                int separator = line.IndexOf('=');
                if (section == null || separator <= 0)
                {
                    throw new FormatException(string.Format("Unexpected line in preferences: [{0}]", line));
                }

                // A repeated key keeps its last value; keys and section names are compared
                // case-sensitively.
                section[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }

            return sections;
        }
    }
}
