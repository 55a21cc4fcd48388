/*
 * Starts queued tasks on the thread pool while keeping the number of running tasks under a limit.
 * Tasks enter through Enqueue, which stores them in the queue manager and marks them Queued. That
 * status change, like every later Succeeded, Faulted or Canceled one, reaches
 * PriorityTask_StatusChanged and triggers a scheduling pass. Cancelling and scheduling change the
 * queues under the queue manager's write lock. Setting Active to false stops new passes, and
 * setting it to true runs one at once.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using BraroTec.ProcessingService.Common;
using BraroTec.ProcessingService.TaskDefinitions;

namespace BraroTec.ProcessingService.Core
{
    public class PriorityTaskScheduler
    {
        private readonly TaskQueueManager queueManager;

        #region ========== Singleton ==========
        /// <summary>
        /// Maximal number of tasks that can run in parallel.
        /// </summary>
        public int MaxNumberOfParalellProcessedTasks { get; set; }

        public static PriorityTaskScheduler Instance { get; private set; }

        /// <summary>
        /// Each call replaces Instance with a new scheduler, and each scheduler subscribes itself
        /// to PriorityTask.StatusChanged when it is built.
        /// </summary>
        public static void InitializeSingleton(TaskQueueManager taskQueueManager, int maximumParallelism)
        {
            Guard.CheckForNull(taskQueueManager, nameof(taskQueueManager));
            Guard.CheckGreaterThanZero(maximumParallelism, nameof(maximumParallelism));

            Instance = new PriorityTaskScheduler(taskQueueManager, maximumParallelism);
        }

        private bool isActive = true;

        #endregion
        #region ========== Constructors ==========


        internal PriorityTaskScheduler(TaskQueueManager taskQueueManager, int maximumOfParallelTasks)
        {
            if (taskQueueManager == null)
                throw new ArgumentNullException(nameof(taskQueueManager));

            if (maximumOfParallelTasks < 1)
                throw new ArgumentException($"{nameof(maximumOfParallelTasks)} must be greater than zero.");

            queueManager = taskQueueManager;
            MaxNumberOfParalellProcessedTasks = maximumOfParallelTasks;

            PriorityTask.StatusChanged += PriorityTask_StatusChanged;
        }

        #endregion
        #region ========== Public Methods ==========

        public bool Active
        {
            get => isActive;
            set
            {
                // Only switching on triggers a pass, which picks up tasks queued while inactive;
                // switching off leaves running tasks alone.
                isActive = value;
                if (isActive)
                {
                    ScheduleQueuedTasksThreadSafe();
                }
            }
        }

        /// <summary>
        /// Runs without the queue lock, so each status is checked again for tasks that finished
        /// after the list was taken. Each cancel raises Canceled, whose handler removes the task
        /// and runs a pass.
        /// </summary>
        public void CancelAllUnfinishedTasks()
        {
            var tasks = queueManager.GetAllUnfinishedTasks();
            foreach (var task in tasks)
            {
                if (!PriorityTaskStatuses.Final.Contains(task.Status))
                    task.CancelIfNotFinished();
            }
        }

        /// <summary>
        /// Cancels the task and then every unfinished descendant while holding the write lock, so
        /// no scheduling pass can start any of them in between.
        /// </summary>
        public void CancelTaskAndItsChildren(PriorityTask task)
        {
            queueManager.ReadWriteLock.EnterWriteLock();
            try
            {
                task.CancelIfNotFinished();
                var childrenTasks = GetUnfinishedChildren(task);
                foreach (var childTask in childrenTasks)
                {
                    childTask.CancelIfNotFinished();
                }
            }
            finally
            {
                queueManager.ReadWriteLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Accepts only tasks that are still Created and returns false otherwise. Queued() raises
        /// the Queued event, whose handler runs a scheduling pass.
        /// </summary>
        public bool Enqueue(PriorityTask priorityTask)
        {
            if (priorityTask == null) return false;

            if (priorityTask.Status == PriorityTaskStatus.Created)
            {
                queueManager.ReadWriteLock.EnterWriteLock();
                try
                {
                    queueManager.Enqueue(priorityTask);
                    priorityTask.Queued();
                }
                finally
                {
                    queueManager.ReadWriteLock.ExitWriteLock();
                }

                return true;
            }
            return false;
        }

        #endregion
        #region ========== Private Methods ==========

        /// <summary>
        /// Depth-first search over one snapshot of unfinished tasks, which is passed down the
        /// recursion so it is taken only once. For A parent of B parent of C, the call for A adds
        /// B, then recurses to add C. Parent matching uses Equals, so it compares by id.
        /// </summary>
        private List<PriorityTask> GetUnfinishedChildren(PriorityTask parentTask, List<PriorityTask> children = null, PriorityTask[] unfinishedTasks = null)
        {
            if (children == null)
                children = new List<PriorityTask>();

            if (unfinishedTasks == null)
                unfinishedTasks = queueManager.GetAllUnfinishedTasks().ToArray();

            foreach (var task in unfinishedTasks)
            {
                if (task.GetParents().Contains(parentTask))
                {
                    children.Add(task);
                    GetUnfinishedChildren(task, children, unfinishedTasks);
                }
            }
            return children;
        }

        /// <summary>
        /// Starts all tasks from Queued queue while maximum allowed number of running tasks is not reached.
        /// </summary>
        private void ScheduleQueuedTasksThreadSafe()
        {
            if (!Active) return;

            queueManager.ReadWriteLock.EnterWriteLock();
            try
            {
                // Live tracker tasks of AboveNormal or Highest priority are started first and are
                // not held to the parallelism limit.
                var tasksByLiveTrackerPriority = queueManager
                    .GetAllQueuedTasksSortedByPriority(ThreadPriority.AboveNormal, ThreadPriority.Highest)
                    .Where(x => x.Runnable is IParametrizableRunnable<LiveTrackerTaskParameters>
                             || x.Runnable is IParametrizableRunnable<LiveTrackerSliceCleanUpTaskParameters>);

                foreach (var task in tasksByLiveTrackerPriority)
                {
                    TryRunTask(task);
                }

                // Free slots are counted after that first pass. For example, a limit of 4 with 3
                // running leaves 1 slot, and the loop returns after the first task that actually
                // starts; tasks that cannot start use no slot.
                int maxNumberOfParallelTasksToRunNow = MaxNumberOfParalellProcessedTasks - queueManager.RunningCount;
                if (maxNumberOfParallelTasksToRunNow <= 0) return;

                int numberOfTasksProcessedNow = 0;
                // Tasks already started in the first pass are turned down by TryRunTask, because
                // their status is no longer Queued or Created.
                foreach (var task in queueManager.GetAllQueuedTasksSortedByPriority())
                {
                    if (TryRunTask(task))
                        numberOfTasksProcessedNow++;

                    if (numberOfTasksProcessedNow >= maxNumberOfParallelTasksToRunNow)
                        return;
                }
            }
            finally
            {
                queueManager.ReadWriteLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Starts a task only if it is Created or Queued, not canceled, and its parents are done. A
        /// task held back by its parents stays queued and is tried again in the pass that follows a
        /// parent's completion.
        /// </summary>
        private bool TryRunTask(PriorityTask task)
        {
            if (task == null)
                return false;

            if (!PriorityTaskStatuses.NotExecuted.Contains(task.Status))
                return false;

            if (!task.IsCancellationRequested && task.ParentsFinished())
            {
                // Run sets PreRunning and starts the work before the task is moved to the running
                // queue.
                task.Run();
                queueManager.MoveFromWaitingToRunningQueue(task);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called on whatever thread changed the status, for every task. Succeeded and Faulted move
        /// the task to finished and Canceled removes it; each then runs a pass to fill the freed
        /// slot and start waiting children. PreRunning and Running changes are ignored.
        /// </summary>
        private void PriorityTask_StatusChanged(object sender, StatusChangedEventArgs args)
        {
            var task = sender as PriorityTask;
            switch (args.CurrentStatus)
            {
                case PriorityTaskStatus.Queued:
                    ScheduleQueuedTasksThreadSafe();
                    break;
                case PriorityTaskStatus.Succeeded:
                case PriorityTaskStatus.Faulted:
                    queueManager.MoveFromRunningToFinished(task);
                    ScheduleQueuedTasksThreadSafe();
                    break;
                case PriorityTaskStatus.Canceled:
                    queueManager.Remove(task);
                    ScheduleQueuedTasksThreadSafe();
                    break;
            }
        }
        #endregion
    }
}
