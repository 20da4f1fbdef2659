/*
 * Keeps one dictionary of devices, keyed by serial number, fed by three listeners: a UDP beacon
 * listener, a USB listener and a diagnostic-mode listener. New wireless and USB devices are
 * queried through a WvlClient configuration session before they are stored. Added, removed and
 * changed events are raised on the owner control's thread. The selected device and a display flag
 * are kept in an INI file under local application data through native profile-string calls.
 * Nothing is heard until Start runs, and the USB listener is stopped and restarted around the
 * diagnostic listener's use of the driver.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;

namespace Dorvodor.WVL2.Hardware
{
	public class WvlManager : IDisposable
	{
		/// <summary>
		/// Capacity of the buffer each INI read uses, so a read returns at most this many
		/// characters.
		/// </summary>
		private const int maxIniValueLength = 255;

		/// <summary>
		/// Set once by the static constructor and shared by every read and write of settings.
		/// </summary>
		public static string Wvl2ExplorerIni;

		/// <summary>
		/// Set by Start and Stop and checked when the driver comes back, so that the USB listener
		/// is not restarted after Stop.
		/// </summary>
		private bool running = false;
		/// <summary>
		/// Entry for the device in diagnostic mode while it is attached, null otherwise.
		/// </summary>
		private WvlInfo diagWvl = null;
		/// <summary>
		/// Entry for the single attached USB device, or null when none is tracked; while set, later
		/// attach events are ignored.
		/// </summary>
		private WvlInfo usbWvl = null;
		/// <summary>
		/// Never null after construction, but it may be a stand-alone entry read from the INI file
		/// that is not in the dictionary.
		/// </summary>
		private WvlInfo selectedWvl = null;
		/// <summary>
		/// Keyed by serial number; the dictionary itself is the lock for every access from listener
		/// threads and callers.
		/// </summary>
		private Dictionary<string, WvlInfo> wvls = null;
		private WvlListenerUdp wvlListenerUdp = null;
		private WvlListenerUsb wvlListenerUsb = null;
		private WvlListenerDiag wvlListenerDiag = null;
		private Control owner = null;
		/// <summary>
		/// Static, so configuration sessions are serialized across all instances and only one
		/// WvlClient talks to a device at a time.
		/// </summary>
		private static object syncObj = new object();

		public event WvlEventHandler WvlAdded;
		public event WvlEventHandler WvlRemoved;
		public event WvlEventHandler WvlChanged;
		public event SelectedWvlChangedEventHandler SelectedWvlChanged;

		/// <summary>
		/// Creates the settings folder on first use so the later profile writes have a directory to
		/// land in.
		/// </summary>
		static WvlManager()
		{
			string localAppData = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			string wvl2ExplorerDir = localAppData + @"\Dorvodor\WVL2";

			if (!Directory.Exists(wvl2ExplorerDir))
			{
				Directory.CreateDirectory(wvl2ExplorerDir);
			}

			WvlManager.Wvl2ExplorerIni = Path.Combine(wvl2ExplorerDir, "WVL2Explorer.ini");
		}

		/// <summary>
		/// Loads the stored selection and wires the listener events; no listener runs until Start.
		/// </summary>
		public WvlManager(Control owner)
		{
			if (owner == null)
			{
				throw new ArgumentNullException("owner");
			}

			this.owner = owner;
			this.selectedWvl = WvlManager.ReadSelectedWvl();

			this.wvls = new Dictionary<string, WvlInfo>();

			this.wvlListenerUdp = new WvlListenerUdp();
			this.wvlListenerUdp.WvlBeaconReceived += new WvlBeaconReceivedEventHandler(wvlListenerUdp_WvlBeaconReceived);
			this.wvlListenerUdp.WvlTimedOut += new WvlEventHandler(wvlListenerUdp_WvlTimedOut);

			this.wvlListenerUsb = new WvlListenerUsb();
			this.wvlListenerUsb.DeviceAttached += new DeviceAttachedEventHandler(wvlListenerUsb_DeviceAttached);
			this.wvlListenerUsb.DeviceDetached += new DeviceAttachedEventHandler(wvlListenerUsb_DeviceDetached);

			this.wvlListenerDiag = new WvlListenerDiag();
			this.wvlListenerDiag.DeviceAttached += new EventHandler(wvlListenerDiag_DeviceAttached);
			this.wvlListenerDiag.DeviceDetached += new EventHandler(wvlListenerDiag_DeviceDetached);
			this.wvlListenerDiag.ReleaseWinDriver += new EventHandler(wvlListenerDiag_ReleaseWinDriver);
			this.wvlListenerDiag.WinDriverReleased += new EventHandler(wvlListenerDiag_WinDriverReleased);
		}

		public WvlInfo SelectedWvl
		{
			get { return this.selectedWvl; }
			set
			{
				// The order matters: clear the old flag, persist, swap, set the new flag, and only
				// then raise the event carrying both entries.
				if (this.selectedWvl != value)
				{
					WvlInfo previousWvl = this.selectedWvl;

					previousWvl.IsDefault = false;
					WvlManager.WriteSelectedWvl(value);
					this.selectedWvl = value;
					this.selectedWvl.IsDefault = true;

					this.OnSelectedWvlChanged(new SelectedWvlChangedEventArgs(previousWvl, this.selectedWvl));
				}
			}
		}

		/// <summary>
		/// Returns a copy, so callers can iterate while listener threads keep changing the
		/// dictionary.
		/// </summary>
		public WvlInfo[] GetDetectedWvls()
		{
			List<WvlInfo> wvlInfos = new List<WvlInfo>();

			// The listener threads add and remove entries under the same lock.
			lock (this.wvls)
			{
				foreach (KeyValuePair<string, WvlInfo> kvp in this.wvls)
				{
					wvlInfos.Add(kvp.Value);
				}
			}

			return wvlInfos.ToArray();
		}

		/// <summary>
		/// The diagnostic listener starts first, so that OwnsWinDriver shows whether it holds the
		/// driver; in that case the USB listener starts later from WinDriverReleased.
		/// </summary>
		public void Start()
		{
			this.running = true;
			this.wvlListenerUdp.Start();
			this.wvlListenerDiag.Start();

			if (!this.wvlListenerDiag.OwnsWinDriver)
			{
				this.wvlListenerUsb.Start();
			}
		}

		public void Stop()
		{
			this.running = false;
			this.wvlListenerUdp.Stop();
			this.wvlListenerDiag.Stop();
			this.wvlListenerUsb.Stop(false);
		}

		/// <summary>
		/// Runs the UDP timeout handler as if the listener had reported it, so only an entry stored
		/// as wireless is removed.
		/// </summary>
		public void ForceWirelessWvlTimeout(WvlInfo wvlInfo)
		{
			if (wvlInfo == null)
			{
				throw new ArgumentNullException("wvlInfo");
			}

			this.wvlListenerUdp_WvlTimedOut(this, new WvlEventArgs(wvlInfo));
		}

		/// <summary>
		/// Step machine: each case sets stepComplete on success, and a failed step jumps to
		/// numSteps, which ends the loop with success still false. For example, if GetSerialNumber
		/// fails at step 2, the Name from step 1 stays on the entry but false is returned. After
		/// step 14, step becomes 15, no case matches, and the loop exits the same way. Only step 14
		/// sets success.
		/// </summary>
		private static bool GetWvlConfiguration(WvlInfo wvlInfo)
		{
			int step = 0;
			int numSteps = 99;
			bool stepComplete = false;
			bool success = false;

			lock (WvlManager.syncObj)
			{
				WvlClient wvlClient = new WvlClient(wvlInfo);

				wvlClient.Connect();

				if (wvlClient.Connected)
				{
					while (step < numSteps)
					{
						switch (step)
						{
							case 0:
								{
									WvlServerMode serverMode = WvlServerMode.None;

									if (wvlClient.StartConfigSession(ref serverMode))
									{
										// Don't care about outvars
										stepComplete = true;
									}
								}
								break;
							case 1:
								{
									string stationName = null;

									if (wvlClient.GetStationName(ref stationName))
									{
										wvlInfo.Name = stationName;
										stepComplete = true;
									}
								}
								break;
							case 2:
								{
									string serialNumber = null;

									if (wvlClient.GetSerialNumber(ref serialNumber))
									{
										wvlInfo.SerialNumber = serialNumber;
										stepComplete = true;
									}
								}
								break;
							case 3:
								{
									string macAddress = null;

									// This step always completes, even if the MAC address stays
									// null.
									wvlClient.GetMacAddress(ref macAddress);
									wvlInfo.MacAddress = macAddress;
									stepComplete = true;
								}
								break;
							case 4:
								{
									string firmwareVersion = null;

									if (wvlClient.GetFirmwareVersion(ref firmwareVersion))
									{
										wvlInfo.FirmwareVersion = firmwareVersion;
										stepComplete = true;
									}
								}
								break;
							case 5:
								{
									string ipAddress = null;

									if (wvlClient.GetIPAddress(ref ipAddress))
									{
										wvlInfo.IPAddress = ipAddress;
										stepComplete = true;
									}
								}
								break;
							case 6:
								{
									string subnetMask = null;

									if (wvlClient.GetSubnetMask(ref subnetMask))
									{
										wvlInfo.SubnetMask = subnetMask;
										stepComplete = true;
									}
								}
								break;
							case 7:
								{
									string defaultGateway = null;

									if (wvlClient.GetDefaultGateway(ref defaultGateway))
									{
										wvlInfo.DefaultGateway = defaultGateway;
										stepComplete = true;
									}
								}
								break;
							case 8:
								{
									bool dhcpEnabled = false;

									if (wvlClient.GetDhcpMode(ref dhcpEnabled))
									{
										wvlInfo.DhcpEnabled = dhcpEnabled;
										stepComplete = true;
									}
								}
								break;
							case 9:
								{
									string ssid = null;

									if (wvlClient.GetSsid(ref ssid))
									{
										wvlInfo.Ssid = ssid;
										stepComplete = true;
									}
								}
								break;
							case 10:
								{
									OperatingMode operatingMode = OperatingMode.AdHoc;

									if (wvlClient.GetOperatingMode(ref operatingMode))
									{
										wvlInfo.OperatingMode = operatingMode;
										stepComplete = true;
									}
								}
								break;
							case 11:
								{
									NetworkAuthentication networkAuthentication = NetworkAuthentication.Open;

									if (wvlClient.GetNetworkAuthentication(ref networkAuthentication))
									{
										wvlInfo.NetworkAuthentication = networkAuthentication;
										stepComplete = true;
									}
								}
								break;
							case 12:
								{
									DataEncryption dataEncryption = DataEncryption.EncryptionDisabled;

									if (wvlClient.GetDataEncryption(ref dataEncryption))
									{
										wvlInfo.DataEncryption = dataEncryption;
										stepComplete = true;
									}
								}
								break;
							case 13:
								{
									string networkKey = null;
									short networkKeyIndex = 0;

									if (wvlClient.GetNetworkKey(ref networkKey, ref networkKeyIndex))
									{
										wvlInfo.NetworkKey = networkKey;
										wvlInfo.NetworkKeyIndex = networkKeyIndex;
										stepComplete = true;
									}
								}
								break;
							case 14:
								{
									if (wvlClient.EndConfigSession())
									{
										stepComplete = true;
										success = true;
									}
								}
								break;
						}

						if (stepComplete)
						{
							step++;
							stepComplete = false;
						}
						else
						{
							step = numSteps;
						}
					}

					// Disconnect runs only when the connection succeeded, but the client is
					// disposed in every case.
					wvlClient.Disconnect();
				}

				wvlClient.Dispose();
			}

			return success;
		}

		/// <summary>
		/// Builds a stand-alone entry from the SELECTED section, reusing one buffer for each key. A
		/// missing key reads as an empty string, so with no INI file SerialNumber is empty, and
		/// AddWvl then makes the first device added the selection.
		/// </summary>
		private static WvlInfo ReadSelectedWvl()
		{
			WvlInfo selectedWvl = new WvlInfo();

			StringBuilder value = new StringBuilder(maxIniValueLength);

			NativeMethods.GetPrivateProfileString("SELECTED", "IP", null, value, (uint)value.Capacity, WvlManager.Wvl2ExplorerIni);
			selectedWvl.IPAddress = value.ToString();

			NativeMethods.GetPrivateProfileString("SELECTED", "CONNECTION", null, value, (uint)value.Capacity, WvlManager.Wvl2ExplorerIni);

			// An unrecognized or missing CONNECTION value leaves the entry's default connection
			// type.
			switch (value.ToString().ToUpper(CultureInfo.InvariantCulture))
			{
				case "WIRELESS":
					selectedWvl.ConnectionType = WvlConnectionType.Wireless;
					break;
				case "USB":
					selectedWvl.ConnectionType = WvlConnectionType.Usb;
					break;
			}

			NativeMethods.GetPrivateProfileString("SELECTED", "SN", null, value, (uint)value.Capacity, WvlManager.Wvl2ExplorerIni);
			selectedWvl.SerialNumber = value.ToString();

			return selectedWvl;
		}

		private static void WriteSelectedWvl(WvlInfo wvlInfo)
		{
			NativeMethods.WritePrivateProfileString("SELECTED", "IP", wvlInfo.IPAddress, WvlManager.Wvl2ExplorerIni);

			string connection = "WIRELESS";

			// Any type other than Usb is written as WIRELESS.
			switch (wvlInfo.ConnectionType)
			{
				case WvlConnectionType.Wireless:
					connection = "WIRELESS";
					break;
				case WvlConnectionType.Usb:
					connection = "USB";
					break;
			}

			NativeMethods.WritePrivateProfileString("SELECTED", "CONNECTION", connection, WvlManager.Wvl2ExplorerIni);
			NativeMethods.WritePrivateProfileString("SELECTED", "SN", wvlInfo.SerialNumber, WvlManager.Wvl2ExplorerIni);
		}

		public static bool ReadLoadLibrary()
		{
			StringBuilder value = new StringBuilder(maxIniValueLength);

			NativeMethods.GetPrivateProfileString("DISPLAY", "LOADLIBRARY", null, value, (uint)value.Capacity, WvlManager.Wvl2ExplorerIni);

			// True only for YES in any letter case; a missing key or NO gives false.
			return (string.Compare(value.ToString(), "YES", true, CultureInfo.InvariantCulture) == 0);
		}

		public static void WriteLoadLibrary(bool enabled)
		{
			string loadLibrary = (enabled) ? "YES" : "NO";

			NativeMethods.WritePrivateProfileString("DISPLAY", "LOADLIBRARY", loadLibrary, WvlManager.Wvl2ExplorerIni);
		}

		/// <summary>
		/// The key check runs under the lock; selection and event handling run after it, only when
		/// a new key was actually stored.
		/// </summary>
		private void AddWvl(WvlInfo wvlInfo)
		{
			bool modified = false;

			lock (this.wvls)
			{
				if (!this.wvls.ContainsKey(wvlInfo.SerialNumber))
				{
					this.wvls.Add(wvlInfo.SerialNumber, wvlInfo);
					modified = true;
				}
			}

			if (modified)
			{
				// A device matching the stored serial, or the first one added when none is stored,
				// becomes the selection and is saved. SelectedWvlChanged is not raised here.
				if ((wvlInfo.SerialNumber == this.selectedWvl.SerialNumber) || (this.selectedWvl.SerialNumber == string.Empty))
				{
					wvlInfo.IsDefault = true;
					WvlManager.WriteSelectedWvl(wvlInfo);
					this.selectedWvl = wvlInfo;
				}

				// Listener events arrive on other threads. BeginInvoke runs the handler on the UI
				// thread without waiting for it: a listener thread may hold the list's lock here,
				// and the UI thread may be waiting for that lock.
				if (this.owner.InvokeRequired)
				{
					this.owner.BeginInvoke((MethodInvoker)delegate()
						{
							this.OnWvlAdded(new WvlEventArgs(wvlInfo));
						});
				}
				else
				{
					this.OnWvlAdded(new WvlEventArgs(wvlInfo));
				}
			}
		}

		private void RemoveWvl(WvlInfo wvlInfo)
		{
			bool modified = false;

			lock (this.wvls)
			{
				if (this.wvls.ContainsKey(wvlInfo.SerialNumber))
				{
					modified = this.wvls.Remove(wvlInfo.SerialNumber);
				}
			}

			if (modified)
			{
				if (this.owner.InvokeRequired)
				{
					this.owner.BeginInvoke((MethodInvoker)delegate()
						{
							this.OnWvlRemoved(new WvlEventArgs(wvlInfo));
						});
				}
				else
				{
					this.OnWvlRemoved(new WvlEventArgs(wvlInfo));
				}
			}
		}

		/// <summary>
		/// Copies the connection type and USB device onto the stored entry. The changed event is
		/// raised with the passed entry, even when its serial is not stored.
		/// </summary>
		private void UpdateWvl(WvlInfo wvlInfo)
		{
			WvlInfo wvl;

			lock (this.wvls)
			{
				if (this.wvls.ContainsKey(wvlInfo.SerialNumber))
				{
					wvl = this.wvls[wvlInfo.SerialNumber];

					// The settings file is rewritten when the selected adapter switches between
					// wireless and USB. When wvlInfo is the selected entry itself, the caller has
					// already changed it, so the comparison cannot see the switch.
					if ((wvlInfo.SerialNumber == this.selectedWvl.SerialNumber) &&
						((wvlInfo.ConnectionType != this.selectedWvl.ConnectionType) || (wvlInfo == this.selectedWvl)))
					{
						WvlManager.WriteSelectedWvl(wvlInfo);
					}

					wvl.ConnectionType = wvlInfo.ConnectionType;
					wvl.UsbDevice = wvlInfo.UsbDevice;
				}
			}

			// Raised whether or not the serial was found in the dictionary.
			if (this.owner.InvokeRequired)
			{
				this.owner.BeginInvoke((MethodInvoker)delegate()
					{
						this.OnWvlChanged(new WvlEventArgs(wvlInfo));
					});
			}
			else
			{
				this.OnWvlChanged(new WvlEventArgs(wvlInfo));
			}
		}

		protected virtual void OnWvlAdded(WvlEventArgs e)
		{
			if (this.WvlAdded != null)
			{
				this.WvlAdded(this, e);
			}
		}

		protected virtual void OnWvlRemoved(WvlEventArgs e)
		{
			if (this.WvlRemoved != null)
			{
				this.WvlRemoved(this, e);
			}
		}

		protected virtual void OnWvlChanged(WvlEventArgs e)
		{
			if (this.WvlChanged != null)
			{
				this.WvlChanged(this, e);
			}
		}

		protected virtual void OnSelectedWvlChanged(SelectedWvlChangedEventArgs e)
		{
			if (this.SelectedWvlChanged != null)
			{
				this.SelectedWvlChanged(this, e);
			}
		}

		/// <summary>
		/// Runs on the UDP listener's thread and holds the dictionary lock through the
		/// configuration query, so GetDetectedWvls waits while a device is queried.
		/// </summary>
		private void wvlListenerUdp_WvlBeaconReceived(object sender, WvlBeaconReceivedEventArgs e)
		{
			WvlInfo wvlInfo;

			lock (this.wvls)
			{
				if (this.wvls.ContainsKey(e.SerialNumber))
				{
					wvlInfo = this.wvls[e.SerialNumber];

					wvlInfo.LastSeen = DateTime.Now;

					// A changed TattleTale triggers a full re-query; the IP address is updated
					// first because the client is built from this entry.
					if (wvlInfo.TattleTale != e.TattleTale)
					{
						wvlInfo.TattleTale = e.TattleTale;
						wvlInfo.IPAddress = e.IPAddress;

						if (WvlManager.GetWvlConfiguration(wvlInfo))
						{
							this.UpdateWvl(wvlInfo);
						}
					}
					else if ((wvlInfo.ConnectionType != WvlConnectionType.Wireless) ||
								(wvlInfo.ServerMode != e.ServerMode))
					{
						wvlInfo.ConnectionType = WvlConnectionType.Wireless;
						wvlInfo.ServerMode = e.ServerMode;
						this.UpdateWvl(wvlInfo);
					}
				}
				else
				{
					WvlInfo wvl = new WvlInfo();

					wvl.ConnectionType = WvlConnectionType.Wireless;
					wvl.IPAddress = e.IPAddress;
					wvl.LastSeen = DateTime.Now;
					wvl.Name = e.Name;
					wvl.SerialNumber = e.SerialNumber;
					wvl.ServerMode = e.ServerMode;
					wvl.TattleTale = e.TattleTale;

					// An unknown device is stored only after a successful query, so a failed query
					// is simply retried on its next beacon.
					if (WvlManager.GetWvlConfiguration(wvl))
					{
						this.AddWvl(wvl);
					}
				}
			}
		}

		private void wvlListenerUdp_WvlTimedOut(object sender, WvlEventArgs e)
		{
			WvlInfo wvlInfo;

			lock (this.wvls)
			{
				if (this.wvls.ContainsKey(e.WvlInfo.SerialNumber))
				{
					wvlInfo = this.wvls[e.WvlInfo.SerialNumber];

					// An entry now reached over USB survives wireless timeouts for the same
					// serial.
					if (wvlInfo.ConnectionType == WvlConnectionType.Wireless)
					{
						this.RemoveWvl(e.WvlInfo);
					}
				}
			}
		}

		private void wvlListenerUsb_DeviceAttached(object sender, DeviceAttachedEventArgs e)
		{
			UsbDevice[] usbDevices = this.wvlListenerUsb.GetDetectedWvls();

			// Acts only when exactly one USB device is present and none is tracked; the query runs
			// outside the dictionary lock.
			if ((usbDevices != null) &&
				(usbDevices.Length == 1) &&
				(this.usbWvl == null))
			{
				this.usbWvl = new WvlInfo();
				this.usbWvl.ConnectionType = WvlConnectionType.Usb;
				this.usbWvl.UsbDevice = usbDevices[0];

				if (WvlManager.GetWvlConfiguration(this.usbWvl))
				{
					lock (this.wvls)
					{
						// A device already stored from beacons is switched to USB through
						// UpdateWvl instead of being added twice.
						if (this.wvls.ContainsKey(this.usbWvl.SerialNumber))
						{
							// Update WVL
							this.UpdateWvl(this.usbWvl);
						}
						else
						{
							// Add WVL
							this.AddWvl(this.usbWvl);
						}
					}
				}
			}
		}

		private void wvlListenerUsb_DeviceDetached(object sender, DeviceAttachedEventArgs e)
		{
			UsbDevice[] usbDevices = this.wvlListenerUsb.GetDetectedWvls();

			// Removes the entry only once no USB device remains; removal is by serial, so the
			// stored entry goes even if it was first seen wirelessly.
			if ((usbDevices != null) &&
				(usbDevices.Length == 0) &&
				(this.usbWvl != null))
			{
				// Remove WVL
				this.RemoveWvl(this.usbWvl);
				this.usbWvl = null;
			}
		}

		private void wvlListenerDiag_DeviceAttached(object sender, EventArgs e)
		{
			// Reuses the existing diagnostic entry; AddWvl ignores it when its key is already
			// stored.
			if (this.diagWvl == null)
			{
				this.diagWvl = new WvlInfo();
				this.diagWvl.ConnectionType = WvlConnectionType.Usb;
				this.diagWvl.Name = Strings.UsbWvlDiagModeName;
			}

			this.AddWvl(this.diagWvl);
		}

		private void wvlListenerDiag_DeviceDetached(object sender, EventArgs e)
		{
			if (this.diagWvl != null)
			{
				// Remove WVL
				this.RemoveWvl(this.diagWvl);
				this.diagWvl = null;
			}
		}

		/// <summary>
		/// Stops the USB listener before signalling, so it has let go of the driver when the
		/// diagnostic listener takes it.
		/// </summary>
		private void wvlListenerDiag_ReleaseWinDriver(object sender, EventArgs e)
		{
			Trace.WriteLine("WvlManager.wvlListenerDiag_ReleaseWinDriver");

			this.wvlListenerUsb.Stop(true);
			this.wvlListenerDiag.SignalWinDriverReleased();
		}

		private void wvlListenerDiag_WinDriverReleased(object sender, EventArgs e)
		{
			// If Stop ran in the meantime, the USB listener stays stopped.
			if (this.running)
			{
				Trace.WriteLine("WvlManager.wvlListenerDiag_WinDriverReleased");

				this.wvlListenerUsb.Start();
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Listeners are disposed only on an explicit Dispose; the finalizer path releases nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Release managed resources
				this.wvlListenerUdp.Dispose();
				this.wvlListenerUsb.Dispose();
				this.wvlListenerDiag.Dispose();
			}
		}
		~WvlManager()
		{
			this.Dispose(false);
		}

		#endregion
	}
}
