// Stand-in for WMI's System.Management, written for this project: there is no WMI on Linux and Mono's own
// System.Management throws NotImplementedException. It answers from this machine's real network interfaces
// (System.Net.NetworkInformation); this file computes the WMI instances and answers the WQL.

using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
	/// <summary>
	/// Win32_NetworkAdapter and Win32_NetworkAdapterConfiguration, computed from
	/// NetworkInterface.GetAllNetworkInterfaces() each time they are asked for. Only IPv4 addresses are listed:
	/// Mono does not give IPv6 prefix lengths.
	/// </summary>
	internal static class LocalAdapters
	{
		/// <summary>One adapter as it is now: its two instances and all their values as one string.</summary>
		internal sealed class Adapter
		{
			internal ManagementObject Instance;
			internal ManagementObject Configuration;
			internal string Signature;
		}

		/// <summary>Reads every interface of the machine now, by Index.</summary>
		internal static Dictionary<uint, Adapter> Snapshot()
		{
			var adapters = new Dictionary<uint, Adapter>();
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				IPInterfaceProperties ip = ni.GetIPProperties();
				uint index = (uint)ip.GetIPv4Properties().Index;
				object type = ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? (object)(ushort)0 : null;
				ushort status = (ushort)(ni.OperationalStatus == OperationalStatus.Up ? 2 : 7);
				var addresses = new List<string>();
				var subnets = new List<string>();
				var gateways = new List<string>();
				foreach (UnicastIPAddressInformation u in ip.UnicastAddresses)
				{
					if (u.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						addresses.Add(u.Address.ToString());
						subnets.Add(u.IPv4Mask.ToString());
					}
				}
				foreach (GatewayIPAddressInformation g in ip.GatewayAddresses)
				{
					if (g.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						gateways.Add(g.Address.ToString());
					}
				}

				var adapter = new Adapter();
				adapter.Instance = NewAdapter(index, ni.Name, type, status);
				adapter.Configuration = new ManagementObject("Win32_NetworkAdapterConfiguration", new Dictionary<string, object>
				{
					{ "Index", index },
					{ "IPAddress", addresses.ToArray() },
					{ "IPSubnet", subnets.ToArray() },
					{ "DefaultIPGateway", gateways.ToArray() }
				});
				adapter.Signature = string.Join("|", index, ni.Name, type, status,
					string.Join(",", addresses), string.Join(",", subnets), string.Join(",", gateways));
				adapters[index] = adapter;
			}
			return adapters;
		}

		/// <summary>A Win32_NetworkAdapter instance.</summary>
		internal static ManagementObject NewAdapter(uint index, string description, object adapterTypeId, object netConnectionStatus)
		{
			return new ManagementObject("Win32_NetworkAdapter", new Dictionary<string, object>
			{
				{ "Index", index },
				{ "Description", description },
				{ "AdapterTypeId", adapterTypeId },
				{ "NetConnectionStatus", netConnectionStatus }
			});
		}

		/// <summary>
		/// Answers "SELECT ... FROM class [WHERE property=literal]". Any other class (such as ROOT\WMI's
		/// MSNdis_80211_* ones: no adapter here gives 802.11 data) throws ManagementException, as WMI does.
		/// </summary>
		internal static List<ManagementObject> Query(string query)
		{
			Match select = Regex.Match(query, @"FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?(.*?)'?)?\s*$", RegexOptions.IgnoreCase);
			string className = select.Groups[1].Value;
			bool adapterClass = string.Equals(className, "Win32_NetworkAdapter", StringComparison.OrdinalIgnoreCase);
			if (adapterClass == false && string.Equals(className, "Win32_NetworkAdapterConfiguration", StringComparison.OrdinalIgnoreCase) == false)
			{
				throw new ManagementException("Not supported");
			}
			var matches = new List<ManagementObject>();
			foreach (Adapter adapter in Snapshot().Values)
			{
				ManagementObject instance = adapterClass ? adapter.Instance : adapter.Configuration;
				if (select.Groups[2].Success == false || string.Equals(Convert.ToString(instance[select.Groups[2].Value],
					CultureInfo.InvariantCulture), select.Groups[3].Value, StringComparison.OrdinalIgnoreCase))
				{
					matches.Add(instance);
				}
			}
			return matches;
		}
	}
}
