using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Dorvodor.WVL2.Hardware;
using Jungo;
using Wvl2Device;
using Xunit;

namespace Dorvodor.WVL2.Tests
{
    /// <summary>
    /// Configuration and file transfer through WvlClient, over TCP and over USB.
    /// </summary>
    public class WvlClientTests
    {
        [Fact]
        public void SetsAndGetsEverySettingAndTransfersAFile()
        {
            using (Wvl2Unit unit = new Wvl2Unit("127.0.0.2"))
            {
                // A fresh folder under the temp path receives the transferred files, so no file
                // left from another run can match the comparisons.
                unit.FileFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Directory.CreateDirectory(unit.FileFolder);
                unit.Start();
                WvlInfo wvlInfo = new WvlInfo();
                wvlInfo.IPAddress = "127.0.0.2";

                using (WvlClient wvlClient = new WvlClient(wvlInfo))
                {
                    wvlClient.Connect();
                    Assert.True(wvlClient.Connected);
                    // The mode starts at -1, which is not a declared member, so equality with None
                    // proves StartConfigSession wrote it.
                    WvlServerMode serverMode = (WvlServerMode)(-1);
                    Assert.True(wvlClient.StartConfigSession(ref serverMode));
                    Assert.Equal(WvlServerMode.None, serverMode);

                    // The same string is reused for every read; each Get overwrites it, so each
                    // assertion checks only the call just before it.
                    string text = null;
                    Assert.True(wvlClient.SetStationName("Station"));
                    Assert.True(wvlClient.GetStationName(ref text));
                    Assert.Equal("Station", text);
                    // The session goes on working on the existing connection after the address
                    // setting changes, as the calls that follow rely on.
                    Assert.True(wvlClient.SetIPAddress("127.0.0.3"));
                    Assert.True(wvlClient.GetIPAddress(ref text));
                    Assert.Equal("127.0.0.3", text);
                    Assert.True(wvlClient.SetSubnetMask("255.255.0.0"));
                    Assert.True(wvlClient.GetSubnetMask(ref text));
                    Assert.Equal("255.255.0.0", text);
                    Assert.True(wvlClient.SetDefaultGateway("127.0.0.4"));
                    Assert.True(wvlClient.GetDefaultGateway(ref text));
                    Assert.Equal("127.0.0.4", text);
                    Assert.True(wvlClient.SetSsid("network"));
                    Assert.True(wvlClient.GetSsid(ref text));
                    Assert.Equal("network", text);

                    bool dhcp = false;
                    Assert.True(wvlClient.SetDhcpMode(true));
                    Assert.True(wvlClient.GetDhcpMode(ref dhcp));
                    Assert.True(dhcp);
                    // Each ref variable starts at a value other than the one being set, so a Get
                    // that left it untouched would fail the check.
                    OperatingMode operatingMode = OperatingMode.Infrastructure;
                    Assert.True(wvlClient.SetOperatingMode(OperatingMode.AdHoc));
                    Assert.True(wvlClient.GetOperatingMode(ref operatingMode));
                    Assert.Equal(OperatingMode.AdHoc, operatingMode);
                    NetworkAuthentication authentication = NetworkAuthentication.Open;
                    Assert.True(wvlClient.SetNetworkAuthentication(NetworkAuthentication.Shared));
                    Assert.True(wvlClient.GetNetworkAuthentication(ref authentication));
                    Assert.Equal(NetworkAuthentication.Shared, authentication);
                    DataEncryption encryption = DataEncryption.AES;
                    Assert.True(wvlClient.SetDataEncryption(DataEncryption.WEP));
                    Assert.True(wvlClient.GetDataEncryption(ref encryption));
                    Assert.Equal(DataEncryption.WEP, encryption);
                    short keyIndex = 0;
                    // Key index 3 is passed with the key and comes back through a short.
                    Assert.True(wvlClient.SetNetworkKey("abcd", 3));
                    Assert.True(wvlClient.GetNetworkKey(ref text, ref keyIndex));
                    Assert.Equal("abcd", text);
                    Assert.Equal(3, keyIndex);

                    Version version = null;
                    Assert.True(wvlClient.GetApplicationVersion(ref version));
                    // The unit's ApplicationVersion text is parsed into a Version so the two
                    // compare by value.
                    Assert.Equal(new Version(unit.ApplicationVersion), version);

                    byte[] firmware = new byte[5000];
                    // A fixed seed of 1 gives the same 5000 bytes on every run.
                    new Random(1).NextBytes(firmware);
                    long lastReported = 0;
                    bool complete = false;
                    // The handler keeps only the latest report, so after the transfer it must show
                    // all 5000 bytes and the completion flag.
                    wvlClient.FileTransferred += delegate(object sender, FileTransferredEventArgs e) { lastReported = e.BytesTransferred; complete = e.TransferComplete; };
                    Assert.True(wvlClient.TransferFile(new MemoryStream(firmware), WvlTransferFileType.Firmware, "firmware.bin"));
                    Assert.Equal(firmware.Length, lastReported);
                    Assert.True(complete);
                    Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(unit.FileFolder, "firmware.bin")));

                    // A stream just written to is sent from its start.
                    MemoryStream written = new MemoryStream();
                    written.Write(firmware, 0, 100);
                    // Running the transfer on a pool thread with a 10-second wait turns a transfer
                    // that never finishes into a failed assertion instead of a hung test.
                    Task<bool> transfer = Task.Run(delegate { return wvlClient.TransferFile(written, WvlTransferFileType.Firmware, "written.bin"); });
                    Assert.True(transfer.Wait(10000) && transfer.Result);
                    // Only the 100 bytes written are expected in the received file.
                    Assert.Equal(firmware.Take(100), File.ReadAllBytes(Path.Combine(unit.FileFolder, "written.bin")));

                    Assert.True(wvlClient.EndConfigSession());
                    wvlClient.Disconnect();
                }
            }
        }

        [Fact]
        public void ConfiguresAUnitOverUsb()
        {
            // The unit is never started and has no address; it is reached only through Answer,
            // from the device's packet callback.
            Wvl2Unit unit = new Wvl2Unit();
            WDU_DEVICE deviceInfo;
            // Each answer comes after many successful reads of no bytes.
            IntPtr handle = wdu_lib_decl.PlugSimulatedDeviceForTests(delegate(byte[] packet)
            {
                // The callback returns one million empty arrays before the unit's answer to the
                // packet, so the client sees that answer only if it keeps reading past empty
                // results.
                return Enumerable.Repeat(new byte[0], 1000000).Concat(unit.Answer(packet)).ToArray();
            }, out deviceInfo);
            WvlInfo wvlInfo = new WvlInfo();
            wvlInfo.ConnectionType = WvlConnectionType.Usb;
            // Choosing the Usb connection type and giving the plugged device makes the client talk
            // through it instead of TCP.
            wvlInfo.UsbDevice = new UsbDevice(handle, deviceInfo);

            using (WvlClient wvlClient = new WvlClient(wvlInfo))
            {
                wvlClient.Connect();
                Assert.True(wvlClient.Connected);
                string text = null;
                Assert.True(wvlClient.GetSerialNumber(ref text));
                Assert.Equal(unit.SerialNumber, text);
                Assert.True(wvlClient.SetStationName("Over USB"));
                Assert.True(wvlClient.GetStationName(ref text));
                Assert.Equal("Over USB", text);
            }
        }
    }
}
