/*
 * Drives the main window end to end: Wvl2Unit objects are started on loopback addresses, MainForm
 * is shown, and the test pumps messages until the form's WvlTreeView holds a node for each serial
 * number. Commands reach a node through its context menu, opened by raising the tree's right-click
 * handler through TestSupport before the named item is clicked. The first test checks which unit
 * is drawn bold as the selection and that a separate WvlManager reports the chosen unit. The
 * second answers the modal configuration dialog from a timer and checks both the unit and the node
 * afterwards.
 */
using System;
using System.Linq;
using System.Windows.Forms;

using Dorvodor.WVL2.Controls;
using Dorvodor.WVL2.GUI;
using Dorvodor.WVL2.Hardware;
using Wvl2Device;
using Xunit;

namespace Dorvodor.WVL2.Tests
{
    /// <summary>
    /// The program's main window, with WVL2 unit stand-ins on loopback.
    /// </summary>
    public class MainFormTests
    {
        /// <summary>
        /// Finds a node by serial number alone, through a WvlInfo key that holds only that field;
        /// messages are pumped for up to 10 seconds, failing the test if no node appears, and the
        /// lookup is then repeated to return the node.
        /// </summary>
        private static WvlTreeNode WaitForNode(WvlTreeView treeView, string serialNumber)
        {
            WvlInfo key = new WvlInfo();
            key.SerialNumber = serialNumber;
            Assert.True(TestSupport.PumpUntil(delegate { return treeView.GetWvlTreeNode(key) != null; }, 10000));
            return treeView.GetWvlTreeNode(key);
        }

        /// <summary>
        /// Clicks an item of the node's context menu, as after a right click on the node.
        /// </summary>
        private static void ClickMenuItem(WvlTreeView treeView, TreeNode node, string itemName)
        {
            TestSupport.ClickNode(treeView, node);
            node.ContextMenuStrip.Items[itemName].PerformClick();
        }

        [Fact]
        public void ShowsUnitsAndSelectsOne()
        {
            // With no stored selection, the first unit found becomes the default, which is why the
            // first node is expected in bold.
            TestSupport.DeleteIni();

            using (Wvl2Unit first = new Wvl2Unit("127.0.0.1"))
            using (Wvl2Unit second = new Wvl2Unit("127.0.0.2"))
            using (MainForm mainForm = new MainForm())
            {
                first.SerialNumber = "000000000021";
                second.SerialNumber = "000000000022";
                // Only the first unit is started here, so it is found alone and takes the default
                // before the second one exists.
                first.Start();
                mainForm.Show();
                WvlTreeView treeView = mainForm.Controls.OfType<WvlTreeView>().Single();

                WvlTreeNode firstNode = WaitForNode(treeView, "000000000021");
                // Found units hang directly under the tree's WvlInfoNode.
                Assert.Same(treeView.WvlInfoNode, firstNode.Parent);
                Assert.True(firstNode.NodeFont.Bold);

                second.Start();
                WvlTreeNode secondNode = WaitForNode(treeView, "000000000022");
                // A unit found later does not take the selection, so its node stays in the regular
                // font.
                Assert.False(secondNode.NodeFont.Bold);

                // Selecting through the menu moves the default and the bold font from the first
                // node to the second.
                ClickMenuItem(treeView, secondNode, "toolStripMenuItemSelectWvl");
                Assert.True(secondNode.WvlInfo.IsDefault);
                Assert.True(secondNode.NodeFont.Bold);
                Assert.False(firstNode.NodeFont.Bold);
                // A WvlManager built on a new owner control reports the second unit as selected,
                // which shows the choice outlives the form's own state.
                Assert.Equal("000000000022", new WvlManager(TestSupport.NewOwner()).SelectedWvl.SerialNumber);
                mainForm.Close();
            }
        }

        [Fact]
        public void ConfigurationDialogChangesTheUnit()
        {
            using (Wvl2Unit unit = new Wvl2Unit("127.0.0.1"))
            using (MainForm mainForm = new MainForm())
            {
                unit.Start();
                mainForm.Show();
                WvlTreeView treeView = mainForm.Controls.OfType<WvlTreeView>().Single();
                WvlTreeNode node = WaitForNode(treeView, unit.SerialNumber);

                // The dialog is modal: a timer fills it in and presses OK once it shows.
                Timer timer = new Timer();
                // Every 100 ms the tick looks among the open forms for the configuration dialog.
                timer.Interval = 100;
                timer.Tick += delegate
                {
                    ConfigurationForm dialog = Application.OpenForms.OfType<ConfigurationForm>().FirstOrDefault();
                    // The form can be open before it is visible, so the fields are filled only
                    // once it shows; stopping the timer first keeps a later tick from pressing OK
                    // a second time.
                    if (dialog != null && dialog.Visible)
                    {
                        timer.Stop();
                        dialog.Controls.Find("stationName", true)[0].Text = "Configured";
                        dialog.Controls.Find("ipAddress", true)[0].Text = "127.0.0.3";
                        ((Button)dialog.Controls.Find("okButton", true)[0]).PerformClick();
                    }
                };
                timer.Start();
                // The menu click returns only after the modal dialog has closed, so the unit's new
                // values can be checked straight away.
                ClickMenuItem(treeView, node, "toolStripMenuItemConfigureWvl");

                Assert.Equal("Configured", unit.StationName);
                Assert.Equal("127.0.0.3", unit.IPAddress);
                // After the re-read at the new address, the node shows the new name and IP address.
                Assert.True(TestSupport.PumpUntil(delegate
                {
                    // One child of the node must show the new address as its text ending, with the
                    // colon and space before it.
                    return node.Text == "Configured" && node.Nodes.Cast<TreeNode>().Any(child => child.Text.EndsWith(": 127.0.0.3"));
                }, 10000));
                mainForm.Close();
            }
        }
    }
}
