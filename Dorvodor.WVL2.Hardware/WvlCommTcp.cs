using System;
using System.Text;
using System.Net.Sockets;
using System.Net;

namespace Dorvodor.WVL2.Hardware
{
    /// <summary>
    /// TCP/IP communication protocol implementation for IWvlComm hardware interface.
    /// This class connects to the Ethernet driver device and provides IWvlComm functions
    /// on top of it.
    /// </summary>
    public class WvlCommTcp : IWvlComm
    {
        /// <summary>
        /// Listening port for Ethernet driver device.
        /// </summary>
        private const int PORT = 1717;

        /// <summary>
        /// Default receive timeout value for TCP sockets.
        /// </summary>
        private const int RX_TIMEOUT = 1000;

        /// <summary>
        /// Default send timeout value for TCP sockets.
        /// </summary>
        private const int TX_TIMEOUT = 1000;

        /// <summary>
        /// Timeout value in milliseconds for establishing connection between this
        /// computer and driver device. 
        /// </summary>
        private const int CONNECT_TIMEOUT = 100;

        /// <summary>
        /// IP address of Ethernet driver device.
        /// </summary>
        private string ipAddress;

        /// <summary>
        /// TCP socket object.
        /// </summary>
        private Socket socket;

        /// <summary>
        /// Initialises new instance of WvlCommTcp object.
        /// </summary>
        /// <param name="ipAddress">
        /// An IP address of Ethernet driver device in dotted notation form.
        /// </param>
        public WvlCommTcp(string ipAddress)
        {
            this.ipAddress = ipAddress;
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
        private static string GetHexBufferString(byte[] buffer, int length)
        {
            StringBuilder currentFrame = new StringBuilder();
            if (buffer != null)
            {
                // A zero or negative length gives an empty string. A length above buffer.Length
                // throws.
                for (int i = 0; i < length; i++)
                {
                    currentFrame.Append("0x" + buffer[i].ToString("X2") + " ");
                }
            }
            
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
                // Socket.Connected reflects the last completed operation, so it can stay true
                // after the peer drops until a Send or Receive fails.
                return (this.socket != null) && (this.socket.Connected);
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
                // Both timeout properties dereference socket. Before Connect, after Disconnect, or
                // after a timed-out connect, socket is null and they throw NullReferenceException.
                return this.socket.ReceiveTimeout;
            }
            set
            {
                this.socket.ReceiveTimeout = value;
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
                return this.socket.SendTimeout;
            }
            set
            {
                this.socket.SendTimeout = value;
            }
        }

        /// <summary>
        /// Gets the optimum length of the byte stream that is to be sent.
        /// </summary>
        public int OptimumPacketLength
        {
            get
            {
                // 1408 bytes is the chunk size callers are told to use for this link.
                return 1408;
            }
        }

        /// <summary>
        /// Establishes a connection with the IWvlComm driver device.
        /// </summary>
        public void Connect()
        {
            // Every exception is swallowed, so Connected is the only way a caller learns whether
            // Connect succeeded.
            try
            {
                if (this.socket == null)
                {
                    this.socket = new Socket(AddressFamily.InterNetwork,
                        SocketType.Stream, ProtocolType.Tcp);
                    // The default timeouts are applied only when a socket is created. Values set
                    // through the properties last until Disconnect or a timed-out connect discards
                    // the socket.
                    this.socket.ReceiveTimeout = RX_TIMEOUT;
                    this.socket.SendTimeout = TX_TIMEOUT;
                }

                if (!this.socket.Connected)
                {
                    IPAddress serverIP = IPAddress.None;
                    // An address that does not parse skips the connect without any error, and
                    // Connected stays false.
                    if (IPAddress.TryParse(this.ipAddress, out serverIP))
                    {
                        IPEndPoint serverEndPoint = new IPEndPoint(serverIP, PORT);

                        IAsyncResult result = this.socket.BeginConnect(serverEndPoint, null, null);

                        // The connect must finish within 100 ms. Otherwise the socket is closed
                        // and dropped, so the next Connect builds a new one with the 1000 ms
                        // default timeouts.
                        if (result.AsyncWaitHandle.WaitOne(CONNECT_TIMEOUT, false))
                        {
                            // EndConnect throws if the attempt failed, for example when refused.
                            // That exception is swallowed below, leaving a non-null but
                            // unconnected socket that the next Connect reuses.
                            this.socket.EndConnect(result);
                        }
                        else
                        {
                            this.socket.Close();
                            this.socket = null;
                        }
                    }
                }
            }
            catch (SocketException)
            {
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closes the connection with the IWvlComm driver device.
        /// </summary>
        public void Disconnect()
        {
            if (this.socket != null)
            {
                if (this.socket.Connected)
                {
                    // Shutdown runs only on a connected socket. An unconnected one is just closed.
                    // A peer that has dropped the connection makes these throw; the socket is
                    // closed all the same.
                    try
                    {
                        this.socket.Shutdown(SocketShutdown.Both);
                        this.socket.Disconnect(true);
                    }
                    catch (SocketException)
                    {
                    }
                }

                this.socket.Close();
                // The reference is cleared after Close, so the next Connect always creates a new
                // socket.
                this.socket = null;
            }
        }

        /// <summary>
        /// Sends the specified number of bytes of data via TCP socket.
        /// </summary>
        /// <param name="buffer">
        /// A byte array that contains the data to send.
        /// </param>
        /// <param name="offset">
        /// The <EMPH>zero-based</EMPH> byte offset in the <b>buffer</b> 
        /// parameter at which to begin sending data.
        /// </param>
        /// <param name="length">
        /// The number of bytes to send.
        /// </param>
        /// <returns>
        /// The number of bytes actually sent.
        /// </returns>
        public int Send(byte[] buffer, int offset, int length)
        {
            int bytesAffected = 0;
            
            try
            {
                // Any exception, including a send timeout or a null socket, comes back as 0 bytes
                // sent.
                bytesAffected = this.socket.Send(buffer, offset, length, SocketFlags.None);
            }
            catch (Exception)
            {
            }

            return bytesAffected;
        }

        /// <summary>
        /// Receives data from a bound <b>Socket</b> into a receive buffer.
        /// </summary>
        /// <param name="buffer">
        /// An array of type <b>System.Byte</b> for storing received data.
        /// </param>
        /// <param name="offset">
        /// The <EMPH>zero-based</EMPH> byte offset in <b>buffer</b>
        /// at which to begin storing the data received.
        /// </param>
        /// <param name="length">
        /// The number of bytes to receive.
        /// </param>
        /// <returns>
        /// The number of bytes actually received.
        /// </returns>
        public int Receive(byte[] buffer, int offset, int length)
        {
            int bytesAffected = 0;

            try
            {
                // A receive timeout raises SocketException, which is swallowed. A result of 0 can
                // therefore mean a timeout, an error, a null socket, or the peer closing, and
                // unlike the USB version nothing is retried.
                bytesAffected = this.socket.Receive(buffer, offset, length, SocketFlags.None);
            }
            catch (Exception)
            {
            }

            return bytesAffected;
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
            // The socket is closed only through Dispose(). The finalizer path passes false and
            // leaves it open.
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
        ~WvlCommTcp()
        {
            // Call virtual Dispose method and pass false.
            // Because this method is called within object's destructor,
            // in Dispose method we are NOT allowed to manage unmanaged resources.
            this.Dispose(false);
        }
        #endregion
    }
}
