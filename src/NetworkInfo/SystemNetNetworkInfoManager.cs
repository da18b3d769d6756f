using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace OpenSplash.NetworkInfo
{
    /// <summary>
    /// Implementation of <see cref="INetworkInfoManager"/> using the cross platform System.Net library
    /// </summary>
    internal class SystemNetNetworkInfoManager : INetworkInfoManager
    {
        /// <summary>
        /// Gets the primary mac address.
        /// </summary>
        public string GetPrimaryMacAddress()
        {
            // All interfaces are listed here, but only those reporting the Ethernet type are kept
            // below.
            var _nics = NetworkInterface.GetAllNetworkInterfaces();
            var _eth_nics = new List<NetworkInterface>();

            // filter for the Ethernet interfaces
            foreach (var _nic in _nics)
            {
                if (_nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    _eth_nics.Add(_nic);
            }

            // Callers must handle NotSupportedException when the device has no Ethernet-type
            // interface.
            if (_eth_nics.Count == 0) throw new NotSupportedException("No network interfaces found");

            // sort by the reported speed. This should ensure the same NIC is returned
            // from NetworkInterface.GetAllNetworkInterfaces
            _eth_nics.Sort((x, y) =>
            {
                if (y.Speed.CompareTo(x.Speed) == 0)
                {
                    return y.Id.CompareTo(x.Id);
                }
                else
                {
                    return y.Speed.CompareTo(x.Speed);
                }
            });

            // After the sort, index 0 is the fastest interface.
            return ConvertPhysicalAddressToString(_eth_nics[0].GetPhysicalAddress());
        }

        /// <summary>
        /// All the physical addresses of the available physical network devices
        /// </summary>
        public IEnumerable<string> GetAllPhysicalMacAddresses()
        {
            NetworkInterface[] _nics = NetworkInterface.GetAllNetworkInterfaces();
            // Runs lazily, in enumeration order and unsorted, and yields nothing when there is no
            // Ethernet interface.
            foreach (var _nic in _nics)
            {
                if (_nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    yield return ConvertPhysicalAddressToString(_nic.GetPhysicalAddress());
            }
        }

        /// <summary>
        /// Converts the physical address to string.
        /// </summary>
        /// <param name="macAddress">The mac address.</param>
        private string ConvertPhysicalAddressToString(System.Net.NetworkInformation.PhysicalAddress macAddress)
        {
            // BitConverter gives uppercase hex pairs joined by hyphens, e.g. bytes 0x00, 0x1A,
            // 0x2B become "00-1A-2B".
            return BitConverter.ToString(macAddress.GetAddressBytes());
        }
    }
}
