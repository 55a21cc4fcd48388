/*
 * Holds one task's status and lets it move only forward: Created, Queued, PreRunning, Running,
 * then Succeeded or Faulted. Canceled can be reached from any non-final status. Transitions happen
 * under a lock and report whether they were applied, and the three final statuses are never left.
 */
using System;
using System.Linq;

namespace BraroTec.ProcessingService.Core
{
    internal class PriorityTaskStatusManager
    {
        public PriorityTaskStatusManager()
        {
            status = PriorityTaskStatus.Created;
        }

        public PriorityTaskStatusManager(PriorityTaskStatus status)
        {
            this.status = status;
        }

        private PriorityTaskStatus status;
        public PriorityTaskStatus Status => status;
        private readonly object statusLock = new object();

        public bool ChangeState(PriorityTaskStatus newStatus)
        {
            lock (statusLock)
            {
                if (PriorityTaskStatuses.Final.Contains(this.status))
                    return false;

                switch (newStatus)
                {
                    case PriorityTaskStatus.Created:
                        // Asking for Created changes nothing and succeeds only if the status is
                        // already Created.
                        return newStatus == status;
                    case PriorityTaskStatus.Queued:
                        return ChangeIfCurrentStatusHasExpectedValue(PriorityTaskStatus.Created, newStatus);
                    case PriorityTaskStatus.PreRunning:
                        return ChangeIfCurrentStatusHasExpectedValue(PriorityTaskStatus.Queued, newStatus);
                    case PriorityTaskStatus.Running:
                        return ChangeIfCurrentStatusHasExpectedValue(PriorityTaskStatus.PreRunning, newStatus);
                    case PriorityTaskStatus.Succeeded:
                    case PriorityTaskStatus.Faulted:
                        return ChangeIfCurrentStatusHasExpectedValue(PriorityTaskStatus.Running, newStatus);
                    // Canceled is accepted from every status that reaches this point, and the
                    // final-status check above ensures only non-final ones do.
                    case PriorityTaskStatus.Canceled:
                        this.status = newStatus;
                        return true;
                    default:
                        throw new ArgumentException($"Priority task status '{newStatus}' is not supported.", nameof(newStatus));
                }
            }
        }

        /// <summary>
        /// The caller holds statusLock. For example, asking for Running while Queued returns false
        /// and leaves the status at Queued, so no event is raised.
        /// </summary>
        private bool ChangeIfCurrentStatusHasExpectedValue(PriorityTaskStatus expectedCurrentStatus, PriorityTaskStatus newStatus)
        {
            if (status == expectedCurrentStatus)
            {
                this.status = newStatus;
                return true;
            }

            return false;
        }
    }
}
