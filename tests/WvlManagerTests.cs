/*
 * Checks discovery through WvlManager: a started Wvl2Unit is found, read in full and reported
 * through WvlAdded, a changed configuration is reported through WvlChanged, and a unit that stops,
 * or is forced to time out, is reported through WvlRemoved and leaves the detected list. Every
 * test builds its manager through NewManager, which records each event name in order in events and
 * its WvlInfo in lastWvl. The manager is owned by a control with a handle on the test thread, so
 * the tests pump messages with PumpUntil while they wait for events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Dorvodor.WVL2.Hardware;
using Wvl2Device;
using Xunit;

namespace Dorvodor.WVL2.Tests
{
    /// <summary>
    /// Discovery through WvlManager, with a WVL2 unit stand-in beaconing on loopback.
    /// </summary>
    public class WvlManagerTests
    {
        /// <summary>
        /// Event names in order of arrival; xUnit creates a new instance for each test, so the list
        /// starts empty every time.
        /// </summary>
        private List<string> events = new List<string>();
        private WvlInfo lastWvl;

        private WvlManager NewManager()
        {
            // The owner control gives the manager a window handle on this thread to raise its
            // events through.
            WvlManager wvlManager = new WvlManager(TestSupport.NewOwner());
            wvlManager.WvlAdded += delegate(object sender, WvlEventArgs e) { this.events.Add("added"); this.lastWvl = e.WvlInfo; };
            wvlManager.WvlChanged += delegate(object sender, WvlEventArgs e) { this.events.Add("changed"); this.lastWvl = e.WvlInfo; };
            wvlManager.WvlRemoved += delegate(object sender, WvlEventArgs e) { this.events.Add("removed"); this.lastWvl = e.WvlInfo; };
            return wvlManager;
        }

        [Fact]
        public void FindsAUnitAndReadsItsConfiguration()
        {
            // With no stored selection, the unit found becomes the default and the manager's
            // SelectedWvl.
            TestSupport.DeleteIni();

            using (Wvl2Unit unit = new Wvl2Unit())
            using (WvlManager wvlManager = this.NewManager())
            {
                // The MAC bytes are expected back as colon-separated upper-case hex pairs, so 0
                // becomes "00" and 0x1A becomes "1A".
                unit.MacAddress = new byte[] { 0, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
                unit.DhcpEnabled = true;
                unit.Start();
                wvlManager.Start();

                // While the UI thread is busy the unit is read and reported: the list can be read
                // from another thread meanwhile.
                Thread.Sleep(4000);
                // The list is read from a pool thread while the test thread is not pumping; if
                // that read waited on the UI thread, the 5-second wait would fail.
                Task<WvlInfo[]> detected = Task.Run(delegate { return wvlManager.GetDetectedWvls(); });
                Assert.True(detected.Wait(5000));

                Assert.True(TestSupport.PumpUntil(delegate { return this.events.Count > 0; }, 10000));
                // Pumping on for 2.5 seconds with a condition that never holds gives any duplicate
                // or extra event time to arrive; the list must still hold a single "added".
                TestSupport.PumpUntil(delegate { return false; }, 2500);
                Assert.Equal(new[] { "added" }, this.events);

                WvlInfo wvlInfo = this.lastWvl;
                Assert.Equal(unit.StationName, wvlInfo.Name);
                Assert.Equal(unit.SerialNumber, wvlInfo.SerialNumber);
                Assert.Equal("00:1A:2B:3C:4D:5E", wvlInfo.MacAddress);
                Assert.Equal(unit.FirmwareVersion, wvlInfo.FirmwareVersion);
                // The unit built without an address is expected at 127.0.0.1.
                Assert.Equal("127.0.0.1", wvlInfo.IPAddress);
                Assert.Equal(unit.SubnetMask, wvlInfo.SubnetMask);
                Assert.Equal(unit.DefaultGateway, wvlInfo.DefaultGateway);
                Assert.True(wvlInfo.DhcpEnabled);
                Assert.Equal(unit.Ssid, wvlInfo.Ssid);
                Assert.Equal(unit.OperatingMode, wvlInfo.OperatingMode);
                Assert.Equal(unit.NetworkAuthentication, wvlInfo.NetworkAuthentication);
                Assert.Equal(unit.DataEncryption, wvlInfo.DataEncryption);
                Assert.Equal(unit.NetworkKey, wvlInfo.NetworkKey);
                Assert.Equal(unit.NetworkKeyIndex, wvlInfo.NetworkKeyIndex);
                Assert.Equal(unit.TattleTale, wvlInfo.TattleTale);
                // A unit found by its beacon is recorded as a wireless connection.
                Assert.Equal(WvlConnectionType.Wireless, wvlInfo.ConnectionType);

                // The detected list, SelectedWvl and the event all hold the same WvlInfo instance.
                Assert.Same(wvlInfo, wvlManager.GetDetectedWvls().Single());
                Assert.Same(wvlInfo, wvlManager.SelectedWvl);
                Assert.True(wvlInfo.IsDefault);
                wvlManager.Stop();
            }
        }

        [Fact]
        public void RereadsAChangedUnitAndDropsItOnTimeout()
        {
            using (Wvl2Unit unit = new Wvl2Unit())
            using (WvlManager wvlManager = this.NewManager())
            {
                unit.Start();
                wvlManager.Start();
                Assert.True(TestSupport.PumpUntil(delegate { return this.events.Contains("added"); }, 10000));
                WvlInfo wvlInfo = this.lastWvl;

                // The client is built from the WvlInfo the manager reported, so it connects
                // wherever discovery found the unit.
                using (WvlClient wvlClient = new WvlClient(wvlInfo))
                {
                    WvlServerMode serverMode = WvlServerMode.None;
                    wvlClient.Connect();
                    Assert.True(wvlClient.StartConfigSession(ref serverMode));
                    Assert.True(wvlClient.SetStationName("Renamed"));
                    Assert.True(wvlClient.SetSsid("other"));
                    // The new settings are applied before the session ends; the manager's report
                    // of them is awaited below.
                    Assert.True(wvlClient.ApplySettings());
                    Assert.True(wvlClient.EndConfigSession());
                    wvlClient.Disconnect();
                }

                Assert.True(TestSupport.PumpUntil(delegate { return this.events.Contains("changed"); }, 10000));
                Assert.Equal("Renamed", this.lastWvl.Name);
                Assert.Equal("other", this.lastWvl.Ssid);
                // A reread after the change still carries the unit's TattleTale value.
                Assert.Equal(unit.TattleTale, this.lastWvl.TattleTale);

                // A forced timeout takes the beacon timeout's path at once.
                wvlManager.ForceWirelessWvlTimeout(wvlInfo);
                // No pumping happens between the forced timeout and this check, so the removal
                // event is raised during the call itself.
                Assert.Equal("removed", this.events.Last());
                Assert.Empty(wvlManager.GetDetectedWvls());
                wvlManager.Stop();
            }
        }

        [Fact]
        public void DropsAUnitThatStoppedBeaconing()
        {
            using (WvlManager wvlManager = this.NewManager())
            {
                // Disposing the unit at the end of this block stops it while the manager keeps
                // listening.
                using (Wvl2Unit unit = new Wvl2Unit())
                {
                    unit.Start();
                    wvlManager.Start();
                    Assert.True(TestSupport.PumpUntil(delegate { return this.events.Contains("added"); }, 10000));
                }

                // No removal may come within the first 7 seconds, but one must come within the
                // next 10, so the unit is dropped between 7 and 17 seconds after it stops.
                Assert.False(TestSupport.PumpUntil(delegate { return this.events.Contains("removed"); }, 7000));
                Assert.True(TestSupport.PumpUntil(delegate { return this.events.Contains("removed"); }, 10000));
                Assert.Empty(wvlManager.GetDetectedWvls());
                wvlManager.Stop();
            }
        }
    }
}
