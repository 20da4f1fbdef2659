/*
 * Keeps a WvlTreeView in step with two managers. Their added and removed events add and remove
 * items in the tree's collections, and their change events refresh unit nodes or rebuild adapter
 * nodes. Commands raised by the tree go the other way: selection sets the manager's SelectedWvl,
 * configure opens a ConfigurationForm, flash sends a firmware file through a WvlClient, and
 * adapter details appear in a message box. Both managers start when the form loads and are stopped
 * and disposed when it closes.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

using Dorvodor.WVL2.Controls;
using Dorvodor.WVL2.Hardware;

namespace Dorvodor.WVL2.GUI
{
    /// <summary>
    /// The main window: a <see cref="WvlTreeView"/> that shows the units a <see cref="WvlManager"/>
    /// finds and the adapters a <see cref="NetworkAdapterManager"/> lists, with the tree's menu
    /// commands.
    /// </summary>
    public class MainForm : Form
    {
        private WvlTreeView wvlTreeView;
        private WvlManager wvlManager;
        private NetworkAdapterManager networkAdapterManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainForm"/> class.
        /// </summary>
        public MainForm()
        {
            this.Text = "WVL2 Explorer";
            this.Icon = Properties.Resources.WVL2_Default;

            this.wvlTreeView = new WvlTreeView();
            this.wvlTreeView.Dock = DockStyle.Fill;
            this.wvlTreeView.AssociateWvlContextMenu = true;
            this.wvlTreeView.AssociateNetworkAdapterContextMenu = true;
            this.wvlTreeView.WvlSelect += new WvlEventHandler(this.wvlTreeView_WvlSelect);
            this.wvlTreeView.WvlConfigure += new WvlEventHandler(this.wvlTreeView_WvlConfigure);
            this.wvlTreeView.WvlFlash += new WvlEventHandler(this.wvlTreeView_WvlFlash);
            this.wvlTreeView.NetworkAdapterViewConfig += new NetworkAdapterEventHandler(this.wvlTreeView_NetworkAdapterViewConfig);
            this.Controls.Add(this.wvlTreeView);

            // Handlers are attached here, before Start runs in OnLoad, so the managers' first
            // events already reach them.
            this.wvlManager = new WvlManager(this);
            this.wvlManager.WvlAdded += new WvlEventHandler(this.wvlManager_WvlAdded);
            this.wvlManager.WvlRemoved += new WvlEventHandler(this.wvlManager_WvlRemoved);
            this.wvlManager.WvlChanged += new WvlEventHandler(this.wvlManager_WvlChanged);
            this.wvlManager.SelectedWvlChanged += new SelectedWvlChangedEventHandler(this.wvlManager_SelectedWvlChanged);

            this.networkAdapterManager = new NetworkAdapterManager(this);
            this.networkAdapterManager.NetworkAdapterAdded += new NetworkAdapterEventHandler(this.networkAdapterManager_NetworkAdapterAdded);
            this.networkAdapterManager.NetworkAdapterRemoved += new NetworkAdapterEventHandler(this.networkAdapterManager_NetworkAdapterRemoved);
            this.networkAdapterManager.NetworkAdapterChanged += new NetworkAdapterEventHandler(this.networkAdapterManager_NetworkAdapterChanged);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The managers are started after base.OnLoad, so Load handlers run first.
            this.wvlManager.Start();
            this.networkAdapterManager.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Each manager is stopped before it is disposed, and both before base.OnFormClosed
            // raises FormClosed.
            this.wvlManager.Stop();
            this.wvlManager.Dispose();
            this.networkAdapterManager.Stop();
            this.networkAdapterManager.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Updates the node of a unit, when the tree shows it.
        /// </summary>
        private void UpdateWvlTreeNode(WvlInfo wvlInfo)
        {
            WvlTreeNode node = this.wvlTreeView.GetWvlTreeNode(wvlInfo);

            if (node != null)
            {
                node.Update();
            }
        }

        private void wvlManager_WvlAdded(object sender, WvlEventArgs e)
        {
            this.wvlTreeView.WvlInfoItems.Add(e.WvlInfo);
        }

        private void wvlManager_WvlRemoved(object sender, WvlEventArgs e)
        {
            this.wvlTreeView.WvlInfoItems.Remove(e.WvlInfo);
        }

        private void wvlManager_WvlChanged(object sender, WvlEventArgs e)
        {
            // A unit's node is found in the tree and updated in place, unlike an adapter's node,
            // which is removed and added again.
            this.UpdateWvlTreeNode(e.WvlInfo);
        }

        private void wvlManager_SelectedWvlChanged(object sender, SelectedWvlChangedEventArgs e)
        {
            // Both the unit losing the selection and the one gaining it are updated, so both nodes
            // reflect the new selection; a unit with no node is skipped by UpdateWvlTreeNode.
            this.UpdateWvlTreeNode(e.PreviousWvl);
            this.UpdateWvlTreeNode(e.NewWvl);
        }

        private void networkAdapterManager_NetworkAdapterAdded(object sender, NetworkAdapterEventArgs e)
        {
            this.wvlTreeView.NetworkAdapterItems.Add(e.NetworkAdapter);
        }

        private void networkAdapterManager_NetworkAdapterRemoved(object sender, NetworkAdapterEventArgs e)
        {
            this.wvlTreeView.NetworkAdapterItems.Remove(e.NetworkAdapter);
        }

        /// <summary>
        /// The adapter's node is made again, so it shows the adapter's new data.
        /// </summary>
        private void networkAdapterManager_NetworkAdapterChanged(object sender, NetworkAdapterEventArgs e)
        {
            this.wvlTreeView.NetworkAdapterItems.Remove(e.NetworkAdapter);
            this.wvlTreeView.NetworkAdapterItems.Add(e.NetworkAdapter);
        }

        private void wvlTreeView_WvlSelect(object sender, WvlEventArgs e)
        {
            // The tree's selection goes to the manager, and the SelectedWvlChanged handler above
            // updates both nodes when the manager raises that event.
            this.wvlManager.SelectedWvl = e.WvlInfo;
        }

        private void wvlTreeView_WvlConfigure(object sender, WvlEventArgs e)
        {
            // A form shown with ShowDialog is not disposed on close, so the using block disposes
            // it; its DialogResult is not used.
            using (ConfigurationForm configurationForm = new ConfigurationForm(e.WvlInfo))
            {
                configurationForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Sends a firmware file to the unit in one configuration session.
        /// </summary>
        private void wvlTreeView_WvlFlash(object sender, WvlEventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                // Cancelling the file dialog sends nothing.
                if (openFileDialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                bool success = false;

                // The file is opened before the client, and both are disposed when the block ends,
                // the client first.
                using (FileStream stream = File.OpenRead(openFileDialog.FileName))
                using (WvlClient wvlClient = new WvlClient(e.WvlInfo))
                {
                    WvlServerMode serverMode = WvlServerMode.None;

                    wvlClient.Connect();
                    // The && chain stops at the first false step; e.g. a refused
                    // StartConfigSession skips the transfer and EndConfigSession and leaves
                    // success false. Only the file name, not its folder, is passed with the
                    // stream.
                    success = wvlClient.Connected &&
                        wvlClient.StartConfigSession(ref serverMode) &&
                        wvlClient.TransferFile(stream, WvlTransferFileType.Firmware, Path.GetFileName(openFileDialog.FileName)) &&
                        wvlClient.EndConfigSession();
                    // Disconnect runs whichever step the chain stopped at.
                    wvlClient.Disconnect();
                }

                MessageBox.Show(this, success ? "The firmware was sent to " + e.WvlInfo.Name + "." :
                    "The firmware could not be sent to " + e.WvlInfo.Name + ".", this.Text);
            }
        }

        private void wvlTreeView_NetworkAdapterViewConfig(object sender, NetworkAdapterEventArgs e)
        {
            NetworkAdapter networkAdapter = e.NetworkAdapter;
            StringBuilder text = new StringBuilder();

            text.AppendLine("Description: " + networkAdapter.Description);
            text.AppendLine("IP Address: " + networkAdapter.IPAddress);
            text.AppendLine("Subnet Mask: " + networkAdapter.SubnetMask);
            text.AppendLine("Default Gateway: " + networkAdapter.DefaultGateway);

            // Only wireless adapters add SSID and mode lines; other adapters show the four common
            // lines.
            WirelessNetworkAdapter wirelessNetworkAdapter = networkAdapter as WirelessNetworkAdapter;

            if (wirelessNetworkAdapter != null)
            {
                text.AppendLine("SSID: " + wirelessNetworkAdapter.SSID);
                text.AppendLine("Mode: " + wirelessNetworkAdapter.Mode);
            }

            // The adapter's description is also the caption of the message box.
            MessageBox.Show(this, text.ToString(), networkAdapter.Description);
        }
    }
}
