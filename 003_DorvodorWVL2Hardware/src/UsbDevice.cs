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
        private UsbPipe[] pipes;

        /// <summary>
        /// Set by Dispose; pipes of a disposed device refuse transfers.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Builds the device from what WinDriver's attach callback reports.
        /// </summary>
        /// <param name="hDevice">WinDriver's device handle.</param>
        /// <param name="info">The device information.</param>
        /// <exception cref="System.ArgumentException">
        /// The device information has no bulk in or no bulk out pipe.
        /// </exception>
        public UsbDevice(IntPtr hDevice, WDU_DEVICE info)
        {
            this.handle = hDevice;

            // The control pipe is pipe 0 when the information does not list it.
            UsbPipe control = new UsbPipe(this, 0);
            UsbPipe bulkIn = null;
            UsbPipe bulkOut = null;

            if (info.Pipes != null)
            {
                // The first pipe of each kind is taken.
                foreach (WDU_PIPE_INFO pipe in info.Pipes)
                {
                    if (pipe.type == WDU_PIPE_TYPE.Control)
                    {
                        control = new UsbPipe(this, pipe.dwNumber);
                    }
                    else if (pipe.type == WDU_PIPE_TYPE.Bulk && pipe.direction == WDU_PIPE_DIRECTION.In && bulkIn == null)
                    {
                        bulkIn = new UsbPipe(this, pipe.dwNumber);
                    }
                    else if (pipe.type == WDU_PIPE_TYPE.Bulk && pipe.direction == WDU_PIPE_DIRECTION.Out && bulkOut == null)
                    {
                        bulkOut = new UsbPipe(this, pipe.dwNumber);
                    }
                }
            }

            if (bulkIn == null || bulkOut == null)
            {
                throw new ArgumentException("The device has no bulk in and bulk out pipes.", "info");
            }

            this.pipes = new UsbPipe[] { control, bulkIn, bulkOut };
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
        /// Gets whether the device was disposed.
        /// </summary>
        internal bool IsDisposed
        {
            get
            {
                return this.disposed;
            }
        }

        /// <summary>
        /// Releases the device. Its pipes refuse transfers afterwards; the handle stays readable
        /// so a detached device can still be matched.
        /// </summary>
        public void Dispose()
        {
            this.disposed = true;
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

        /// <summary>
        /// Builds a pipe of a device.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="number">WinDriver's pipe number.</param>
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
        /// <returns>WinDriver's status; WD_INVALID_HANDLE once the device is disposed.</returns>
        public WD_ERROR_CODES TransferBulk(bool read, uint options, byte[] buffer, uint length,
            ref uint bytesTransferred, uint timeout)
        {
            if (this.device.IsDisposed)
            {
                bytesTransferred = 0;
                return WD_ERROR_CODES.WD_INVALID_HANDLE;
            }

            return (WD_ERROR_CODES)wdu_lib_decl.WDU_TransferBulk(this.device.Handle, this.number,
                read ? 1u : 0u, options, buffer, length, ref bytesTransferred, timeout);
        }
    }
}
