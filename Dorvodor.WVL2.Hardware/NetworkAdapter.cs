/*
 * Models the PC's network adapters as mutable records whose identity is AdapterIndex alone. A
 * wireless subclass is filled in one constructor call that adds SSID and mode, and an event-data
 * class wraps one adapter for NetworkAdapterEventHandler. Equals and GetHashCode read only the
 * index, so hash-based collections treat adapters with the same index but different addresses as
 * one.
 */
using System;

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// One of the PC's network adapters. Two adapters are equal when their AdapterIndex is.
	/// </summary>
	public class NetworkAdapter
	{
		private int adapterIndex;
		/// <summary>
		/// Address strings start empty, so an adapter built without setting them reads "" rather
		/// than null; the setters still accept null.
		/// </summary>
		private string description = string.Empty;
		private string ipAddress = string.Empty;
		private string subnetMask = string.Empty;
		private string defaultGateway = string.Empty;

		public int AdapterIndex
		{
			get { return this.adapterIndex; }
			set { this.adapterIndex = value; }
		}

		public string Description
		{
			get { return this.description; }
			set { this.description = value; }
		}

		public string IPAddress
		{
			get { return this.ipAddress; }
			set { this.ipAddress = value; }
		}

		public string SubnetMask
		{
			get { return this.subnetMask; }
			set { this.subnetMask = value; }
		}

		public string DefaultGateway
		{
			get { return this.defaultGateway; }
			set { this.defaultGateway = value; }
		}

		public override bool Equals(object obj)
		{
			NetworkAdapter other = obj as NetworkAdapter;
			// `as` gives null for null or a non-adapter, so the result is false. It also accepts
			// subclasses, so a WirelessNetworkAdapter with index 3 equals a plain NetworkAdapter
			// with index 3.
			return (other != null) && (other.adapterIndex == this.adapterIndex);
		}

		public override int GetHashCode()
		{
			return this.adapterIndex;
		}
	}

	/// <summary>
	/// A network adapter with 802.11 data.
	/// </summary>
	public class WirelessNetworkAdapter : NetworkAdapter
	{
		private string ssid;
		private string mode;

		public WirelessNetworkAdapter(int adapterIndex, string description, string ipAddress, string subnetMask,
			string defaultGateway, string ssid, string mode)
		{
			this.AdapterIndex = adapterIndex;
			this.Description = description;
			this.IPAddress = ipAddress;
			this.SubnetMask = subnetMask;
			this.DefaultGateway = defaultGateway;
			this.ssid = ssid;
			this.mode = mode;
		}

		public string SSID
		{
			get { return this.ssid; }
			set { this.ssid = value; }
		}

		public string Mode
		{
			get { return this.mode; }
			set { this.mode = value; }
		}
	}

	public class NetworkAdapterEventArgs : EventArgs
	{
		private NetworkAdapter networkAdapter;

		public NetworkAdapterEventArgs(NetworkAdapter networkAdapter)
		{
			this.networkAdapter = networkAdapter;
		}

		public NetworkAdapter NetworkAdapter
		{
			get { return this.networkAdapter; }
		}
	}
}
