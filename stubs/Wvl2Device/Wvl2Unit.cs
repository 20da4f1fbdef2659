// STAND-IN for one WVL2 unit (an Ethernet-to-wireless bridge, a device that cannot be had here).
// Written from the program's own callers: WvlClient.cs for the configuration protocol,
// WvlListenerUdp.cs for the beacon. It keeps its settings in memory and stores received files
// in a folder. Its IPAddress setting only takes loopback addresses, since beacons carry it and
// the manager connects to it.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Dorvodor.WVL2.Hardware;

namespace Wvl2Device
{
    /// <summary>
    /// One simulated WVL2 unit: answers the configuration protocol on TCP port 1717 at
    /// <see cref="Address"/> (one thread per connection) and through <see cref="Answer"/> (for the
    /// Jungo stand-in); while started, beacons to UDP 127.0.0.1:9294 every 2 s.
    /// Answer status: 0 done, 1 unknown, malformed or refused.
    /// </summary>
    public class Wvl2Unit : IDisposable
    {
        private readonly object sync = new object();
        private readonly List<Socket> connections = new List<Socket>();
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private Socket listener;

        /// <summary>The file being received by TransferFile (one at a time), or null.</summary>
        private MemoryStream file;
        private int fileSize;
        private string fileName;

        /// <summary>
        /// A unit at a loopback address; its IPAddress setting starts equal to it.
        /// </summary>
        public Wvl2Unit(string address = "127.0.0.1")
        {
            Address = IPAddress = address;
        }

        /// <summary>The address the unit serves TCP at; follows IPAddress once settings are applied.</summary>
        public string Address { get; set; }

        /// <summary>The IP address setting, carried by beacons.</summary>
        public string IPAddress { get; set; }

        /// <summary>The 6-byte MAC address.</summary>
        public byte[] MacAddress { get; set; } = new byte[] { 0x00, 0x0F, 0x3F, 0x12, 0x34, 0x56 };

        /// <summary>Version text, such as "2.1.0.7".</summary>
        public string ApplicationVersion { get; set; } = "2.1.0.7";

        public string StationName { get; set; } = "WVL2 Unit";
        public string SerialNumber { get; set; } = "000123456789";
        public string FirmwareVersion { get; set; } = "1.4.2";
        public string SubnetMask { get; set; } = "255.0.0.0";
        public string DefaultGateway { get; set; } = "0.0.0.0";
        public bool DhcpEnabled { get; set; }
        public string Ssid { get; set; } = "WVL2";
        public OperatingMode OperatingMode { get; set; } = OperatingMode.Infrastructure;
        public NetworkAuthentication NetworkAuthentication { get; set; } = NetworkAuthentication.WPA2_PSK;
        public DataEncryption DataEncryption { get; set; } = DataEncryption.AES;
        public string NetworkKey { get; set; } = "wvl2-network-key";
        public short NetworkKeyIndex { get; set; } = 1;
        public WvlServerMode ServerMode { get; set; }

        /// <summary>Text beacons carry; ClientConfigApplySettings gives it a new value.</summary>
        public string TattleTale { get; set; } = NewTattleTale();

        /// <summary>Folder received files are stored in (created when needed).</summary>
        public string FileFolder { get; set; } = Path.Combine(Path.GetTempPath(), "wvl2-files");

        /// <summary>When set, one line is written for each command answered.</summary>
        public TextWriter Log { get; set; }

