// Stand-in for WMI's System.Management, written for this project: there is no WMI on Linux and Mono's own
// System.Management throws NotImplementedException. It answers from this machine's real network interfaces
// (System.Net.NetworkInformation); this file computes the WMI instances and answers the WQL.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace System.Management
{
	/// <summary>
	/// The WMI classes this stand-in knows, computed from NetworkInterface.GetAllNetworkInterfaces() each time
	/// they are asked for.
	/// </summary>
	internal static class LocalAdapters
	{
		internal const string Cimv2 = "root\\cimv2";
		internal const string AdapterClass = "Win32_NetworkAdapter";
		internal const string ConfigurationClass = "Win32_NetworkAdapterConfiguration";

		private static readonly string[] AdapterProperties = { "Index", "Description", "AdapterTypeId", "NetConnectionStatus" };
		private static readonly string[] ConfigurationProperties = { "Index", "IPAddress", "IPSubnet", "DefaultIPGateway" };
		private static readonly string[] WirelessClasses = { "MSNdis_80211_ServiceSetIdentifier", "MSNdis_80211_InfrastructureMode" };

		private static readonly Regex Select = new Regex(@"^\s*SELECT\s+.+?\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$",
			RegexOptions.IgnoreCase | RegexOptions.Singleline);
		private static readonly Regex Condition = new Regex(@"^\s*(\w+)\s*=\s*(?:(\d+)|'((?:[^'\\]|\\.)*)'|""((?:[^""\\]|\\.)*)"")\s*$",
			RegexOptions.Singleline);

		/// <summary>One adapter as it is now: its two instances and all their values as one string.</summary>
		internal sealed class Adapter
		{
			internal uint Index;
			internal ManagementObject Instance;
			internal ManagementObject Configuration;
			internal string Signature;
		}

		/// <summary>Reads every interface of the machine now.</summary>
		internal static List<Adapter> Snapshot()
		{
			var adapters = new List<Adapter>();
			foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
			{
				IPInterfaceProperties ip = ni.GetIPProperties();
				uint index = IndexOf(ip);
				if (index == 0)
				{
					// The interface went away since it was listed.
					continue;
				}

				object[] adapterValues =
				{
					index,
					ni.Name,
					AdapterTypeOf(ni.NetworkInterfaceType),
					(ushort)(ni.OperationalStatus == OperationalStatus.Up ? 2 : 7)
				};

				var addresses = new List<string>();
				var subnets = new List<string>();
				var gateways = new List<string>();
				foreach (AddressFamily family in new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 })
				{
					foreach (UnicastIPAddressInformation u in ip.UnicastAddresses)
					{
						if (u.Address.AddressFamily == family)
						{
							addresses.Add(Text(u.Address));
							subnets.Add(family == AddressFamily.InterNetwork
								? (u.IPv4Mask != null ? u.IPv4Mask.ToString() : string.Empty)
								: PrefixLength(u, ni.Name));
						}
					}
					foreach (GatewayIPAddressInformation g in ip.GatewayAddresses)
					{
						if (g.Address.AddressFamily == family)
						{
							gateways.Add(Text(g.Address));
						}
					}
				}
				object[] configurationValues = { index, addresses.ToArray(), subnets.ToArray(), gateways.ToArray() };

				var adapter = new Adapter();
				adapter.Index = index;
				adapter.Instance = new ManagementObject(Cimv2, AdapterClass, Properties(AdapterProperties, adapterValues));
				adapter.Configuration = new ManagementObject(Cimv2, ConfigurationClass, Properties(ConfigurationProperties, configurationValues));
				var parts = new List<string>();
				foreach (object value in adapterValues)
				{
					parts.Add(value == null ? "(null)" : value.ToString());
				}
				parts.Add(string.Join(",", addresses));
				parts.Add(string.Join(",", subnets));
				parts.Add(string.Join(",", gateways));
				adapter.Signature = string.Join("|", parts);
				adapters.Add(adapter);
			}
			return adapters;
		}

		/// <summary>The Win32_NetworkAdapter instance of an adapter that is gone: its Index alone.</summary>
		internal static ManagementBaseObject Vanished(uint index)
		{
			return new ManagementBaseObject(Cimv2, AdapterClass,
				Properties(AdapterProperties, new object[] { index, null, null, null }));
		}

		/// <summary>Answers "SELECT ... FROM class [WHERE property=literal]" in the given namespace.</summary>
		internal static List<ManagementBaseObject> Query(string namespacePath, string query)
		{
			Match select = Select.Match(query ?? string.Empty);
			if (select.Success == false)
			{
				throw new ManagementException("Invalid query");
			}
			List<ManagementBaseObject> instances = Instances(namespacePath, select.Groups[1].Value);
			if (select.Groups[2].Success == false)
			{
				return instances;
			}

			Match condition = Condition.Match(select.Groups[2].Value);
			if (condition.Success == false)
			{
				throw new ManagementException("Invalid query");
			}
			string property = condition.Groups[1].Value;
			// A number loses its leading zeros ("007" matches 7); a string loses its backslash escapes.
			string literal = condition.Groups[2].Success
				? condition.Groups[2].Value.TrimStart('0').PadLeft(1, '0')
				: Regex.Replace(condition.Groups[3].Success ? condition.Groups[3].Value : condition.Groups[4].Value, @"\\(.)", "$1");
			var matches = new List<ManagementBaseObject>();
			foreach (ManagementBaseObject instance in instances)
			{
				if (instance.HasProperty(property) == false)
				{
					throw new ManagementException("Invalid query");
				}
				string value = Convert.ToString(instance[property], CultureInfo.InvariantCulture);
				if (string.Equals(value, literal, StringComparison.OrdinalIgnoreCase))
				{
					matches.Add(instance);
				}
			}
			return matches;
		}

		/// <summary>All instances of a class in the given namespace.</summary>
		internal static List<ManagementBaseObject> Instances(string namespacePath, string className)
		{
			string ns = NamespaceOf(namespacePath);
			if (ns == Cimv2)
			{
				bool adapter = string.Equals(className, AdapterClass, StringComparison.OrdinalIgnoreCase);
				bool configuration = string.Equals(className, ConfigurationClass, StringComparison.OrdinalIgnoreCase);
				if (adapter || configuration)
				{
					var instances = new List<ManagementBaseObject>();
					foreach (Adapter a in Snapshot())
					{
						instances.Add(adapter ? a.Instance : a.Configuration);
					}
					return instances;
				}
			}
			else if (ns == "root\\wmi")
			{
				foreach (string wireless in WirelessClasses)
				{
					if (string.Equals(className, wireless, StringComparison.OrdinalIgnoreCase))
					{
						// As WMI answers for an adapter without 802.11 data; this machine has no wireless adapter.
						throw new ManagementException("Not supported");
					}
				}
			}
			else
			{
				throw new ManagementException("Invalid namespace");
			}
			throw new ManagementException("Invalid class");
		}

		/// <summary>"\\server\root\CIMV2" or "root/cimv2" becomes "root\cimv2".</summary>
		private static string NamespaceOf(string namespacePath)
		{
			string ns = (namespacePath ?? string.Empty).Replace('/', '\\');
			if (ns.StartsWith("\\\\", StringComparison.Ordinal))
			{
				int end = ns.IndexOf('\\', 2);
				ns = end < 0 ? string.Empty : ns.Substring(end + 1);
			}
			return ns.ToLowerInvariant();
		}

		/// <summary>The interface's index as the system numbers it (the IPv4 index, else the IPv6 one); 0 if none.</summary>
		private static uint IndexOf(IPInterfaceProperties ip)
		{
			try
			{
				IPv4InterfaceProperties v4 = ip.GetIPv4Properties();
				if (v4 != null && v4.Index > 0)
				{
					return (uint)v4.Index;
				}
			}
			catch (Exception)
			{
				// No IPv4 on this interface, or not known on this platform: the IPv6 index is tried.
			}
			try
			{
				IPv6InterfaceProperties v6 = ip.GetIPv6Properties();
				if (v6 != null && v6.Index > 0)
				{
					return (uint)v6.Index;
				}
			}
			catch (Exception)
			{
			}
			return 0;
		}

		/// <summary>WMI's AdapterTypeId (boxed UInt16), or null where Windows lists none (loopback, tunnel...).</summary>
		private static object AdapterTypeOf(NetworkInterfaceType type)
		{
			switch (type)
			{
				case NetworkInterfaceType.Ethernet:
				case NetworkInterfaceType.Ethernet3Megabit:
				case NetworkInterfaceType.FastEthernetT:
				case NetworkInterfaceType.FastEthernetFx:
				case NetworkInterfaceType.GigabitEthernet:
				case NetworkInterfaceType.Wireless80211:
					// Windows reports Wi-Fi adapters as "Ethernet 802.3" too.
					return (ushort)0;
				case NetworkInterfaceType.TokenRing:
					return (ushort)1;
				case NetworkInterfaceType.Fddi:
					return (ushort)2;
				case NetworkInterfaceType.Atm:
					return (ushort)8;
				default:
					return null;
			}
		}

		/// <summary>An IPv6 prefix length as text, read from the kernel's table where Mono does not implement it.</summary>
		private static string PrefixLength(UnicastIPAddressInformation u, string interfaceName)
		{
			try
			{
				return u.PrefixLength.ToString(CultureInfo.InvariantCulture);
			}
			catch (NotImplementedException)
			{
			}
			catch (PlatformNotSupportedException)
			{
			}
			string hex = BitConverter.ToString(u.Address.GetAddressBytes()).Replace("-", string.Empty).ToLowerInvariant();
			try
			{
				// Lines read: address, interface index, prefix length, scope, flags, name (hexadecimal numbers).
				foreach (string line in File.ReadAllLines("/proc/net/if_inet6"))
				{
					string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					if (fields.Length >= 6 && fields[0] == hex && fields[5] == interfaceName)
					{
						return Convert.ToInt32(fields[2], 16).ToString(CultureInfo.InvariantCulture);
					}
				}
			}
			catch (IOException)
			{
			}
			catch (UnauthorizedAccessException)
			{
			}
			return string.Empty;
		}

		/// <summary>An address as WMI writes it: IPv6 without its "%scope" part.</summary>
		private static string Text(IPAddress address)
		{
			if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0)
			{
				address = new IPAddress(address.GetAddressBytes());
			}
			return address.ToString();
		}

		private static Dictionary<string, object> Properties(string[] names, object[] values)
		{
			var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			for (int i = 0; i < names.Length; i++)
			{
				properties.Add(names[i], values[i]);
			}
			return properties;
		}
	}
}
