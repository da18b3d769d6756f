using System.Collections.Generic;
using Android.Content;
using Android.Net.Wifi;

namespace OpenSplash.NetworkInfo
{
	/// <summary>
	/// The MAC address of the device's WiFi adapter, from Android's WifiManager.
	/// </summary>
	internal class WiFiManagerNetworkInfoManager : INetworkInfoManager
	{
		public string GetPrimaryMacAddress()
		{
			var wifiManager = (WifiManager)global::Android.App.Application.Context.GetSystemService(Context.WifiService);
			return wifiManager.ConnectionInfo.MacAddress;
		}

		public IEnumerable<string> GetAllPhysicalMacAddresses()
		{
			yield return GetPrimaryMacAddress();
		}
	}
}
