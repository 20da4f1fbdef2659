/*
 * Designer for a tree view control that hides the AfterSelect event and the image and node
 * properties from design-time property lists.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Dorvodor.WVL2.Controls
{
    /// <summary>
    /// Removes unwanted events and properties
    /// </summary>
    class WvlTreeViewDesigner : ControlDesigner
    {
		protected override void PostFilterEvents(System.Collections.IDictionary events)
		{
			base.PostFilterEvents(events);
			// The base filtering runs first, then the entry is removed by its name.
			events.Remove("AfterSelect");
		}


		protected override void PostFilterProperties(System.Collections.IDictionary properties)
		{
			base.PostFilterProperties(properties);
			properties.Remove("ImageIndex");
			properties.Remove("ImageKey");
			properties.Remove("ImageList");
			properties.Remove("Nodes");
		}
	}
}
