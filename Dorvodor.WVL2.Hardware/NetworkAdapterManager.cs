using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Management;

namespace Dorvodor.WVL2.Hardware
{
	/// <summary>
	/// This class is used to manage network adapters in the system. It maintains a list of available
	/// network adapters and raises events when the list changes (i.e. network devices are added or removed).
	/// </summary>
	public class NetworkAdapterManager : IDisposable
	{
		#region Inner Classes
		/// <summary>
		/// Values are cast straight from WMI numeric properties, so the numbers must stay as they
		/// are. NULL_ENUM_VALUE marks a property that was null.
		/// </summary>
		private enum AdapterTypeId : ushort
		{
			Ethernet_802_3 = 0,
			Token_Ring_802_5 = 1,
			Fiber_Distributed_Data_Interface_FDDI_ = 2,
			Wide_Area_Network_WAN_ = 3,
			LocalTalk = 4,
			Ethernet_using_DIX_header_format = 5,
			ARCNET = 6,
			ARCNET_878_2_ = 7,
			ATM = 8,
			Wireless = 9,
			Infrared_Wireless = 10,
			Bpc = 11,
			CoWan = 12,
			Ieee1394 = 13,
			NULL_ENUM_VALUE = 14
		}

		/// <summary>
		/// Same numbering rule as AdapterTypeId; NULL_ENUM_VALUE marks a missing status and lies
		/// past the values WMI names (0 to 12), so that no real status is taken for it.
		/// </summary>
		private enum NetConnectionStatus : ushort
		{
			Disconnected = 0,
			Connecting = 1,
			Connected = 2,
			Disconnecting = 3,
			Hardware_Not_Present = 4,
			Hardware_Disabled = 5,
			Hardware_Malfunction = 6,
			Media_Disconnected = 7,
			Authenticating = 8,
			Authentication_Succeeded = 9,
			Authentication_Failed = 10,
			Invalid_Address = 11,
			Credentials_Required = 12,
			NULL_ENUM_VALUE = ushort.MaxValue
		}
		#endregion
		
		#region Member Variables
		private Control owner;
		private ManagementEventWatcher watcher;
		private List<NetworkAdapter> networkAdapters;
		private Thread getAdaptersThread;
		#endregion
		
		#region Public Events
		/// <summary>
		/// This event is raised when the inital scan for network adapters has completed.
		/// </summary>
		public event EventHandler InitialScanComplete;
		
		/// <summary>
		/// This event is raised when a network adapter has been added to the system.
		/// </summary>
		public event NetworkAdapterEventHandler NetworkAdapterAdded;
		
		/// <summary>
		/// This event is raised when a network adapter has been removed from the system.
		/// </summary>
		public event NetworkAdapterEventHandler NetworkAdapterRemoved;
		
		/// <summary>
		/// This everyt is raised when the configuration of a network adapter changes.
		/// </summary>
		public event NetworkAdapterEventHandler NetworkAdapterChanged;
		#endregion
		
		#region Constructor
		/// <summary>
		/// Constructs a NetworkAdapterManager class.
		/// </summary>
		/// <param name="owner">A Control object that is required for marshalling events back to the main UI
		/// thread.</param>
		public NetworkAdapterManager(Control owner)
		{
			if (owner == null)
			{
				throw new ArgumentNullException("owner");
			}
			
			this.owner = owner;
			networkAdapters = new List<NetworkAdapter>();
			watcher = new ManagementEventWatcher();
			watcher.Options.BlockSize = 1;
			// Only modification events are watched, checked every 10 seconds, so an adapter's
			// arrival or removal shows up as a change to an existing instance. BlockSize 1 hands
			// each event to the handler as it arrives instead of batching them.
			watcher.Query.QueryString = "SELECT TargetInstance FROM __InstanceModificationEvent WITHIN 10 " +
				"WHERE TargetInstance ISA \"Win32_NetworkAdapter\" OR TargetInstance ISA \"Win32_NetworkAdapterConfiguration\"";
			watcher.Scope.Path.Path = "root\\cimv2";
			watcher.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
		}
		#endregion
		
