using System;

namespace Dorvodor.WVL2.Controls
{
    /// <summary>
    /// Event args class for task status changed events.
    /// </summary>
    public class TaskStatusChangedEventArgs : EventArgs
    {
        private string description;
        private int percentComplete;
        private TaskStatus taskStatus;

        /// <summary>
        /// Initializes a new instance of the <see cref="TaskStatusChangedEventArgs"/> class.
        /// </summary>
        /// <param name="taskDescription">Current task description.</param>
        /// <param name="percentComplete">Percentage complete for the task.</param>
        /// <param name="taskStatus">Current <see cref="TaskStatus"/>.</param>
        public TaskStatusChangedEventArgs(string taskDescription, int percentComplete, TaskStatus taskStatus)
        {
            // The description is stored as given and may be null or empty.
            this.description        = taskDescription;
            this.taskStatus         = taskStatus;
            // No range check is made, so PercentComplete may hold values outside 0 to 100 if a
            // caller passes them.
            this.percentComplete    = percentComplete;
        }

        #region Properties

        /// <summary>
        /// Gets a description of the current task.
        /// </summary>
        public string Description
        {
            get { return this.description; }
        }
        
        /// <summary>
        /// Gets the percentage of the task which is complete.
        /// </summary>
        public int PercentComplete
        {
            get { return this.percentComplete; }
        }

        /// <summary>
        /// Gets the current <see cref="TaskStatus"/> of the task.
        /// </summary>
        public TaskStatus Status
        {
            get { return this.taskStatus; }
        }
        #endregion
    }
}
