/*
 * Base for configuration sources. It holds a ConfigCollection owned by this source plus a list of
 * merged sources, and leaves Save and Reload to subclasses.
 */
using System;
using System.Collections.Generic;

namespace OpenSplash.Configuration
{
    abstract class BaseConfigSource : IConfigSource
    {
        private List<IConfigSource> sources = new List<IConfigSource>();
        private ConfigCollection configs;

        public BaseConfigSource()
        {
            configs = new ConfigCollection(this);
        }

        public void Merge(IConfigSource source)
        {
            // A source is recorded only once, but its configs are added to Configs again on every
            // Merge call.
            if (!sources.Contains(source))
            {
                sources.Add(source);
            }

            foreach (IConfig config in source.Configs)
            {
                Configs.Add(config);
            }
        }

        public ConfigCollection Configs { get { return configs; } }

        public abstract void Save();
        public abstract void Reload();

        public virtual IConfig AddConfig(string name)
        {
            return configs.Add(name);
        }
    }
}
