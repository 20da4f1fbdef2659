using System;
using Jungo;

namespace Dorvodor.WVL2.Hardware
{
    /// <summary>
    /// A USB device reported by WinDriver, with the pipes the program talks to it through.
    /// </summary>
    public class UsbDevice : IDisposable
    {
        /// <summary>
        /// WinDriver's handle of the device.
        /// </summary>
        private IntPtr handle;

        /// <summary>
        /// The pipes: index 0 control, 1 bulk in, 2 bulk out.
        /// </summary>
        private UsbPipe[] pipes = new UsbPipe[3];

        /// <summary>
        /// Builds the device from what WinDriver's attach callback reports.
        /// </summary>
        /// <param name="hDevice">WinDriver's device handle.</param>
        /// <param name="info">The device information.</param>
        public UsbDevice(IntPtr hDevice, WDU_DEVICE info)
        {
            this.handle = hDevice;
            foreach (WDU_PIPE_INFO pipe in info.Pipes)
            {
                int index = pipe.type == WDU_PIPE_TYPE.Control ? 0 : pipe.direction == WDU_PIPE_DIRECTION.In ? 1 : 2;
                this.pipes[index] = new UsbPipe(this, pipe.dwNumber);
            }
        }

        /// <summary>
        /// Gets WinDriver's handle of the device.
        /// </summary>
        public IntPtr Handle
        {
            get
            {
                return this.handle;
            }
        }

        /// <summary>
        /// Gets the pipes: index 0 the control pipe, 1 bulk in, 2 bulk out.
        /// </summary>
        public UsbPipe[] Pipes
        {
            get
            {
                return this.pipes;
            }
        }

        /// <summary>
        /// Releases the device. WinDriver owns the handle, so there is nothing to free here.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One pipe of a <see cref="UsbDevice"/>.
    /// </summary>
    public class UsbPipe
    {
        /// <summary>
        /// The device the pipe belongs to.
        /// </summary>
        private UsbDevice device;

        /// <summary>
        /// WinDriver's pipe number.
        /// </summary>
        private uint number;

        internal UsbPipe(UsbDevice device, uint number)
        {
            this.device = device;
            this.number = number;
        }

        /// <summary>
        /// Bulk transfer on this pipe.
        /// </summary>
        /// <param name="read">True to read from the device, false to write to it.</param>
        /// <param name="options">WinDriver transfer options.</param>
        /// <param name="buffer">Data to write, or room for the data read.</param>
        /// <param name="length">Number of bytes to write, or the most to read.</param>
        /// <param name="bytesTransferred">Number of bytes actually transferred.</param>
        /// <param name="timeout">Timeout in milliseconds.</param>
        /// <returns>WinDriver's status.</returns>
        public WD_ERROR_CODES TransferBulk(bool read, uint options, byte[] buffer, uint length,
            ref uint bytesTransferred, uint timeout)
        {
            return (WD_ERROR_CODES)wdu_lib_decl.WDU_TransferBulk(this.device.Handle, this.number,
                read ? 1u : 0u, options, buffer, length, ref bytesTransferred, timeout);
        }
    }
}
