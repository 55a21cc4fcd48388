/*
 * A unit of work that wraps a runnable, with an id, a priority, an optional group and parent tasks
 * it waits for. Its status moves through a PriorityTaskStatusManager. Each accepted change is
 * announced on the static StatusChanged event, which the scheduler and the tracer handle for every
 * task at once. Run starts the runnable on the thread pool, and its outcome becomes Succeeded,
 * Faulted or Canceled. Identity, equality and ordering rest on Id alone.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BraroTec.ProcessingService.Common;

namespace BraroTec.ProcessingService.Core
{
    public sealed class PriorityTask : IComparable<PriorityTask>
    {
        private Task task;
        private readonly CancellationTokenSource cancellationTokenSource;
        private readonly PriorityTaskStatusManager statusManager;

        /// <summary>
        /// Static, so one subscription receives the changes of all tasks; handlers run
        /// synchronously on the thread that changed the status.
        /// </summary>
        public static event EventHandler<StatusChangedEventArgs> StatusChanged;

        internal PriorityTask(int id, PriorityTaskStatus status, IRunnable runnable, ThreadPriority priority,
            PriorityTaskGroup job, params PriorityTask[] parents)
        {
            Guard.CheckForNull(runnable, nameof(runnable));
            Guard.CheckGreaterThanZero(id, nameof(id));

            Id = id;
            Runnable = runnable;
            Priority = priority;
            Group = job;
            Parents = parents;
            statusManager = new PriorityTaskStatusManager(status);
            cancellationTokenSource = new CancellationTokenSource();
            // Announced as Created to Created with no result, whatever status was passed in.
            StatusChanged?.Invoke(this, new StatusChangedEventArgs(PriorityTaskStatus.Created, PriorityTaskStatus.Created, null));
        }

        public PriorityTask[] Parents { get; }

        public int Id { get; }

        public ThreadPriority Priority { get; set; }

        public PriorityTaskStatus Status => statusManager.Status;

        public IRunnable Runnable { get; }

        public PriorityTaskGroup Group { get; }

        internal bool IsCancellationRequested => cancellationTokenSource.IsCancellationRequested;

        /// <summary>
        /// Cancelling trips the token so a started runnable can observe it, then forces the
        /// Canceled status; finished tasks are left untouched.
        /// </summary>
        public void CancelIfNotFinished()
        {
            if (!PriorityTaskStatuses.Final.Contains(Status))
            {
                cancellationTokenSource.Cancel();
                ChangeStatus(PriorityTaskStatus.Canceled);
            }
        }

        /// <summary>
        /// A task may start only when every parent has succeeded or faulted, so a canceled or
        /// unfinished parent keeps it waiting; a null parent array counts as ready.
        /// </summary>
        internal bool ParentsFinished()
        {
            if (Parents != null)
            {
                return Parents.All(parent => parent.Status == PriorityTaskStatus.Succeeded ||
                                             parent.Status == PriorityTaskStatus.Faulted);
            }
            return true;
        }

        internal PriorityTask[] GetParents()
        {
            return Parents;
        }

        internal void Queued()
        {
            ChangeStatus(PriorityTaskStatus.Queued);
        }

        internal void Run()
        {
            ChangeStatus(PriorityTaskStatus.PreRunning);
            // Started with the task's token, so if the token is already canceled the delegate may
            // never run; RunTask checks the token again to catch a cancel that lands between here
            // and the start.
            task = Task.Factory.StartNew(RunTask, cancellationTokenSource.Token, TaskCreationOptions.PreferFairness,
                TaskScheduler.Default);
        }

        /// <summary>
        /// Once the token is canceled, any requested status becomes Canceled. The event fires only
        /// if the manager accepts the transition, and it carries the status held just before.
        /// </summary>
        private void ChangeStatus(PriorityTaskStatus newStatus, object userData = null)
        {
            if (IsCancellationRequested)
                newStatus = PriorityTaskStatus.Canceled;

            var previousStatus = Status;

            if (statusManager.ChangeState(newStatus))
                StatusChanged?.Invoke(this, new StatusChangedEventArgs(Status, previousStatus, userData));
        }

        private void RunTask()
        {
            if (cancellationTokenSource.IsCancellationRequested)
            {
                ChangeStatus(PriorityTaskStatus.Canceled);
                return;
            }

            // An OperationCanceledException from the runnable ends as Canceled. Any other
            // exception ends as Faulted, with the exception as event data. A normal return ends as
            // Succeeded, with the returned object as event data.
            ChangeStatus(PriorityTaskStatus.Running);
            object result = null;
            try
            {
                result = Runnable.Process(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                ChangeStatus(PriorityTaskStatus.Canceled);
                return;
            }
            catch (Exception ex)
            {
                ChangeStatus(PriorityTaskStatus.Faulted, ex);
                return;
            }

            ChangeStatus(PriorityTaskStatus.Succeeded, result);
        }

        public override string ToString()
        {
            return $"ID: {Id}, Group tag: {Group?.Tag}, Priority: {Priority}";
        }

        public override int GetHashCode() => Id;

        public override bool Equals(object obj)
        {
            if (obj is PriorityTask priorityTask)
                return Id == priorityTask.Id;
            return false;
        }

        /// <summary>
        /// Orders by id alone, so lower ids sort first.
        /// </summary>
        public int CompareTo(PriorityTask other) => Id - other.Id;
    }
}
