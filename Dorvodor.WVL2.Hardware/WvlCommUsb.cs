using System;
using System.Text;
using System.Diagnostics;
using Jungo;

namespace Dorvodor.WVL2.Hardware
{
    /// <summary>
    /// USB communication protocol implementation for IWvlComm hardware interface.
    /// This class connects to the USB driver device and provides IWvlComm functions
    /// on top of it.
    /// </summary>
    public class WvlCommUsb : IWvlComm
    {
        /// <summary>
        /// Index in Jungo WinDriver USB pipe array, which corresponds to control pipe.
        /// </summary>
        private const int PIPE_CONTROL = 0;
     
        /// <summary>
        /// Index in Jungo WinDriver USB pipe array, which corresponds to input pipe.
        /// </summary>
        private const int PIPE_IN = 1;

        /// <summary>
        /// Index in Jungo WinDriver USB pipe array, which corresponds to output pipe.
        /// </summary>
        private const int PIPE_OUT = 2;

        /// <summary>
        /// Default timeout value for USB transfers.
        /// </summary>
        private const int DEFAULT_TIMEOUT = 1000;

        /// <summary>
        /// Last set receive timeout value.
        /// </summary>
        private int timeoutRx;

        /// <summary>
        /// Last set send timeout value.
        /// </summary>
        private int timeoutTx;

        /// <summary>
        /// <see langword="true"/> only if connection is open and is valid,
        /// otherwise <see langword="false"/>.
        /// </summary>
        private bool connected;

        /// <summary>
        /// <b>UsbDevice</b> object, which represents physical USB driver device.
        /// </summary>
        private UsbDevice usbDevice;
                
        /// <summary>
        /// Initialises new instance of WvlCommUsb object.
        /// </summary>
        /// <param name="usbDevice">
        /// An open <b>UsbDevice</b> object, which represents physical USB driver device.
        /// </param>
        public WvlCommUsb(UsbDevice usbDevice)
        {
            if (usbDevice == null)
            {
                throw new ArgumentNullException("usbDevice");
            }

            this.usbDevice = usbDevice;
            // Both timeouts are read on every transfer, so a new value applies from the next Send
            // or Receive. They are cast to uint there.
            this.timeoutRx = DEFAULT_TIMEOUT;
            this.timeoutTx = DEFAULT_TIMEOUT;
        }

        /// <summary>
        /// Gets the control pipe for this driver device.
        /// </summary>
        private UsbPipe ControlPipe
        {
            get
            {
                return this.usbDevice.Pipes[PIPE_CONTROL];
            }
        }

        /// <summary>
        /// Gets the read pipe for this driver device.
        /// </summary>
        private UsbPipe ReadPipe
        {
            get
            {
                return this.usbDevice.Pipes[PIPE_IN];
            }
        }

        /// <summary>
        /// Gets the write pipe for this driver device.
        /// </summary>
        private UsbPipe WritePipe
        {
            get
            {
                return this.usbDevice.Pipes[PIPE_OUT];
            }
        }
        
        /// <summary>
        /// Converts the supplied buffer of bytes in HEX string.
        /// </summary>
        /// <param name="buffer">
        /// An array of bytes to convert.
        /// </param>
        /// <param name="length">
        /// The total number of bytes to convert.
        /// </param>
        /// <returns>
        /// A <b>System.String</b> object representing supplied array of bytes
        /// in HEX format.
        /// </returns>
        private static string GetHexBufferString(byte[] buffer, uint length)
        {
            StringBuilder currentFrame = new StringBuilder();
            if (buffer != null)
            {
                // length must not exceed buffer.Length, or indexing throws. Example: {0x0A, 0xFF}
                // with length 2 gives "0x0A 0xFF".
                for (int i = 0; i < length; i++)
                {
                    currentFrame.Append("0x" + buffer[i].ToString("X2") + " ");
                }
            }
            
            // Trim drops the trailing space. A null buffer or zero length gives an empty string.
            return currentFrame.ToString().Trim();
        }
        
        #region IWvlComm Members
        /// <summary>
        /// Gets a value indicating whether a connection to IWvlComm driver is open.
        /// </summary>
        public bool Connected
        {
            get
            {
                return this.connected;
            }
        }

        /// <summary>
        /// Gets or sets the amount of time a <b>Receive</b> method call will
        /// block waiting to read input.
        /// </summary>
        public int ReceiveTimeout
        {
            get
            {
                return this.timeoutRx;
            }
            set
            {
                this.timeoutRx = value;
            }
        }

        /// <summary>
        /// Gets or sets the amount of time a <b>Send</b> method call will
        /// blocking waiting for send any data.
        /// </summary>
        public int SendTimeout
        {
            get
            {
                return this.timeoutTx;
            }
            set
            {
                this.timeoutTx = value;
            }
        }

        /// <summary>
        /// Gets the optimum length of the byte stream that is to be sent.
        /// </summary>
        public int OptimumPacketLength
        {
            get
            {
                // This value also sizes the flush buffer used in Connect.
                return 1024;
            }
        }

