/*
 * Builds a two-column dialog of labelled fields filled from one WvlInfo. On OK it checks the three
 * addresses, then opens a WvlClient configuration session and calls a setter only for each value
 * that differs from the WvlInfo, collecting the names of setters that return false. AddRow and
 * AddEnumRow lay out the rows, and ReadAddress checks each address; all three must pass before any
 * connection is made. Settings are applied and the session is ended within the same connection,
 * and the dialog closes with OK even when some settings were refused.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Dorvodor.WVL2.Controls;
using Dorvodor.WVL2.Hardware;

namespace Dorvodor.WVL2.GUI
{
    /// <summary>
    /// The configuration dialog: shows what <see cref="WvlClient"/> can set on a unit, filled from
    /// its <see cref="WvlInfo"/>, and sends what changed in one configuration session on OK.
    /// </summary>
    public class ConfigurationForm : Form
    {
        /// <summary>
        /// Holds the unit's values as they were when the dialog opened; the OK handler compares
        /// each field against them to decide which setters to call.
        /// </summary>
        private WvlInfo wvlInfo;
        private TableLayoutPanel tableLayoutPanel;
        private TextBox stationName;
        private CheckBox dhcpEnabled;
        private IPAddressBox ipAddress;
        private IPAddressBox subnetMask;
        private IPAddressBox defaultGateway;
        private TextBox ssid;
        private ComboBox operatingMode;
        private ComboBox networkAuthentication;
        private ComboBox dataEncryption;
        private TextBox networkKey;
        private NumericUpDown networkKeyIndex;
        private Button okButton;
        private Button cancelButton;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConfigurationForm"/> class for a unit.
        /// </summary>
        public ConfigurationForm(WvlInfo wvlInfo)
        {
            this.wvlInfo = wvlInfo;
            this.Text = "Configuration of " + wvlInfo.Name;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;

            this.tableLayoutPanel = new TableLayoutPanel();
            // With two columns, the label and the control that AddRow adds in turn fill one row,
            // with the label on the left.
            this.tableLayoutPanel.ColumnCount = 2;
            this.tableLayoutPanel.AutoSize = true;
            this.tableLayoutPanel.Dock = DockStyle.Fill;
            this.Controls.Add(this.tableLayoutPanel);

            this.stationName = (TextBox)this.AddRow("Station Name", new TextBox(), "stationName");
            this.stationName.Text = wvlInfo.Name;
            this.dhcpEnabled = (CheckBox)this.AddRow("DHCP", new CheckBox(), "dhcpEnabled");
            this.dhcpEnabled.Checked = wvlInfo.DhcpEnabled;
            this.ipAddress = (IPAddressBox)this.AddRow("IP Address", new IPAddressBox(), "ipAddress");
            this.ipAddress.Text = wvlInfo.IPAddress;
            this.subnetMask = (IPAddressBox)this.AddRow("Subnet Mask", new IPAddressBox(), "subnetMask");
            this.subnetMask.Text = wvlInfo.SubnetMask;
            this.defaultGateway = (IPAddressBox)this.AddRow("Default Gateway", new IPAddressBox(), "defaultGateway");
            this.defaultGateway.Text = wvlInfo.DefaultGateway;
            this.ssid = (TextBox)this.AddRow("SSID", new TextBox(), "ssid");
            this.ssid.Text = wvlInfo.Ssid;
            this.operatingMode = this.AddEnumRow("Network Type", typeof(OperatingMode), wvlInfo.OperatingMode, "operatingMode");
            this.networkAuthentication = this.AddEnumRow("Network Authentication", typeof(NetworkAuthentication), wvlInfo.NetworkAuthentication, "networkAuthentication");
            this.dataEncryption = this.AddEnumRow("Data Encryption", typeof(DataEncryption), wvlInfo.DataEncryption, "dataEncryption");
            this.networkKey = (TextBox)this.AddRow("Network Key", new TextBox(), "networkKey");
            this.networkKey.Text = wvlInfo.NetworkKey;
            this.networkKeyIndex = (NumericUpDown)this.AddRow("Network Key Index", new NumericUpDown(), "networkKeyIndex");
            // Maximum is raised before Value is set, because a Value above the default Maximum of
            // 100 throws; it also keeps the later cast to short from overflowing.
            this.networkKeyIndex.Maximum = short.MaxValue;
            this.networkKeyIndex.Value = wvlInfo.NetworkKeyIndex;

            // Each button gets an empty label, so it sits in the right column on a row of its own.
            this.okButton = (Button)this.AddRow(string.Empty, new Button(), "okButton");
            this.okButton.Text = "OK";
            // The OK button has no DialogResult of its own, so a rejected address leaves the
            // dialog open; the handler sets OK itself at the end.
            this.okButton.Click += new EventHandler(this.okButton_Click);
            this.cancelButton = (Button)this.AddRow(string.Empty, new Button(), "cancelButton");
            this.cancelButton.Text = "Cancel";
            // Cancel closes the dialog without contacting the unit, and CancelButton also maps the
            // Escape key to it.
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
        }

        /// <summary>
        /// Adds the label and the control as the next row, gives the control its name and a width
        /// of 160, and returns it so the caller can cast it back to its own type.
        /// </summary>
        private Control AddRow(string label, Control control, string name)
        {
            Label rowLabel = new Label();
            rowLabel.Text = label;
            rowLabel.AutoSize = true;
            control.Name = name;
            control.Width = 160;
            this.tableLayoutPanel.Controls.Add(rowLabel);
            this.tableLayoutPanel.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Fills a drop-down list with the values of the enum type and selects the unit's current
        /// value; DropDownList lets the user pick only from those boxed values, not type text.
        /// </summary>
        private ComboBox AddEnumRow(string label, Type enumType, object value, string name)
        {
            ComboBox comboBox = (ComboBox)this.AddRow(label, new ComboBox(), name);
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            foreach (object item in Enum.GetValues(enumType))
            {
                comboBox.Items.Add(item);
            }

            comboBox.SelectedItem = value;
            return comboBox;
        }

        /// <summary>
        /// Reads an address box; a blank or malformed address is reported and gives null.
        /// </summary>
        private string ReadAddress(IPAddressBox addressBox, string label)
        {
            try
            {
                if (!addressBox.IsBlank)
                {
                    return addressBox.IPAddress.ToString();
                }
            }
            catch (FormatException)
            {
            }

            // The label names the field in the message, e.g. "The subnet mask is not a valid
            // address."
            MessageBox.Show(this, "The " + label + " is not a valid address.", this.Text);
            return null;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Each address is read only if the one before it was valid, so at most one message is
            // shown, and a null newDefaultGateway means some address failed.
            string newIPAddress = this.ReadAddress(this.ipAddress, "IP address");
            string newSubnetMask = (newIPAddress == null) ? null : this.ReadAddress(this.subnetMask, "subnet mask");
            string newDefaultGateway = (newSubnetMask == null) ? null : this.ReadAddress(this.defaultGateway, "default gateway");

            if (newDefaultGateway == null)
            {
                return;
            }

            // Collects the names of settings whose setter returned false; they are shown together
            // after the session.
            List<string> refused = new List<string>();

            using (WvlClient wvlClient = new WvlClient(this.wvlInfo))
            {
                // Passed by reference to StartConfigSession, which may set it; its value is not
                // used afterwards here.
                WvlServerMode serverMode = WvlServerMode.None;

                wvlClient.Connect();

                // Whether Connect worked is read from Connected; if the session cannot start,
                // nothing is sent and the dialog stays open.
                if (!wvlClient.Connected || !wvlClient.StartConfigSession(ref serverMode))
                {
                    MessageBox.Show(this, "The unit could not be reached.", this.Text);
                    return;
                }

                // Each test compares the edited value with the WvlInfo first, so a setter runs,
                // and a refusal can be recorded, only for a changed value.
                if (this.stationName.Text != this.wvlInfo.Name && !wvlClient.SetStationName(this.stationName.Text))
                {
                    refused.Add("station name");
                }
                if (this.dhcpEnabled.Checked != this.wvlInfo.DhcpEnabled && !wvlClient.SetDhcpMode(this.dhcpEnabled.Checked))
                {
                    refused.Add("DHCP");
                }
                if (newIPAddress != this.wvlInfo.IPAddress && !wvlClient.SetIPAddress(newIPAddress))
                {
                    refused.Add("IP address");
                }
                if (newSubnetMask != this.wvlInfo.SubnetMask && !wvlClient.SetSubnetMask(newSubnetMask))
                {
                    refused.Add("subnet mask");
                }
                if (newDefaultGateway != this.wvlInfo.DefaultGateway && !wvlClient.SetDefaultGateway(newDefaultGateway))
                {
                    refused.Add("default gateway");
                }
                if (this.ssid.Text != this.wvlInfo.Ssid && !wvlClient.SetSsid(this.ssid.Text))
                {
                    refused.Add("SSID");
                }
                // SelectedItem is a boxed enum, so Equals compares it with the boxed WvlInfo value
                // by value, where == between two objects would compare references.
                if (!this.operatingMode.SelectedItem.Equals(this.wvlInfo.OperatingMode) &&
                    !wvlClient.SetOperatingMode((OperatingMode)this.operatingMode.SelectedItem))
                {
                    refused.Add("network type");
                }
                if (!this.networkAuthentication.SelectedItem.Equals(this.wvlInfo.NetworkAuthentication) &&
                    !wvlClient.SetNetworkAuthentication((NetworkAuthentication)this.networkAuthentication.SelectedItem))
                {
                    refused.Add("network authentication");
                }
                if (!this.dataEncryption.SelectedItem.Equals(this.wvlInfo.DataEncryption) &&
                    !wvlClient.SetDataEncryption((DataEncryption)this.dataEncryption.SelectedItem))
                {
                    refused.Add("data encryption");
                }
                // The key and its index go in one SetNetworkKey call, so a change to either
                // resends both; e.g. only the index going from 1 to 2 still sends the unchanged
                // key.
                if ((this.networkKey.Text != this.wvlInfo.NetworkKey || (short)this.networkKeyIndex.Value != this.wvlInfo.NetworkKeyIndex) &&
                    !wvlClient.SetNetworkKey(this.networkKey.Text, (short)this.networkKeyIndex.Value))
                {
                    refused.Add("network key");
                }
                // ApplySettings runs even when no setter ran, and its refusal is listed like the
                // others.
                if (!wvlClient.ApplySettings())
                {
                    refused.Add("the new settings");
                }

                // The session is ended before disconnecting, inside the using block that then
                // disposes the client.
                wvlClient.EndConfigSession();
                wvlClient.Disconnect();
            }

            if (refused.Count > 0)
            {
                // E.g. refusals of the station name and SSID give "The unit refused: station name,
                // SSID."
                MessageBox.Show(this, "The unit refused: " + string.Join(", ", refused.ToArray()) + ".", this.Text);
            }

            // Setting DialogResult closes the modal dialog, also when some settings were refused.
            this.DialogResult = DialogResult.OK;
        }
    }
}