		#region Private Methods
		private void AddNetworkAdapter(NetworkAdapter value)
		{
			// A duplicate adapter is ignored and raises no event.
			if (networkAdapters.Contains(value) == false)
			{
				networkAdapters.Add(value);
				// Invoke runs the handler on the owner's UI thread and blocks this thread until it
				// returns. The list itself is changed here, on the calling thread.
				owner.Invoke(new MethodInvoker(delegate()
				{
					OnNetworkAdapterAdded(new NetworkAdapterEventArgs(value));
				}));
			}
		}
		
		private void RemoveNetworkAdapter(NetworkAdapter value)
		{
			if (networkAdapters.Contains(value) == true)
			{
				networkAdapters.Remove(value);
				owner.Invoke(new MethodInvoker(delegate()
				{
					OnNetworkAdapterRemoved(new NetworkAdapterEventArgs(value));
				}));
			}
		}
		
		private void UpdateNetworkAdapter(NetworkAdapter value)
		{
			// Changes to adapters that were never added raise no event.
			if (networkAdapters.Contains(value) == true)
			{
				owner.Invoke(new MethodInvoker(delegate()
				{
					OnNetworkAdapterChanged(new NetworkAdapterEventArgs(value));
				}));
			}
		}
		
		private static string EscapeWqlString(string value)
		{
			if (value == null)
			{
				return null;
			}
			// Backslashes are doubled first so the escapes added for quotes are not doubled again.
			// For example a\b'c becomes a\\b\'c. Null stays null.
			return value.Replace("\\", "\\\\").Replace("'", "\\'");
		}
		#endregion
		
		#region Public Methods
		/// <summary>
		/// Starts scanning the system for network adapters.
		/// </summary>
		public void Start()
		{
			// A second call does nothing while a scan thread is held.
			if (getAdaptersThread == null)
			{
				getAdaptersThread = new Thread(GetNetworkAdapters);
				getAdaptersThread.IsBackground = true;
				getAdaptersThread.Name = "Get Network Adapters Thread";
				getAdaptersThread.Start();
			}
		}
		
		/// <summary>
		/// Stops scanning the system for network adapters.
		/// </summary>
		public void Stop()
		{
			if (getAdaptersThread != null)
			{
				if (getAdaptersThread.IsAlive == true)
				{
					getAdaptersThread.Abort();
					getAdaptersThread.Join();
				}
				// The reference is cleared also after a scan that finished on its own, so a later
				// Start scans again and restarts the watcher.
				getAdaptersThread = null;
			}
			
			watcher.Stop();
		}
		
		/// <summary>
		/// This method raised the InitialScanComplete event.
		/// </summary>
		/// <param name="e">An EventArgs object.</param>
		protected virtual void OnInitialScanComplete(EventArgs e)
		{
			if (InitialScanComplete != null)
			{
				InitialScanComplete(this, e);
			}
		}
		
		/// <summary>
		/// This method raised the NetworkAdapterAdded event.
		/// </summary>
		/// <param name="e">A NetworkAdapterEventArgs object.</param>
		protected virtual void OnNetworkAdapterAdded(NetworkAdapterEventArgs e)
		{
			if (NetworkAdapterAdded != null)
			{
				NetworkAdapterAdded(this, e);
			}
		}
		
		/// <summary>
		/// This method raised the NetworkAdapterRemoved event.
		/// </summary>
		/// <param name="e">A NetworkAdapterEventArgs object.</param>
		protected virtual void OnNetworkAdapterRemoved(NetworkAdapterEventArgs e)
		{
			if (NetworkAdapterRemoved != null)
			{
				NetworkAdapterRemoved(this, e);
			}
		}
		
		/// <summary>
		/// This method raised the NetworkAdapterChanged event.
		/// </summary>
		/// <param name="e">A NetworkAdapterEventArgs object.</param>
		protected virtual void OnNetworkAdapterChanged(NetworkAdapterEventArgs e)
		{
			if (NetworkAdapterChanged != null)
			{
				NetworkAdapterChanged(this, e);
			}
		}
		#endregion
		
