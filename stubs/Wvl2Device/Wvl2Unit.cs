// STAND-IN for one WVL2 unit (an Ethernet-to-wireless bridge, a device that cannot be had here).
// Written from the program's own callers (WvlClient.cs for the configuration protocol,
// WvlListenerUdp.cs.cs for the beacon); it keeps its settings in memory and stores received files
// in a folder. It only ever serves at, and sends to, loopback addresses.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dorvodor.WVL2.Hardware;

namespace Wvl2Device
{
    /// <summary>
    /// One simulated WVL2 unit. It answers the configuration protocol on TCP port 1717 at
    /// <see cref="Address"/> (one thread per connection) and, through <see cref="Answer"/>, for the
    /// Jungo stand-in's simulated USB device; while started it beacons to UDP 127.0.0.1:9294
    /// every 2 s.
    /// </summary>
    /// <remarks>
    /// Answer status values (big-endian Int16 after the client id): 0 ok, 1 unknown command,
    /// 2 malformed packet, 3 value refused, 4 file transfer failed. The IPAddress setting only
    /// takes loopback addresses, since beacons carry it and clients connect to it.
    /// </remarks>
    public class Wvl2Unit : IDisposable
    {
        /// <summary>TCP port of the configuration protocol.</summary>
        public const int ConfigPort = 1717;
        /// <summary>UDP port beacons go to, on 127.0.0.1.</summary>
        public const int BeaconPort = 9294;
        /// <summary>Time between beacons, in milliseconds.</summary>
        public const int BeaconInterval = 2000;

        private const byte Header1 = 3;
        private const byte Header2 = 3;
        /// <summary>Header, length, command, client id.</summary>
        private const int CommandHeaderSize = 9;
        /// <summary>The client receives each answer into 256 bytes: 11 fixed, 245 data.</summary>
        private const int MaxAnswerData = 245;
        /// <summary>Largest file accepted by TransferFile.</summary>
        private const int MaxFileSize = 64 * 1024 * 1024;
        /// <summary>A transfer with no packet for this long is abandoned.</summary>
        private static readonly TimeSpan TransferIdleLimit = TimeSpan.FromSeconds(5);

        private const short StatusOk = 0;
        private const short StatusUnknownCommand = 1;
        private const short StatusMalformed = 2;
        private const short StatusRefused = 3;
        private const short StatusTransferFailed = 4;

        /// <summary>Serializes commands from all connections and the USB side.</summary>
        private readonly object sync = new object();
        /// <summary>Protocol state of the USB side (the Answer method).</summary>
        private readonly Session usbSession = new Session("usb");

        private readonly object runLock = new object();
        private ManualResetEvent stopEvent;
        private Socket listener;
        private Thread acceptThread;
        private Thread beaconThread;
        private readonly List<Socket> connections = new List<Socket>();

        private string address;
        private string ipAddress;
        private byte[] macAddress = new byte[] { 0x00, 0x0F, 0x3F, 0x12, 0x34, 0x56 };
        private int tattleTaleCount;

        /// <summary>
        /// A unit at 127.0.0.1.
        /// </summary>
        public Wvl2Unit()
            : this("127.0.0.1")
        {
        }

        /// <summary>
        /// A unit at a loopback address; its IPAddress setting starts equal to it.
        /// </summary>
        public Wvl2Unit(string address)
        {
            Address = address;
            StationName = "WVL2 Unit";
            SerialNumber = "000123456789";
            FirmwareVersion = "1.4.2";
            ApplicationVersion = "2.1.0.7";
            SubnetMask = "255.0.0.0";
            DefaultGateway = "0.0.0.0";
            DhcpEnabled = false;
            Ssid = "WVL2";
            OperatingMode = OperatingMode.Infrastructure;
            NetworkAuthentication = NetworkAuthentication.WPA2_PSK;
            DataEncryption = DataEncryption.AES;
            NetworkKey = "wvl2-network-key";
            NetworkKeyIndex = 1;
            ServerMode = WvlServerMode.None;
            TattleTale = NewTattleTale();
            FileFolder = Path.Combine(Path.GetTempPath(), "wvl2-files");
        }

        #region Settings

        /// <summary>
        /// The loopback address the unit serves TCP at (default 127.0.0.1). A change takes effect
        /// at the next Start. While the IPAddress setting still equals the old address, it follows.
        /// </summary>
        /// <exception cref="ArgumentException">Not a loopback IPv4 address.</exception>
        public string Address
        {
            get { return address; }
            set
            {
                RequireLoopback(value, "Address");
                if (ipAddress == null || ipAddress == address)
                {
                    ipAddress = value;
                }
                address = value;
            }
        }

