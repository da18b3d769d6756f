// Stand-in for Android's WifiManager: the connection's MAC address is this machine's own, the
// first network interface with a hardware address, written as Android writes it
// ("aa:bb:cc:dd:ee:ff"); with none, Android's "02:00:00:00:00:00".
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Android.Net.Wifi
{
	public class WifiManager
	{
		public WifiInfo ConnectionInfo { get { return new WifiInfo(); } }
	}

	public class WifiInfo
	{
		public string MacAddress
		{
			get {
				var bytes = NetworkInterface.GetAllNetworkInterfaces()
					.Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
					.OrderBy(n => n.Name)
					.Select(n => n.GetPhysicalAddress().GetAddressBytes())
					.FirstOrDefault(b => b.Length == 6 && b.Any(x => x != 0));
				return bytes == null ? "02:00:00:00:00:00" : string.Join(":", bytes.Select(b => b.ToString("x2")));
			}
		}
	}
}
