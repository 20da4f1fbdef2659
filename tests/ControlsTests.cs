/*
 * Exercises the controls through their public members on windows created in the test thread. The
 * tree tests add WvlInfo and NetworkAdapter items, then check the nodes, texts, images, fonts,
 * selection events and context-menu commands that result. The FadingForm test drives timed fades
 * and auto closes by pumping messages through TestSupport.PumpUntil. The IPAddressBox test reads
 * typed text back as an address.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

using Dorvodor.WVL2.Controls;
using Dorvodor.WVL2.Hardware;
using Xunit;

namespace Dorvodor.WVL2.Tests
{
    public class ControlsTests
    {
        /// <summary>
        /// Builds a unit at the loopback address named "Unit " plus the serial, with fixed wireless
        /// settings, so tests can predict node texts such as "Network Authentication: WPA2-PSK";
        /// isDefault decides whether the node should be bold.
        /// </summary>
        private static WvlInfo NewWvlInfo(string serialNumber, bool isDefault)
        {
            WvlInfo wvlInfo = new WvlInfo("127.0.0.1", serialNumber, "Unit " + serialNumber, "1", WvlServerMode.None);
            wvlInfo.ConnectionType = WvlConnectionType.Wireless;
            wvlInfo.OperatingMode = OperatingMode.Infrastructure;
            wvlInfo.NetworkAuthentication = NetworkAuthentication.WPA2_PSK;
            wvlInfo.DataEncryption = DataEncryption.AES;
            wvlInfo.IsDefault = isDefault;
            return wvlInfo;
        }

        [Fact]
        public void TreeShowsUnitsAndAdapters()
        {
            using (WvlTreeView treeView = new WvlTreeView())
            {
                WvlInfo wvlInfo = NewWvlInfo("000000000001", true);
                treeView.WvlInfoItems.Add(wvlInfo);

                // GetWvlTreeNode maps an item back to its node, and a unit node is expected to sit
                // directly under the WvlInfoNode root.
                WvlTreeNode node = treeView.GetWvlTreeNode(wvlInfo);
                Assert.Same(treeView.WvlInfoNode, node.Parent);
                Assert.Equal("Unit 000000000001", node.Text);
                // Eleven detail children are expected, found below by key; each is texted as
                // label, colon and value.
                Assert.Equal(11, node.Nodes.Count);
                Assert.Equal("Connection Type: Wireless", node.Nodes.Find("Connection Type", false)[0].Text);
                Assert.Equal("Network Type: Infrastructure", node.Nodes.Find("Network Type", false)[0].Text);
                // The enum member WPA2_PSK is expected to be shown with a hyphen instead of its
                // underscore.
                Assert.Equal("Network Authentication: WPA2-PSK", node.Nodes.Find("Network Authentication", false)[0].Text);
                Assert.Equal("Data Encryption: AES", node.Nodes.Find("Data Encryption", false)[0].Text);
                Assert.Equal(9, node.ImageIndex);
                // Bold follows the IsDefault of true passed to NewWvlInfo.
                Assert.True(node.NodeFont.Bold);

                // Alerts is a flags value; setting two at once is expected to change the unit
                // node's image and those of the firmware and IP address children, while SSID gets
                // a different index.
                node.Alerts = WvlTreeNodeAlerts.FirmwareOutOfDate | WvlTreeNodeAlerts.DuplicateIpAddress;
                Assert.Equal(8, node.ImageIndex);
                Assert.Equal(7, node.Nodes.Find("Firmware Version", false)[0].ImageIndex);
                Assert.Equal(7, node.Nodes.Find("IP Address", false)[0].ImageIndex);
                Assert.Equal(6, node.Nodes.Find("SSID", false)[0].ImageIndex);

                // Removal is given a fresh object with the same serial and IsDefault false, so the
                // test expects the unit to be found without reference identity and regardless of
                // IsDefault.
                treeView.WvlInfoItems.Remove(NewWvlInfo("000000000001", false));
                Assert.Null(treeView.GetWvlTreeNode(wvlInfo));

                NetworkAdapter wired = new NetworkAdapter();
                wired.AdapterIndex = 1;
                wired.Description = "eth0";
                treeView.NetworkAdapterItems.Add(wired);
                // A WirelessNetworkAdapter is expected to get a different image from a plain
                // NetworkAdapter; as the second item added it is read as Nodes[1], so adapter
                // nodes keep the order of addition.
                treeView.NetworkAdapterItems.Add(new WirelessNetworkAdapter(2, "wlan0", "127.0.0.2", "255.0.0.0", string.Empty, "ssid", "Infrastructure"));
                Assert.Equal(4, treeView.GetNetworkAdapterTreeNode(wired).ImageIndex);
                Assert.Equal("eth0", treeView.GetNetworkAdapterTreeNode(wired).Text);
                Assert.Equal(5, treeView.NetworkAdapterNode.Nodes[1].ImageIndex);
            }
        }

        [Fact]
        public void TreeRaisesSelectionAndMenuEvents()
        {
            using (WvlTreeView treeView = new WvlTreeView())
            {
                // Reading Handle forces the native tree view to be created, which WinForms tree
                // views need before selection changes raise their notifications.
                IntPtr handle = treeView.Handle;
                treeView.AssociateWvlContextMenu = true;
                treeView.AssociateNetworkAdapterContextMenu = true;
                WvlInfo wvlInfo = NewWvlInfo("000000000002", false);
                treeView.WvlInfoItems.Add(wvlInfo);
                // A unit with an empty serial is added only for the final check that its node gets
                // no context menu.
                WvlInfo noSerial = NewWvlInfo(string.Empty, false);
                treeView.WvlInfoItems.Add(noSerial);
                NetworkAdapter adapter = new NetworkAdapter();
                adapter.Description = "eth0";
                treeView.NetworkAdapterItems.Add(adapter);
                WvlTreeNode node = treeView.GetWvlTreeNode(wvlInfo);
                NetworkAdapterTreeNode adapterNode = treeView.GetNetworkAdapterTreeNode(adapter);

                // raised keeps the last selection event (a node, or a marker string for a root)
                // and command the last menu command, so each assertion sees only what the step
                // before it caused.
                object raised = null;
                string command = null;
                treeView.WvlTreeNodeSelected += delegate(object sender, WvlTreeNodeEventArgs e) { raised = e.Node; };
                treeView.WvlRootSelected += delegate(object sender, TreeViewEventArgs e) { raised = "wvlRoot"; };
                treeView.NetworkAdapterRootSelected += delegate(object sender, TreeViewEventArgs e) { raised = "adapterRoot"; };
                treeView.NetworkAdapterTreeNodeSelected += delegate(object sender, NetworkAdapterTreeNodeEventArgs e) { raised = e.Node; };
                treeView.WvlSelect += delegate(object sender, WvlEventArgs e) { command = "select " + e.WvlInfo.SerialNumber; };
                treeView.WvlConfigure += delegate(object sender, WvlEventArgs e) { command = "configure " + e.WvlInfo.SerialNumber; };
                treeView.WvlFlash += delegate(object sender, WvlEventArgs e) { command = "flash " + e.WvlInfo.SerialNumber; };
                treeView.NetworkAdapterViewConfig += delegate(object sender, NetworkAdapterEventArgs e) { command = e.NetworkAdapter.Description; };

                treeView.SelectedNode = node;
                Assert.Same(node, raised);
                // Selecting a detail child is expected to report its parent unit node, not the
                // child.
                treeView.SelectedNode = node.Nodes[3];
                Assert.Same(node, raised);
                treeView.SelectedNode = treeView.WvlInfoNode;
                Assert.Equal("wvlRoot", raised);
                treeView.SelectedNode = treeView.NetworkAdapterNode;
                Assert.Equal("adapterRoot", raised);
                treeView.SelectedNode = adapterNode;
                Assert.Same(adapterNode, raised);

                // TestSupport.ClickNode is called before each node's menu is used; items are then
                // looked up by name and clicked with PerformClick.
                TestSupport.ClickNode(treeView, node);
                node.ContextMenuStrip.Items["toolStripMenuItemSelectWvl"].PerformClick();
                Assert.Equal("select 000000000002", command);
                node.ContextMenuStrip.Items["toolStripMenuItemConfigureWvl"].PerformClick();
                Assert.Equal("configure 000000000002", command);
                node.ContextMenuStrip.Items["toolStripMenuItemFlashWvl"].PerformClick();
                Assert.Equal("flash 000000000002", command);
                TestSupport.ClickNode(treeView, adapterNode);
                adapterNode.ContextMenuStrip.Items["toolStripMenuItemViewAdapterConfiguration"].PerformClick();
                Assert.Equal("eth0", command);

                Assert.Null(treeView.GetWvlTreeNode(noSerial).ContextMenuStrip);
            }
        }

        [Fact]
        public void FadingFormFadesInClosesItselfAndFadesOut()
        {
            // With FadeIn and a 100 ms AutoClose, the form is expected to reach full opacity and
            // then close by itself within the 10 s pump.
            FadingForm fadeIn = new FadingForm();
            fadeIn.FadeIn = true;
            fadeIn.AutoClose = true;
            fadeIn.AutoCloseDuration = 100;
            bool fullyShown = false;
            bool closed = false;
            fadeIn.FormClosed += delegate { closed = true; };
            fadeIn.Show();
            // Opacity is rounded to three places so a value a hair under 1 still counts, and
            // fullyShown is or-ed so one poll at full opacity is enough.
            Assert.True(TestSupport.PumpUntil(delegate { fullyShown |= Math.Round(fadeIn.Opacity, 3) >= 1d; return closed; }, 10000));
            Assert.True(fullyShown);

            FadingForm fadeOut = new FadingForm();
            fadeOut.FadeOut = true;
            fadeOut.FadeRate = 0.25;
            closed = false;
            fadeOut.FormClosed += delegate { closed = true; };
            fadeOut.ShowNotification();
            Assert.True(fadeOut.Visible);
            // With FadeOut, Close is expected not to close at once; closed stays false until the
            // pumped fade ends below 0.01 opacity.
            fadeOut.Close();
            Assert.False(closed);
            Assert.True(TestSupport.PumpUntil(delegate { return closed; }, 10000));
            Assert.True(fadeOut.Opacity < 0.01);

            // FadeRate is expected to accept only values from 0 to 1, so both 1.5 and -0.1 throw.
            Assert.Throws<ArgumentOutOfRangeException>(delegate { fadeOut.FadeRate = 1.5; });
            Assert.Throws<ArgumentOutOfRangeException>(delegate { fadeOut.FadeRate = -0.1; });

            // Without FadeIn the auto close counts from the show, and leaving the form after
            // hovering over it starts it again.
            FadingForm hovered = new FadingForm();
            hovered.AutoClose = true;
            hovered.AutoCloseDuration = 200;
            closed = false;
            hovered.FormClosed += delegate { closed = true; };
            hovered.Show();
            // OnMouseEnter and OnMouseLeave are protected, so reflection calls them to act as the
            // pointer entering and leaving the form.
            typeof(FadingForm).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hovered, new object[] { EventArgs.Empty });
            typeof(FadingForm).GetMethod("OnMouseLeave", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(hovered, new object[] { EventArgs.Empty });
            Assert.True(TestSupport.PumpUntil(delegate { return closed; }, 5000));

            // A FadeRate of 0 with FadeIn is expected to show the form at full opacity straight
            // after Show.
            using (FadingForm zeroRate = new FadingForm())
            {
                zeroRate.FadeIn = true;
                zeroRate.FadeRate = 0;
                zeroRate.Show();
                Assert.Equal(1d, zeroRate.Opacity);
            }
        }

        [Fact]
        public void IPAddressBoxReadsTheAddressTyped()
        {
            using (Form form = new Form())
            {
                IPAddressBox box = new IPAddressBox();
                form.Controls.Add(box);
                // The box is hosted on a shown form so it has a window when Text is set; the
                // dotted text is expected back as a parsed IPAddress.
                form.Show();
                box.Text = "127.0.0.5";
                Assert.Equal(System.Net.IPAddress.Parse("127.0.0.5"), box.IPAddress);

                // Enabled is set both ways to check that the box reports each value back.
                box.Enabled = false;
                Assert.False(box.Enabled);
                box.Enabled = true;
                Assert.True(box.Enabled);
            }
        }
    }
}