		#region Event Handling
		private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
		{
			NetworkAdapter netAdapter = new NetworkAdapter();
			NetworkAdapterManager.AdapterTypeId type = AdapterTypeId.NULL_ENUM_VALUE;
			NetworkAdapterManager.NetConnectionStatus status = NetConnectionStatus.NULL_ENUM_VALUE;
			ManagementBaseObject obj = (ManagementBaseObject)e.NewEvent["TargetInstance"];
			
			// Configuration instances carry no type or status, so the adapter with the same Index
			// is fetched to read them.
			if (obj.ClassPath.ClassName == "Win32_NetworkAdapterConfiguration")
			{
				if (obj["Index"] != null)
				{
					uint index = (uint)obj["Index"];
					ManagementScope scope = new ManagementScope("ROOT\\CIMV2");
					ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Index=" + index.ToString());
					ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
					ManagementObjectCollection results = searcher.Get();
					foreach (ManagementObject obj2 in results)
					{
						// Get only the first object in the collection.
						obj = obj2;
						break;
					}
					searcher.Dispose();
				}
				else
				{
					// A configuration change without an Index cannot be matched to an adapter and
					// is ignored.
					return;
				}
			}
			
			if (obj["Index"] != null)
			{
				// The boxed WMI value is a uint and must be unboxed as uint before converting to
				// int.
				netAdapter.AdapterIndex = (int)(uint)obj["Index"];
			}
			if (obj["AdapterTypeId"] != null)
			{
				type = (AdapterTypeId)obj["AdapterTypeId"];
			}
			if (obj["NetConnectionStatus"] != null)
			{
				status = (NetConnectionStatus)obj["NetConnectionStatus"];
			}
			
			// The new object carries only AdapterIndex, so this finds a stored adapter only if
			// NetworkAdapter equality compares on that value.
			if (networkAdapters.Contains(netAdapter) == true)
			{
				int index = networkAdapters.IndexOf(netAdapter);
				// Swaps in the stored instance so the updates below change the listed object and
				// keep its WirelessNetworkAdapter type.
				netAdapter = networkAdapters[index];
				// An adapter that no longer reports either a type or a connection status is
				// treated as removed.
				if (type == AdapterTypeId.NULL_ENUM_VALUE &&
					status == NetConnectionStatus.NULL_ENUM_VALUE)
				{
					RemoveNetworkAdapter(netAdapter);
					return;
				}
				GetNetworkAdapterConfiguration(netAdapter);
				WirelessNetworkAdapter wna = netAdapter as WirelessNetworkAdapter;
				if (wna != null)
				{
					wna.SSID = GetNetworkAdapterSSID(netAdapter);
					wna.Mode = GetNetworkAdapterOperatingMode(netAdapter);
					UpdateNetworkAdapter(wna);
				}
				else
				{
					UpdateNetworkAdapter(netAdapter);
				}
			}
			else if (type == AdapterTypeId.Ethernet_802_3 &&
				status != NetConnectionStatus.NULL_ENUM_VALUE)
			{
				netAdapter.Description = obj["Description"].ToString();
				GetNetworkAdapterConfiguration(netAdapter);
				string ssid = GetNetworkAdapterSSID(netAdapter);
				string mode = GetNetworkAdapterOperatingMode(netAdapter);
				if (ssid != null && mode != null)
				{
					WirelessNetworkAdapter wna = new WirelessNetworkAdapter(netAdapter.AdapterIndex,
						netAdapter.Description, netAdapter.IPAddress, netAdapter.SubnetMask,
						netAdapter.DefaultGateway, ssid, mode);
					AddNetworkAdapter(wna);
				}
				else
				{
					AddNetworkAdapter(netAdapter);
				}
			}
		}
		#endregion
		
