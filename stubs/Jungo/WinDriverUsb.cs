// STAND-IN for Jungo WinDriver's .NET USB API (namespace Jungo), a licensed kernel driver with a
// .NET binding that cannot be had here. Written from its callers in this tree only
// (WvlListenerUsb.cs, WvlCommUsb.cs, UsbDevice.cs); names follow those callers, values and
// behaviour are this stand-in's own.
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
    /// Status codes of the WinDriver calls. The values are this stand-in's own.
    /// </summary>
    public enum WD_ERROR_CODES : uint
    {
        /// <summary>The call succeeded.</summary>
        WD_STATUS_SUCCESS = 0,
        /// <summary>The handle names no open driver or device.</summary>
        WD_INVALID_HANDLE = 1,
        /// <summary>A bulk read found nothing within its timeout.</summary>
        WD_TIME_OUT_EXPIRED = 2,
        /// <summary>The licence string was refused.</summary>
        WD_NO_LICENSE = 3,
        /// <summary>A parameter (pipe number, direction, buffer) is not valid for the call.</summary>
        WD_INVALID_PARAMETER = 4
    }

    /// <summary>
    /// The kind of a USB pipe.
    /// </summary>
    public enum WDU_PIPE_TYPE : uint
    {
        Control = 0,
        Bulk = 1,
        Interrupt = 2
    }

    /// <summary>
    /// The direction of a USB pipe, seen from the host.
    /// </summary>
    public enum WDU_PIPE_DIRECTION : uint
    {
        /// <summary>Both ways (control pipes).</summary>
        InOut = 0,
        /// <summary>Device to host.</summary>
        In = 1,
        /// <summary>Host to device.</summary>
        Out = 2
    }

    /// <summary>
    /// One pipe of a device.
    /// </summary>
    public struct WDU_PIPE_INFO
    {
        /// <summary>Pipe (endpoint) number used in transfer calls.</summary>
        public uint dwNumber;
        public WDU_PIPE_DIRECTION direction;
        public WDU_PIPE_TYPE type;
    }

    /// <summary>
    /// What the driver tells about an attached device.
    /// </summary>
    public struct WDU_DEVICE
    {
        public ushort wVendorId;
        public ushort wProductId;
        /// <summary>The device's pipes, control pipe included.</summary>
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

    /// <summary>
    /// Called when a matching device is attached; returns whether the program takes it.
    /// </summary>
    public delegate bool D_WDU_ATTACH_CALLBACK(IntPtr hDevice, ref WDU_DEVICE pDeviceInfo, IntPtr pUserData);

    /// <summary>
    /// Called when a taken device is detached.
    /// </summary>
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
        /// <summary>Pipe numbers of a simulated device.</summary>
        private const uint ControlPipe = 0x00;
        private const uint BulkInPipe = 0x81;
        private const uint BulkOutPipe = 0x02;

        private static readonly object sync = new object();
        private static readonly Dictionary<IntPtr, SimulatedDevice> devices = new Dictionary<IntPtr, SimulatedDevice>();
        private static long nextHandle = 0x5000;

        /// <summary>
        /// Sets the name of the kernel driver to use and returns it.
        /// </summary>
        public static string DriverName(string sDriverName)
        {
            return sDriverName;
        }

        /// <summary>
        /// Opens the driver and asks it to report devices matching the tables. The licence is
        /// checked first and is always refused here: the result is WD_NO_LICENSE, hDriver stays
        /// IntPtr.Zero and no callback is ever called.
        /// </summary>
        public static uint WDU_Init(ref IntPtr hDriver, WDU_MATCH_TABLE[] matchTables, uint dwNumMatchTables,
            ref WDU_EVENT_TABLE eventTable, string sLicense, uint dwOptions)
        {
            hDriver = IntPtr.Zero;
            return (uint)WD_ERROR_CODES.WD_NO_LICENSE;
        }

        /// <summary>
        /// Closes a driver handle. No handle is ever opened here, so there is nothing to close.
        /// </summary>
        public static void WDU_Uninit(IntPtr hDriver)
        {
        }

        /// <summary>
        /// Bulk transfer on a pipe of a device. fRead 0 writes dwBufferSize bytes of pBuffer to the
        /// device's out pipe; fRead 1 reads one packet from its in pipe into pBuffer (at most
        /// dwBufferSize bytes), waiting up to dwTimeout ms (0: without limit).
        /// </summary>
        public static uint WDU_TransferBulk(IntPtr hDevice, uint dwPipeNum, uint fRead, uint dwOptions,
            byte[] pBuffer, uint dwBufferSize, ref uint pdwBytesTransferred, uint dwTimeout)
        {
            pdwBytesTransferred = 0;

            SimulatedDevice device;
            lock (sync)
            {
                if (!devices.TryGetValue(hDevice, out device))
                {
                    return (uint)WD_ERROR_CODES.WD_INVALID_HANDLE;
                }
            }

            if (pBuffer == null || dwBufferSize > pBuffer.Length)
            {
                return (uint)WD_ERROR_CODES.WD_INVALID_PARAMETER;
            }

            if (fRead != 0)
            {
                if (dwPipeNum != BulkInPipe)
                {
                    return (uint)WD_ERROR_CODES.WD_INVALID_PARAMETER;
                }
                return (uint)device.Read(pBuffer, dwBufferSize, ref pdwBytesTransferred, dwTimeout);
            }

            if (dwPipeNum != BulkOutPipe)
            {
                return (uint)WD_ERROR_CODES.WD_INVALID_PARAMETER;
            }
            return (uint)device.Write(pBuffer, dwBufferSize, ref pdwBytesTransferred);
        }

        /// <summary>
        /// FOR TESTS ONLY: not part of WinDriver. Plugs in a simulated unit without a driver
        /// (no licence is needed or granted by this) and returns its device handle and
        /// information, as an attach callback would get them. Each packet written to the device's
        /// bulk out pipe goes to <paramref name="unit"/>; the packets it returns are queued, and
        /// each bulk in read returns the next of them.
        /// </summary>
        /// <param name="unit">The unit's protocol handler: one packet in, its answers out, in order.</param>
        /// <param name="deviceInfo">The device information: control pipe, one bulk in, one bulk out pipe.</param>
        /// <returns>The device handle to pass to WDU_TransferBulk.</returns>
        public static IntPtr PlugSimulatedDeviceForTests(Func<byte[], byte[][]> unit, out WDU_DEVICE deviceInfo)
        {
            if (unit == null)
            {
                throw new ArgumentNullException("unit");
            }

            deviceInfo = new WDU_DEVICE();
            deviceInfo.wVendorId = 0xF3F;
            deviceInfo.wProductId = 0xF007;
            deviceInfo.Pipes = new WDU_PIPE_INFO[]
            {
                new WDU_PIPE_INFO { dwNumber = ControlPipe, direction = WDU_PIPE_DIRECTION.InOut, type = WDU_PIPE_TYPE.Control },
                new WDU_PIPE_INFO { dwNumber = BulkInPipe, direction = WDU_PIPE_DIRECTION.In, type = WDU_PIPE_TYPE.Bulk },
                new WDU_PIPE_INFO { dwNumber = BulkOutPipe, direction = WDU_PIPE_DIRECTION.Out, type = WDU_PIPE_TYPE.Bulk }
            };

            lock (sync)
            {
                IntPtr handle = new IntPtr(Interlocked.Increment(ref nextHandle));
                devices.Add(handle, new SimulatedDevice(unit));
                return handle;
            }
        }

        /// <summary>
        /// A plugged-in simulated unit: its handler and the answers waiting on its in pipe.
        /// </summary>
        private sealed class SimulatedDevice
        {
            private readonly Func<byte[], byte[][]> unit;
            private readonly Queue<byte[]> answers = new Queue<byte[]>();
            /// <summary>Writes reach the unit one at a time, in order.</summary>
            private readonly object writeLock = new object();

            public SimulatedDevice(Func<byte[], byte[][]> unit)
            {
                this.unit = unit;
            }

            public WD_ERROR_CODES Write(byte[] buffer, uint size, ref uint transferred)
            {
                byte[] packet = new byte[size];
                Array.Copy(buffer, packet, size);

                lock (writeLock)
                {
                    byte[][] replies = unit(packet);
                    lock (answers)
                    {
                        if (replies != null)
                        {
                            foreach (byte[] reply in replies)
                            {
                                if (reply != null)
                                {
                                    answers.Enqueue(reply);
                                }
                            }
                        }
                        Monitor.PulseAll(answers);
                    }
                }

                transferred = size;
                return WD_ERROR_CODES.WD_STATUS_SUCCESS;
            }

            public WD_ERROR_CODES Read(byte[] buffer, uint size, ref uint transferred, uint timeout)
            {
                lock (answers)
                {
                    DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
                    while (answers.Count == 0)
                    {
                        if (timeout == 0)
                        {
                            Monitor.Wait(answers);
                            continue;
                        }

                        TimeSpan left = deadline - DateTime.UtcNow;
                        if (left <= TimeSpan.Zero)
                        {
                            return WD_ERROR_CODES.WD_TIME_OUT_EXPIRED;
                        }
                        Monitor.Wait(answers, left);
                    }

                    byte[] answer = answers.Dequeue();
                    uint count = Math.Min(size, (uint)answer.Length);
                    Array.Copy(answer, buffer, count);
                    transferred = count;
                    return WD_ERROR_CODES.WD_STATUS_SUCCESS;
                }
            }
        }
    }
}
