using System;


namespace Dorvodor.WVL2.Controls
{
    /// <summary>
    /// Represents the method that handles events about a <see cref="NetworkAdapterTreeNode"/>.
    /// </summary>
    public delegate void NetworkAdapterTreeNodeEventHandler(object sender, NetworkAdapterTreeNodeEventArgs e);

    /// <summary>
    /// Event args class for events that use <see cref="NetworkAdapterTreeNode"/> as the subject.
    /// </summary>
    public class NetworkAdapterTreeNodeEventArgs : EventArgs
    {
        /// <summary>
        /// The node is fixed for the life of the event args; there is no setter.
        /// </summary>
        private NetworkAdapterTreeNode node;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkAdapterTreeNodeEventArgs"/> class.
        /// </summary>
        /// <param name="node"><see cref="NetworkAdapterTreeNode"/> the event is happening to.</param>
        public NetworkAdapterTreeNodeEventArgs(NetworkAdapterTreeNode node)
        {
            // Null is stored without a check, so handlers must allow for a null Node.
            this.node = node;
        }

        #region Properties

        /// <summary>
        /// Gets the <see cref="NetworkAdapterTreeNode"/> the event is 
        /// happening to.
        /// </summary>
        public NetworkAdapterTreeNode Node
        {
            get
            {
                return this.node;
            }
        }
        #endregion
    }
}
