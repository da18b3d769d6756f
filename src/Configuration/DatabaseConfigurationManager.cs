/*
 * Keeps configuration sections in a database through a DbConfigSource and seeds them from the
 * built-in default source at start-up. Initialise reads the "readdefaults" argument, opens a data
 * access object from the database service, loads the stored sections, merges in the defaults, and
 * then caches each loaded section by name for reads. The custom source is null, so the custom
 * import does nothing. SetValue updates or creates a cached section and saves just that section.
 */
using System;
using System.Linq;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;
using OpenSplash.DataAccess;
using System.Collections.Generic;

namespace OpenSplash.Configuration
{
    /// <summary>
    /// Configuration manager which stores values in a database
    /// </summary>
    internal sealed class DatabaseConfigurationManager : IConfigurationManager
    {
        private BaseDalc dalc;
        private DbConfigSource dbConfigSource;
        /// <summary>
        /// Name-to-section cache read by GetValue; it is filled at the end of Initialise and
        /// extended by SetValue.
        /// </summary>
        private Dictionary<string, DbConfig> configs = new Dictionary<string, DbConfig>(); 

        private bool disposed;
		private bool readDefaults = true;

        ~DatabaseConfigurationManager()
        {
            this.Dispose(false);
        }

        #region IConfigurationManager

        public void Initialise()
        {
			// The value written here decides merging: when true, every import overwrites stored
			// keys with the source's values; when false, only missing keys are added unless
			// updateIfExisting is passed.
			ApplicationContext.GetArgumentBool("readdefaults", out readDefaults);

            // Needs DatabaseService to be registered already, which is why the service list
            // registers it before ConfigurationService.
            dalc = (BaseDalc)ServiceManager.DatabaseService.CreateDalc();

            dbConfigSource = new DbConfigSource(dalc);
            dbConfigSource.Load();

            ImportDefaultConfiguration();
            ImportCustomConfiguration();

            foreach (DbConfig dbConfig in dbConfigSource.Configs)
            {
                // Dictionary.Add throws if two loaded sections share a name.
                this.configs.Add(dbConfig.Name, dbConfig);
            }
        }

        public void ImportDefaultConfiguration()
        {
			this.ImportDefaultConfiguration(false);
        }

		public void ImportDefaultConfiguration(bool updateIfExisting)
		{
			IConfigSource source = GetDefaultConfigSource();

			ImportConfiguration(source, updateIfExisting);
		}

        public void ImportCustomConfiguration()
        {
			this.ImportCustomConfiguration(false);
        }

		public void ImportCustomConfiguration(bool updateIfExisting)
		{
			IConfigSource source = GetCustomConfigSource();

			if (source != null)
			{
				ImportConfiguration(source, updateIfExisting);
			}
		}

        private void ImportConfiguration(IConfigSource source, bool updateIfExisting = false)
        {
            DbConfig dbConfig;

            foreach (IConfig config in source.Configs)
            {
                // Matches the stored section by exact name and creates an empty one when there is
                // none.
                dbConfig = (DbConfig) this.dbConfigSource.Configs.Where(dbc => dbc.Name == config.Name).FirstOrDefault();

                if (dbConfig == null)
                {
                    dbConfig = (DbConfig) this.dbConfigSource.AddConfig(config.Name);
                }

                foreach (string key in config.GetKeys())
                {
                    // Example: stored "Port"=1, default "Port"=2. With readDefaults and
                    // updateIfExisting both false it stays 1; if either is true it becomes 2. A
                    // key missing from the store is always added.
                    if (!dbConfig.Contains(key))
                    {
                        dbConfig.Add(key, config.Get(key));
                    }
					else if (readDefaults || updateIfExisting)
                    {
                        dbConfig.Set(key, config.Get(key));
                    }
                }
            }

            // Everything is saved once, after all sections are merged.
            this.dbConfigSource.Save();
        }

        public string GetValue(string name, string key)
        {
            // An unknown section gives null; a missing key inside a known section is left to
            // DbConfig.Get.
            if (this.configs.ContainsKey(name))
            {
                return this.configs[name].Get(key);
            }

            return null;
        }

        /// <summary>
        /// An unknown section gives the supplied default instead of null.
        /// </summary>
        public string GetValue(string name, string key, string @default)
        {
            if (this.configs.ContainsKey(name))
            {
                return this.configs[name].Get(key, @default);
            }

            return @default;
        }

        public void SetValue(string name, string key, string value)
        {
            DbConfig dbConfig;

            if (this.configs.ContainsKey(name))
            {
                dbConfig = this.configs[name];
            }
            else
            {
                // A section not in the cache is created in the source, so a first write to a new
                // name works.
                dbConfig = (DbConfig)this.dbConfigSource.AddConfig(name);
            }

            dbConfig.Set(key, value);

            if (this.configs.ContainsKey(name))
            {
                this.configs[name] = dbConfig;
            }
            else
            {
                this.configs.Add(name, dbConfig);
            }

            // Only this section is saved, not the whole source.
            this.dbConfigSource.Save(name);
        }

        #endregion

        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            if (this.disposed)
                return;

            // Releases the data access object opened in Initialise; the finalizer path skips this.
            if (disposing && this.dalc != null)
            {
                this.dalc.Dispose();
            }

            this.disposed = true;
        }

        #region Private Methods

        private IConfigSource GetDefaultConfigSource()
        {
            return new NativeConfigurationConfigSource();
        }

        private IConfigSource GetCustomConfigSource()
        {
            // There is no custom source, so ImportCustomConfiguration skips its import.
            return null;
        }

        #endregion
    }
}
