/*
 * Reads MAC addresses: the primary one and those of all physical adapters.
 */
using System.Collections.Generic;

namespace OpenSplash.NetworkInfo
{
    public interface INetworkInfoManager
    {
        string GetPrimaryMacAddress();
        IEnumerable<string> GetAllPhysicalMacAddresses();
    }
}