        /// <summary>
        /// The IP address setting (carried by beacons). Loopback IPv4 addresses only.
        /// </summary>
        /// <exception cref="ArgumentException">Not a loopback IPv4 address.</exception>
        public string IPAddress
        {
            get { return ipAddress; }
            set
            {
                RequireLoopback(value, "IPAddress");
                ipAddress = value;
            }
        }

        public string StationName { get; set; }

        public string SerialNumber { get; set; }

        /// <summary>
        /// The 6-byte MAC address (a copy is kept and returned).
        /// </summary>
        /// <exception cref="ArgumentException">Not 6 bytes.</exception>
        public byte[] MacAddress
        {
            get { return (byte[])macAddress.Clone(); }
            set
            {
                if (value == null || value.Length != 6)
                {
                    throw new ArgumentException("A MAC address has 6 bytes.", "MacAddress");
                }
                macAddress = (byte[])value.Clone();
            }
        }

        public string FirmwareVersion { get; set; }

        /// <summary>Version text, such as "2.1.0.7".</summary>
        public string ApplicationVersion { get; set; }

        public string SubnetMask { get; set; }

        public string DefaultGateway { get; set; }

        public bool DhcpEnabled { get; set; }

        public string Ssid { get; set; }

        public OperatingMode OperatingMode { get; set; }

        public NetworkAuthentication NetworkAuthentication { get; set; }

        public DataEncryption DataEncryption { get; set; }

        public string NetworkKey { get; set; }

        public short NetworkKeyIndex { get; set; }

        public WvlServerMode ServerMode { get; set; }

        /// <summary>Text beacons carry; ClientConfigApplySettings gives it a new value.</summary>
        public string TattleTale { get; set; }

        /// <summary>Folder received files are stored in (created when needed).</summary>
        public string FileFolder { get; set; }

        /// <summary>When set, one line is written for each command answered.</summary>
        public TextWriter Log { get; set; }

        #endregion

        /// <summary>
        /// Whether the unit is serving and beaconing.
        /// </summary>
        public bool IsStarted
        {
            get { lock (runLock) { return listener != null; } }
        }

        /// <summary>
        /// Starts serving TCP at Address:1717 and beaconing. Does nothing when already started.
        /// </summary>
        /// <exception cref="SocketException">The port cannot be bound.</exception>
        public void Start()
        {
            lock (runLock)
            {
                if (listener != null)
                {
                    return;
                }

                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Bind(new IPEndPoint(System.Net.IPAddress.Parse(address), ConfigPort));
                    socket.Listen(16);
                }
                catch
                {
                    socket.Close();
                    throw;
                }

                listener = socket;
                stopEvent = new ManualResetEvent(false);

                acceptThread = new Thread(AcceptLoop);
                acceptThread.IsBackground = true;
                acceptThread.Name = "WVL2 unit " + address + " accept";
                acceptThread.Start(new object[] { socket, stopEvent });

                beaconThread = new Thread(BeaconLoop);
                beaconThread.IsBackground = true;
                beaconThread.Name = "WVL2 unit " + address + " beacon";
                beaconThread.Start(stopEvent);
            }
        }

        /// <summary>
        /// Stops serving and beaconing, closes every connection and releases the port.
        /// </summary>
        public void Stop()
        {
            Thread accept, beacon;
            lock (runLock)
            {
                if (listener == null)
                {
                    return;
                }

                stopEvent.Set();
                listener.Close();
                listener = null;

                lock (connections)
                {
                    foreach (Socket connection in connections)
                    {
                        CloseAbortively(connection);
                    }
                    connections.Clear();
                }

                accept = acceptThread;
                beacon = beaconThread;
                acceptThread = null;
                beaconThread = null;
            }

            accept.Join(2000);
            beacon.Join(2000);
        }

        public void Dispose()
        {
            Stop();
        }

        #region Protocol

        /// <summary>
        /// Answers one command packet as the unit's USB side: returns the answer packets in
        /// order (two only for the last piece of a file transfer: the chunk acknowledgement, then
        /// the stored-file answer). This is the handler to plug into the Jungo stand-in.
        /// </summary>
        public byte[][] Answer(byte[] packet)
        {
            int storagePause;
            return Answer(usbSession, packet, out storagePause);
        }

