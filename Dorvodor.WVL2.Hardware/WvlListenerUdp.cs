namespace Dorvodor.WVL2.Hardware
{
    using System;
    using System.ComponentModel;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    /// <summary>
    /// Provides an asynchronous listener for broadcast messages from
    /// a WVL2 unit. Wireless units broadcast a UDP message every 2 seconds with
    /// IP address, serial number and capabilities. GetDetectedWvls returns the
    /// list of known wireless adapters and a LINQ query can then be used to
    /// sort by IP address, serial number, etc. The Start method starts a new
    /// thread that continues to listen for messages and monitors for timeouts.
    /// UDP do not guarantee delivery so, unfortunately, some messages may be
    /// lost. However, this is also intended for building a GUI listing available
    /// WVL2 units and it will continue to broadcast and report units however, if
    /// the GUI uses a timer to requery this object. Essentially, this class is a
    /// thread safe cache of detected WVLs because the server must open a temporary
    /// connection to check capabilities.
    /// </summary>
    public class WvlListenerUdp : IDisposable
    {
        #region Constants

        /// <summary>
        /// Set to a value slightly larger than the largest known beacon string.
        /// Given two possible attributes are a maximum of 15 characters, then the
        /// length of the beacon should never exceed the following:
        /// 
        ///     15 IP Address
        ///      1 <SOH>
        ///     12 Serial Number
        ///      1 <SOH>
        ///     32 Full Device Name
        ///      1 <SOH>
        ///     31 Description
        ///      1 <SOH>
        ///     13 WvlServerMode enum value
        /// 
        /// which is 107 characters.
        /// </summary>
        private const int MaxBeaconSize = 282;

        /// <summary>
        /// The UDP port that the wireless unit listens to for inquiries.
        /// </summary>
        private const int Port = 9294;

        /// <summary>
        /// The time between monitor sweeps (delete dead wireless units).
        /// </summary>
        private const int MonitorInterval = 1000;

        /// <summary>
        /// After this many milliseconds, it is assumed the WVL is no longer available.
        /// Because messages are sent every 2 seconds, if we don't hear anything from
        /// the WVL in 10 seconds, declare it dead and remove it from the known list.
        /// </summary>
        private const int MonitorTimeout = 10000;

        #endregion

        #region Fields

        /// <summary>
        /// Set of WVLs that are known. The key is the WVL serial number.
        /// </summary>
        private System.Collections.Generic.Dictionary<string, WvlInfo> wvls;

        /// <summary>
        /// Thread used to listen for broadcast messages from the Wireless 
        /// WVL2 adapter or another WVL already connected in communication
        /// mode. The Windows implementation of UDP and TCP sockets are
        /// asynchronous and IO blocking. Due to limitations in Mono (Linux
        /// implementation of Microsoft C# and Windows), the UDP listener
        /// will be implemented as a separate thread so that receive calls
        /// can block and switch to another thread until receive data arrives.
        /// Maintaining the current asynchronous delegate implementation (such
        /// as BeginReceiveFrom(), EndReceiveFrom()) is not practical because
        /// the library implementation breaks with delegates on Mono as userdata
        /// is not properly passed around. Plus, threads are just cleaner.
        /// </summary>
        private Thread listenThread;

        /// <summary>
        /// This thread will monitor the list of detected WVLs to ensure that
        /// all detected units are still alive. If a exceeds the MonitorWaitTime
        /// value without having received some indication of recent operation
        /// should be marked as possibly dead and removed after a certain amount
        /// of time.
        /// </summary>
        private Thread monitorThread;

        /// <summary>
        /// The listening socket for the UDP wireless inquiry.
        /// </summary>
        private Socket socket;

        /// <summary>
        /// To simplify exit on Mono, this will be set to false and checked once
        /// a blocking call returns.
        /// </summary>
        private bool running;
        #endregion

        #region Events

        /// <summary>
        /// Raised on the listening thread, not the UI thread.
        /// </summary>
        public event WvlBeaconReceivedEventHandler WvlBeaconReceived;

        /// <summary>
        /// Raised on the monitoring thread, not the UI thread.
        /// </summary>
        public event WvlEventHandler WvlTimedOut;

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// Initializes a new instance of a UDP beacon listener. If this
        /// is calling itself a beacon, the full name of the device is
        /// the beacon ID. The serial number and capabilities are also
        /// part of the ID hash.
        /// </summary>
        public WvlListenerUdp()
        {
            // The dictionary is also the lock object for every read and write of the known units.
            this.wvls = new System.Collections.Generic.Dictionary<string, WvlInfo>();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns the list of cached WL2000 adapters.
        /// </summary>
        /// <returns>List of available WL2000s.</returns>
        public WvlInfo[] GetDetectedWvls()
        {
            // Callers get a copy they can keep or sort without holding the lock.
            System.Collections.Generic.List<WvlInfo> ret = new System.Collections.Generic.List<WvlInfo>();

            // Lock and make copy
            lock (this.wvls)
            {
                foreach (var wvl in this.wvls)
                {
                    ret.Add(wvl.Value);
                }
            }

            return ret.ToArray();
        }
        #endregion

        #region Thread Entry Points

        /// <summary>
        /// Starts the listening and monitoring threads for announcements.
        /// </summary>
        public void Start()
        {
            // Set before the threads start so an interrupted receive is not mistaken for a stop.
            this.running = true;

            // Calling Start again while the threads exist does not create second threads.
            if (this.listenThread == null)
            {
                this.listenThread = new Thread(this.Listen);
                this.listenThread.IsBackground = true;
                this.listenThread.Name = "Wireless WVL2 Listening Thread";
                this.listenThread.Start();
            }

            if (this.monitorThread == null)
            {
                this.monitorThread = new Thread(this.Monitor);
                this.monitorThread.IsBackground = true;
                this.monitorThread.Name = "Wireless WVL2 Monitoring Thread";
                this.monitorThread.Start();
            }
        }

        /// <summary>
        /// This function wraps a running thread to cancel it.
        /// </summary>
        public void Stop()
        {
            // Cleared before the socket is closed so the listener exits instead of reopening the
            // port.
            this.running = false;

            if (this.socket != null)
            {
                this.socket.Close();
                this.socket = null;
            }

            if (this.listenThread != null && this.listenThread.IsAlive)
            {
                // Closing the socket ends the listener by itself, so it is aborted only if it has
                // not ended within a second: an abort that reaches a thread which is already
                // ending kills the process under Mono. Join waits until the abort has finished,
                // so the field is only cleared once the thread has ended.
                if (!this.listenThread.Join(1000))
                {
                    this.listenThread.Abort();
                    this.listenThread.Join();
                }
            }

            // Also a thread that a socket error ended is let go, so that Start listens again.
            this.listenThread = null;

            if (this.monitorThread != null && this.monitorThread.IsAlive)
            {
                // The monitor catches the abort, but it is raised again at the end of the handler,
                // which ends its loop.
                this.monitorThread.Abort();
                this.monitorThread.Join();
                this.monitorThread = null;
            }

            // Lock and clear
            lock (this.wvls)
            {
                // Cleared after both threads stop so no beacon can add an entry back; no
                // WvlTimedOut is raised for these units.
                this.wvls.Clear();
            }
        }
        #endregion

        /// <summary>
        /// This function listens for inquiries from WVLs and announces when one is
        /// detected.
        /// </summary>
        private void Listen()
        {
            int len;
            string beacon;

            byte[] buffer = new byte[MaxBeaconSize];
            bool listening = true;
            // An interrupted receive rebuilds the socket unless Stop has cleared running.
            while (listening)
            {
                try
                {
                    // Create a listener UDP port
                    IPEndPoint localEP = new IPEndPoint(IPAddress.Any, Port);
                    // ReceiveFrom overwrites this with the sender, but the address used is the one
                    // inside the beacon text.
                    EndPoint ep = new IPEndPoint(IPAddress.Any, 0);

                    // Create a UDP socket and connect it to the local endpoint
                    this.socket = new Socket(localEP.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                    this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
                    // ReuseAddress lets the port be bound again when the socket is recreated and
                    // lets other listeners share it.
                    this.socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    this.socket.Bind(localEP);

                    // listen for data from the WVL
                    while (listening && this.socket != null)
                    {
                        // I have to set the EndPoint here again because
                        // the ReceiveFrom call uses it as an inout parameter and
                        // will automatically update a new end point when it returns.
                        len = this.socket.ReceiveFrom(buffer, SocketFlags.None, ref ep);

                        // Convert response to a beacon
                        beacon = Encoding.ASCII.GetString(buffer, 0, len).TrimEnd(new char[] { '\u0000' });

                        this.ParseBeacon(beacon);
                    }
                }
                catch (SocketException e)
                {
                    listening = false;
                    // Closing the socket in Stop interrupts the blocking ReceiveFrom; running then
                    // decides whether to exit or reopen. A datagram too large for the buffer, from
                    // any sender on the shared port, is dropped the same way.
                    if (e.SocketErrorCode == SocketError.Interrupted ||
                        e.SocketErrorCode == SocketError.MessageSize)
                    {
                        listening = this.running;
                    } else
                    {
                        // Any other socket error ends listening for good, and the message box is
                        // shown from the background thread.
                        MessageBox.Show(e.ErrorCode.ToString("x8") + " : " + e.Message);
                    }
                }
                catch (ThreadAbortException)
                {
                    listening = false;
                }
                finally
                {
                    // The socket is closed on every exit from the try, so each retry binds a fresh
                    // one.
                    if (this.socket != null)
                    {
                        this.socket.Close();
                        this.socket = null;
                    }
                }
            }
        }

        /// <summary>
        /// Monitors WVLs to ensure they are still alive. If 'dude' then fire the event and remove.
        /// </summary>
        private void Monitor()
        {
            while (true)
            {
                try
                {
                    // Iterates a snapshot so entries can be removed from the dictionary inside the
                    // loop.
                    WvlInfo[] wvlList = this.GetDetectedWvls();

                    DateTime dt;

                    // Check timeouts
                    foreach (WvlInfo wvl in wvlList)
                    {
                        // Example: last seen at 12:00:00.0 expires at 12:00:10.0; with a one
                        // second sweep, removal happens after 10 to about 11 seconds of silence.
                        dt = wvl.LastSeen.AddMilliseconds(MonitorTimeout);

                        if (dt < DateTime.Now)
                        {
                            bool removed;

                            // Lock and remove from dictionary, unless a beacon has refreshed
                            // LastSeen since the check above.
                            lock (this.wvls)
                            {
                                removed = (wvl.LastSeen.AddMilliseconds(MonitorTimeout) < DateTime.Now) &&
                                    this.wvls.Remove(wvl.SerialNumber);
                            }

                            // Raised on the monitor thread after the lock is released, once per
                            // removed unit.
                            if (removed)
                            {
                                this.OnWvlTimedOut(new WvlEventArgs(wvl));
                            }
                        }
                    }

                    // Wait next interval
                    Thread.Sleep(MonitorInterval);
                }
                catch (ThreadAbortException)
                {
                    // The abort is raised again at the end of this handler.
                }
            }
        }

        /// <summary>
        /// Parses a beacon message. A beacon has a format
        /// 
        ///     IpAddress SOH DeviceName SOH SerialNumber SOH Description SOH ServerMode
        /// 
        /// </summary>
        /// <param name="beacon">The message to parse.</param>
        private void ParseBeacon(string beacon)
        {
            const char delimiter = '\u0001';

            if (string.IsNullOrEmpty(beacon))
            {
                return;
            }

            string[] tokens = beacon.Split(new char[] { delimiter });
            // Split keeps empty fields, so an empty name or description still counts, but any
            // beacon without exactly five SOH-separated fields is ignored.
            if (tokens == null || tokens.Length != 5)
            {
                return;
            }

            // First token is an IP address, second is a Serial Number
            // more are capabilities so far.
            IPAddress ip = null;
            if (!IPAddress.TryParse(tokens[0], out ip))
            {
                return;
            }

            // tokens[1] becomes the dictionary key, so a beacon without it is dropped rather than
            // stored under an empty key.
            if (string.IsNullOrEmpty(tokens[1]))
            {
                return;
            }

            // Convert unknown attributes to enum
            WvlServerMode mode = WvlServerMode.None;
            try
            {
                // Enum.Parse throws for a name that is not a WvlServerMode member, and the whole
                // beacon is then ignored.
                mode = (WvlServerMode)Enum.Parse(typeof(WvlServerMode), tokens[4]);
            }
            catch (Exception)
            {
                return;
            }

            WvlInfo wvl = new WvlInfo(tokens[0], tokens[1], tokens[2], tokens[3], mode);

            // Lock and update the dictionary
            lock (this.wvls)
            {
                if (this.wvls.ContainsKey(wvl.SerialNumber))
                {
                    // Only LastSeen is refreshed for a known serial number; address, name,
                    // description and mode keep the values from the first beacon stored for that
                    // unit.
                    this.wvls[wvl.SerialNumber].LastSeen = DateTime.Now;
                }
                else
                {
                    this.wvls.Add(wvl.SerialNumber, wvl);
                }
            }

            // Raised for every accepted beacon, outside the lock and on the listening thread, so a
            // handler that blocks does not hold up GetDetectedWvls or the monitor.
            this.OnWvlBeaconReceived(new WvlBeaconReceivedEventArgs(tokens[0], tokens[1], tokens[2], tokens[3], mode));
        }

        #region Events

        /// <summary>
        /// A beacon has been received from a WVL.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnWvlBeaconReceived(WvlBeaconReceivedEventArgs e)
        {
            if (this.WvlBeaconReceived != null)
            {
                this.WvlBeaconReceived(this, e);
            }
        }

        /// <summary>
        /// A WVL has not been heard from and was removed.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        protected virtual void OnWvlTimedOut(WvlEventArgs e)
        {
            if (this.WvlTimedOut != null)
            {
                this.WvlTimedOut(this, e);
            }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Dispose of this.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);

            // Call the garbage collector to remove this from finalization queue
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose of this.
        /// </summary>
        /// <param name="disposing">Set to true if disposing, false if not.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The finalizer path does not touch the socket or threads; only Dispose stops
                // them.
                this.Stop();
            }
        }

        /// <summary>
        /// Destructor calls the dispose function internally.
        /// </summary>
        ~WvlListenerUdp()
        {
            this.Dispose(false);
        }
        #endregion
    }
}
