/*
 * Holds a named connection string with an optional provider name, which can be set directly or
 * through the constructors.
 */
using Mono.Data.Sqlite;

namespace OpenSplash.DataAccess
{
	internal sealed class ConnectionStringSettings
	{
		internal string Name { get; set; }
		internal string ProviderName { get; set; }
		internal string ConnectionString { get; set; }

		public ConnectionStringSettings()
		{
		}

		public ConnectionStringSettings(string name, string connectionString)
		{
			Name = name;
			ConnectionString = connectionString;
		}

		public ConnectionStringSettings(string name, string connectionString, string providerName)
			: this(name, connectionString)
		{
			// Runs after the two-argument constructor has set Name and ConnectionString.
			ProviderName = providerName;
		}
	}
}
