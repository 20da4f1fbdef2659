using System;
using System.Collections.Generic;
using System.Management;
using Jungo;

namespace Dorvodor.WVL2.Hardware
{
    /// <summary>
    /// Class that encapsulates the interaction of this program and the WinDriver kernel
    /// driver to monitor the USB bus for WVL insertion and removal. 
    /// </summary>
    /// <remarks>
    /// Uses WinDriver and V5.11 of their protocol.
    /// </remarks>
    public class WvlListenerUsb : IDisposable
    {
        /// <summary>
        /// USB Vendor ID.
        /// </summary>
        private const int VendorId = 0xF3F;
        /// <summary>
        /// USB Product ID.
        /// </summary>
        private const int ProductId = 0xF007;
        /// <summary>
        /// WinDriver device name as listed in WinDriver's .inf file.
        /// </summary>
        private const String WinDriverName = "WDNX1130";
        /// <summary>
        /// WinDriver license string. Required when using WinDriver in any application.
        /// </summary>
        private const String License = "YOUR_WINDRIVER_LICENSE";
        /// <summary>
        /// Handle to the WinDriver device driver.
        /// </summary>
        private IntPtr hDriver = IntPtr.Zero;
        /// <summary>
        /// WinDriver internal event structure.
        /// </summary>
        private WDU_EVENT_TABLE eventTable;
        /// <summary>
        /// WinDriver internal match identification structure that tells it what to look for to raise an Attach event.
        /// </summary>
        private WDU_MATCH_TABLE[] matchTable;
        /// <summary>
        /// List of WVLs currently attached.
        /// </summary>
        internal List<UsbDevice> deviceList;

        /// <summary>
        /// Event raised when a WVL has been connected.
        /// </summary>
        public event DeviceAttachedEventHandler DeviceAttached;
        /// <summary>
        /// Event raised when a WVL has been disconnected.
        /// </summary>
        public event DeviceAttachedEventHandler DeviceDetached;

        /// <summary>
        /// Class constructor.
        /// </summary>
        public WvlListenerUsb()
        {
            deviceList = new List<UsbDevice>();

            // WVL USB identification. linked to in the inf file.
            matchTable = new WDU_MATCH_TABLE[1];

            // Only devices matching both this vendor id and this product id raise attach events.
            matchTable[0].wVendorId = VendorId;
            matchTable[0].wProductId = ProductId;

            // The callback delegates are kept in a field, so they stay alive as long as this
            // listener while native code holds them.
            eventTable = new WDU_EVENT_TABLE(new D_WDU_ATTACH_CALLBACK(DeviceAttach), new D_WDU_DETACH_CALLBACK(DeviceDetach));
        }

        /// <summary>
        /// Gets a current list of WVLs that have passed USB device detection. Use in conjunction with
        /// the DeviceAttached delegate to find out when there is a change in the WVL list.
        /// </summary>
        public UsbDevice[] GetDetectedWvls()
        {
            // The driver's callbacks change the list under the same lock.
            lock(deviceList) {
                return deviceList.ToArray();
            }
        }

        /// <summary>
        /// Device attach method. Called by WinDriver via a callback.
        /// </summary>
        /// <param name="hDevice">USB device handle.</param>
        /// <param name="pDeviceInfo">Pointer to a structure containing device information.</param>
        private bool DeviceAttach(IntPtr hDevice, ref WDU_DEVICE pDeviceInfo, IntPtr pUserData)
        {
            UsbDevice device = new UsbDevice(hDevice, pDeviceInfo);
            
            // Attach and detach both lock the list, so their changes to it do not interleave.
            lock(deviceList) {
                deviceList.Add(device);
            }
            // The event is raised outside the lock, so handlers run without holding it.
            OnDeviceAttached(new DeviceAttachedEventArgs(device));

            return true;
        }

        /// <summary>
        /// Device detach method. Called by WinDriver via a callback.
        /// </summary>
        /// <param name="hDevice">USB device handle.</param>
        private void DeviceDetach(IntPtr hDevice, IntPtr pUserData)
        {
            UsbDevice device = null;
            // A handle that is not in the list is ignored, and no detach event is raised for it.
            lock(deviceList) {
                // Find the driver device.
                foreach (UsbDevice d in deviceList)
                {
                    if (d.Handle == hDevice)
                    {
                        device = d;
                        break;
                    }
                }
                if (device != null) {
                    deviceList.Remove(device);
                }
            }
            
            if (device != null)
            {
                OnDeviceDetached(new DeviceAttachedEventArgs(device));
                // The device is disposed right after handlers return, so they must not keep using
                // it afterwards.
                device.Dispose();
            }
        }

