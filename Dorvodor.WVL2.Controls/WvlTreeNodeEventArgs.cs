using System;


namespace Dorvodor.WVL2.Controls
{
    /// <summary>
    /// Represents the method that handles events about a <see cref="WvlTreeNode"/>.
    /// </summary>
    public delegate void WvlTreeNodeEventHandler(object sender, WvlTreeNodeEventArgs e);

    /// <summary>
    /// Event args class for events that use <see cref="WvlTreeNode"/> as the subject.
    /// </summary>
    public class WvlTreeNodeEventArgs : EventArgs
    {
        private WvlTreeNode node;

        /// <summary>
        /// Initializes a new instance of the <see cref="WvlTreeNodeEventArgs"/> class.
        /// </summary>
        /// <param name="node"><see cref="WvlTreeNode"/> the event is happening to.</param>
        public WvlTreeNodeEventArgs(WvlTreeNode node)
        {
            this.node = node;
        }

        #region Properties

        /// <summary>
        /// Gets the <see cref="WvlTreeNode"/> the event is happening to.
        /// </summary>
        public WvlTreeNode Node
        {
            get
            {
                return this.node;
            }
        }
        #endregion
    }
}
