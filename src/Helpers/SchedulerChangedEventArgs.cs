using System;

namespace Scheduler.Helpers
{
    /// <summary>
    /// Tells how a schedule's list of items has changed.
    /// </summary>
    public class SchedulerChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Kinds of change to the list
        /// </summary>
        public enum ChangeAction
        {
            Item,
            Reset,
            MoveUp,
            MoveDown
        }

        public SchedulerChangedEventArgs(ChangeAction action)
        {
            Action = action;
        }

        public ChangeAction Action { get; }
    }
}
