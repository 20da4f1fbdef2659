using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Windows.Forms;
using System.Drawing;
using TreeView = System.Windows.Forms.TreeView;

using Dorvodor.WVL2.Hardware;

namespace Dorvodor.WVL2.Controls {
	#region WvlTreeView Class
	/// <summary>
	/// Represents a Windows tree view with Wvl2 hardware information.
	/// </summary>
	/// <remarks>
	/// Assign a Wvl2 <see cref="Dorvodor.WVL2.Hardware.WvlInfo"/> object
	/// to the <see cref="WvlTreeView.WvlInfoItems"/> collection enables
	/// a <see cref="WvlTreeNode"/> to be displayed in the tree view.
	/// Upon selection events, a WvlTreeNodeEventHandler object notifies
	/// an application of a <see cref="WvlTreeNode"/> selection.
	/// Likewise, assigning a <see cref="Dorvodor.WVL2.Hardware.NetworkAdapter"/>
	/// object to the <see cref="WvlTreeView.NetworkAdapterItems"/> collection
	/// displays a <see cref="Dorvodor.WVL2.Controls.NetworkAdapterTreeNode"/> in
	/// the tree view. Selection events notify an application of a
	/// <see cref="Dorvodor.WVL2.Controls.NetworkAdapterTreeNode"/> selection
	/// using a NetworkAdapterTreeNodeEventHandler object.
	/// </remarks>
	[Designer(typeof(WvlTreeViewDesigner))]
	public class WvlTreeView : TreeView {
		private TreeNode wvlNode;
		private TreeNode adapterNode;
		private TreeNode lastNodeClicked;
		private TreeNode prevNodeSelected;
		private WvlInfoCollection wvlInfoItems;
		private NetworkAdapterCollection networkAdapterItems;
		private MouseButtons mouseButton;
        private bool associateWvlContextMenu;
		private bool associateAdapterContextMenu;

		#region Designer Variables
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.ImageList imageList1;
        private ContextMenuStrip contextMenuStripWvl;
        private ContextMenuStrip contextMenuStripAdapter;
        private ToolStripMenuItem toolStripMenuItemViewAdapterConfiguration;
        private ToolStripMenuItem toolStripMenuItemSelectWvl;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem toolStripMenuItemConfigureWvl;
        private ToolStripMenuItem toolStripMenuItemFlashWvl;
        #endregion

