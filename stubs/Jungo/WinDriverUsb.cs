// STAND-IN for Jungo WinDriver's .NET USB API (namespace Jungo), a licensed kernel driver with a
// .NET binding that cannot be had here. Written from its callers in this tree only
// (WvlListenerUsb.cs, WvlCommUsb.cs, UsbDevice.cs); values and behaviour are this stand-in's own.
//
// The licence check stays in force: WDU_Init refuses every licence string, so no program gets a
// driver handle or an attach callback from it. Tests reach the USB code behind that check only
// through the one test-only call, wdu_lib_decl.PlugSimulatedDeviceForTests.

using System;
using System.Collections.Generic;
using System.Threading;

namespace Jungo
{
    /// <summary>
    /// Status codes of the WinDriver calls (values are this stand-in's own).
    /// </summary>
    public enum WD_ERROR_CODES : uint
    {
        WD_STATUS_SUCCESS = 0,
        WD_TIME_OUT_EXPIRED = 1,
        WD_NO_LICENSE = 2
    }

    public enum WDU_PIPE_TYPE : uint
    {
        Control = 0,
        Bulk = 1
    }

    /// <summary>
    /// The direction of a pipe, seen from the host.
    /// </summary>
    public enum WDU_PIPE_DIRECTION : uint
    {
        InOut = 0,
        In = 1,
        Out = 2
    }

    public struct WDU_PIPE_INFO
    {
        /// <summary>Pipe number used in transfer calls.</summary>
        public uint dwNumber;
        public WDU_PIPE_DIRECTION direction;
        public WDU_PIPE_TYPE type;
    }

    /// <summary>
    /// What the driver tells about an attached device.
    /// </summary>
    public struct WDU_DEVICE
    {
        public WDU_PIPE_INFO[] Pipes;
    }

    /// <summary>
    /// Which devices raise attach events.
    /// </summary>
    public struct WDU_MATCH_TABLE
    {
        public ushort wVendorId;
        public ushort wProductId;
    }

    public delegate bool D_WDU_ATTACH_CALLBACK(IntPtr hDevice, ref WDU_DEVICE pDeviceInfo, IntPtr pUserData);

    public delegate void D_WDU_DETACH_CALLBACK(IntPtr hDevice, IntPtr pUserData);

    /// <summary>
    /// The callbacks handed to WDU_Init.
    /// </summary>
    public struct WDU_EVENT_TABLE
    {
        public D_WDU_ATTACH_CALLBACK pfDeviceAttach;
        public D_WDU_DETACH_CALLBACK pfDeviceDetach;

        public WDU_EVENT_TABLE(D_WDU_ATTACH_CALLBACK attach, D_WDU_DETACH_CALLBACK detach)
        {
            pfDeviceAttach = attach;
            pfDeviceDetach = detach;
        }
    }

    /// <summary>
    /// The WinDriver USB calls.
    /// </summary>
    public static class wdu_lib_decl
    {
        private static readonly Dictionary<IntPtr, SimulatedDevice> devices = new Dictionary<IntPtr, SimulatedDevice>();

        /// <summary>
        /// A plugged-in simulated unit: its handler and the answers waiting on its in pipe.
        /// </summary>
        private sealed class SimulatedDevice
        {
            public Func<byte[], byte[][]> Unit;
            public readonly Queue<byte[]> Answers = new Queue<byte[]>();
        }

        /// <summary>
        /// Sets the name of the kernel driver to use and returns it.
        /// </summary>
        public static string DriverName(string sDriverName)
        {
            return sDriverName;
        }

        /// <summary>
        /// Opens the driver. The licence is always refused here: WD_NO_LICENSE, hDriver stays
        /// IntPtr.Zero and no callback is ever called.
        /// </summary>
        public static uint WDU_Init(ref IntPtr hDriver, WDU_MATCH_TABLE[] matchTables, uint dwNumMatchTables,
            ref WDU_EVENT_TABLE eventTable, string sLicense, uint dwOptions)
        {
            hDriver = IntPtr.Zero;
            return (uint)WD_ERROR_CODES.WD_NO_LICENSE;
        }

        /// <summary>
        /// Closes a driver handle; none is ever opened here.
        /// </summary>
        public static void WDU_Uninit(IntPtr hDriver)
        {
        }

        /// <summary>
        /// Bulk transfer. fRead 0 hands dwBufferSize bytes of pBuffer to the unit as one packet;
        /// fRead 1 reads its next answer into pBuffer, waiting up to dwTimeout ms.
        /// </summary>
        public static uint WDU_TransferBulk(IntPtr hDevice, uint dwPipeNum, uint fRead, uint dwOptions,
            byte[] pBuffer, uint dwBufferSize, ref uint pdwBytesTransferred, uint dwTimeout)
        {
            SimulatedDevice device;
            lock (devices)
            {
                device = devices[hDevice];
            }
            Queue<byte[]> answers = device.Answers;
            lock (answers)
            {
                if (fRead == 0)
                {
                    byte[] packet = new byte[dwBufferSize];
                    Array.Copy(pBuffer, packet, dwBufferSize);
                    foreach (byte[] answer in device.Unit(packet))
                    {
                        answers.Enqueue(answer);
                    }
                    Monitor.PulseAll(answers);
                    pdwBytesTransferred = dwBufferSize;
                    return (uint)WD_ERROR_CODES.WD_STATUS_SUCCESS;
                }

                if (answers.Count == 0)
                {
                    Monitor.Wait(answers, (int)dwTimeout);
                }
                if (answers.Count == 0)
                {
                    pdwBytesTransferred = 0;
                    return (uint)WD_ERROR_CODES.WD_TIME_OUT_EXPIRED;
                }
                byte[] next = answers.Dequeue();
                pdwBytesTransferred = Math.Min(dwBufferSize, (uint)next.Length);
                Array.Copy(next, pBuffer, pdwBytesTransferred);
                return (uint)WD_ERROR_CODES.WD_STATUS_SUCCESS;
            }
        }

        /// <summary>
        /// FOR TESTS ONLY: not part of WinDriver. Plugs in a simulated unit without a driver (no
        /// licence is needed or granted) and returns its device handle and information, as an
        /// attach callback would get them. Each packet written to the device goes to
        /// <paramref name="unit"/>; each read returns the next of the answers it gave.
        /// </summary>
        public static IntPtr PlugSimulatedDeviceForTests(Func<byte[], byte[][]> unit, out WDU_DEVICE deviceInfo)
        {
            deviceInfo.Pipes = new WDU_PIPE_INFO[]
            {
                new WDU_PIPE_INFO { dwNumber = 0x00, direction = WDU_PIPE_DIRECTION.InOut, type = WDU_PIPE_TYPE.Control },
                new WDU_PIPE_INFO { dwNumber = 0x81, direction = WDU_PIPE_DIRECTION.In, type = WDU_PIPE_TYPE.Bulk },
                new WDU_PIPE_INFO { dwNumber = 0x02, direction = WDU_PIPE_DIRECTION.Out, type = WDU_PIPE_TYPE.Bulk }
            };
            lock (devices)
            {
                IntPtr handle = new IntPtr(0x5000 + devices.Count);
                devices.Add(handle, new SimulatedDevice { Unit = unit });
                return handle;
            }
        }
    }
}