        /// <summary>
        /// Starts device detection using WinDriver.
        /// </summary>
        /// <remarks>
        /// This is how we detect USB devices. It needs to be associated with the WinDriver device driver,
        /// which is a paid-for third-party driver that allows user mode processes connectivity to a device.
        /// </remarks>
        public void Start()
        {
            // Calling Start again while the driver is open does nothing.
            if (hDriver == IntPtr.Zero)
            {
                // Open a handle to the WinDriver driver, so we can tell it what we want to 
                // find and how to let us know if it finds it.
                String driverName = wdu_lib_decl.DriverName(WinDriverName);
                // If the driver name cannot be resolved, Start returns without opening a driver,
                // and no attach events will arrive.
                if (string.IsNullOrEmpty(driverName))
                {
                    return;
                }

                WD_ERROR_CODES status = (WD_ERROR_CODES)wdu_lib_decl.WDU_Init(ref hDriver,
                    matchTable,
                    (uint)matchTable.Length,
                    ref eventTable,
                    License,
                    (uint)1);
            }
        }

        /// <summary>
        /// Stops device detection using WinDriver.
        /// </summary>
        public void Stop(bool simulateDetach)
        {
            if (hDriver != IntPtr.Zero)
            {
                // WinDriver doesn't send a Remove event when you uninit the driver, so we need to
                // simulate it for consumers of this class.
                wdu_lib_decl.WDU_Uninit(hDriver);
                hDriver = IntPtr.Zero;
            }
            if (simulateDetach)
            {
                // The loop runs over a copy of the list, because DeviceDetach removes entries from
                // deviceList.
                foreach (UsbDevice device in GetDetectedWvls())
                {
                    DeviceDetach(device.Handle, IntPtr.Zero);
                }
            }
            // The list is cleared either way. Without simulateDetach, remaining devices are
            // disposed and dropped without any detach event.
            foreach (UsbDevice device in GetDetectedWvls())
            {
                device.Dispose();
            }
            deviceList.Clear();
        }

        protected virtual void OnDeviceAttached(DeviceAttachedEventArgs e)
        {
            if (DeviceAttached != null) DeviceAttached(this, e);
        }

        protected virtual void OnDeviceDetached(DeviceAttachedEventArgs e)
        {
            if (DeviceDetached != null) DeviceDetached(this, e);
        }

        // IDisposable Methods
        /// <summary>
        /// Method called when the object is to be disposed of.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Properly dispose of this object. Standard in .NET.
        /// </summary>
        /// <param name="disposing">Whether disposing or finalizing.</param>
        protected virtual void Dispose(Boolean disposing)
        {
            // Stop(false) closes the driver and empties the list without raising detach events
            // during disposal.
            if (disposing)
            {
                // Dispose of any objects here.
                Stop(false);
            }

            // Do other non-.NET object cleanup here.
            if (hDriver != IntPtr.Zero)
            {
                // The driver handle is unmanaged, so the finalizer path closes it too. After Stop
                // on the disposing path it is already zero, and this is skipped.
                wdu_lib_decl.WDU_Uninit(hDriver);
                hDriver = IntPtr.Zero;
            }
        }

        /// <summary>
        /// C# destructor syntax for finalization code.
        /// </summary>
        ~WvlListenerUsb()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }
    }

    /// <summary>
    /// DeviceAttachedEventHandler arguments class.
    /// </summary>
    public class DeviceAttachedEventArgs : EventArgs
    {
        /// <summary>
        /// Device attached.
        /// </summary>
        private UsbDevice device;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="device">Device.</param>
        public DeviceAttachedEventArgs(UsbDevice device)
        {
            this.device = device;
        }

        /// <summary>
        /// Gets the WVL attached or detached.
        /// </summary>
        public UsbDevice Wvl
        {
            get
            {
                return device;
            }
        }
    }
}