        /// <summary>
        /// Starts serving TCP at Address:1717 and beaconing. Call once.
        /// </summary>
        public void Start()
        {
            Listen();
            new Thread(BeaconLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves TCP at Address:1717 from a new listener.
        /// </summary>
        private void Listen()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(System.Net.IPAddress.Parse(Address), 1717));
            socket.Listen(16);
            listener = socket;
            new Thread(() => AcceptLoop(socket)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops serving and beaconing, closes every connection and frees the port.
        /// </summary>
        public void Dispose()
        {
            if (listener == null)
            {
                return;
            }
            lock (connections)
            {
                stop.Set();
                listener.Close();
                connections.ForEach(Abort);
                connections.Clear();
            }
        }

        /// <summary>
        /// Answers one command packet (the USB side): the answers in order, two only for the end
        /// of a file transfer (the acknowledgement, then the stored-file answer).
        /// </summary>
        public byte[][] Answer(byte[] packet)
        {
            int pause;
            return Answer(packet, out pause);
        }

        /// <summary>
        /// Answers one packet; pause is the storage pause in ms before a second answer.
        /// </summary>
        private byte[][] Answer(byte[] packet, out int pause)
        {
            pause = 0;
            byte command = packet.Length > 4 ? packet[4] : (byte)0;
            int clientId = packet.Length >= 9 ? ReadInt32(packet, 5) : 0;
            lock (sync)
            {
                try
                {
                    if (packet[0] == 3 && packet[1] == 3 && ReadInt16(packet, 2) == packet.Length - 4)
                    {
                        byte[] data = packet.Skip(9).ToArray();
                        if (command == (byte)WvlConfigCommand.TransferFile)
                        {
                            return Transfer(clientId, data, out pause);
                        }
                        byte[] answer = Execute((WvlConfigCommand)command, data);
                        if (answer != null)
                        {
                            return new[] { Reply(command, clientId, 0, answer) };
                        }
                    }
                }
                catch (Exception)
                {
                    // Too short, or the file could not be stored: answered as refused below.
                }
                return new[] { Reply(command, clientId, 1, null) };
            }
        }

        /// <summary>
        /// Carries out a command other than TransferFile: the answer data, or null when refused.
        /// </summary>
        private byte[] Execute(WvlConfigCommand command, byte[] data)
        {
            string text = Encoding.ASCII.GetString(data);
            switch (command)
            {
                case WvlConfigCommand.ClientConfigStart: return Int16Bytes((int)ServerMode);
                case WvlConfigCommand.ClientConfigEnd: break;
                case WvlConfigCommand.ClientConfigApplySettings:
                    TattleTale = NewTattleTale();
                    if (IPAddress != Address)
                    {
                        // The unit answers at its new address; open connections finish as before.
                        Address = IPAddress;
                        if (listener != null)
                        {
                            listener.Close();
                            Listen();
                        }
                    }
                    break;
                case WvlConfigCommand.GetApplicationVersion: return Ascii(ApplicationVersion);
                case WvlConfigCommand.GetFirmwareVersion: return Ascii(FirmwareVersion);
                case WvlConfigCommand.GetSerialNumber: return Ascii(SerialNumber);
                case WvlConfigCommand.GetMacAddress: return MacAddress;
                case WvlConfigCommand.GetStationName: return Ascii(StationName);
                case WvlConfigCommand.SetStationName: StationName = text; break;
                case WvlConfigCommand.GetIPAddress: return Ascii(IPAddress);
                case WvlConfigCommand.SetIPAddress:
                    // Beacons carry it and the manager connects to it: loopback only.
                    System.Net.IPAddress address;
                    if (!System.Net.IPAddress.TryParse(text, out address) || !System.Net.IPAddress.IsLoopback(address))
                    {
                        return null;
                    }
                    IPAddress = text;
                    break;
                case WvlConfigCommand.GetSubnetMask: return Ascii(SubnetMask);
                case WvlConfigCommand.SetSubnetMask: SubnetMask = text; break;
                case WvlConfigCommand.GetDefaultGateway: return Ascii(DefaultGateway);
                case WvlConfigCommand.SetDefaultGateway: DefaultGateway = text; break;
                case WvlConfigCommand.GetDhcpMode: return Int16Bytes(DhcpEnabled ? 1 : 0);
                case WvlConfigCommand.SetDhcpMode: DhcpEnabled = ReadInt16(data, 0) != 0; break;
                case WvlConfigCommand.GetSsid: return Ascii(Ssid);
                case WvlConfigCommand.SetSsid: Ssid = text; break;
                case WvlConfigCommand.GetOperatingMode: return Int16Bytes((int)OperatingMode);
                case WvlConfigCommand.SetOperatingMode: OperatingMode = (OperatingMode)ReadInt16(data, 0); break;
                case WvlConfigCommand.GetNetworkAuthentication: return Int16Bytes((int)NetworkAuthentication);
                case WvlConfigCommand.SetNetworkAuthentication:
                    NetworkAuthentication = (NetworkAuthentication)ReadInt16(data, 0);
                    break;
                case WvlConfigCommand.GetDataEncryption: return Int16Bytes((int)DataEncryption);
                case WvlConfigCommand.SetDataEncryption: DataEncryption = (DataEncryption)ReadInt16(data, 0); break;
                case WvlConfigCommand.GetNetworkKey: return Int16Bytes(NetworkKeyIndex).Concat(Ascii(NetworkKey)).ToArray();
                case WvlConfigCommand.SetNetworkKey:
                    NetworkKeyIndex = ReadInt16(data, 0);
                    NetworkKey = text.Substring(2);
                    break;
                default: return null;
            }
            return new byte[0];
        }

        /// <summary>
        /// TransferFile: the announcement (4-byte size, 2-byte type, ASCII name), then chunks; each
        /// is acknowledged, and once every byte is in the file is stored and answered once more.
        /// </summary>
        private byte[][] Transfer(int clientId, byte[] data, out int pause)
        {
            const byte command = (byte)WvlConfigCommand.TransferFile;
            pause = 0;
            if (file == null)
            {
                fileSize = ReadInt32(data, 0);
                fileName = Encoding.ASCII.GetString(data, 6, data.Length - 6);
                file = new MemoryStream();
            }
            else
            {
                file.Write(data, 0, data.Length);
            }
            if (file.Length < fileSize)
            {
                return new[] { Reply(command, clientId, 0, null) };
            }

            byte[] content = file.ToArray();
            file = null;
            Directory.CreateDirectory(FileFolder);
            File.WriteAllBytes(Path.Combine(FileFolder, fileName), content);
            // Storing takes 200 ms plus 1 ms per 100 bytes; the client waits at least its normal
            // timeout (1000 ms), and fileSize/50 ms + 30% for a larger file.
            pause = 200 + fileSize / 100;
            return new[] { Reply(command, clientId, 0, null), Reply(command, clientId, 0, null) };
        }

        /// <summary>
        /// Builds one answer (header, length, command, client id, status, data) and logs it.
        /// </summary>
        private byte[] Reply(byte command, int clientId, int status, byte[] data)
        {
            data = data ?? new byte[0];
            byte[] answer = new byte[11 + data.Length];
            answer[0] = answer[1] = 3;
            Int16Bytes(answer.Length - 4).CopyTo(answer, 2);
            answer[4] = command;
            Int16Bytes(clientId >> 16).CopyTo(answer, 5);
            Int16Bytes(clientId).CopyTo(answer, 7);
            Int16Bytes(status).CopyTo(answer, 9);
            data.CopyTo(answer, 11);
            if (Log != null)
            {
                Log.WriteLine("{0:HH:mm:ss.fff} {1} {2}: status {3}", DateTime.Now, SerialNumber, (WvlConfigCommand)command, status);
            }
            return answer;
        }

        private void AcceptLoop(Socket socket)
        {
            while (true)
            {
                Socket connection;
                try
                {
                    connection = socket.Accept();
                }
                catch (Exception)
                {
                    return; // Dispose, or a new address, closed the listener.
                }
                lock (connections)
                {
                    if (stop.WaitOne(0))
                    {
                        Abort(connection);
                        return;
                    }
                    connections.Add(connection);
                }
                new Thread(() => Serve(connection)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Serves one connection: reads each command whole, writes each answer in one Send.
        /// </summary>
        private void Serve(Socket connection)
        {
            try
            {
                connection.NoDelay = true;
                byte[] head = new byte[4];
                while (ReadFully(connection, head, 0))
                {
                    // Without a valid header the stream cannot be followed: answer and close.
                    bool framed = head[0] == 3 && head[1] == 3;
                    byte[] packet = framed ? new byte[4 + ReadInt16(head, 2)] : head;
                    Array.Copy(head, packet, 4);
                    if (!ReadFully(connection, packet, 4))
                    {
                        break;
                    }
                    int pause;
                    byte[][] answers = Answer(packet, out pause);
                    connection.Send(answers[0]);
                    if (answers.Length > 1 && !stop.WaitOne(pause))
                    {
                        connection.Send(answers[1]);
                    }
                    if (!framed)
                    {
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
                    if (connections.Remove(connection))
                    {
                        Abort(connection);
                    }
                }
            }
        }

        private void BeaconLoop()
        {
            using (UdpClient udp = new UdpClient())
            {
                IPEndPoint target = new IPEndPoint(System.Net.IPAddress.Loopback, 9294);
                do
                {
                    byte[] beacon = Encoding.ASCII.GetBytes(string.Join("\u0001",
                        IPAddress, SerialNumber, StationName, TattleTale, ServerMode));
                    udp.Send(beacon, beacon.Length, target);
                }
                while (!stop.WaitOne(2000));
            }
        }

        private static bool ReadFully(Socket socket, byte[] buffer, int offset)
        {
            while (offset < buffer.Length)
            {
                int read = socket.Receive(buffer, offset, buffer.Length - offset, SocketFlags.None);
                if (read == 0)
                {
                    return false;
                }
                offset += read;
            }
            return true;
        }

        /// <summary>
        /// Closes with a reset, so no TIME_WAIT keeps the port from being bound again.
        /// </summary>
        private static void Abort(Socket socket)
        {
            socket.LingerState = new LingerOption(true, 0);
            socket.Close();
        }

        private static string NewTattleTale()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        private static byte[] Int16Bytes(int value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }

        private static short ReadInt16(byte[] buffer, int offset)
        {
            return (short)(buffer[offset] << 8 | buffer[offset + 1]);
        }

        private static int ReadInt32(byte[] buffer, int offset)
        {
            return ReadInt16(buffer, offset) << 16 | (ushort)ReadInt16(buffer, offset + 2);
        }
    }
}
