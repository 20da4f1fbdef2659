using System;


namespace Dorvodor.WVL2.Controls
{
    /// <summary>
    /// The alerts a <see cref="WvlTreeNode"/> can show.
    /// </summary>
    [Flags]
    public enum WvlTreeNodeAlerts
    {
        None = 0,
        FirmwareOutOfDate = 1,
        DuplicateIpAddress = 2
    }
}
