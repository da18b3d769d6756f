/*
 * Forwards every configuration read, write and import call to a pluggable IConfigurationManager,
 * while this class is the registered service. Initialise loads the manager as an extension under
 * "/OpenSplash/Configuration/ConfigurationManager", with DatabaseConfigurationManager given as the
 * default type, and then initialises it. Initialise must run before any other member: until then
 * the field is null and each forwarding call throws. Dispose passes disposal on to the wrapped
 * manager once.
 */
using System;
using System.Reflection;
using OpenSplash.Logging;
using OpenSplash.ServiceStack;
using OpenSplash.Addins;
using System.Data;

namespace OpenSplash.Configuration
{
    /// <summary>
    /// Responsible for receiving, storing and providing the configuration to all BaseApplication services
    /// </summary>
    public class ConfigurationService : IRequiredService, IInitialiseService, IConfigurationManager
    {
        private static readonly ILogger logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private IConfigurationManager configurationManager;

        private bool disposed;

        /// <summary>
        /// The finalizer passes false, so the wrapped manager is not touched during finalization
        /// and only the disposed flag is set.
        /// </summary>
        ~ConfigurationService()
        {
            this.Dispose(false);
        }

        string IService.ServiceName
        {
            get { return @"OpenSplash.Configuration.ConfigurationService"; }
        }

        public void Initialise()
        {
            configurationManager = ExtensionLoader.LoadExtension<IConfigurationManager>
                (@"/OpenSplash/Configuration/ConfigurationManager", typeof(DatabaseConfigurationManager));

            // The manager loads and seeds its own store here, so configuration is readable only
            // after this returns.
            configurationManager.Initialise();
        }

        public string GetValue(string name, string key)
        {
            return configurationManager.GetValue(name, key);
        }

        public string GetValue(string name, string key, string @default)
        {
            return configurationManager.GetValue(name, key, @default);
        }

        public void SetValue(string name, string key, string value)
        {
            configurationManager.SetValue(name, key, value);
        }

        public void Dispose()
        {
            this.Dispose(true);

            GC.SuppressFinalize(this);
        }

        public void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops, so the wrapped manager is disposed at
            // most once.
            if (this.disposed)
                return;

            if (disposing && this.configurationManager != null)
            {
                this.configurationManager.Dispose();
            }

            this.disposed = true;
        }

        #region IConfigurationManager

        public void ImportDefaultConfiguration()
        {
			// Passing false means values already stored are left alone unless the manager's own
			// settings say otherwise.
			this.ImportDefaultConfiguration(false);
        }

		public void ImportDefaultConfiguration(bool updateIfExisting)
		{
			this.configurationManager.ImportDefaultConfiguration(updateIfExisting);
		}

        public void ImportCustomConfiguration()
        {
			this.ImportCustomConfiguration(false);
        }

		public void ImportCustomConfiguration(bool updateIfExisting)
		{
			this.configurationManager.ImportCustomConfiguration(updateIfExisting);
		}

        #endregion
    }
}