        /// <summary>
        /// Establishes a connection with the IWvlComm driver device.
        /// </summary>
        public void Connect()
        {
            // Flush all incoming data.
            // Flushing data this way will access Read Pipe.
            // It is necessary then to set Receive Timeout property to very little value,
            // because after all data is removed it is still required to wait for remaining
            // time for last Rx operation to timeout.
            int savedTimeout = this.ReceiveTimeout;
            // The flush read waits 1000 / 100 = 10 per attempt instead of the usual 1000. The
            // caller's own value is saved first and restored afterwards, so Connect does not
            // change the timeout callers see.
            this.ReceiveTimeout = DEFAULT_TIMEOUT / 100;

            byte[] trash = new byte[OptimumPacketLength];
            
            // This is a single read of at most 1024 bytes (OptimumPacketLength). Stale input
            // beyond that is not consumed by this call.
            this.Receive(trash, 0, trash.Length);

            this.ReceiveTimeout = savedTimeout;

            // The flag is set after the flush whatever Receive returned. Receive does not look at
            // the flag, so it can run here before the link counts as connected.
            this.connected = true;
        }

        /// <summary>
        /// Closes the connection with the IWvlComm driver device.
        /// </summary>
        public void Disconnect()
        {
            // Only the flag is cleared. The UsbDevice given to the constructor is not closed here
            // and remains with whoever created it.
            this.connected = false;
        }

        /// <summary>
        /// Sends the specified number of bytes of data via USB Write pipe.
        /// </summary>
        /// <param name="buffer">
        /// A byte array that contains the data to send.
        /// </param>
        /// <param name="offset">
        /// The <EMPH>zero-based</EMPH> byte offset in the <b>buffer</b> 
        /// parameter at which to begin sending data.
        /// Note that this parameter is ignored in this driver communications
        /// implementation.
        /// </param>
        /// <param name="length">
        /// The number of bytes to send.
        /// </param>
        /// <returns>
        /// The number of bytes actually sent.
        /// </returns>
        public int Send(byte[] buffer, int offset, int length)
        {
            // Debug.Assert only fires in debug builds. Otherwise a nonzero offset is ignored and
            // bytes are still sent from buffer[0].
            Debug.Assert(offset == 0,
                "USB communications does not allow offset values other than 0 in Send method.");

            uint bytesAffected = 0;
            this.WritePipe.TransferBulk(false, 0, buffer, (uint)length,
                ref bytesAffected, (uint)this.timeoutTx);
            // The TransferBulk status is not checked. Callers detect a short or failed write only
            // by comparing this count with length.
            return (int)bytesAffected;
        }

        /// <summary>
        /// Receives data from a bound <b>WvlCommUsb</b>.
        /// </summary>
        /// <param name="buffer">
        /// An array of type <b>System.Byte</b> for storing received data.
        /// </param>
        /// <param name="offset">
        /// The <EMPH>zero-based</EMPH> byte offset in <b>buffer</b>
        /// at which to begin storing the data received.
        /// Note that this parameter is ignored in this driver communications
        /// implementation.
        /// </param>
        /// <param name="length">
        /// The number of bytes to receive.
        /// </param>
        /// <returns>
        /// The number of bytes actually received.
        /// </returns>
        public int Receive(byte[] buffer, int offset, int length)
        {
            Debug.Assert(offset == 0,
                "USB communications does not allow offset values other than 0 in Receive method.");
            
            uint bytesAffected = 0;
            WD_ERROR_CODES status;
            // The offset is never passed on, so data always lands from buffer[0]. The status only
            // separates an empty success from a failure, and on failure whatever count
            // bytesAffected holds is returned.
            // When reading throw timeout, block will receive 0 bytes.
            // This is not desired behaviour in this implementation.
            // When 0 bytes are actually received, reception will be attempted again, and this
            // is will continue until some bytes are received or other error occures.
            do
            {
                status = this.ReadPipe.TransferBulk(true, 0, buffer, (uint)length,
                    ref bytesAffected, (uint)this.timeoutRx);
            }
            // A successful read of 0 bytes is not returned. The read is repeated, in this loop
            // rather than by recursion so that many empty reads cannot overflow the stack, until
            // at least one byte arrives or TransferBulk reports a non-success status, so this call
            // returns 0 only on a failed transfer.
            while ((status == WD_ERROR_CODES.WD_STATUS_SUCCESS) && (bytesAffected == 0));

            return (int)bytesAffected;
        }
        #endregion

        #region IDisposable Members
        /// <summary>
        /// Releases all resources used by this object and ends driver connection.
        /// </summary>
        public void Dispose()
        {
            // Call virtual Dispose method and pass true.
            // Because this method is called within IDisposable interface implementation,
            // in Dispose method we are free to release unmanaged and managed resources.
            this.Dispose(true);
            
            // Tell the system finalisator not to call object's destructor, because
            // the object is already destroyed.
            GC.SuppressFinalize(this);
        }
        
        /// <summary>
        /// Releases unmanaged resources and optionally releases managed resources.
        /// </summary>
        /// <param name="disposing">
        /// <b>True</b> to release both managed and unmanaged resources;
        /// only unmanaged resources otherwise.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
            // The finalizer path passes false and skips Disconnect. Here Disconnect only resets
            // the flag.
            if (disposing == true)
            {
                // We are free to manage unmanaged resources here.
                this.Disconnect();
            }
        }
        #endregion

        #region Destructors
        /// <summary>
        /// Releases unmanaged resources and performs other cleanups.
        /// </summary>
        ~WvlCommUsb()
        {
            // Call virtual Dispose method and pass false.
            // Because this method is called within object's destructor,
            // in Dispose method we are NOT allowed to manage unmanaged resources.
            this.Dispose(false);
        }
        #endregion
    }
}
