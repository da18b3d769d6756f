using System.Data;

namespace OpenSplash.DataAccess
{
    /// <summary>
    /// Creates database objects through a single provider factory.
    /// </summary>
    internal sealed class DbProviderFactory
    {
        /// <summary>
        /// Both fields are static, so every instance shares the settings of the most recently
        /// constructed one. A second constructor call changes the behaviour of instances already
        /// created.
        /// </summary>
        private static System.Data.Common.DbProviderFactory frameworkFactory;
        private static ConnectionStringSettings connectionStringSettings;

        /// <summary>
        /// Constructs a new DbProviderFactory instance.
        /// </summary>
        /// <param name="settings">The connection string settings.</param>
        public DbProviderFactory(ConnectionStringSettings settings)
        {
            if (settings == null)
            {
                // The settings must be set before any member reads them, so null is rejected up
                // front.
                throw new System.ArgumentNullException("settings cannot be null");
            }

            connectionStringSettings = settings;

            frameworkFactory = GetFrameworkFactory(connectionStringSettings.ProviderName);
        }

        /// <summary>
        /// Gets the provider name.
        /// </summary>
        /// <value>The name of the provider.</value>
        public string ProviderName
        {
            get { return connectionStringSettings.ProviderName; }
        }

        /// <summary>
        /// Gets the connection string.
        /// </summary>
        /// <value>The connection string.</value>
        public string ConnectionString
        {
            get{ return connectionStringSettings.ConnectionString; }
        }

        /// <summary>
        /// Creates the command.
        /// </summary>
        public IDbCommand CreateCommand()
        {
            return frameworkFactory.CreateCommand();
        }

        /// <summary>
        /// Creates the connection.
        /// </summary>
        public IDbConnection CreateConnection()
        {
            var connection = frameworkFactory.CreateConnection();

	        // Each new connection gets the connection string from the shared settings.
	        connection.ConnectionString = connectionStringSettings.ConnectionString;
            return connection;
        }

        /// <summary>
        /// Creates the parameter.
        /// </summary>
        public IDbDataParameter CreateParameter()
        {
            return frameworkFactory.CreateParameter();
        }

        /// <summary>
        /// Creates the data adapter.
        /// </summary>
        public IDbDataAdapter CreateDataAdapter()
        {
            return frameworkFactory.CreateDataAdapter();
        }

	    /// <summary>
        /// Gets the framework provider factory.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <returns>DbProviderFactory</returns>
        private System.Data.Common.DbProviderFactory GetFrameworkFactory(string providerName)
        {
	        // Always returns a Mono SqliteFactory, whatever providerName holds.
	        return new Mono.Data.Sqlite.SqliteFactory();
        }
    }
}
