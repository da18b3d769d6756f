/*
 * A configuration section that is stored as one JSON object. Serialize writes the inherited keys
 * dictionary as JSON, and Deserialize rebuilds a section with a given name and source from that
 * JSON.
 */
using OpenSplash.Logging;
using OpenSplash.Configuration;

using System.Collections.Generic;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json;

namespace OpenSplash.Configuration
{
    internal class DbConfig : BaseConfig
    {
        public DbConfig(string name, IConfigSource source)
            : base(name, source)
        {
        }

        internal static string Serialize(DbConfig config)
        {
            return JsonConvert.SerializeObject(config.keys);
        }

        internal static DbConfig Deserialize(string name, IConfigSource source, string keysJson)
        {
            // Keys come back in a SortedDictionary, so they are ordered by key.
            return new DbConfig(name, source) { keys = JsonConvert.DeserializeObject<SortedDictionary<string, string>>(keysJson) };
        }
    }
}
