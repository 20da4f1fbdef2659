/*
 * Exercises the hardware layer against the local machine. It covers the INI-kept settings of
 * WvlManager, the named-event handshake with a diagnostic tool, the UDP beacon listener on port
 * 9294, the TCP configuration client on port 1717, the USB listener and the network adapter scan.
 * Each test builds its own managers or listeners in using blocks, and several first delete the INI
 * through TestSupport so no earlier selection or setting carries over. Work on other threads or
 * the message loop is awaited with TestSupport.PumpUntil or a short sleep before the collected
 * events are checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Dorvodor.WVL2.Hardware;
using Xunit;

namespace Dorvodor.WVL2.Tests
{
    public class HardwareTests
    {
        [Fact]
        public void SelectedWvlIsKeptInTheIni()
        {
            // With no INI, the first manager starts from its default selection, which is captured
            // as previous.
            TestSupport.DeleteIni();
            Control owner = TestSupport.NewOwner();
            WvlInfo usbWvl = new WvlInfo();
            usbWvl.IPAddress = "127.0.0.7";
            usbWvl.SerialNumber = "000000000007";
            usbWvl.ConnectionType = WvlConnectionType.Usb;

            using (WvlManager wvlManager = new WvlManager(owner))
            {
                WvlInfo previous = wvlManager.SelectedWvl;
                SelectedWvlChangedEventArgs changed = null;
                wvlManager.SelectedWvlChanged += delegate(object sender, SelectedWvlChangedEventArgs e) { changed = e; };
                // Setting SelectedWvl is expected to raise SelectedWvlChanged at once, carrying
                // the old and new objects by reference.
                wvlManager.SelectedWvl = usbWvl;
                Assert.Same(previous, changed.PreviousWvl);
                Assert.Same(usbWvl, changed.NewWvl);
            }

            // A second manager, created after the first is disposed, must read the USB selection
            // back from the INI with its address, connection type and serial.
            using (WvlManager wvlManager = new WvlManager(owner))
            {
                Assert.Equal("127.0.0.7", wvlManager.SelectedWvl.IPAddress);
                Assert.Equal(WvlConnectionType.Usb, wvlManager.SelectedWvl.ConnectionType);
                Assert.Equal("000000000007", wvlManager.SelectedWvl.SerialNumber);
            }

            // A hand-written INI with connection=SERIAL and no serial key: the test expects
            // Wireless and an empty serial in that case.
            File.WriteAllText(WvlManager.Wvl2ExplorerIni, "[selected]\nip=127.0.0.8\nconnection=SERIAL\n");
            using (WvlManager wvlManager = new WvlManager(owner))
            {
                Assert.Equal("127.0.0.8", wvlManager.SelectedWvl.IPAddress);
                Assert.Equal(WvlConnectionType.Wireless, wvlManager.SelectedWvl.ConnectionType);
                Assert.Equal(string.Empty, wvlManager.SelectedWvl.SerialNumber);
            }
        }

        [Fact]
        public void LoadLibrarySettingIsKeptInTheIni()
        {
            // With no INI the load-library flag reads false, and each write is expected to be read
            // straight back.
            TestSupport.DeleteIni();
            Assert.False(WvlManager.ReadLoadLibrary());
            WvlManager.WriteLoadLibrary(true);
            Assert.True(WvlManager.ReadLoadLibrary());
            WvlManager.WriteLoadLibrary(false);
            Assert.False(WvlManager.ReadLoadLibrary());
        }

        [Fact]
        public void DiagnosticToolHandshake()
        {
            TestSupport.DeleteIni();
            // Machine-wide named events shared with the manager: attach and detach are
            // manual-reset and stay set until reset, while the USB request and release events are
            // auto-reset and clear once one waiter wakes.
            EventWaitHandle attach = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\DiagAttach");
            EventWaitHandle detach = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\DiagDetach");
            EventWaitHandle requestUsb = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\DiagRequestUSB");
            EventWaitHandle usbReleased = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\DiagUSB");
            // The expected unit name comes from the assembly's resources, so the test follows
            // whatever text UsbWvlDiagModeName holds.
            string diagModeName = new ResourceManager("Dorvodor.WVL2.Hardware.Strings", typeof(WvlManager).Assembly).GetString("UsbWvlDiagModeName");

            try
            {
                using (WvlManager wvlManager = new WvlManager(TestSupport.NewOwner()))
                {
                    List<string> events = new List<string>();
                    wvlManager.WvlAdded += delegate(object sender, WvlEventArgs e) { events.Add("added " + e.WvlInfo.Name); };
                    wvlManager.WvlRemoved += delegate(object sender, WvlEventArgs e) { events.Add("removed " + e.WvlInfo.Name); };
                    wvlManager.Start();

                    // Signalling attach is expected to make the started manager add exactly one
                    // USB unit with that resource name.
                    attach.Set();
                    Assert.True(TestSupport.PumpUntil(delegate { return events.Count == 1; }, 5000));
                    Assert.Equal("added " + diagModeName, events[0]);
                    Assert.Equal(WvlConnectionType.Usb, wvlManager.GetDetectedWvls().Single().ConnectionType);

                    // attach is reset before detach is set, so the manager sees only the detach,
                    // which should remove the unit and leave none detected.
                    attach.Reset();
                    detach.Set();
                    Assert.True(TestSupport.PumpUntil(delegate { return events.Count == 2; }, 5000));
                    Assert.Equal("removed " + diagModeName, events[1]);
                    Assert.Empty(wvlManager.GetDetectedWvls());

                    // Setting the USB request event is expected to make the manager signal
                    // usbReleased within 5 s.
                    requestUsb.Set();
                    Assert.True(usbReleased.WaitOne(5000));
                    wvlManager.Stop();
                }
            }
            finally
            {
                // Manual-reset events stay signalled until reset, so this runs even after a failed
                // assertion, keeping any later holder of the same names from seeing a stale attach
                // or detach.
                attach.Reset();
                detach.Reset();
            }
        }

        [Fact]
        public void UdpListenerIgnoresMalformedBeacons()
        {
            using (WvlListenerUdp listener = new WvlListenerUdp())
            using (UdpClient sender = new UdpClient())
            {
                List<string> serials = new List<string>();
                listener.WvlBeaconReceived += delegate(object s, WvlBeaconReceivedEventArgs e) { lock (serials) { serials.Add(e.SerialNumber); } };
                listener.Start();
                // The 300 ms pause gives the listener time to bind port 9294 before sending;
                // datagrams sent to an unbound port are lost.
                Thread.Sleep(300);

                string[] beacons =
                {
                    "127.0.0.1\u0001000000000011\u0001name\u0001tattle",
                    "127.0.0.300\u0001000000000012\u0001name\u0001tattle\u0001None",
                    "127.0.0.1\u0001\u0001name\u0001tattle\u0001None",
                    "127.0.0.1\u0001000000000013\u0001name\u0001tattle\u0001Bridge",
                    "127.0.0.1\u0001000000000014\u0001name\u0001tattle\u0001None"
                };

                foreach (string beacon in beacons)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(beacon);
                    sender.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, 9294));
                }

                // After the first report, the 200 ms sleep lets any later beacon arrive, so the
                // check below shows that exactly one was accepted and not that the others were
                // still in transit.
                Assert.True(TestSupport.PumpUntil(delegate { lock (serials) { return serials.Count > 0; } }, 5000));
                Thread.Sleep(200);
                lock (serials)
                {
                    Assert.Equal(new[] { "000000000014" }, serials);
                }
                // GetDetectedWvls is expected to hold that same single unit.
                Assert.Equal("000000000014", listener.GetDetectedWvls().Single().SerialNumber);
            }
        }

        /// <summary>
        /// A plain TCP server answers one command with the given changes to a good answer.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 0, 0, true)]
        [InlineData(1, 0, 0, 0, false)]
        [InlineData(0, 1, 0, 0, false)]
        [InlineData(0, 0, 1, 0, false)]
        [InlineData(0, 0, 0, 1, false)]
        public void ClientRejectsBadAnswers(int status, int otherClientId, int otherCommand, int shortAnswer, bool accepted)
        {
            TcpListener server = new TcpListener(IPAddress.Parse("127.0.0.9"), 1717);
            server.Start();
            Thread serverThread = new Thread(delegate()
            {
                using (TcpClient client = server.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    byte[] command = new byte[256];
                    // A single Read takes the command, and only its command byte at offset 4 is
                    // used in the answer.
                    stream.Read(command, 0, command.Length);
                    // A good answer in the frame layout: marker bytes 3, 3; length 9, the 13 bytes
                    // less the 4 header bytes; the command echoed; client id bytes ending in 128;
                    // a two-byte status of 0; and data "AB". Each failing row spoils one part:
                    // status 1, client id 129, the next command code, or 3 bytes cut so only 10 of
                    // the 13 arrive.
                    byte[] answer = { 3, 3, 0, 9, (byte)(command[4] + otherCommand), 0, 0, 0, (byte)(128 + otherClientId), 0, (byte)status, (byte)'A', (byte)'B' };
                    stream.Write(answer, 0, answer.Length - (shortAnswer * 3));
                    // Holds the connection open for 200 ms after the write, before the using block
                    // closes it.
                    Thread.Sleep(200);
                }
            });
            serverThread.Start();

            try
            {
                WvlInfo wvlInfo = new WvlInfo();
                wvlInfo.IPAddress = "127.0.0.9";

                using (WvlClient wvlClient = new WvlClient(wvlInfo))
                {
                    wvlClient.Connect();
                    string name = null;
                    // GetStationName is expected to return true and set name to "AB" only for the
                    // unspoiled answer; otherwise it returns false and leaves name null.
                    Assert.Equal(accepted, wvlClient.GetStationName(ref name));
                    Assert.Equal(accepted ? "AB" : null, name);
                }
            }
            finally
            {
                // Joining first makes sure the server thread is done with its connection before
                // the listener stops, even when an assertion failed.
                serverThread.Join();
                server.Stop();
            }
        }

        [Fact]
        public void UsbListenerIsRefusedTheLicence()
        {
            using (WvlListenerUsb listener = new WvlListenerUsb())
            {
                bool attached = false;
                listener.DeviceAttached += delegate { attached = true; };
                // Once started, the USB listener is expected to report no attachment and no units
                // within 200 ms.
                listener.Start();
                Thread.Sleep(200);
                Assert.False(attached);
                Assert.Empty(listener.GetDetectedWvls());
            }
        }

        [Fact]
        public void NetworkAdapterManagerListsEthernetInterfaces()
        {
            Control owner = TestSupport.NewOwner();
            List<NetworkAdapter> added = new List<NetworkAdapter>();
            bool scanComplete = false;

            using (NetworkAdapterManager manager = new NetworkAdapterManager(owner))
            {
                // Each add asserts that InitialScanComplete has not yet been raised, so every
                // adapter must be reported before the scan announces completion.
                manager.NetworkAdapterAdded += delegate(object sender, NetworkAdapterEventArgs e) { Assert.False(scanComplete); added.Add(e.NetworkAdapter); };
                manager.InitialScanComplete += delegate { scanComplete = true; };
                manager.Start();
                Assert.True(TestSupport.PumpUntil(delegate { return scanComplete; }, 10000));
                manager.Stop();

                // Started again after its scan finished, it scans again.
                scanComplete = false;
                // Because added is not cleared, the name comparison below holds only if this
                // second scan adds no adapter that is already listed.
                manager.Start();
                Assert.True(TestSupport.PumpUntil(delegate { return scanComplete; }, 10000));
                manager.Stop();
            }

            // The expected set is every Ethernet interface the platform reports, matched by Name
            // against each adapter's Description and sorted on both sides so order does not
            // matter.
            NetworkInterface[] ethernet = NetworkInterface.GetAllNetworkInterfaces()
                .Where(delegate(NetworkInterface n) { return n.NetworkInterfaceType == NetworkInterfaceType.Ethernet; }).ToArray();
            Assert.Equal(ethernet.Select(delegate(NetworkInterface n) { return n.Name; }).OrderBy(delegate(string s) { return s; }),
                added.Select(delegate(NetworkAdapter a) { return a.Description; }).OrderBy(delegate(string s) { return s; }));

            foreach (NetworkInterface networkInterface in ethernet)
            {
                NetworkAdapter adapter = added.Single(delegate(NetworkAdapter a) { return a.Description == networkInterface.Name; });
                // For each adapter, the first IPv4 unicast address, its mask and the first IPv4
                // gateway are expected; an interface that lacks one gives an empty string.
                UnicastIPAddressInformation ipv4 = networkInterface.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(delegate(UnicastIPAddressInformation u) { return u.Address.AddressFamily == AddressFamily.InterNetwork; });
                GatewayIPAddressInformation gateway = networkInterface.GetIPProperties().GatewayAddresses
                    .FirstOrDefault(delegate(GatewayIPAddressInformation g) { return g.Address.AddressFamily == AddressFamily.InterNetwork; });
                Assert.Equal(ipv4 == null ? string.Empty : ipv4.Address.ToString(), adapter.IPAddress);
                Assert.Equal(ipv4 == null ? string.Empty : ipv4.IPv4Mask.ToString(), adapter.SubnetMask);
                Assert.Equal(gateway == null ? string.Empty : gateway.Address.ToString(), adapter.DefaultGateway);
            }
        }
    }
}
