using System;

namespace Dorvodor.WVL2.Controls
{
    /// <summary>
    /// The status of a task, as <see cref="TaskStatusChangedEventArgs"/> reports it.
    /// </summary>
    public enum TaskStatus
    {
    }
}