        #region Destructor
        /// <summary>
        /// Releases all resources used by this
        /// <see cref="Dorvodor.WVL2.Controls.WvlTreeView"/>.
        /// </summary>
		protected override void Dispose(bool disposing) {
			// components owns the image list and both context menus, so disposing it releases
			// them.
			if(disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

        #region Control Initialization
        /// <summary>
        /// A method required by DorvodorWVL2 to support the
        /// deisgn-time of a WvlTreeView.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WvlTreeView));
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.contextMenuStripWvl = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemSelectWvl = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemConfigureWvl = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemFlashWvl = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStripAdapter = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemViewAdapterConfiguration = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStripWvl.SuspendLayout();
            this.contextMenuStripAdapter.SuspendLayout();
            this.SuspendLayout();
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList1.ImageStream")));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "wvlRoot");
            this.imageList1.Images.SetKeyName(1, "wvlTcp");
            this.imageList1.Images.SetKeyName(2, "wvlUsb");
            this.imageList1.Images.SetKeyName(3, "networkAdapterRoot");
            this.imageList1.Images.SetKeyName(4, "networkAdapter");
            this.imageList1.Images.SetKeyName(5, "networkAdapterWireless");
            this.imageList1.Images.SetKeyName(6, "information");
            this.imageList1.Images.SetKeyName(7, "alert");
            this.imageList1.Images.SetKeyName(8, "wvlAlert");
            this.imageList1.Images.SetKeyName(9, "wvlSelected");
            // 
            // contextMenuStripWvl
            // 
            this.contextMenuStripWvl.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemSelectWvl,
            this.toolStripSeparator1,
            this.toolStripMenuItemConfigureWvl,
            this.toolStripMenuItemFlashWvl});
            this.contextMenuStripWvl.Name = "contextMenuStripWvl";
            this.contextMenuStripWvl.Size = new System.Drawing.Size(165, 76);
            this.contextMenuStripWvl.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripWvl_Opening);
            this.contextMenuStripWvl.Closing += new System.Windows.Forms.ToolStripDropDownClosingEventHandler(this.contextMenuStripWvl_Closing);
            // 
            // toolStripMenuItemSelectWvl
            // 
            this.toolStripMenuItemSelectWvl.Name = "toolStripMenuItemSelectWvl";
            this.toolStripMenuItemSelectWvl.Size = new System.Drawing.Size(164, 22);
            this.toolStripMenuItemSelectWvl.Text = "Select this WVL2";
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(161, 6);
            // 
            // toolStripMenuItemConfigureWvl
            // 
            this.toolStripMenuItemConfigureWvl.Name = "toolStripMenuItemConfigureWvl";
            this.toolStripMenuItemConfigureWvl.Size = new System.Drawing.Size(164, 22);
            this.toolStripMenuItemConfigureWvl.Text = "Configuration...";
            // 
            // toolStripMenuItemFlashWvl
            // 
            this.toolStripMenuItemFlashWvl.Name = "toolStripMenuItemFlashWvl";
            this.toolStripMenuItemFlashWvl.Size = new System.Drawing.Size(164, 22);
            this.toolStripMenuItemFlashWvl.Text = "Firmware...";
            // 
            // contextMenuStripAdapter
            // 
            this.contextMenuStripAdapter.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemViewAdapterConfiguration});
            this.contextMenuStripAdapter.Name = "contextMenuStripAdapter";
            this.contextMenuStripAdapter.Size = new System.Drawing.Size(188, 26);
            // 
            // toolStripMenuItemViewAdapterConfiguration
            // 
            this.toolStripMenuItemViewAdapterConfiguration.Name = "toolStripMenuItemViewAdapterConfiguration";
            this.toolStripMenuItemViewAdapterConfiguration.Size = new System.Drawing.Size(187, 22);
            this.toolStripMenuItemViewAdapterConfiguration.Text = "View Configuration...";
            // 
            // WvlTreeView
            // 
            this.FullRowSelect = true;
            this.HideSelection = false;
            this.ImageIndex = 0;
            this.ImageList = this.imageList1;
            this.SelectedImageIndex = 0;
            this.ShowLines = false;
            this.contextMenuStripWvl.ResumeLayout(false);
            this.contextMenuStripAdapter.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		#region Delegates and Events
		/// <summary>
		/// Occurs whenever a <see cref="NetworkAdapterTreeNode"/> is selected.
		/// </summary>
		/// <remarks>
		/// If an application assigns a delegate to this event the Designer will
		/// generate a new event handler and register it with the component.
		/// </remarks>
		[Category("Behavior"),
		Description("Occurs whenever a NetworkAdapterTreeNode is selected.")]
		public event NetworkAdapterTreeNodeEventHandler NetworkAdapterTreeNodeSelected;

		/// <summary>
		/// Occurs whenever the 'View Configuration' menu item of a network adapter
		/// node is clicked.
		/// </summary>
		/// <remarks>
		/// If an application assigns a delegate to this event the Designer will
		/// generate a new event handler and register it with the component.
		/// </remarks>
		[Category("Behavior"),
		Description("Occurs whenever the 'View Configuration' menu item of a network adapter node is clicked.")]
		public event NetworkAdapterEventHandler NetworkAdapterViewConfig;

		/// <summary>
		/// Occurs whenever a <see cref="WvlTreeNode"/> is selected.
		/// </summary>
		/// <remarks>
		/// If an application assigns a delegate to this event the Designer will
		/// generate a new event handler and register it with the component.
		/// </remarks>
		[Category("Behavior"),
		Description("Occurs whenever a WvlTreeNode is selected.")]
		public event WvlTreeNodeEventHandler WvlTreeNodeSelected;

		/// <summary>
		/// Occurs whenever the 'Select' menu item of a WVL node is
		/// clicked.
		/// </summary>
		/// <remarks>
		/// If an application assigns a delegate to this event the Designer
		/// will generate a new event handler and register it with the component.
		/// </remarks>
		[Category("Behavior"),
		Description("Occurs whenever the 'Select' menu item of a WVL node is clicked.")]
		public event WvlEventHandler WvlSelect;

		/// <summary>
		/// Occurs whenever the 'Configuration' menu item of a WVL node is
		/// clicked.
		/// </summary>
		/// <remarks>
		/// If an application assigns a delegate to this event the Designer
		/// will generate a new event handler and register it with the component.
		/// </remarks>
		[Category("Behavior"),
		Description("Occurs whenever the 'Configuration' menu item of a WVL node is clicked.")]
		public event WvlEventHandler WvlConfigure;

		/// <summary>
		/// Occurs whenever the 'Firmware' menu item of a WVL node is clicked.
		/// </summary>
		/// <remarks>
		/// If an application assigns a delegate to this event the Designer
		/// will generate a new event handler and register it with the component.
		/// </remarks>
		[Category("Behavior"),
		Description("Occurs whenever the 'Firmware' menu item of a WVL node is clicked.")]
		public event WvlEventHandler WvlFlash;

		/// <summary>
		/// Occurs whenever the root NetworkAdapter node is selected.
		/// </summary>
		/// <remarks>
		/// If an application assigns a delegate to this event the Designer will
		/// generate a new event handler and register it with the component.
		/// </remarks>
		[Category("Behavior"),
		Description("Occurs whenever the root NetworkAdapter node is selected.")]
		public event TreeViewEventHandler NetworkAdapterRootSelected;

		/// <summary>
		/// Occurs whenever the root WVL node is selected.
		/// </summary>
		/// <remarks>
		/// If an application assigns a delegate to this event the Designer will
		/// generate a new event handler and register it with the component.
		/// </remarks>
		[Category("Behavior"),
		Description("Occurs whenever the root WVL node is selected.")]
		public event TreeViewEventHandler WvlRootSelected;
		#endregion
		
		/// <summary>
		/// Initializes a new instance of the WvlTreeView class.
		/// </summary>
		public WvlTreeView() {
			// Required for designer support
			InitializeComponent();

			// Subscribe to Click events
			toolStripMenuItemViewAdapterConfiguration.Click +=
				new EventHandler(toolStripMenuItemViewAdapterConfiguration_Click);
			// The menu Click handlers are wired here, not in InitializeComponent. The menu Opening
			// and Closing handlers are wired there instead.
			toolStripMenuItemConfigureWvl.Click +=
				new EventHandler(toolStripMenuItemConfigureWvl_Click);
			toolStripMenuItemSelectWvl.Click +=
				new EventHandler(toolStripMenuItemSelectWvl_Click);
			toolStripMenuItemFlashWvl.Click +=
				new EventHandler(toolStripMenuItemFlashWvl_Click);

			// Initialize collections
			wvlInfoItems = new WvlInfoCollection(this);
			// Both collections need this control as owner, because Add and Remove call back into
			// it to keep the tree in step.
			networkAdapterItems = new NetworkAdapterCollection(this);

			// Create network context TreeNodes
			wvlNode = new TreeNode(Strings.WvlRoot);
			// Index 0 is "wvlRoot" in imageList1, set in InitializeComponent.
			wvlNode.ImageIndex = 0;
			wvlNode.SelectedImageIndex = 0;

			adapterNode = new TreeNode(Strings.NetworkAdapterRoot);
			// Index 3 is "networkAdapterRoot" in imageList1.
			adapterNode.ImageIndex = 3;
			adapterNode.SelectedImageIndex = 3;

			// Add context TreeNodes
			Nodes.AddRange(new TreeNode[]{wvlNode, adapterNode});

		}

        #region Public Methods And Properties
        /// <summary>
		/// Indicates whether a ContextMenu is displayed for WvlTreeNodes.
		/// </summary>
		/// <remarks>
		/// Must be <b>true</b> for a ContextMenu to associate with <see
		/// cref="WvlTreeNode"/>. <see cref="Dorvodor.WVL2.Controls.WvlTreeView.WvlConfigure"/>,
		/// <see cref="Dorvodor.WVL2.Controls.WvlTreeView.WvlFlash"/>, and
		/// <see cref="Dorvodor.WVL2.Controls.WvlTreeView.WvlSelect"/> are triggered by
		/// ContextMenu events.
		/// </remarks>
		[Category("Behavior"),
		DefaultValue(false),
		Description("Indicates whether a ContextMenu is displayed for WvlTreeNodes.")]
		public bool AssociateWvlContextMenu {
			get {return associateWvlContextMenu;}
			set {associateWvlContextMenu = value;}
		}

		/// <summary>
		/// Indicates whether a ContextMenu is displayed for
		/// NetworkAdapterTreeNodes.
		/// </summary>
		/// <remarks>
		/// Must be <b>true</b> for a ContextMenu to associate with
		/// NetworkAdapterTreeNode. NetworkAdapterViewConfig is triggered by a
		/// ContextMenu event.
		/// </remarks>
		[Category("Behavior"), DefaultValue(false),
		Description("Indicates whether a ContextMenu is displayed for NetworkAdapterTreeNodes.")]
		public bool AssociateNetworkAdapterContextMenu {
			get {return associateAdapterContextMenu;}
			set {associateAdapterContextMenu = value;}
		}

		/// <summary>
		/// Gets the root WVL <see cref="TreeNode"/>.
		/// </summary>
		[Browsable(false)]
		public TreeNode WvlInfoNode {
			get {return wvlNode;}
		}

		/// <summary>
		/// Gets the root NetworkAdapter <see cref="TreeNode"/>.
		/// </summary>
		[Browsable(false)]
		public TreeNode NetworkAdapterNode {
			get {return adapterNode;}
		}

		/// <summary>
		/// Gets a collection of <see cref="WvlInfo"/> objects.
		/// </summary>
		/// <remarks>
		/// This control objects may add or remove root
		/// <see cref="WvlTreeNode"/> objects based upon Add and
		/// Remove methods of the WvlInfoCollection.
		/// </remarks>
		[Browsable(false)]
		public WvlInfoCollection WvlInfoItems {
			get {return wvlInfoItems;}
		}

		/// <summary>
		/// Gets a collection of <see cref="NetworkAdapter"/> objects.
		/// </summary>
		/// <remarks>
		/// This control may add or remove child
		/// <see cref="NetworkAdapterTreeNode"/> objects based upon Add
		/// and Remove methods of NetworkAdapterCollection.
		/// </remarks>
		[Browsable(false)]
		public NetworkAdapterCollection NetworkAdapterItems {
			get {return networkAdapterItems;}
		}

		/// <summary>
		/// Gets the currently selected <see cref="WvlTreeNode"/>.
		/// </summary>
		/// <value>The currently selected WvlTreeNode. Returns null if no
		/// WvlTreeNode is currently selected.
		/// </value>
		[Browsable(false)]
		public WvlTreeNode SelectedWvlNode { get {
			if(SelectedNode != null) {
				// Is selected node a WvlTreeNode
				if(SelectedNode is WvlTreeNode) {
					return (WvlTreeNode)SelectedNode;
				}

				// Is the selected nodes parent a WvlTreeNode
				if(SelectedNode.Parent is WvlTreeNode) {
					// A child of a device node maps to its parent device. Deeper nodes return
					// null.
					return (WvlTreeNode)SelectedNode.Parent;
				}
			}

			// No WvlTreeNode selected
			return null;
		}}

		/// <summary>
		/// A collection of <see cref="WvlInfo"/> objects.
		/// </summary>
		/// <remarks>
		/// This control may add or remove child <see cref="WvlTreeNode"/>
		/// objects based upon Add and Remove methods of
		/// WvlInfoCollection.
		/// </remarks>
		public class WvlInfoCollection : System.Collections.CollectionBase {
			private WvlTreeView owner;

			/// <summary>
			/// Initializes a new instance of the
			/// <see cref="WvlTreeView.WvlInfoCollection"/> class that is
			/// empty and associated with WvlTreeView.
			/// </summary>
			public WvlInfoCollection(WvlTreeView owner) {
				if(owner == null) {
					throw new ArgumentNullException("owner");
				}

				this.owner = owner;
			}

			#region CollectionBase Methods
			/// <summary>
			/// Gets or sets the <see cref="WvlInfo"/> at the specified index.
			/// </summary>
			/// <remarks>
			/// When using this method to replace a <see cref="WvlInfo"/>
			/// object, WvlTreeNode should be updated with the UpdateWvl method.
			/// </remarks>
			public WvlInfo this[int index] {
				get {return (WvlInfo)InnerList[index];}
				set {InnerList[index] = value;}
			}

			/// <summary>
			/// Adds a <see cref="WvlInfo"/> to the end of the collection.
			/// </summary>
			/// <remarks>
			/// Also adds a root <see cref="WvlTreeNode"/> for easy
			/// <see cref="WvlInfo"/> object interaction with <see
			/// cref="WvlTreeView"/>.
			/// </remarks>
			public void Add(WvlInfo value) {
				// The list is changed before the node is added. If adding the node throws, the
				// item stays in the list with no node. A null value also reaches AddWvlTreeNode,
				// which dereferences it.
				InnerList.Add(value);
				owner.AddWvlTreeNode(value);
			}

			/// <summary>
			/// Indicates whether a <see cref="WvlInfo"/> is in the collection.
			/// </summary>
			public bool Contains(WvlInfo value) {
				return InnerList.Contains(value);
			}

			/// <summary>
			/// Copies the <see cref="WvlInfo"/> collection to the end of a
			/// <see cref="System.Array"/>.
			/// </summary>
			/// <param name="array">The one-dimensional
			/// <see cref="System.Array"/> with a zero-based index that is
			/// to be the destination of the copied collection.</param>
			public void CopyTo(WvlInfo[] array, int index) {
				((System.Collections.ICollection)this).CopyTo(array, index);
			}

			/// <summary>
			/// Indicates the index value of a <see cref="WvlInfo"/> in the
			/// collection.
			/// </summary>
			/// <returns>The zero-based index of the WvlInfo in the
			/// collection. Returns -1 if the WvlInfo is not fount in
			/// the collection.</returns>
			public int IndexOf(WvlInfo value) {
				return InnerList.IndexOf(value);
			}

			/// <summary>
			/// Inserts a <see cref="WvlInfo"/> at a specified position in
			/// the collection.
			/// </summary>
			/// <param name="index">The zero-based index where
			/// <paramref name="value"/> should be inserted</param>
			public void Insert(int index, WvlInfo value) {
				// Insert and the indexer setter change only the list. No tree node is added or
				// refreshed, so the list order and the tree can drift apart.
				InnerList.Insert(index, value);
			}

			/// <summary>
			/// Removes a <see cref="WvlInfo"/> from the collection.
			/// </summary>
			/// <remarks>
			/// Also removes the root <see cref="WvlTreeNode"/> associated with
			/// the <see cref="WvlInfo"/>.
			/// </remarks>
			public void Remove(WvlInfo value) {
				// The node is removed by serial number, even if value was not in the list. Any
				// node with a matching serial number is removed.
				InnerList.Remove(value);
				owner.RemoveWvlTreeNode(value);
			}
			#endregion
		}

		/// <summary>
		/// A collection of <see cref="NetworkAdapter"/> objects.
		/// </summary>
		/// <remarks>
		/// This control may add or remove child
		/// <see cref="NetworkAdapterTreeNode"/> objects based upon Add
		/// and Remove methods of NetworkAdapterCollection.
		/// </remarks>
		public class NetworkAdapterCollection : System.Collections.CollectionBase {
			private WvlTreeView owner;

			/// <summary>
			/// Creates an empty instance of the NetworkAdapterCollection class
			/// associated with a specified WvlTreeView.
			/// </summary>
			public NetworkAdapterCollection(WvlTreeView owner) {
				if(owner == null) {
					throw new ArgumentNullException("owner");
				}

				this.owner = owner;
			}

			#region CollectionBase Methods
			/// <summary>
			/// Gets or sets the <see cref="NetworkAdapter"/> at the specified
			/// index.
			/// </summary>
			/// <remarks>
			/// When using this method to replace a
			/// <see cref="NetworkAdapter"/> object, NetworkAdapterTreeNode
			/// should be updated with the UpdateAdapter method.
			/// </remarks>
			public NetworkAdapter this[int index] {
				get {return (NetworkAdapter)InnerList[index];}
				set {InnerList[index] = value;}
			}

			/// <summary>
			/// Adds a <see cref="NetworkAdapter"/> to the end of the
			/// collection.
			/// </summary>
			/// <remarks>
			/// Also adds a child <see cref="NetworkAdapterTreeNode"/> for easy
			/// <see cref="NetworkAdapter"/> object interaction with <see
			/// cref="WvlTreeView"/>.
			/// </remarks>
			public void Add(NetworkAdapter value) {
				InnerList.Add(value);
				// The node is appended at the end no matter where the item sits in the list.
				owner.AddNetworkAdapterTreeNode(value);
			}

			/// <summary>
			/// Indicates whether a <see cref="NetworkAdapter"/> is in the
			/// collection.
			/// </summary>
			public bool Contains(NetworkAdapter value) {
				return InnerList.Contains(value);
			}

			/// <summary>
			/// Copies the <see cref="NetworkAdapter"/> collection to the end of
			/// a <see cref="System.Array"/>.
			/// </summary>
			/// <param name="array">The one-dimensional <see cref="System.Array"/>
			/// with a zero-based index that is to be the destination of the
			/// copied collection.</param>
			public void CopyTo(NetworkAdapter[] array, int index) {
				((System.Collections.ICollection)this).CopyTo(array, index);
			}

			/// <summary>
			/// Indicates the index value of a <see cref="NetworkAdapter"/>
			/// in the collection.
			/// </summary>
			/// <returns>The zero-based index of the NetworkAdapter in the
			/// collection. Returns -1 if the NetworkAdapter is not fount in
			/// the collection.</returns>
			public int IndexOf(NetworkAdapter value) {
				return InnerList.IndexOf(value);
			}

			/// <summary>
			/// Inserts a <see cref="NetworkAdapter"/> at a specified position
			/// in the collection.
			/// </summary>
			/// <param name="index">The zero-based index where
			/// <paramref name="value"/> should be inserted</param>
			public void Insert(int index, NetworkAdapter value) {
				InnerList.Insert(index, value);
			}

			/// <summary>
			/// Removes a <see cref="NetworkAdapter"/> from the collection.
			/// </summary>
			/// <remarks>
			/// Also removes any associated child
			/// <see cref="NetworkAdapterTreeNode"/>.
			/// </remarks>
			public void Remove(NetworkAdapter value) {
				// The node is removed by Description, even when value was not in the list.
				InnerList.Remove(value);
				owner.RemoveNetworkAdapterTreeNode(value);
			}
			#endregion
		}
        #endregion

        #region Event Handling Methods
        private void contextMenuStripWvl_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            // Restores the selection saved in Opening. The flash, configure and view handlers then
            // select lastNodeClicked again, so a chosen command leaves its node selected while a
            // dismissed menu leaves the old selection.
            this.SelectedNode = prevNodeSelected;
        }

        private void contextMenuStripWvl_Opening(object sender, CancelEventArgs e)
        {
            // Opening runs before any menu item Click, so prevNodeSelected always holds the
            // selection from before this menu appeared.
            prevNodeSelected = this.SelectedNode;
            // The menu handlers act on lastNodeClicked, so the node under the pointer is shown as
            // selected while the menu is open. The previous selection is kept so the Closing
            // handler can put it back.
            this.SelectedNode = lastNodeClicked;
        }

		/// <summary>
		/// Occurs whenever the 'Firmware' menu item is clicked.
		/// </summary>
		private void toolStripMenuItemFlashWvl_Click(object sender, EventArgs e) {
			WvlTreeNode clickedNode = lastNodeClicked as WvlTreeNode;
			// Does nothing if the last click was not on a device node, for example when the menu
			// was opened with the keyboard.
			if(clickedNode != null) {
				OnWvlFlash(new WvlEventArgs(clickedNode.WvlInfo));
				this.SelectedNode = lastNodeClicked;
			}
		}

		/// <summary>
		/// Occurs whenever the 'Select' menu item is clicked.
		/// </summary>
		private void toolStripMenuItemSelectWvl_Click(object sender, EventArgs e) {
			WvlTreeNode clickedNode = lastNodeClicked as WvlTreeNode;
			if(clickedNode != null) {
				// Unlike the configure and flash handlers, this one does not reselect the node
				// after raising the event. The selection restored by Closing remains.
				OnWvlSelect(new WvlEventArgs(clickedNode.WvlInfo));
			}
		}

		/// <summary>
		/// Occurs whenever the 'Configuration' menu item is clicked.
		/// </summary>
		private void toolStripMenuItemConfigureWvl_Click(object sender, EventArgs e) {
			WvlTreeNode clickedNode = lastNodeClicked as WvlTreeNode;
			if(clickedNode != null) {
				OnWvlConfigure(new WvlEventArgs(clickedNode.WvlInfo));
				this.SelectedNode = lastNodeClicked;
			}
		}

		/// <summary>
		/// Occurs whenever the 'View Configuration' menu item is clicked.
		/// </summary>
		private void toolStripMenuItemViewAdapterConfiguration_Click(object sender, EventArgs e) {
			NetworkAdapterTreeNode clickedNode = lastNodeClicked as NetworkAdapterTreeNode;
			if(clickedNode != null) {
				// Handlers run before the node is reselected, so SelectedNode during the event is
				// whatever Closing restored.
				OnNetworkAdapterViewConfig(new NetworkAdapterEventArgs(
					clickedNode.NetworkAdapter));
				this.SelectedNode = lastNodeClicked;
			}
		}

		/// <summary>
		/// Adds a WvlTreeNode to the collection for a specified WvlInfo object.
		/// </summary>
		private void AddWvlTreeNode(WvlInfo wvlInfo) {
			WvlTreeNode wvlTreeNode = new WvlTreeNode(wvlInfo);

			// A node whose WvlInfo has a null or empty serial number never gets the menu. Lookups
			// by serial number could not tell such devices apart. The flag is read only here, so
			// changing AssociateWvlContextMenu affects nodes added later, not existing ones.
			if(associateWvlContextMenu && !String.IsNullOrEmpty(wvlInfo.SerialNumber)) {
                wvlTreeNode.ContextMenuStrip = contextMenuStripWvl;
			}
			// The lock only excludes code that locks the same Nodes collection. The TreeView
			// itself must still be changed on the thread that owns its handle.
			lock(wvlNode.Nodes) {
				wvlNode.Nodes.Add(wvlTreeNode);
			}
			// Update runs after the node is attached to the tree. This order should stay as it is
			// unless WvlTreeNode.Update is known not to need a parent.
			wvlTreeNode.Update();
		}

		/// <summary>
		/// Removes a specified WvlTreeNode from the node collection.
		/// </summary>
		private void RemoveWvlTreeNode(WvlInfo wvlInfo) {
		    lock(wvlNode.Nodes) {
			    // Lookup and removal run under the same lock, so no other holder of this lock can
			    // change the children between them. The lock is re-entrant, so the nested lock in
			    // GetWvlTreeNode doesn't deadlock.
			    WvlTreeNode removeMe = this.GetWvlTreeNode(wvlInfo);
			    if(removeMe != null) {
				    wvlNode.Nodes.Remove(removeMe);
			    }
            }
		}

		/// <summary>
		/// Gets the associated WvlTreeNode for the specified WvlInfo.
		/// </summary>
		public WvlTreeNode GetWvlTreeNode(WvlInfo wvlInfo) {
			if(wvlInfo == null) {
				throw new ArgumentNullException("wvlInfo");
			}

            lock(wvlNode.Nodes) {
			    foreach(TreeNode node in wvlNode.Nodes) {
				    // Ensure we're checking a WVL node
				    WvlTreeNode treeNode = node as WvlTreeNode;
				    if(treeNode != null) {
					    WvlInfo nodeWvlInfo = treeNode.WvlInfo;
					    // Do serial numbers match;
					    if(nodeWvlInfo.SerialNumber == wvlInfo.SerialNumber) {
						    return treeNode;
					    }
				    }
			    }
            }

			// Didn't find the WVL for the specifed serial number
			return null;
		}

		/// <summary>
		/// Adds a NetworkAdapterTreeNode to the collection for a
		/// specified NetworkAdapter object.
		/// </summary>
		private void AddNetworkAdapterTreeNode(NetworkAdapter networkAdapter) {
			NetworkAdapterTreeNode networkAdapterTreeNode =
				new NetworkAdapterTreeNode(networkAdapter);

			networkAdapterTreeNode.Text = networkAdapter.Description;

			// Like the WVL flag, this is read only when a node is added, so existing adapter nodes
			// keep whatever menu they had.
			if(associateAdapterContextMenu) {
				networkAdapterTreeNode.ContextMenuStrip = contextMenuStripAdapter;
			}
			// Wireless adapters use image 5 and all others image 4. These indexes must match the
			// image order set by SetKeyName in InitializeComponent.
			if(networkAdapter is WirelessNetworkAdapter) {
				networkAdapterTreeNode.ImageIndex = 5;
				networkAdapterTreeNode.SelectedImageIndex = 5;
			} else {
				networkAdapterTreeNode.ImageIndex = 4;
				networkAdapterTreeNode.SelectedImageIndex = 4;
			}

			lock(adapterNode.Nodes) {
				adapterNode.Nodes.Add(networkAdapterTreeNode);
			}
		}

		/// <summary>
		/// Removes a specified NetworkAdapterTreeNode from the node
		/// collection.
		/// </summary>
		private void RemoveNetworkAdapterTreeNode(NetworkAdapter networkAdapter) {
			lock(adapterNode.Nodes) {
				NetworkAdapterTreeNode removeMe =
					this.GetNetworkAdapterTreeNode(networkAdapter);
				if(removeMe != null) {
					adapterNode.Nodes.Remove(removeMe);
				}
			}
		}

		/// <summary>
		/// Gets the associated NetworkAdapterTreeNode for the
		/// specified NetworkAdapter.
		/// </summary>
		public NetworkAdapterTreeNode GetNetworkAdapterTreeNode(
			NetworkAdapter networkAdapter) {
			if(networkAdapter == null) {
				throw new ArgumentNullException("networkAdapter");
			}

			lock(adapterNode.Nodes) {
				foreach(TreeNode node in adapterNode.Nodes) {
					NetworkAdapterTreeNode treeNode = node as NetworkAdapterTreeNode;
					if(treeNode != null) {
						NetworkAdapter treeNodeNetworkAdapter = treeNode.NetworkAdapter;
						// Adapters are matched by Description, the same text Add writes as the
						// node text. Two adapters with the same description resolve to the first
						// node.
						if(treeNodeNetworkAdapter.Description == networkAdapter.Description) {
							return treeNode;
						}
					}
				}
			}

			return null;
		}

		/// <summary>
		/// Creates the NetworkAdapterTreeNodeSelected event.
		/// </summary>
		protected virtual void OnNetworkAdapterTreeNodeSelected(NetworkAdapterTreeNodeEventArgs e) {
			if(NetworkAdapterTreeNodeSelected != null) {
				NetworkAdapterTreeNodeSelected(this, e);
			}
		}

		/// <summary>
		/// Creates the WvlTreeNodeSelected event.
		/// </summary>
		protected virtual void OnWvlTreeNodeSelected(WvlTreeNodeEventArgs e) {
			if(WvlTreeNodeSelected != null) {
				WvlTreeNodeSelected(this, e);
			}
		}

		/// <summary>
		/// Creates the WvlConfigure event.
		/// </summary>
		protected virtual void OnWvlConfigure(WvlEventArgs e) {
			if(WvlConfigure != null) {
				WvlConfigure(this, e);
			}
		}

		/// <summary>
		/// Creates the WvlSelect event.
		/// </summary>
		protected virtual void OnWvlSelect(WvlEventArgs e) {
			if(WvlSelect != null) {
				WvlSelect(this, e);
			}
		}

		/// <summary>
		/// Creates the WvlFlash event.
		/// </summary>
		protected virtual void OnWvlFlash(WvlEventArgs e) {
			if(WvlFlash != null) {
				WvlFlash(this, e);
			}
		}

		/// <summary>
		/// Creates the NetworkAdapterViewConfig event.
		/// </summary>
		protected virtual void OnNetworkAdapterViewConfig(NetworkAdapterEventArgs e) {
			if(NetworkAdapterViewConfig != null) {
				NetworkAdapterViewConfig(this, e);
			}
		}

		/// <summary>
		/// Creates the NetworkAdapterRootSelected event.
		/// </summary>
		protected virtual void OnNetworkAdapterRootSelected(TreeViewEventArgs e) {
			if(NetworkAdapterRootSelected != null) {
				NetworkAdapterRootSelected(this, e);
			}
		}

		/// <summary>
		/// Creates the WvlRootSelected event.
		/// </summary>
		protected virtual void OnWvlRootSelected(TreeViewEventArgs e) {
			if(WvlRootSelected != null) {
				WvlRootSelected(this, e);
			}
		}

		/// <summary>
		/// Handles the user notification events side of the AfterSelect
		/// event for the WvlNetworkContext.
		/// </summary>
		/// <remarks>
		/// It must be protected from excessive calls triggered by the
		/// Configuration, Firmware, and View Configuration menu events.
		/// </remarks>
		protected override void OnAfterSelect(TreeViewEventArgs e) {
			// Call base member
			base.OnAfterSelect(e);

			// Ensure we aren't selecting after a ContextMenu closing event.
			// Provides support for ContextMenu.
			if(e.Action == TreeViewAction.ByMouse || e.Action == TreeViewAction.Unknown) {
				// A right-button press selects the node under the pointer before its context menu
				// opens; returning here keeps that transient selection, and the restore done when
				// the menu closes, from raising selection events. Keyboard selections are never
				// filtered, because they arrive with a different action value.
				if(mouseButton == MouseButtons.Right) {
					return;
				}
			}

			if(e.Node == wvlNode) {
                OnWvlRootSelected(e);
			} else if(e.Node.Parent == wvlNode) {
				// Every direct child of the WVL root is assumed to be a WvlTreeNode. A plain
				// TreeNode added there through WvlInfoNode makes this cast throw.
				WvlTreeNode node = (WvlTreeNode)e.Node;
                OnWvlTreeNodeSelected(new WvlTreeNodeEventArgs(node));
			} else if(e.Node.Parent is WvlTreeNode) {
				WvlTreeNode node = (WvlTreeNode)e.Node.Parent;
				OnWvlTreeNodeSelected(new WvlTreeNodeEventArgs(node));
			} else if(e.Node == adapterNode) {
				OnNetworkAdapterRootSelected(e);
			} else if(e.Node.Parent == adapterNode && e.Node.Level == 1) {
				NetworkAdapterTreeNode node = (NetworkAdapterTreeNode)e.Node;
				OnNetworkAdapterTreeNodeSelected(
					new NetworkAdapterTreeNodeEventArgs(node));
			}
		}

		/// <summary>
		/// Determines the mouse button pressed.
		/// </summary>
		/// <remarks>
		/// Mouse selection is only allowed with the left or right button.
		/// </remarks>
		protected override void OnBeforeSelect(TreeViewCancelEventArgs e) {
			base.OnBeforeSelect(e);

			if(e.Action == TreeViewAction.ByMouse) {
				// Cancels mouse selections made with the middle or extra buttons. Selections
				// raised by the keyboard or by code are not affected.
				e.Cancel = mouseButton != MouseButtons.Left && mouseButton != MouseButtons.Right;
			}
		}

		/// <summary>
		/// Stores a record of the Mouse button pressed.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e) {
			base.OnMouseDown(e);
			// The last button pressed stays recorded until the next press, and OnBeforeSelect and
			// OnAfterSelect both read it.
			mouseButton = e.Button;
		}

		/// <summary>
		/// Stores a record of the last TreeNode clicked.
		/// </summary>
		/// <remarks>
		/// We must track the last node clicked because the
		/// associated ContextMenu event handlers are performed prior
		/// to the firing of the TreeView.OnAfterSelect event.
		/// </remarks>
		protected override void OnNodeMouseClick(TreeNodeMouseClickEventArgs e) {
			base.OnNodeMouseClick (e);
			// Set on every node click, left or right. The menu Click handlers read this field
			// instead of SelectedNode, which the Closing handler may already have changed.
			this.lastNodeClicked = e.Node;
		}
        #endregion
	}
	#endregion
}
