/*
 * Shows one WvlInfo device as a TreeView node whose own text, icon and font follow the device,
 * with eleven fixed child nodes, one per device setting. The constructor builds the children once
 * and keeps references to them; after that, Update rewrites them in place, so setting WvlInfo or
 * changing Alerts refreshes the display without rebuilding the subtree. UpdateNode picks the
 * parent's icon from the connection type, the alerts and the default flag, and switches bold on
 * for the default device. UpdateChildNodes turns enum settings into localized text and gives
 * alerted children a separate icon.
 */
using System;
using System.Windows.Forms;

using Dorvodor.WVL2.Hardware;


namespace Dorvodor.WVL2.Controls
{
    /// <summary>
    /// Representation of a <see cref="WvlInfo"/> in <see cref="TreeView"/> controls.
    /// </summary>
    public class WvlTreeNode : TreeNode
    {
        #region Private fields

        /// <summary>
        /// Device being shown; the constructor rejects null, and every update reads its values from
        /// here.
        /// </summary>
        private WvlInfo wvlInfo;
        /// <summary>
        /// Child nodes are held directly so that updates can change their text and icons without
        /// looking them up by key.
        /// </summary>
        private TreeNode nodeSerialNumber;
        private TreeNode nodeFirmwareVersion;
        private TreeNode nodeConnectionType;
        private TreeNode nodeMacAddress;
        private TreeNode nodeIpAddress;
        private TreeNode nodeSubnetMask;
        private TreeNode nodeDefaultGateway;
        private TreeNode nodeSSID;
        private TreeNode nodeOperatingMode;
        private TreeNode nodeNetworkAuthentication;
        private TreeNode nodeDataEncryption;
        /// <summary>
        /// Flag set tested bit by bit in UpdateNode and UpdateChildNodes; it stays at the enum's
        /// default value until the property is set.
        /// </summary>
        private WvlTreeNodeAlerts alerts;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WvlTreeNode"/> class.
        /// </summary>
        /// <param name="wvlInfo">The <see cref="WvlInfo"/> the tree node represents.</param>
        public WvlTreeNode(WvlInfo wvlInfo)
        {
            if(wvlInfo == null)
            {
                throw new ArgumentNullException("wvlInfo");
            }
            
            this.wvlInfo = wvlInfo;

            // Runs before the children exist, which works because UpdateNode only touches this
            // node. A freshly built node is not yet in a TreeView and has no NodeFont, so the bold
            // or regular style is not applied until a later Update.
            this.UpdateNode();

            // Image list index shared by all children in their normal state; UpdateChildNodes uses
            // the same value.
            int childNodeIndex = 6;

            // Each Nodes.Add uses the localized label as the child's key and sets both the normal
            // and selected image. This first text formats the raw property values, so enum
            // settings show their enum names until Update maps them to localized strings.
            this.nodeSerialNumber = Nodes.Add(Strings.SerialNumber, string.Format("{0}: {1}", Strings.SerialNumber, this.wvlInfo.SerialNumber), childNodeIndex, childNodeIndex);
            this.nodeFirmwareVersion = Nodes.Add(Strings.FirmwareVersion, string.Format("{0}: {1}", Strings.FirmwareVersion, this.wvlInfo.FirmwareVersion), childNodeIndex, childNodeIndex);
            this.nodeConnectionType = Nodes.Add(Strings.ConnectionType, string.Format("{0}: {1}", Strings.ConnectionType, this.wvlInfo.ConnectionType), childNodeIndex, childNodeIndex);
            this.nodeMacAddress = Nodes.Add(Strings.MacAddress, string.Format("{0}: {1}", Strings.MacAddress, this.wvlInfo.MacAddress), childNodeIndex, childNodeIndex);
            this.nodeIpAddress = Nodes.Add(Strings.IPAddress, string.Format("{0}: {1}", Strings.IPAddress, this.wvlInfo.IPAddress), childNodeIndex, childNodeIndex);
            this.nodeSubnetMask = Nodes.Add(Strings.SubnetMask, string.Format("{0}: {1}", Strings.SubnetMask, this.wvlInfo.SubnetMask), childNodeIndex, childNodeIndex);
            this.nodeDefaultGateway = Nodes.Add(Strings.DefaultGateway, string.Format("{0}: {1}", Strings.DefaultGateway, this.wvlInfo.DefaultGateway), childNodeIndex, childNodeIndex);
            this.nodeSSID = Nodes.Add(Strings.SSID, string.Format("{0}: {1}", Strings.SSID, this.wvlInfo.Ssid), childNodeIndex, childNodeIndex);
            this.nodeOperatingMode = Nodes.Add(Strings.OperatingMode, string.Format("{0}: {1}", Strings.OperatingMode, this.wvlInfo.OperatingMode), childNodeIndex, childNodeIndex);
            this.nodeNetworkAuthentication = Nodes.Add(Strings.NetworkAuthentication, string.Format("{0}: {1}", Strings.NetworkAuthentication, this.wvlInfo.NetworkAuthentication), childNodeIndex, childNodeIndex);
            this.nodeDataEncryption = Nodes.Add(Strings.DataEncryption, string.Format("{0}: {1}", Strings.DataEncryption, this.wvlInfo.DataEncryption), childNodeIndex, childNodeIndex);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the alerts to be presented for this node.
        /// </summary>
        public WvlTreeNodeAlerts Alerts
        {
            get
            {
                return this.alerts;
            }

            set
            {
                // Only a real change triggers Update, so assigning the same flags again does no
                // work.
                if(this.alerts != value)
                {
                    this.alerts = value;
                    Update();
                }
            }
        }


        /// <summary>
        /// Gets or sets the <see cref="WvlInfo"/> the tree node represents.
        /// </summary>
        public WvlInfo WvlInfo
        {
            get
            {
                return this.wvlInfo;
            }

            set
            {
                // Unlike Alerts, every assignment refreshes, so assigning the same instance again
                // still re-reads its current values.
                this.wvlInfo = value;
                Update();
            }
        }

        #endregion

        #region Members

        /// <summary>
        /// Updates the node to represent the current <see cref="WvlInfo"/>.
        /// </summary>
        public void Update()
        {
            // The parent node is updated first, then the children; the two methods touch different
            // nodes.
            this.UpdateNode();
            this.UpdateChildNodes();
        }


        private void UpdateChildNodes()
        {
            // 6 is the children's normal image and 7 the image for a child whose setting has an
            // alert; only the firmware version and IP address children can get 7.
            int nodeIndex = 6;
            int alertNodeIndex = 7;

            this.nodeSerialNumber.Text = string.Format("{0}: {1}", Strings.SerialNumber, this.wvlInfo.SerialNumber);
            this.nodeSerialNumber.ImageIndex = nodeIndex;
            this.nodeSerialNumber.SelectedImageIndex = nodeIndex;

            this.nodeFirmwareVersion.Text = string.Format("{0}: {1}", Strings.FirmwareVersion, this.wvlInfo.FirmwareVersion);
            // Alerts is a flag set, so the mask picks out this one flag. For example, with
            // FirmwareOutOfDate and DuplicateIpAddress both set, both the firmware and IP address
            // children get image 7.
            if ((this.Alerts & WvlTreeNodeAlerts.FirmwareOutOfDate) == WvlTreeNodeAlerts.FirmwareOutOfDate)
            {
                this.nodeFirmwareVersion.ImageIndex = alertNodeIndex;
                this.nodeFirmwareVersion.SelectedImageIndex = alertNodeIndex;
            }
            else
            {
                this.nodeFirmwareVersion.ImageIndex = nodeIndex;
                this.nodeFirmwareVersion.SelectedImageIndex = nodeIndex;
            }

            string connectionType;
            // A connection type other than Wireless or Usb shows an empty value after the label
            // instead of failing.
            switch (this.wvlInfo.ConnectionType)
            {
                case WvlConnectionType.Wireless:
                    {
                        connectionType = Strings.ConnectionTypeWireless;
                        break;
                    }
                case WvlConnectionType.Usb:
                    {
                        connectionType = Strings.ConnectionTypeUSB;
                        break;
                    }
                default:
                    {
                        connectionType = string.Empty;
                        break;
                    }
            }
            this.nodeConnectionType.Text = string.Format("{0}: {1}", Strings.ConnectionType, connectionType);
            this.nodeConnectionType.ImageIndex = nodeIndex;
            this.nodeConnectionType.SelectedImageIndex = nodeIndex;

            // Only the text is refreshed here, so this child keeps the image the constructor gave
            // it.
            this.nodeMacAddress.Text = string.Format("{0}: {1}", Strings.MacAddress, this.wvlInfo.MacAddress);

            this.nodeIpAddress.Text = string.Format("{0}: {1}", Strings.IPAddress, this.wvlInfo.IPAddress);
            if ((this.Alerts & WvlTreeNodeAlerts.DuplicateIpAddress) == WvlTreeNodeAlerts.DuplicateIpAddress)
            {
                this.nodeIpAddress.ImageIndex = alertNodeIndex;
                this.nodeIpAddress.SelectedImageIndex = alertNodeIndex;
            }
            else
            {
                this.nodeIpAddress.ImageIndex = nodeIndex;
                this.nodeIpAddress.SelectedImageIndex = nodeIndex;
            }

            this.nodeSubnetMask.Text = string.Format("{0}: {1}", Strings.SubnetMask, this.wvlInfo.SubnetMask);
            this.nodeSubnetMask.ImageIndex = nodeIndex;
            this.nodeSubnetMask.SelectedImageIndex = nodeIndex;

            this.nodeDefaultGateway.Text = string.Format("{0}: {1}", Strings.DefaultGateway, this.wvlInfo.DefaultGateway);
            this.nodeDefaultGateway.ImageIndex = nodeIndex;
            this.nodeDefaultGateway.SelectedImageIndex = nodeIndex;

            this.nodeSSID.Text = string.Format("{0}: {1}", Strings.SSID, this.wvlInfo.Ssid);
            this.nodeSSID.ImageIndex = nodeIndex;
            this.nodeSSID.SelectedImageIndex = nodeIndex;


            string operatingMode;
            switch (this.wvlInfo.OperatingMode)
            {
                case OperatingMode.AdHoc:
                    {
                        operatingMode = Strings.OperatingModeAdHoc;
                        break;
                    }
                case OperatingMode.Infrastructure:
                    {
                        operatingMode = Strings.OperatingModeInfrastructure;
                        break;
                    }
                default:
                    {
                        operatingMode = string.Empty;
                        break;
                    }
            }
            this.nodeOperatingMode.Text = string.Format("{0}: {1}", Strings.OperatingMode, operatingMode);
            this.nodeOperatingMode.ImageIndex = nodeIndex;
            this.nodeOperatingMode.SelectedImageIndex = nodeIndex;



            // Each of the six authentication modes maps to its own localized string; any other
            // value shows as an empty value.
            string networkAuthentication;
            switch (this.wvlInfo.NetworkAuthentication)
            {
                case NetworkAuthentication.Open:
                    {
                        networkAuthentication = Strings.NetworkAuthenticationOpen;
                        break;
                    }
                case NetworkAuthentication.Shared:
                    {
                        networkAuthentication = Strings.NeworkAuthenticationShared;
                        break;
                    }
                case NetworkAuthentication.WPA:
                    {
                        networkAuthentication = Strings.NetworkAuthenticationWPA;
                        break;
                    }
                case NetworkAuthentication.WPA_PSK:
                    {
                        networkAuthentication = Strings.NetworkAuthenticationWPAPSK;
                        break;
                    }
                case NetworkAuthentication.WPA2:
                    {
                        networkAuthentication = Strings.NetworkAuthenticationWPA2;
                        break;
                    }
                case NetworkAuthentication.WPA2_PSK:
                    {
                        networkAuthentication = Strings.NewtorkAuthenticationWPA2PSK;
                        break;
                    }
                default:
                    {
                        networkAuthentication = string.Empty;
                        break;
                    }
            }
            this.nodeNetworkAuthentication.Text = string.Format("{0}: {1}", Strings.NetworkAuthentication, networkAuthentication);
            this.nodeNetworkAuthentication.ImageIndex = nodeIndex;
            this.nodeNetworkAuthentication.SelectedImageIndex = nodeIndex;


            string dataEncryption;
            // EncryptionDisabled has its own string, distinct from the empty text used for values
            // not listed here.
            switch (this.wvlInfo.DataEncryption)
            {
                case DataEncryption.EncryptionDisabled:
                    {
                        dataEncryption = Strings.DataEncryptionDisabled;
                        break;
                    }
                case DataEncryption.WEP:
                    {
                        dataEncryption = Strings.DataEncryptionWEP;
                        break;
                    }
                case DataEncryption.TKIP:
                    {
                        dataEncryption = Strings.DataEncryptionTKIP;
                        break;
                    }
                case DataEncryption.AES:
                    {
                        dataEncryption = Strings.DataEncryptionAES;
                        break;
                    }
                default:
                    {
                        dataEncryption = string.Empty;
                        break;
                    }
            }
            this.nodeDataEncryption.Text = string.Format("{0}: {1}", Strings.DataEncryption, dataEncryption);
            this.nodeDataEncryption.ImageIndex = nodeIndex;
            this.nodeDataEncryption.SelectedImageIndex = nodeIndex;
        }
        #endregion

		/// <summary>
		/// Sets this node's label, icon and font from wvlInfo and Alerts; it never touches the
		/// children.
		/// </summary>
		private void UpdateNode()
		{
			this.Text = this.wvlInfo.Name;

			// Wireless devices choose among three icons, with alerts taking precedence: any alert
			// gives 8 even for the default device, otherwise the default device gets 9 and the
			// rest get 1. USB always gets 2 whatever the alerts, and any other connection type
			// keeps the icon it already had.
			switch (this.wvlInfo.ConnectionType)
			{
				case WvlConnectionType.Wireless:
				{
					if (this.Alerts != WvlTreeNodeAlerts.None)
					{
						ImageIndex = 8;
						SelectedImageIndex = 8;
					}
					else if (wvlInfo.IsDefault)
					{
						ImageIndex = 9;
						SelectedImageIndex = 9;
					}
					else
					{
						ImageIndex = 1;
						SelectedImageIndex = 1;
					}
					break;
				}

				case WvlConnectionType.Usb:
				{
					ImageIndex = 2;
					SelectedImageIndex = 2;
					break;
				}
			}

			// A new Font is built from the current one on every update, and the one it replaces is
			// disposed; if the node has no font and is not yet in a TreeView, the style is left
			// unchanged.
			System.Drawing.Font previousFont = this.NodeFont;

			// A Font cannot be changed after it is built, so switching bold on or off means
			// building a new Font from the node's current font, or from the tree's font when the
			// node has none.
			if (wvlInfo.IsDefault)
			{
				if (this.NodeFont != null)
				{
					this.NodeFont = new System.Drawing.Font(this.NodeFont, System.Drawing.FontStyle.Bold);
				}
				else if (TreeView != null)
				{
					this.NodeFont = new System.Drawing.Font(TreeView.Font, System.Drawing.FontStyle.Bold);
				}
			}
			else
			{
				if (this.NodeFont != null)
				{
					this.NodeFont = new System.Drawing.Font(this.NodeFont, System.Drawing.FontStyle.Regular);
				}
				else if (TreeView != null)
				{
					this.NodeFont = new System.Drawing.Font(TreeView.Font, System.Drawing.FontStyle.Regular);
				}
			}

			// Mono's NodeFont falls back to the TreeView's own font, which is not the node's to
			// dispose.
			if (previousFont != null && (TreeView == null || previousFont != TreeView.Font))
			{
				previousFont.Dispose();
			}
		}
    }
}