        /// <summary>
        /// Protocol state of one connection: a file transfer in progress.
        /// </summary>
        private sealed class Session
        {
            public readonly string Name;
            public MemoryStream File;
            public int FileSize;
            public string FileName;
            public DateTime LastTransferPacket;

            public Session(string name)
            {
                Name = name;
            }

            public void EndTransfer()
            {
                File = null;
                FileName = null;
            }
        }

        /// <summary>
        /// Answers one packet within a session. storagePause is the wait, in ms, to leave before
        /// sending the second answer when there is one.
        /// </summary>
        private byte[][] Answer(Session session, byte[] packet, out int storagePause)
        {
            storagePause = 0;
            if (packet == null)
            {
                packet = new byte[0];
            }

            byte command = packet.Length > 4 ? packet[4] : (byte)0;
            int clientId = packet.Length >= CommandHeaderSize ? ReadInt32(packet, 5) : 0;
            WvlConfigCommand cmd = (WvlConfigCommand)command;

            lock (sync)
            {
                if (packet.Length < CommandHeaderSize || packet[0] != Header1 || packet[1] != Header2 ||
                    ReadInt16(packet, 2) != packet.Length - 4)
                {
                    session.EndTransfer();
                    return Reply(session, command, clientId, StatusMalformed, null, "malformed packet");
                }

                byte[] data = new byte[packet.Length - CommandHeaderSize];
                Array.Copy(packet, CommandHeaderSize, data, 0, data.Length);

                if (cmd != WvlConfigCommand.TransferFile)
                {
                    // Any other command abandons a transfer in progress.
                    session.EndTransfer();
                }

                if (!Enum.IsDefined(typeof(WvlConfigCommand), cmd))
                {
                    return Reply(session, command, clientId, StatusUnknownCommand, null, "unknown command");
                }

                if (cmd == WvlConfigCommand.TransferFile)
                {
                    return Transfer(session, clientId, data, out storagePause);
                }

                if (cmd.ToString().StartsWith("Get", StringComparison.Ordinal) ||
                    cmd == WvlConfigCommand.ClientConfigStart || cmd == WvlConfigCommand.ClientConfigEnd ||
                    cmd == WvlConfigCommand.ClientConfigApplySettings)
                {
                    if (data.Length != 0)
                    {
                        return Reply(session, command, clientId, StatusMalformed, null, "unexpected data");
                    }
                    byte[] answer = Get(cmd);
                    if (answer == null || answer.Length > MaxAnswerData)
                    {
                        return Reply(session, command, clientId, StatusRefused, null, "value cannot be sent");
                    }
                    return Reply(session, command, clientId, StatusOk, answer, null);
                }

                string refusal = Set(cmd, data);
                return Reply(session, command, clientId, refusal == null ? StatusOk : StatusRefused, null, refusal);
            }
        }

        /// <summary>
        /// The data answered to a command without data; null when the setting cannot be sent.
        /// </summary>
        private byte[] Get(WvlConfigCommand cmd)
        {
            switch (cmd)
            {
                case WvlConfigCommand.ClientConfigStart: return Int16Bytes((int)ServerMode);
                case WvlConfigCommand.ClientConfigEnd: return new byte[0];
                case WvlConfigCommand.ClientConfigApplySettings:
                    TattleTale = NewTattleTale();
                    return new byte[0];
                case WvlConfigCommand.GetApplicationVersion: return Ascii(ApplicationVersion);
                case WvlConfigCommand.GetFirmwareVersion: return Ascii(FirmwareVersion);
                case WvlConfigCommand.GetSerialNumber: return Ascii(SerialNumber);
                case WvlConfigCommand.GetMacAddress: return MacAddress;
                case WvlConfigCommand.GetStationName: return Ascii(StationName);
                case WvlConfigCommand.GetIPAddress: return Ascii(IPAddress);
                case WvlConfigCommand.GetSubnetMask: return Ascii(SubnetMask);
                case WvlConfigCommand.GetDefaultGateway: return Ascii(DefaultGateway);
                case WvlConfigCommand.GetDhcpMode: return Int16Bytes(DhcpEnabled ? 1 : 0);
                case WvlConfigCommand.GetSsid: return Ascii(Ssid);
                case WvlConfigCommand.GetOperatingMode: return Int16Bytes((int)OperatingMode);
                case WvlConfigCommand.GetNetworkAuthentication: return Int16Bytes((int)NetworkAuthentication);
                case WvlConfigCommand.GetDataEncryption: return Int16Bytes((int)DataEncryption);
                case WvlConfigCommand.GetNetworkKey:
                    {
                        byte[] key = Ascii(NetworkKey);
                        byte[] answer = new byte[2 + key.Length];
                        Array.Copy(Int16Bytes(NetworkKeyIndex), answer, 2);
                        Array.Copy(key, 0, answer, 2, key.Length);
                        return answer;
                    }
                default: return null;
            }
        }

