/*
 * Event data for PriorityTask.StatusChanged: the new and former status, plus the returned object
 * on success, the exception on fault, and null otherwise.
 */
using System;

namespace BraroTec.ProcessingService.Core
{
    public class StatusChangedEventArgs : EventArgs
    {
        public StatusChangedEventArgs(PriorityTaskStatus current, PriorityTaskStatus previous, object result)
        {
            CurrentStatus = current;
            PreviousStatus = previous;
            Result = result;
        }

        public PriorityTaskStatus CurrentStatus { get; }
        public PriorityTaskStatus PreviousStatus { get; }
        public object Result { get; }
    }
}
