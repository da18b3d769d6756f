/*
 * Defines the configuration contracts: a source owns a ConfigCollection of named sections, each
 * section maps string keys to string values, and a manager reads and writes values by section name
 * and key. ConfigCollection keeps sections in the order they were added. When asked to create a
 * section by name, it builds a BaseConfig tied to the owning source. BaseConfig keeps its pairs in
 * a sorted dictionary and locks that dictionary on every access.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace OpenSplash.Configuration
{
    /// <summary>
    /// A store of named configuration sections.
    /// </summary>
    public interface IConfigSource
    {
        ConfigCollection Configs { get; }
        void Merge(IConfigSource source);
        void Save();
        void Reload();
        IConfig AddConfig(string name);
    }

    /// <summary>
    /// One named section of string keys and values.
    /// </summary>
    public interface IConfig
    {
        string Name { get; }
        bool Contains(string key);
        /// <summary>
        /// Null when the key is absent.
        /// </summary>
        string Get(string key);
        string Get(string key, string defaultValue);
        void Set(string key, string value);
        void Add(string key, string value);
        string[] GetKeys();
    }

    public interface IConfigurationManager : IDisposable
    {
        void Initialise();
        string GetValue(string name, string key);
        string GetValue(string name, string key, string @default);
        void SetValue(string name, string key, string value);
        void ImportDefaultConfiguration();
        void ImportDefaultConfiguration(bool updateIfExisting);
        void ImportCustomConfiguration();
        void ImportCustomConfiguration(bool updateIfExisting);
    }

    /// <summary>
    /// The sections of one source, in the order they were added.
    /// </summary>
    public class ConfigCollection : IEnumerable<IConfig>
    {
        private readonly IConfigSource owner;
        /// <summary>
        /// Names are not checked, so two sections with the same name can both be held.
        /// </summary>
        private readonly List<IConfig> configs = new List<IConfig>();

        public ConfigCollection(IConfigSource owner)
        {
            this.owner = owner;
        }

        public void Add(IConfig config)
        {
            configs.Add(config);
        }

        public IConfig Add(string name)
        {
            // The new section gets this collection's owner, so its ConfigSource is the source this
            // collection belongs to.
            var config = new BaseConfig(name, owner);
            Add(config);
            return config;
        }

        public void Clear()
        {
            configs.Clear();
        }

        public IEnumerator<IConfig> GetEnumerator()
        {
            // Enumerates a copy, so a caller can add to or clear the collection inside a loop over
            // it without the enumerator failing.
            return configs.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A section held in memory; its source saves it.
    /// </summary>
    public class BaseConfig : IConfig
    {
        /// <summary>
        /// The default string comparer orders the keys, which also sets the order GetKeys returns;
        /// the dictionary itself is the lock object for every member below.
        /// </summary>
        protected SortedDictionary<string, string> keys = new SortedDictionary<string, string>();

        public BaseConfig(string name, IConfigSource source)
        {
            Name = name;
            ConfigSource = source;
        }

        public string Name { get; private set; }

        public IConfigSource ConfigSource { get; private set; }

        public bool Contains(string key)
        {
            lock (keys)
                return keys.ContainsKey(key);
        }

        public string Get(string key)
        {
            // Passing null as the default makes an absent key return null.
            return Get(key, null);
        }

        public string Get(string key, string defaultValue)
        {
            string value;
            lock (keys)
                return keys.TryGetValue(key, out value) ? value : defaultValue;
        }

        public void Set(string key, string value)
        {
            lock (keys)
                keys[key] = value;
        }

        public void Add(string key, string value)
        {
            // Unlike Set, which adds or overwrites, this throws ArgumentException when the key
            // already exists; a null key throws ArgumentNullException in both.
            lock (keys)
                keys.Add(key, value);
        }

        public string[] GetKeys()
        {
            // The array is built under the lock, so keys added later do not show up in it.
            lock (keys)
                return keys.Keys.ToArray();
        }
    }
}