        /// <summary>
        /// Applies a Set command; returns null when done, or why it was refused.
        /// </summary>
        private string Set(WvlConfigCommand cmd, byte[] data)
        {
            string text;
            short value;

            switch (cmd)
            {
                case WvlConfigCommand.SetStationName:
                    if (!ParseText(data, 0, out text)) return "not printable ASCII";
                    StationName = text;
                    return null;
                case WvlConfigCommand.SetSsid:
                    if (!ParseText(data, 0, out text)) return "not printable ASCII";
                    Ssid = text;
                    return null;
                case WvlConfigCommand.SetIPAddress:
                    if (!ParseText(data, 0, out text) || !IsLoopback(text)) return "not a loopback IPv4 address";
                    IPAddress = text;
                    return null;
                case WvlConfigCommand.SetSubnetMask:
                    if (!ParseText(data, 0, out text) || !IsIPv4(text)) return "not an IPv4 address";
                    SubnetMask = text;
                    return null;
                case WvlConfigCommand.SetDefaultGateway:
                    if (!ParseText(data, 0, out text) || !IsIPv4(text)) return "not an IPv4 address";
                    DefaultGateway = text;
                    return null;
                case WvlConfigCommand.SetDhcpMode:
                    if (data.Length != 2) return "not an Int16";
                    DhcpEnabled = ReadInt16(data, 0) != 0;
                    return null;
                case WvlConfigCommand.SetOperatingMode:
                    if (data.Length != 2 || !Enum.IsDefined(typeof(OperatingMode), (int)(value = ReadInt16(data, 0))))
                        return "not an operating mode";
                    OperatingMode = (OperatingMode)value;
                    return null;
                case WvlConfigCommand.SetNetworkAuthentication:
                    if (data.Length != 2 || !Enum.IsDefined(typeof(NetworkAuthentication), (int)(value = ReadInt16(data, 0))))
                        return "not a network authentication";
                    NetworkAuthentication = (NetworkAuthentication)value;
                    return null;
                case WvlConfigCommand.SetDataEncryption:
                    if (data.Length != 2 || !Enum.IsDefined(typeof(DataEncryption), (int)(value = ReadInt16(data, 0))))
                        return "not a data encryption";
                    DataEncryption = (DataEncryption)value;
                    return null;
                case WvlConfigCommand.SetNetworkKey:
                    if (data.Length < 2 || !ParseText(data, 2, out text)) return "not an index and a key";
                    NetworkKeyIndex = ReadInt16(data, 0);
                    NetworkKey = text;
                    return null;
                default:
                    return "unknown command";
            }
        }

        /// <summary>
        /// TransferFile: the announcement (size, type, name), then chunks until every byte is in;
        /// the last chunk is acknowledged and then answered once more when the file is stored.
        /// </summary>
        private byte[][] Transfer(Session session, int clientId, byte[] data, out int storagePause)
        {
            const byte command = (byte)WvlConfigCommand.TransferFile;
            storagePause = 0;

            if (session.File != null && DateTime.UtcNow - session.LastTransferPacket > TransferIdleLimit)
            {
                session.EndTransfer();
            }

            if (session.File == null)
            {
                // Announcement: 4-byte size, 2-byte type, ASCII name.
                string name;
                if (data.Length < 7 || !ParseText(data, 6, out name))
                {
                    return Reply(session, command, clientId, StatusMalformed, null, "bad announcement");
                }
                int size = ReadInt32(data, 0);
                short type = ReadInt16(data, 4);
                if (size < 0 || size > MaxFileSize || !Enum.IsDefined(typeof(WvlTransferFileType), (int)type) ||
                    name != Path.GetFileName(name) || name == "." || name == ".." ||
                    name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    return Reply(session, command, clientId, StatusRefused, null, "file refused: " + name);
                }

                session.File = new MemoryStream();
                session.FileSize = size;
                session.FileName = name;
                session.LastTransferPacket = DateTime.UtcNow;
                byte[] ack = Reply(session, command, clientId, StatusOk, null, "announce " + name + ", " + size + " bytes")[0];
                if (size > 0)
                {
                    return new byte[][] { ack };
                }
                return new byte[][] { ack, Store(session, clientId, out storagePause) };
            }

            if (session.File.Length + data.Length > session.FileSize)
            {
                session.EndTransfer();
                return Reply(session, command, clientId, StatusMalformed, null, "chunk past the announced size");
            }

            session.File.Write(data, 0, data.Length);
            session.LastTransferPacket = DateTime.UtcNow;
            byte[] chunkAck = Reply(session, command, clientId, StatusOk, null,
                "chunk " + session.File.Length + "/" + session.FileSize)[0];
            if (session.File.Length < session.FileSize)
            {
                return new byte[][] { chunkAck };
            }
            return new byte[][] { chunkAck, Store(session, clientId, out storagePause) };
        }

