using System;
using System.Windows.Forms;

using Dorvodor.WVL2.Hardware;


namespace Dorvodor.WVL2.Controls
{
    /// <summary>
    /// Representation of a <see cref="NetworkAdapter"/> in <see cref="TreeView"/> controls.
    /// </summary>
    public class NetworkAdapterTreeNode : TreeNode
    {
        /// <summary>
        /// Not read-only; the property setter can replace the adapter after construction.
        /// </summary>
        private NetworkAdapter networkAdapter;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAdapterTreeNode"/> class.
        /// </summary>
        /// <param name="networkAdapter">The <see cref="NetworkAdapter"/> represented by the tree node.</param>
        public NetworkAdapterTreeNode(NetworkAdapter networkAdapter)
        {
            // A null adapter is rejected here so the node always starts with one, though the
            // setter below accepts null later.
            if (networkAdapter == null)
            {
                throw new ArgumentNullException("networkAdapter");
            }

            this.networkAdapter = networkAdapter;
        }

        #region Properties

        /// <summary>
        /// Gets or sets the <see cref="NetworkAdapter"/> the tree node represents.
        /// </summary>
        public NetworkAdapter NetworkAdapter
        {
            get
            {
                return this.networkAdapter;
            }

            // Assigning a new adapter does not refresh the node's text or image; callers must
            // update the display themselves.
            set
            {
                this.networkAdapter = value;
            }
        }
        #endregion
    }
}