		#region WMI Helpers
		private void GetNetworkAdapters()
		{
			bool aborted = false;
			
			try
			{
				EnumerationOptions options = new EnumerationOptions();
				options.EnumerateDeep = true;
				ManagementScope scope = new ManagementScope(ManagementPath.DefaultPath);
				ManagementPath path = new ManagementPath();
				path.ClassName = "WIN32_NetworkAdapter";
				path.NamespacePath = "root\\CimV2";
				ManagementClass networkAdapters = new ManagementClass(scope, path, null);
				ManagementObjectCollection objects = networkAdapters.GetInstances(options);
				
				foreach (ManagementObject obj in objects)
				{
					AdapterTypeId adapterType = NetworkAdapterManager.AdapterTypeId.NULL_ENUM_VALUE;
					NetConnectionStatus connectionStatus = NetConnectionStatus.NULL_ENUM_VALUE;
					if (obj["AdapterTypeId"] != null)
					{
						adapterType = (NetworkAdapterManager.AdapterTypeId)obj["AdapterTypeId"];
					}
					if (obj["NetConnectionStatus"] != null)
					{
						connectionStatus = (NetworkAdapterManager.NetConnectionStatus)obj["NetConnectionStatus"];
					}
					// The NetConnectionStatus property is used to filter out network adapters that are
					// added to a virtual machine. Although these adapters are not connected to any network
					// device they will be listed in this collection. To exclude these adapters check that
					// the NetConnectionStatus property is set.
					if (adapterType == AdapterTypeId.Ethernet_802_3 &&
						connectionStatus != NetConnectionStatus.NULL_ENUM_VALUE)
					{
						NetworkAdapter adapter = new NetworkAdapter();
						adapter.AdapterIndex = (int)(uint)obj["Index"];
						adapter.Description = obj["Description"].ToString();
						GetNetworkAdapterConfiguration(adapter);
						string ssid = GetNetworkAdapterSSID(adapter);
						string mode = GetNetworkAdapterOperatingMode(adapter);
						if (ssid != null && mode != null)
						{
							WirelessNetworkAdapter wna = new WirelessNetworkAdapter(adapter.AdapterIndex,
								adapter.Description, adapter.IPAddress, adapter.SubnetMask,
								adapter.DefaultGateway, ssid, mode);
							AddNetworkAdapter(wna);
						}
						else
						{
							AddNetworkAdapter(adapter);
						}
					}
				}
			
				// The watcher starts only after the initial list is built, so events are never
				// handled against a half-filled list. It is not started if the scan throws.
				watcher.Start();
			}
			catch (ThreadAbortException)
			{
				aborted = true;
			}
			catch (ManagementException ex)
			{
				// The message box is shown on the scan thread, not the UI thread.
				MessageBox.Show(ex.Message, Strings.WmiErrorCaption, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			finally
			{
				// The scan-complete event is raised after a WMI error as well, but not when Stop
				// aborted the thread.
				if (aborted == false)
				{
					owner.Invoke(new MethodInvoker(delegate()
					{
						OnInitialScanComplete(EventArgs.Empty);
					}));
				}
			}
		}
		
		private void GetNetworkAdapterConfiguration(NetworkAdapter networkAdapter)
		{
			ManagementScope scope = new ManagementScope("ROOT\\CIMV2");
			ObjectQuery query = new ObjectQuery("SELECT * FROM WIN32_NetworkAdapterConfiguration WHERE Index=" +
				networkAdapter.AdapterIndex.ToString());
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
			ManagementObjectCollection results = searcher.Get();
			
			// Only the first address, mask and gateway are kept, or an empty string when none
			// exist. If no configuration row matches, the previous values stay.
			foreach (ManagementObject obj in results)
			{
				string[] ipAddress = (string[])obj["IPAddress"];
				string[] subnetMask = (string[])obj["IPSubnet"];
				string[] defaultGateway = (string[])obj["DefaultIPGateway"];
				if (ipAddress != null && ipAddress.Length > 0)
				{
					networkAdapter.IPAddress = ipAddress[0];
				}
				else
				{
					networkAdapter.IPAddress = string.Empty;
				}
				if (subnetMask != null && subnetMask.Length > 0)
				{
					networkAdapter.SubnetMask = subnetMask[0];
				}
				else
				{
					networkAdapter.SubnetMask = string.Empty;
				}
				if (defaultGateway != null && defaultGateway.Length > 0)
				{
					networkAdapter.DefaultGateway = defaultGateway[0];
				}
				else
				{
					networkAdapter.DefaultGateway = string.Empty;
				}
			}
			
			searcher.Dispose();
		}
		
		private string GetNetworkAdapterSSID(NetworkAdapter networkAdapter)
		{
			string ssid = null;
			ManagementObjectSearcher searcher = null;
			try
			{
				// Wireless data lives in the ROOT\WMI namespace, where the instance name is
				// matched against the adapter description.
				ManagementScope scope = new ManagementScope("ROOT\\WMI");
				ObjectQuery query = new ObjectQuery("SELECT * FROM MSNdis_80211_ServiceSetIdentifier WHERE InstanceName='" +
					EscapeWqlString(networkAdapter.Description) + "'");
				searcher = new ManagementObjectSearcher(scope, query);
				ManagementObjectCollection results = searcher.Get();
				foreach (ManagementObject mo in results)
				{
					byte[] rawSsid = (byte[])mo["Ndis80211SsId"];
					// Here the rawSsid byte array contains four initial bytes. These characters are:
					// rawSsid[0] = the string length of the SSID, stored in unsigned 32 bit intel format.
					// rawSsid[1] = 0x00
					// rawSsid[2] = 0x00
					// rawSsid[3] = 0x00
					// rawSsid[4] to rawSsid[n] = string data.
					// The first four bytes are skipped and the remaining bytes are converted to an
					// ASCII string.
					// Trailing zero padding after the SSID length is removed.
					ssid = Encoding.ASCII.GetString(rawSsid, 4, rawSsid.Length - 4).Trim(new char[] { (char)0 });
					// An SSID starting with a control character is reported as empty. An empty
					// string still counts as wireless, unlike null.
					if (string.IsNullOrEmpty(ssid) == false && Char.IsControl(ssid, 0) == true)
					{
						ssid = string.Empty;
					}
					break;
				}
				searcher.Dispose();
			}
			catch (ManagementException)
			{
				// This exception is thrown because the network adapter does not support SSID data.
			}
			finally
			{
				if (searcher != null)
				{
					searcher.Dispose();
				}
			}
			
			// Null means no SSID row was found or the query failed. Callers then treat the adapter
			// as wired.
			return ssid;
		}
		
		private string GetNetworkAdapterOperatingMode(NetworkAdapter networkAdapter)
		{
			string mode = null;
			ManagementObjectSearcher searcher = null;
			try
			{
				ManagementScope scope = new ManagementScope("ROOT\\WMI");
				ObjectQuery query = new ObjectQuery("SELECT * FROM MSNdis_80211_InfrastructureMode WHERE InstanceName='" +
					EscapeWqlString(networkAdapter.Description) + "'");
				searcher = new ManagementObjectSearcher(scope, query);
				ManagementObjectCollection results = searcher.Get();
				foreach (ManagementObject obj in results)
				{
					ManagementBaseObject infraMode = (ManagementBaseObject)obj["Ndis80211InfrastructureMode"];
					string opMode = infraMode["Ndis80211NetworkInfrastructure"].ToString();
					// Only the value 1 means Infrastructure; every other value is reported as
					// Ad-Hoc.
					mode = (opMode == "1") ? "Infrastructure" : "Ad-Hoc";
					break;
				}
			}
			catch (ManagementException)
			{
				// This exception is thrown because the network adapter does not support operating mode
				// types.
			}
			finally
			{
				if (searcher != null)
				{
					searcher.Dispose();
				}
			}
			
			// Null when no mode row exists or the query failed.
			return mode;
		}
		#endregion
		
		#region IDisposable Members
		/// <summary>
		/// Disposes of internal managed objects.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// Diposes of internal managed objects.
		/// </summary>
		/// <param name="disposing">True if this method is called by the Dispose() method.</param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Stopping ends the scan thread and the watcher, so no further events reach the
				// owner.
				Stop();
			}
		}
		#endregion
	}
}