        /// <summary>
        /// Stores the completed file and builds the answer that follows the storage pause.
        /// </summary>
        private byte[] Store(Session session, int clientId, out int storagePause)
        {
            int size = session.FileSize;
            // The client waits size/50 ms plus 30% (without limit under 50 bytes): pause size/200 ms,
            // at least 5 ms, but never more than half the client's wait.
            int clientWait = size / 50 + (int)(size / 50 * 0.3);
            storagePause = Math.Max(5, size / 200);
            if (clientWait > 0)
            {
                storagePause = Math.Min(storagePause, clientWait / 2);
            }

            string path = Path.Combine(FileFolder, session.FileName);
            byte[] content = session.File.ToArray();
            session.EndTransfer();
            try
            {
                Directory.CreateDirectory(FileFolder);
                File.WriteAllBytes(path, content);
            }
            catch (Exception e)
            {
                return Reply(session, (byte)WvlConfigCommand.TransferFile, clientId, StatusTransferFailed, null,
                    "storing " + path + " failed: " + e.Message)[0];
            }
            return Reply(session, (byte)WvlConfigCommand.TransferFile, clientId, StatusOk, null,
                "stored " + path + " (" + content.Length + " bytes)")[0];
        }

        /// <summary>
        /// Builds one answer: header, length, command, client id, status, data; and logs it.
        /// </summary>
        private byte[][] Reply(Session session, byte command, int clientId, short status, byte[] data, string note)
        {
            int dataLength = data == null ? 0 : data.Length;
            byte[] answer = new byte[11 + dataLength];
            answer[0] = Header1;
            answer[1] = Header2;
            WriteInt16(answer, 2, (short)(answer.Length - 4));
            answer[4] = command;
            WriteInt32(answer, 5, clientId);
            WriteInt16(answer, 9, status);
            if (dataLength > 0)
            {
                Array.Copy(data, 0, answer, 11, dataLength);
            }

            TextWriter log = Log;
            if (log != null)
            {
                string name = Enum.IsDefined(typeof(WvlConfigCommand), (WvlConfigCommand)command)
                    ? ((WvlConfigCommand)command).ToString() : "command " + command;
                log.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}: status {4}{5}", DateTime.Now, SerialNumber,
                    session.Name, name, status, note == null ? "" : " (" + note + ")");
            }
            return new byte[][] { answer };
        }

        #endregion

        #region TCP and beacon

        private void AcceptLoop(object state)
        {
            object[] args = (object[])state;
            Socket socket = (Socket)args[0];
            ManualResetEvent stop = (ManualResetEvent)args[1];

            while (!stop.WaitOne(0))
            {
                Socket connection;
                try
                {
                    connection = socket.Accept();
                }
                catch (Exception)
                {
                    return;
                }

                lock (connections)
                {
                    if (stop.WaitOne(0))
                    {
                        CloseAbortively(connection);
                        return;
                    }
                    connections.Add(connection);
                }

                Thread thread = new Thread(Serve);
                thread.IsBackground = true;
                thread.Name = "WVL2 unit " + address + " connection";
                thread.Start(new object[] { connection, stop });
            }
        }

        /// <summary>
        /// Serves one connection: reads each command whole, writes each answer in one Send.
        /// </summary>
        private void Serve(object state)
        {
            object[] args = (object[])state;
            Socket connection = (Socket)args[0];
            ManualResetEvent stop = (ManualResetEvent)args[1];

            try
            {
                connection.NoDelay = true;
                Session session = new Session("tcp " + connection.RemoteEndPoint);
                byte[] head = new byte[4];
                while (ReadFully(connection, head, 0, 4))
                {
                    int length = ReadInt16(head, 2);
                    bool framed = head[0] == Header1 && head[1] == Header2 && length >= 0;
                    byte[] packet = new byte[4 + (framed ? length : 0)];
                    Array.Copy(head, packet, 4);
                    if (framed && !ReadFully(connection, packet, 4, length))
                    {
                        break;
                    }

                    int storagePause;
                    byte[][] answers = Answer(session, packet, out storagePause);
                    connection.Send(answers[0]);
                    for (int i = 1; i < answers.Length; i++)
                    {
                        if (stop.WaitOne(storagePause))
                        {
                            return;
                        }
                        connection.Send(answers[i]);
                    }

                    if (!framed)
                    {
                        // Without a valid header the stream cannot be followed any further.
                        break;
                    }
                }
            }
            catch (Exception)
            {
                // The client went away or the unit stopped.
            }
            finally
            {
                lock (connections)
                {
                    connections.Remove(connection);
                }
                CloseAbortively(connection);
            }
        }

        private void BeaconLoop(object state)
        {
            ManualResetEvent stop = (ManualResetEvent)state;
            try
            {
                using (Socket udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    udp.Bind(new IPEndPoint(System.Net.IPAddress.Parse(address), 0));
                    IPEndPoint target = new IPEndPoint(System.Net.IPAddress.Loopback, BeaconPort);
                    do
                    {
                        string beacon = string.Join("\u0001", new string[]
                        {
                            IPAddress, SerialNumber, StationName, TattleTale, ServerMode.ToString()
                        });
                        try
                        {
                            udp.SendTo(Encoding.ASCII.GetBytes(beacon), target);
                        }
                        catch (SocketException)
                        {
                            // Nobody listening is no reason to stop beaconing.
                        }
                    }
                    while (!stop.WaitOne(BeaconInterval));
                }
            }
            catch (Exception e)
            {
                TextWriter log = Log;
                if (log != null)
                {
                    log.WriteLine("{0} beacon stopped: {1}", SerialNumber, e.Message);
                }
            }
        }

        private static bool ReadFully(Socket socket, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int read = socket.Receive(buffer, offset, count, SocketFlags.None);
                if (read <= 0)
                {
                    return false;
                }
                offset += read;
                count -= read;
            }
            return true;
        }

        /// <summary>
        /// Closes with a reset, so no TIME_WAIT keeps the port from being bound again.
        /// </summary>
        private static void CloseAbortively(Socket socket)
        {
            try
            {
                socket.LingerState = new LingerOption(true, 0);
            }
            catch (Exception)
            {
            }
            socket.Close();
        }

        #endregion

        #region Helpers

        private string NewTattleTale()
        {
            int count = Interlocked.Increment(ref tattleTaleCount);
            return count.ToString("D4") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static bool IsIPv4(string text)
        {
            System.Net.IPAddress parsed;
            return System.Net.IPAddress.TryParse(text, out parsed) && parsed.AddressFamily == AddressFamily.InterNetwork &&
                text.Split('.').Length == 4;
        }

        private static bool IsLoopback(string text)
        {
            return IsIPv4(text) && text.StartsWith("127.", StringComparison.Ordinal);
        }

        private static void RequireLoopback(string value, string name)
        {
            if (!IsLoopback(value))
            {
                throw new ArgumentException("Only loopback IPv4 addresses (127.x.x.x) are allowed here.", name);
            }
        }

        /// <summary>
        /// Reads data from offset as printable ASCII text.
        /// </summary>
        private static bool ParseText(byte[] data, int offset, out string text)
        {
            text = null;
            for (int i = offset; i < data.Length; i++)
            {
                if (data[i] < 0x20 || data[i] > 0x7E)
                {
                    return false;
                }
            }
            text = Encoding.ASCII.GetString(data, offset, data.Length - offset);
            return true;
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text ?? string.Empty);
        }

        private static byte[] Int16Bytes(int value)
        {
            byte[] bytes = new byte[2];
            WriteInt16(bytes, 0, (short)value);
            return bytes;
        }

        private static short ReadInt16(byte[] buffer, int offset)
        {
            return (short)((buffer[offset] << 8) | buffer[offset + 1]);
        }

        private static int ReadInt32(byte[] buffer, int offset)
        {
            return (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
        }

        private static void WriteInt16(byte[] buffer, int offset, short value)
        {
            buffer[offset] = (byte)(value >> 8);
            buffer[offset + 1] = (byte)value;
        }

        private static void WriteInt32(byte[] buffer, int offset, int value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        #endregion
    }
}
