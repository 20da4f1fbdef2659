using System;

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// How the unit is reached.
	/// </summary>
	public enum WvlConnectionType
	{
		Wireless = 0,
		Usb = 1
	}

	/// <summary>
	/// Beacons carry the name, ClientConfigStart answers the value. The getters check values with
	/// Enum.IsDefined on an Int32, so these enums keep the default underlying type.
	/// </summary>
	public enum WvlServerMode
	{
		None = 0
	}

	public enum OperatingMode
	{
		AdHoc = 0,
		Infrastructure = 1
	}

	public enum NetworkAuthentication
	{
		Open = 0,
		Shared = 1,
		WPA = 2,
		WPA_PSK = 3,
		WPA2 = 4,
		WPA2_PSK = 5
	}

	public enum DataEncryption
	{
		EncryptionDisabled = 0,
		WEP = 1,
		TKIP = 2,
		AES = 3
	}

	/// <summary>
	/// The kind of file TransferFile announces.
	/// </summary>
	public enum WvlTransferFileType
	{
		Firmware = 0
	}

	/// <summary>
	/// The command byte of a configuration message. The values are fixed here in one order;
	/// the unit answers by them.
	/// </summary>
	public enum WvlConfigCommand : byte
	{
		ClientConfigStart = 1,
		ClientConfigEnd = 2,
		ClientConfigApplySettings = 3,
		TransferFile = 4,
		GetApplicationVersion = 5,
		GetFirmwareVersion = 6,
		GetSerialNumber = 7,
		GetMacAddress = 8,
		GetStationName = 9,
		SetStationName = 10,
		GetIPAddress = 11,
		SetIPAddress = 12,
		GetSubnetMask = 13,
		SetSubnetMask = 14,
		GetDefaultGateway = 15,
		SetDefaultGateway = 16,
		GetDhcpMode = 17,
		SetDhcpMode = 18,
		GetSsid = 19,
		SetSsid = 20,
		GetOperatingMode = 21,
		SetOperatingMode = 22,
		GetNetworkAuthentication = 23,
		SetNetworkAuthentication = 24,
		GetDataEncryption = 25,
		SetDataEncryption = 26,
		GetNetworkKey = 27,
		SetNetworkKey = 28
	}
}
