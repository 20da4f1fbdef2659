using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dorvodor.WVL2.Hardware
{
    /// <summary>
    /// Supports wireless and USB connections to a WVL 2.
    /// </summary>
    public class WvlClient : IDisposable
    {
        /// See TS document 31000501 – WVL 2 Configuration Messages.
        private const byte Header1 = 3;
        private const byte Header2 = 3;
        // Client Id is set static for this application.
        private const Int32 ClientId = 128;

        /// <summary>
        /// A response needs at least 11 bytes: two header bytes, a two-byte length, the command
        /// byte, a four-byte client id and a two-byte status.
        /// </summary>
        private const Int32 MinRxPacketLength = 11;
        /// <summary>
        /// A command has at least 9 bytes: two header bytes, a two-byte length, the command byte
        /// and a four-byte client id.
        /// </summary>
        private const Int32 MinTxPacketLength = 9;
        /// <summary>
        /// Every response is received into one buffer of this size, so a response can carry at most
        /// 256 - 11 = 245 data bytes. This is why the getters use 245-byte buffers.
        /// </summary>
        private const Int32 MaxRxBufferSize = 256;

        private const Int32 MessageHeaderOffset = 0;
        private const Int32 MessageLengthOffset = 2;
        private const Int32 MessageCommandOffset = 4;
        private const Int32 MessageClientIdOffset = 5;

        /// <summary>
        /// Command data and response status both start at offset 9. In a response the two-byte
        /// status sits where command data would be, so response data starts two bytes later, at 11.
        /// </summary>
        private const Int32 MessageTxDataOffset = 9;
        private const Int32 MessageRxDataOffset = 11;
        private const Int32 MessageStatusOffset = 9;

        // Adds 30% to the timeout value to account for file transfer overhead.
        private const Double FileTransferTimeoutBuffer = 0.3;

        /// <summary>
        /// Length of commands containing no data. Header1 + Header2 + Length + Command + ClientId + Status 
        /// </summary>
        private const Int32 RxNonDataSize = 7;

        /// <summary>
        /// Information on the WVL.
        /// </summary>
        private WvlInfo wvlInfo;
        /// <summary>
        /// Communications class (TCP or USB).
        /// </summary>
        private IWvlComm wvlComm;
        /// <summary>
        /// Buffer used to receive response from the WVL 2.
        /// Maximum response size is less than 256 bytes.
        /// </summary>
        private Byte[] rxBuffer;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="wvlInfo">Information of the WVL.</param>
        /// <exception cref="System.ArgumentNullException">
        /// The parameter wvlInfo cannot be null.
        /// </exception>
        public WvlClient(
            WvlInfo wvlInfo
        )
        {
            if (wvlInfo == null)
            {
                throw new ArgumentNullException("wvlInfo");
            }
            this.wvlInfo = wvlInfo;

            // The connection type picks the transport. Everything after this talks to the WVL only
            // through IWvlComm.
            switch(this.wvlInfo.ConnectionType)
            {
                case WvlConnectionType.Wireless:
                    wvlComm = new WvlCommTcp(this.wvlInfo.IPAddress);
                break;

                case WvlConnectionType.Usb:
                    wvlComm = new WvlCommUsb(this.wvlInfo.UsbDevice);
                break;
            }

            // This one buffer is reused by every ReadCommand call, so each call overwrites the
            // previous response. Only one request and response should be in progress per client at
            // a time.
            rxBuffer = new Byte[MaxRxBufferSize];
        }

        /// <summary>
        /// Gets whether there is a connection with the WVL.
        /// </summary>
        public Boolean Connected
        {
            get
            {
                return wvlComm.Connected;
            }
        }

        public event FileTransferredEventHandler FileTransferred;

        public WvlInfo WvlInfo
        {
            get
            {
                return wvlInfo;
            }
        }

        /// <summary>
        /// Creates a connection with the WVL.
        /// </summary>
        /// <remarks>
        /// After connecting with the WVL, you must use ConnectionEstablished to determine
        /// if the connection is working and the WVL is actually responding as expected
        /// over the communications channel. Only wireless WVLs send out a data stream packet
        /// telling you it is there over USB. WVLs connected over USB must have at least one
        /// command send to it (e.g. GetApplicationVersion) to confirm they are there.
        /// </remarks>
        public void Connect()
        {
            wvlComm.Connect();
        }

        /// <summary>
        /// Closes the connection with the WVL.
        /// </summary>
        public void Disconnect()
        {
            wvlComm.Disconnect();
        }

        /// <summary>
        /// Constructs the configuration command message to send to the WVL 2.
        /// </summary>
        /// <param name="command">Command.</param>
        /// <param name="data">Data (if required).</param>
        /// <param name="dataLength">Data length, or 0 if no data.</param>        
        /// <returns>Configuration command message.</returns>
        /// <exception cref="System.ArgumentException">
        /// command is not a known WvlConfigCommand.
        /// -or-
        /// data not specified when dataLength > 0.
        /// -or-
        /// dataLength is greater than the data length of parameter data.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// data is null when dataLength > 0.
        /// </exception>
        /// <remarks>
        /// Don't need to use IPAddress.HostToNetworkOrder for anything other than TXLength
        /// and ClientId, as those are the only two more than a byte.
        /// </remarks>
        private static Byte[] BuildCommandMessage(
            WvlConfigCommand command,
            Byte[] data,
            Int16 dataLength
        )
        {
            // Only defined enum values can be sent, because the command is written as a single
            // byte and echoed back for matching.
            if (!Enum.IsDefined(typeof(WvlConfigCommand), command))
            {
                throw new ArgumentException("command");
            }

            if (dataLength > 0)
            {
                if (data == null)
                {
                    throw new ArgumentNullException("data");
                }
                else if (dataLength > data.Length)
                {
                    throw new ArgumentException("dataLength");
                }
            }

            // Calculate packet length.
            Int16 packetLength = MinTxPacketLength;
            // The packet is 9 fixed bytes plus the data, e.g. 9 + 2 data bytes = 11 bytes.
            packetLength += dataLength;

            Byte[] txBuffer = new Byte[packetLength];

            // Set up packet.

            txBuffer[MessageHeaderOffset] = Header1;
            txBuffer[MessageHeaderOffset + 1] = Header2;
            // The length field counts every byte after the header and the length field itself.
            // With no data that is 9 - 4 = 5 (command plus client id); with 2 data bytes it is 7.
            Int16 payloadLength = (Int16) (packetLength - MessageCommandOffset);

            // Length in network byte order.
            Byte[] txLength = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(payloadLength));
            txBuffer[MessageLengthOffset] = txLength[0];
            txBuffer[MessageLengthOffset + 1] = txLength[1];

            txBuffer[MessageCommandOffset] = (Byte)command;

            // The client id takes four bytes, most significant first, so 128 goes out as 0x00,
            // 0x00, 0x00, 0x80.
            Byte[] clientId = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(ClientId));
            txBuffer[MessageClientIdOffset] = clientId[0];
            txBuffer[MessageClientIdOffset + 1] = clientId[1];
            txBuffer[MessageClientIdOffset + 2] = clientId[2];
            txBuffer[MessageClientIdOffset + 3] = clientId[3];

            if (dataLength > 0)
            {
                // Only the first dataLength bytes are copied, so a partly filled buffer (such as
                // the last file chunk) sends just its valid bytes.
                Array.Copy(data, 0, txBuffer, MessageTxDataOffset, dataLength);
            }

            return txBuffer;
        }

        /// <summary>
        /// Sends a command with no data to the WVL 2.
        /// </summary>
        /// <param name="command">Command.</param>
        /// <exception cref="System.ArgumentException">
        /// command is not a known WvlConfigCommand.
        /// </exception>
        private Boolean SendCommand(WvlConfigCommand command)
        {
            return SendCommand(command, null, 0);
        }

        /// <summary>
        /// Sends a command with data to the WVL 2.
        /// </summary>
        /// <param name="command">Command.</param>
        /// <exception cref="System.ArgumentException">
        /// command is not a known WvlConfigCommand.
        /// -or-
        /// data not specified when dataLength > 0.
        /// -or-
        /// dataLength is greater than the data length of parameter data.
        /// </exception>
        /// <exception cref="System.ArgumentNullException">
        /// data is null when dataLength > 0.
        /// </exception>
        private Boolean SendCommand(WvlConfigCommand command, Byte[] data, Int16 dataLength)
        {
            Byte[] txBuffer = BuildCommandMessage(command, data, dataLength);

            // A short send counts as failure. There is no retry, and the caller does not read a
            // response.
            int numberBytesSent = wvlComm.Send(txBuffer, 0, txBuffer.Length);
            if (numberBytesSent == txBuffer.Length)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Used when the response data is not needed. Only the header, command, client id and
        /// status are checked.
        /// </summary>
        private Boolean ReadCommand(WvlConfigCommand expectedCommand)
        {
            int dataBytesRead = 0;
            return ReadCommand(expectedCommand, null, out dataBytesRead);
        }
        
        /// <summary>
        /// Reads the response from the WVL, returning it in dataBytes.
        /// </summary>
        /// <remarks>
        /// For multi-packet responses, this method will return false if no 
        /// response is received within the preset maximum bytes to receive. Current
        /// TCP timeout is 1500ms (1.5s), which should be enough to receive the entire
        /// WVL response. Assuming standard WLAN transmission rates.
        /// </remarks>
        private Boolean ReadCommand(WvlConfigCommand expectedCommand, Byte[] data, out int dataBytesRead)
        {
            // A response is accepted only if all of these hold: at least 11 bytes arrived, both
            // header bytes match, the echoed command matches, the client id is 128, and the status
            // is 0. Any mismatch returns false without reading more.
            int numberBytesReceived = 0;
            dataBytesRead = 0;

            // Assuming a properly formatted response, this will return just what is in the pipe.
            // Timeouts and closed connections are handled by the comm class.
            try
            {
                // The whole response is expected from this single Receive call. Nothing here
                // reassembles a response that arrives in pieces.
                numberBytesReceived = wvlComm.Receive(rxBuffer, 0, rxBuffer.Length);
            }
            catch(SocketException)
            {
                return false;
            }

            if (numberBytesReceived < MinRxPacketLength)
            {
                return false;
            }

            if ((rxBuffer[MessageHeaderOffset] != Header1) || (rxBuffer[MessageHeaderOffset + 1] != Header2))
            {
                return false;
            }

            // The length counts command, client id, status and data. It is read before the command
            // check because the data size is derived from it further down.
            Int32 rxLength = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, MessageLengthOffset));

            if (rxBuffer[MessageCommandOffset] != (Byte)expectedCommand)
            {
                return false;
            }

            Int32 responseClientId = IPAddress.NetworkToHostOrder(BitConverter.ToInt32(rxBuffer, MessageClientIdOffset));
            if (responseClientId != ClientId)
            {
                return false;
            }

            // The status is a big-endian 16-bit value, and any nonzero value is reported as
            // failure.
            Int32 status = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, MessageStatusOffset));
            if (status != 0)
            {
                return false;
            }

            // The data size comes from the length field minus the 7 non-data bytes, not from the
            // number of bytes received. For example, a length of 9 means 2 data bytes. This value
            // is set even when data is null.
            dataBytesRead = rxLength - RxNonDataSize;
            if (dataBytesRead > 0 && data != null)
            {
                // At most 245 data bytes fit after offset 11 in the 256-byte receive buffer.
                if (dataBytesRead > rxBuffer.Length - MessageRxDataOffset)
                {
                    // Buffer overrun. Should never happen
                    return false;
                }
                else if (dataBytesRead > data.Length)
                {
                    // A caller buffer that is too small fails the whole read instead of truncating
                    // it.
                    return false;
                }

                Array.Copy(rxBuffer, MessageRxDataOffset, data, 0, dataBytesRead);
            }

            return true;
        }

        // ---------------------------------------------------------------------------
        // ---------------------------------------------------------------------------
        // WVL 2 Configuration Commands
        // Checked against TS document 31000500.
        // Each command connects, sends over the data, and determines the status of the
        // command (which should be 0 in general applications).
        // ---------------------------------------------------------------------------
        // ---------------------------------------------------------------------------

        /// <summary>
        /// Apply all modified settings to the WVL.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean ApplySettings()
        {
            if (SendCommand(WvlConfigCommand.ClientConfigApplySettings) &&
                ReadCommand(WvlConfigCommand.ClientConfigApplySettings))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Signals the end of the client configuration session on the WVL.
        /// </summary>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean EndConfigSession()
        {
            if (SendCommand(WvlConfigCommand.ClientConfigEnd) &&
                ReadCommand(WvlConfigCommand.ClientConfigEnd))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the version of the application software the WVL is currently running.
        /// </summary>
        /// <param name="applicationVersion">Version.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetApplicationVersion(ref Version applicationVersion)
        {
            Int32 versionLength = 0;
            Byte[] versionBytes = new Byte[245];

            // The response is text padded with null characters. Trim removes the padding before
            // parsing.
            if (SendCommand(WvlConfigCommand.GetApplicationVersion) &&
                ReadCommand(WvlConfigCommand.GetApplicationVersion, versionBytes, out versionLength))
            {
                // Convert null-terminated string (actually 256 byte array).
                String versionString = Encoding.Default.GetString(versionBytes, 0, versionLength).Trim('\0');
                // For some reason, this method requires a ref object. So have to parse the
                // version before calling.
                try
                {
                    // Version throws on text it cannot parse. That is caught and reported as
                    // false, and the ref argument keeps its previous value.
                    applicationVersion = new Version(versionString);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the state of data encryption. The return value is different than the
        /// setting value.
        /// </summary>
        /// <param name="dataEncryption">DataEncryption.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetDataEncryption(ref DataEncryption dataEncryption)
        {
            Int32 dataBytesRead = 0;
            // This local buffer hides the field. The field still receives the raw packet, and this
            // buffer gets only the data bytes.
            Byte[] rxBuffer = new Byte[245];

            // At least two data bytes are required before they are read as a big-endian Int16.
            if (SendCommand(WvlConfigCommand.GetDataEncryption) &&
                ReadCommand(WvlConfigCommand.GetDataEncryption, rxBuffer, out dataBytesRead) &&
                dataBytesRead >= 2)
            {
                Int16 dataEncryptionInt = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, 0));
                // A value outside the enum returns false and leaves the ref argument unchanged.
                if (Enum.IsDefined(typeof(DataEncryption), (Int32)dataEncryptionInt))
                {
                    dataEncryption = (DataEncryption)dataEncryptionInt;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the default gateway.
        /// </summary>
        /// <param name="defaultGateway">Default gateway.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetDefaultGateway(ref String defaultGateway)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetDefaultGateway) &&
                ReadCommand(WvlConfigCommand.GetDefaultGateway, rxBuffer, out dataBytesRead))
            {
                // Convert null-terminated string (actually 256 byte array).
                defaultGateway = Encoding.Default.GetString(rxBuffer, 0, dataBytesRead).Trim('\0');
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets whether WVL is using DHCP to get an IP address and other network settings.
        /// </summary>
        /// <param name="enabled">True if DHCP is enabled, false otherwise.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetDhcpMode(ref Boolean enabled)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetDhcpMode) &&
                ReadCommand(WvlConfigCommand.GetDhcpMode, rxBuffer, out dataBytesRead) &&
                dataBytesRead >= 2)
            {
                // Convert.ToBoolean makes any nonzero value true.
                enabled = Convert.ToBoolean(IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, 0)));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the firmware version of the WVL. Not to be confused with the application version.
        /// </summary>
        /// <param name="firmwareVersion">Firmware version.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetFirmwareVersion(ref String firmwareVersion)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetFirmwareVersion) &&
                ReadCommand(WvlConfigCommand.GetFirmwareVersion, rxBuffer, out dataBytesRead))
            {
                // Convert null-terminated string (actually 256 byte array).
                firmwareVersion = Encoding.Default.GetString(rxBuffer, 0, dataBytesRead).Trim('\0');
                return true;
            }
        
            return false;
        }
        
        /// <summary>
        /// Gets the IP address the WVL is using.
        /// </summary>
        /// <param name="address">IP address.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetIPAddress(ref String address)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetIPAddress) &&
                ReadCommand(WvlConfigCommand.GetIPAddress, rxBuffer, out dataBytesRead))
            {
                // Convert null-terminated string (actually 256 byte array).
                address = Encoding.Default.GetString(rxBuffer, 0, dataBytesRead).Trim('\0');
                return true;
            }
        
            return false;
        }
        
        /// <summary>
        /// Gets the MAC address of the WVL.
        /// </summary>
        /// <param name="address">MAC address.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetMacAddress(ref String address)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetMacAddress) &&
                ReadCommand(WvlConfigCommand.GetMacAddress, rxBuffer, out dataBytesRead))
            {
                StringBuilder sb = new StringBuilder();
                // Each byte becomes two uppercase hex digits, with colons only between bytes. For
                // example, 00 1A 2B gives "00:1A:2B", and a response with no data gives an empty
                // string.
                for(int i = 0; i < dataBytesRead; i++) {
                        sb.Append(rxBuffer[i].ToString("X2"));
                        if (i < dataBytesRead - 1) {
                                sb.Append(":");
                        }
                }

                address = sb.ToString();
                
                return true;
            }
        
            return false;
        }

        /// <summary>
        /// Gets the security method of the network the WVL is using.
        /// </summary>
        /// <param name="networkAuthentication">Network authentication.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetNetworkAuthentication(ref NetworkAuthentication networkAuthentication)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetNetworkAuthentication) &&
                ReadCommand(WvlConfigCommand.GetNetworkAuthentication, rxBuffer, out dataBytesRead) &&
                dataBytesRead >= 2)
            {
                Int16 networkAuthenticationInt = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, 0));
                if (Enum.IsDefined(typeof(NetworkAuthentication), (Int32)networkAuthenticationInt))
                {
                    networkAuthentication = (NetworkAuthentication)networkAuthenticationInt;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the network key used to connect to the network.
        /// </summary>
        /// <param name="networkKey">Network key.</param>
        /// <param name="networkKeyIndex">Network key index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetNetworkKey(ref String networkKey, ref Int16 networkKeyIndex)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            // At least three bytes are required: the two-byte key index plus at least one key
            // byte.
            if (SendCommand(WvlConfigCommand.GetNetworkKey) &&
                ReadCommand(WvlConfigCommand.GetNetworkKey, rxBuffer, out dataBytesRead) &&
                dataBytesRead >= 3)
            {
                // The first two data bytes are the big-endian key index, and the rest is the key
                // text.
                networkKeyIndex = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, 0));
                networkKey = Encoding.Default.GetString(rxBuffer, 2, dataBytesRead - 2).Trim('\0');
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the operating mode of the WVL.
        /// </summary>
        /// <param name="operatingMode">Operating mode.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetOperatingMode(ref OperatingMode operatingMode)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetOperatingMode) &&
                ReadCommand(WvlConfigCommand.GetOperatingMode, rxBuffer, out dataBytesRead) &&
                dataBytesRead >= 2)
            {
                Int16 operatingModeInt = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, 0));
                if (Enum.IsDefined(typeof(OperatingMode), (Int32)operatingModeInt))
                {
                    operatingMode = (OperatingMode)operatingModeInt;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the serial number of the WVL.
        /// </summary>
        /// <param name="serialNumber">Serial number.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetSerialNumber(ref String serialNumber)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetSerialNumber) &&
                ReadCommand(WvlConfigCommand.GetSerialNumber, rxBuffer, out dataBytesRead))
            {
                // Convert null-terminated string (actually 256 byte array).
                serialNumber = Encoding.Default.GetString(rxBuffer, 0, dataBytesRead).Trim('\0');
                return true;
            }
        
            return false;
        }

        /// <summary>
        /// Gets the SSID of the network the WVL is using.
        /// </summary>
        /// <param name="ssid">SSID.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetSsid(ref String ssid)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetSsid) &&
                ReadCommand(WvlConfigCommand.GetSsid, rxBuffer, out dataBytesRead))
            {
                // Convert null-terminated string (actually 256 byte array).
                ssid = Encoding.Default.GetString(rxBuffer, 0, dataBytesRead).Trim('\0');
                return true;
            }
        
            return false;
        }

        /// <summary>
        /// Gets the name of the WVL.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetStationName(ref String name)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetStationName) &&
                ReadCommand(WvlConfigCommand.GetStationName, rxBuffer, out dataBytesRead))
            {
                // Convert null-terminated string (actually 256 byte array).
                name = Encoding.Default.GetString(rxBuffer, 0, dataBytesRead).Trim('\0');
                return true;
            }
        
            return false;
        }

        /// <summary>
        /// Gets the subnet mask of the network the WVL is using.
        /// </summary>
        /// <param name="subnetMask">Subnet mask.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean GetSubnetMask(ref String subnetMask)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.GetSubnetMask) &&
                ReadCommand(WvlConfigCommand.GetSubnetMask, rxBuffer, out dataBytesRead))
            {
                // Convert null-terminated string (actually 256 byte array).
                subnetMask = Encoding.Default.GetString(rxBuffer, 0, dataBytesRead).Trim('\0');
                return true;
            }
        
            return false;
        }

        /// <summary>
        /// Sets the data encryption.
        /// </summary>
        /// <param name="dataEncryption">DataEncryption.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetDataEncryption(DataEncryption dataEncryption)
        {
            Int16 dataEncryptionInt = Convert.ToInt16(dataEncryption);
            Byte[] dataEncryptionBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(dataEncryptionInt));

            if (SendCommand(WvlConfigCommand.SetDataEncryption, dataEncryptionBytes, (Int16)dataEncryptionBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetDataEncryption))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the default gateway used by the WVL.
        /// </summary>
        /// <param name="defaultGateway">Default gateway.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetDefaultGateway(String defaultGateway)
        {
            // Strings are sent as ASCII with no terminator, because the length field marks where
            // they end. Characters outside ASCII are encoded as '?'. A null string throws.
            Byte[] defaultGatewayBytes = System.Text.Encoding.ASCII.GetBytes(defaultGateway);

            if (SendCommand(WvlConfigCommand.SetDefaultGateway, defaultGatewayBytes,
                    (Int16)defaultGatewayBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetDefaultGateway))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets WVL to use DHCP to get an IP address and other network settings.
        /// </summary>
        /// <param name="enabled">True if DHCP is enabled, false otherwise.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetDhcpMode(Boolean enabled)
        {
            // true becomes 1 and false becomes 0, sent as a big-endian Int16.
            Int16 enableInt = Convert.ToInt16(enabled);
            Byte[] enableBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(enableInt));

            if (SendCommand(WvlConfigCommand.SetDhcpMode, enableBytes, (Int16)enableBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetDhcpMode))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the IP address the WVL is using.
        /// </summary>
        /// <param name="address">IP address.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetIPAddress(String address)
        {
            Byte[] addressBytes = System.Text.Encoding.ASCII.GetBytes(address);

            if (SendCommand(WvlConfigCommand.SetIPAddress, addressBytes, (Int16)addressBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetIPAddress))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the security method of the network the WVL is using.
        /// </summary>
        /// <param name="networkAuthentication">Network authentication.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetNetworkAuthentication(NetworkAuthentication networkAuthentication)
        {
            Int16 networkAuthenticationInt = Convert.ToInt16(networkAuthentication);
            Byte[] networkAuthenticationBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(networkAuthenticationInt));

            if (SendCommand(WvlConfigCommand.SetNetworkAuthentication, networkAuthenticationBytes,
                    (Int16)networkAuthenticationBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetNetworkAuthentication))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the network key used by the wireless connection.
        /// </summary>
        /// <param name="networkKey">Network key.</param>
        /// <param name="networkKeyIndex">Network key index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetNetworkKey(String networkKey, Int16 networkKeyIndex)
        {
            // Two extra bytes go at the front for the index. For example, key "abcd" with index 1
            // gives 0x00, 0x01, 'a', 'b', 'c', 'd'.
            Int32 dataLength = Encoding.ASCII.GetByteCount(networkKey) + 2;
            Byte[] dataBytes = new Byte[dataLength];
            Byte[] networkKeyIndexBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(networkKeyIndex));
            dataBytes[0] = networkKeyIndexBytes[0];
            dataBytes[1] = networkKeyIndexBytes[1];
            // ASCII uses one byte per character, so the character count here matches the byte
            // count reserved above.
            Encoding.ASCII.GetBytes(networkKey, 0, networkKey.Length, dataBytes, 2);

            if (SendCommand(WvlConfigCommand.SetNetworkKey, dataBytes, (Int16)dataBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetNetworkKey))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the operating mode of the WVL. Ad Hoc is also known as peer-to-peer.
        /// </summary>
        /// <param name="operatingMode">Operating mode.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetOperatingMode(OperatingMode operatingMode)
        {
            Int16 operatingModeInt = Convert.ToInt16(operatingMode);
            // For Int16, NetworkToHostOrder and HostToNetworkOrder perform the same swap, so this
            // gives the same big-endian bytes as the other setters.
            Byte[] operatingModeBytes = BitConverter.GetBytes(IPAddress.NetworkToHostOrder(operatingModeInt));

            if (SendCommand(WvlConfigCommand.SetOperatingMode, operatingModeBytes, 
                    (Int16)operatingModeBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetOperatingMode))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the SSID of the network the WVL is using.
        /// </summary>
        /// <remarks>
        /// Should not change this value unless you have set the WVL to a known
        /// wide area network. Setting it to the wrong value or the WVL not being able to
        /// detect the access point with the matching SSID will cause the WVL to lose
        /// communications.
        /// </remarks>
        /// <param name="ssid">SSID.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetSsid(String ssid)
        {
            Byte[] ssidBytes = System.Text.Encoding.ASCII.GetBytes(ssid);

            if (SendCommand(WvlConfigCommand.SetSsid, ssidBytes, (Int16)ssidBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetSsid))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the name of the WVL.
        /// </summary>
        /// <param name="name">Name.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetStationName(String name)
        {
            Byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(name);

            if (SendCommand(WvlConfigCommand.SetStationName, nameBytes, (Int16)nameBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetStationName))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the subnet mask the WVL is using.
        /// </summary>
        /// <param name="subnetMask">Subnet mask.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean SetSubnetMask(String subnetMask)
        {
            Byte[] subnetMaskBytes = System.Text.Encoding.ASCII.GetBytes(subnetMask);

            if (SendCommand(WvlConfigCommand.SetSubnetMask, subnetMaskBytes, (Int16) subnetMaskBytes.Length) &&
                ReadCommand(WvlConfigCommand.SetSubnetMask))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This function starts a configuration session on the WVL.
        /// </summary>
        /// <remarks>
        /// This is a convenience function so calling methods don't have to rely 
        /// on ports inside this class.
        /// </remarks>
        /// <param name="wvlServerMode">WvlServerMode.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean StartConfigSession(ref WvlServerMode wvlServerMode)
        {
            Int32 dataBytesRead = 0;
            Byte[] rxBuffer = new Byte[245];

            if (SendCommand(WvlConfigCommand.ClientConfigStart) &&
                ReadCommand(WvlConfigCommand.ClientConfigStart, rxBuffer, out dataBytesRead) &&
                dataBytesRead >= 2)
            {
                Int16 wvlServerModeInt = IPAddress.NetworkToHostOrder(BitConverter.ToInt16(rxBuffer, 0));
                if (Enum.IsDefined(typeof(WvlServerMode), (Int32)wvlServerModeInt))
                {
                    wvlServerMode = (WvlServerMode)wvlServerModeInt;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Transfer a file from the computer to the WVL. Basically filesystem access to download
        /// files to it from the computer.
        /// </summary>
        /// <param name="stream">Stream.</param>
        /// <param name="fileType">File type.</param>
        /// <param name="fileName">File name.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public Boolean TransferFile(System.IO.Stream stream, WvlTransferFileType fileType, String fileName)
        {
            // Transfer sequence: one announce exchange (size, type, name), then one exchange per
            // chunk, then a final read that waits for the WVL to finish storing the file.
            Int32 numberBytesRead = 0, fileTransferred;
            Int32 fileSize, totalBytesTransferred = 0;
            Boolean newDataAvailable = true, transferSuccessful = false;

            // Chunks are sized so that each chunk packet, including its 9 fixed bytes, fills
            // exactly OptimumPacketLength.
            Byte[] fileTransferBytes = new Byte[wvlComm.OptimumPacketLength - MinTxPacketLength];   

            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }
            else
            {
                // The size is also sent in a 32-bit field below, and it is compared against the
                // byte count to decide whether the final wait happens.
                fileSize = (Int32) stream.Length;
                // The whole stream is announced, so it is read from its start, also when the caller
                // has just written it.
                stream.Position = 0;
            }

            Byte[] txFileSize = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int32) stream.Length));
            Byte[] txFileType = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16) fileType));
            Byte[] txFileName = System.Text.Encoding.ASCII.GetBytes(fileName);

            Byte[] dataBytes = new Byte[txFileSize.Length + txFileType.Length + txFileName.Length];

            // Build dataBytes array.
            int dataOffset = 0;
            // Announce data layout: 4-byte big-endian size, 2-byte big-endian file type, then the
            // ASCII name. For example, "a.bin" gives 4 + 2 + 5 = 11 data bytes.
            Array.Copy(txFileSize, 0, dataBytes, dataOffset, txFileSize.Length);
            dataOffset += txFileSize.Length;
            Array.Copy(txFileType, 0, dataBytes, dataOffset, txFileType.Length);
            dataOffset += txFileType.Length;
            Array.Copy(txFileName, 0, dataBytes, dataOffset, txFileName.Length);

            // Initiate file transfer with WVL.
            if (SendCommand(WvlConfigCommand.TransferFile, dataBytes, (Int16)dataBytes.Length) && ReadCommand(WvlConfigCommand.TransferFile, null, out fileTransferred))
            {
                // The loop runs only if the announce exchange succeeded; its reply is checked only
                // for status. It stops at the first chunk that is not acknowledged. That chunk is
                // not resent, and the stream has already moved past it.
                while (totalBytesTransferred < stream.Length && newDataAvailable != false)
                {
                    // This prevents nasty infinite loops.
                    newDataAvailable = false;

                    numberBytesRead = stream.Read(fileTransferBytes, 0, fileTransferBytes.Length);

                    if (SendCommand(WvlConfigCommand.TransferFile, fileTransferBytes, (Int16) numberBytesRead) &&
                        ReadCommand(WvlConfigCommand.TransferFile, null, out fileTransferred))
                    {
                        // Progress is counted, and reported, only for chunks the WVL acknowledged.
                        totalBytesTransferred += numberBytesRead;
                        newDataAvailable = true;
                        FileTransferredEventArgs fileTransferredEventArgs = new FileTransferredEventArgs(stream.Length, totalBytesTransferred);
                        OnFileTransferred(fileTransferredEventArgs);
                    }
                }
            }

            // File transfer is complete. We don't get a response from the last transfer, other
            // than the entire file was transferred. Have to wait for the WVL to respond.
            // File transfer takes longer than normal commands. Modify the receive timeout for
            // this to allow some time for the WVL to transfer the file from memory to storage.
            // Good rule of thumb is about 1ms per 50 file transfer bytes and can become very much
            // longer than that when using the very intensive option of storing onboard.
            if (totalBytesTransferred == fileSize)
            {
                // This point is reached only when every byte was acknowledged. Any failure above
                // skips the final wait and returns false.
                int receiveTimeout = wvlComm.ReceiveTimeout;
                // The wait allows 1 ms per 50 bytes plus 30%, and never less than the normal
                // timeout. For example, a 100,000-byte file gives 2000 + 600 = 2600.
                int fileTransferTimeout = fileSize/50;
                fileTransferTimeout += (int) (fileTransferTimeout*FileTransferTimeoutBuffer);
                fileTransferTimeout = Math.Max(fileTransferTimeout, receiveTimeout);
                wvlComm.ReceiveTimeout = fileTransferTimeout;
                if (ReadCommand(WvlConfigCommand.TransferFile, null, out fileTransferred))
                {
                    transferSuccessful = true;
                }
                // The normal timeout is put back so that later commands do not inherit the longer
                // file-transfer wait.
                wvlComm.ReceiveTimeout = receiveTimeout;
            }

            return transferSuccessful;
        }

        protected virtual void OnFileTransferred(FileTransferredEventArgs e)
        {
            if (FileTransferred != null) FileTransferred(this, e);
        }

        // IDisposable Methods
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The transport is released only on an explicit Dispose. On the finalizer path it is a
        /// managed object that may already have been finalized.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                // Free other state (managed objects).
                if (wvlComm != null)
                {
                    wvlComm.Dispose();
                    // Clearing the field makes a second Dispose do nothing.
                    wvlComm = null;
                }
            }
        }
        // Use C# destructor syntax for finalization code.
        ~WvlClient()
        {
            // Simply call Dispose(false).
            Dispose(false);
        }
    }

    /// <summary>
    /// FileTransferred event arguments class.
    /// </summary>
    public class FileTransferredEventArgs : EventArgs
    {
        private Int64 fileLength;
        private Int64 bytesTransferred;

        public FileTransferredEventArgs(Int64 fileLength, Int64 bytesTransferred)
        {
            this.fileLength = fileLength;
            this.bytesTransferred = bytesTransferred;
        }

        public Int64 FileLength
        {
            get
            {
                return fileLength;
            }
        }
        
        public Int64 BytesTransferred
        {
            get
            {
                return bytesTransferred;
            }
        }
        
        public Boolean TransferComplete
        {
            get
            {
                // The last progress event of a full transfer reports true. An empty file raises no
                // progress events at all.
                return bytesTransferred == fileLength;
            }
        }
    }
}
