/*
 * Carries the five fields of one received beacon to WvlBeaconReceivedEventHandler handlers; they
 * are set once in the constructor and exposed through getters only. WvlInfo's beacon constructor
 * takes the same five values in the same order.
 */
using System;

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// Carries the fields of one beacon.
	/// </summary>
	public class WvlBeaconReceivedEventArgs : EventArgs
	{
		private string ipAddress;
		private string serialNumber;
		private string name;
		private string tattleTale;
		private WvlServerMode serverMode;

		/// <summary>
		/// Arguments are stored as given, with no null or empty check.
		/// </summary>
		public WvlBeaconReceivedEventArgs(string ipAddress, string serialNumber, string name, string tattleTale, WvlServerMode serverMode)
		{
			this.ipAddress = ipAddress;
			this.serialNumber = serialNumber;
			this.name = name;
			this.tattleTale = tattleTale;
			this.serverMode = serverMode;
		}

		public string IPAddress
		{
			get { return this.ipAddress; }
		}

		public string SerialNumber
		{
			get { return this.serialNumber; }
		}

		public string Name
		{
			get { return this.name; }
		}

		public string TattleTale
		{
			get { return this.tattleTale; }
		}

		public WvlServerMode ServerMode
		{
			get { return this.serverMode; }
		}
	}
}
