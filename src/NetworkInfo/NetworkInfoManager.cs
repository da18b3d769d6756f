using System;
using System.Collections.Generic;
using System.Reflection;
using OpenSplash.Addins;
using OpenSplash.Logging;

namespace OpenSplash.NetworkInfo
{
	/// <summary>
	/// Lazily created singleton that forwards MAC-address queries to an INetworkInfoManager
	/// extension, loaded once in the private constructor. The lock ensures only one instance exists
	/// across threads; every read of Instance takes the lock.
	/// </summary>
	internal class NetworkInfoManager : INetworkInfoManager
	{
        private static readonly ILogger logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private INetworkInfoManager networkInfoManager;

        private static NetworkInfoManager instance;

        private static readonly object instanceMutex = new Object();

        public static NetworkInfoManager Instance
        {
            get
            {
                lock (instanceMutex)
                {
                    if (instance == null)
                    {
                        instance = new NetworkInfoManager();
                    }

                    return instance;
                }
            }
        }

		private NetworkInfoManager()
		{
			// SystemNetNetworkInfoManager is passed as the type argument to the extension loader.
			this.networkInfoManager = ExtensionLoader.LoadExtension<INetworkInfoManager>("/OpenSplash/NetworkInfo/NetworkInfoManager", typeof(SystemNetNetworkInfoManager));
		}

		public string GetPrimaryMacAddress()
		{
		    return this.networkInfoManager.GetPrimaryMacAddress();
		}

        public IEnumerable<string> GetAllPhysicalMacAddresses()
        {
            return this.networkInfoManager.GetAllPhysicalMacAddresses();
        }
	}
}
