/*
 * Keeps one mutable record per WVL2 unit, combining the fields a beacon carries with the network
 * and wireless configuration and the USB link used to reach it. The beacon constructor sets the
 * five beacon fields and stamps LastSeen. The parameterless constructor leaves every field at its
 * initializer, and callers fill in the rest through the setters.
 */
using System;

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// Holds what is known of one WVL2 unit: what its beacon carries and the configuration read
	/// from it. Strings start empty, so a unit with no serial number is keyed by string.Empty.
	/// </summary>
	public class WvlInfo
	{
		private string name = string.Empty;
		private string serialNumber = string.Empty;
		private string macAddress = string.Empty;
		private string firmwareVersion = string.Empty;
		private string ipAddress = string.Empty;
		private string subnetMask = string.Empty;
		private string defaultGateway = string.Empty;
		private bool dhcpEnabled = false;
		private string ssid = string.Empty;
		/// <summary>
		/// Each enum starts at its member whose value is 0, the same value the field would hold
		/// with no initializer.
		/// </summary>
		private OperatingMode operatingMode = OperatingMode.AdHoc;
		private NetworkAuthentication networkAuthentication = NetworkAuthentication.Open;
		private DataEncryption dataEncryption = DataEncryption.EncryptionDisabled;
		private string networkKey = string.Empty;
		private short networkKeyIndex = 0;
		/// <summary>
		/// ConnectionType and UsbDevice are set independently: neither setter changes the other, so
		/// a USB unit needs both set.
		/// </summary>
		private WvlConnectionType connectionType = WvlConnectionType.Wireless;
		private UsbDevice usbDevice = null;
		/// <summary>
		/// IsDefault is a plain flag; nothing here keeps it unique across units.
		/// </summary>
		private bool isDefault = false;
		/// <summary>
		/// Without an initializer, lastSeen is default(DateTime), that is DateTime.MinValue, until
		/// the beacon constructor or the setter assigns it.
		/// </summary>
		private DateTime lastSeen;
		private string tattleTale = string.Empty;
		private WvlServerMode serverMode = WvlServerMode.None;

		public WvlInfo()
		{
		}

		/// <summary>
		/// Builds a unit from a beacon, which counts as seeing it now.
		/// </summary>
		public WvlInfo(string ipAddress, string serialNumber, string name, string tattleTale, WvlServerMode serverMode)
		{
			// Parameters are stored without checks, so a null argument replaces the empty-string
			// default with null.
			this.ipAddress = ipAddress;
			this.serialNumber = serialNumber;
			this.name = name;
			this.tattleTale = tattleTale;
			this.serverMode = serverMode;
			// DateTime.Now is local time, so anything compared with LastSeen should also use local
			// time.
			this.lastSeen = DateTime.Now;
		}

		public string Name
		{
			get { return this.name; }
			set { this.name = value; }
		}

		public string SerialNumber
		{
			get { return this.serialNumber; }
			set { this.serialNumber = value; }
		}

		public string MacAddress
		{
			get { return this.macAddress; }
			set { this.macAddress = value; }
		}

		public string FirmwareVersion
		{
			get { return this.firmwareVersion; }
			set { this.firmwareVersion = value; }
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

		public bool DhcpEnabled
		{
			get { return this.dhcpEnabled; }
			set { this.dhcpEnabled = value; }
		}

		public string Ssid
		{
			get { return this.ssid; }
			set { this.ssid = value; }
		}

		public OperatingMode OperatingMode
		{
			get { return this.operatingMode; }
			set { this.operatingMode = value; }
		}

		public NetworkAuthentication NetworkAuthentication
		{
			get { return this.networkAuthentication; }
			set { this.networkAuthentication = value; }
		}

		public DataEncryption DataEncryption
		{
			get { return this.dataEncryption; }
			set { this.dataEncryption = value; }
		}

		public string NetworkKey
		{
			get { return this.networkKey; }
			set { this.networkKey = value; }
		}

		public short NetworkKeyIndex
		{
			get { return this.networkKeyIndex; }
			set { this.networkKeyIndex = value; }
		}

		public WvlConnectionType ConnectionType
		{
			get { return this.connectionType; }
			set { this.connectionType = value; }
		}

		public UsbDevice UsbDevice
		{
			get { return this.usbDevice; }
			// The setter only stores the reference; WvlInfo never disposes the device.
			set { this.usbDevice = value; }
		}

		public bool IsDefault
		{
			get { return this.isDefault; }
			set { this.isDefault = value; }
		}

		public DateTime LastSeen
		{
			get { return this.lastSeen; }
			set { this.lastSeen = value; }
		}

		public string TattleTale
		{
			get { return this.tattleTale; }
			set { this.tattleTale = value; }
		}

		public WvlServerMode ServerMode
		{
			get { return this.serverMode; }
			set { this.serverMode = value; }
		}
	}
}
