using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BraroTec.ProcessingService.Common;
using BraroTec.ProcessingService.Logging;

namespace BraroTec.ProcessingService.Core
{
    /// <summary>
    /// Keeps every task in idToTaskMapping until it is removed, whether it is waiting, running or
    /// finished, so TotalCount is larger than the waiting count plus RunningCount.
    /// </summary>
    [DebuggerDisplay("TotalCount = {idToTaskMapping.Count}, RunningCount = {RunningCount}")]
    public class TaskQueueManager
    {
        /// <summary>
        /// Only tasks in Created or Queued status live here, one sorted set per priority; the
        /// constructor creates every set, so indexing by any defined ThreadPriority never throws.
        /// </summary>
        private readonly SortedDictionary<ThreadPriority, SortedSet<PriorityTask>> waitingPriorityQueues;

        /// <summary>
        ///     This dictionary serves to store all scheduled tasks until they are removed. This way the task's parent collection
        ///     is not changed when a task is started and therefore for task evaluation the task can be safely enumerated. <br />
        ///     Also it is used to check whether the exact same PriorityTask object is already waiting in the queue.
        /// </summary>
        private readonly Dictionary<int, PriorityTask> idToTaskMapping = new Dictionary<int, PriorityTask>();

        /// <summary>
        ///     This set is used to store running or finished tasks until further processing steps are finished. These task are
        ///     not stored in the waitingQueues sorted dictionary.
        /// </summary>
        private readonly HashSet<PriorityTask> scheduledOrRunningTasks = new HashSet<PriorityTask>();

        /// <summary>
        /// Recursion is enabled because TryGetByIds calls GetById under a read lock, and
        /// RemoveIfFinished calls RemoveInternal under an upgradeable read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim rwLock =
            new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        /// <summary>
        /// Creating the instance is not prevented, so code can use separate managers alongside this
        /// shared one.
        /// </summary>
        private static readonly TaskQueueManager singletonInstance = new TaskQueueManager();

        public event TasksRemovedEventHandler RemovedTasksEvent;

        /// <summary>
        /// Subtracting the enum values ranks higher priorities first, so enumerating the dictionary
        /// goes from Highest to Lowest.
        /// </summary>
        public TaskQueueManager()
        {
            // In the sorted dictionary of queues sort the dictionary in descending order 
            var comparer = Comparer<ThreadPriority>.Create((first, second) => second - first);
            waitingPriorityQueues = new SortedDictionary<ThreadPriority, SortedSet<PriorityTask>>(comparer);
            // fill waiting priority tasks queues with all available set priorities
            foreach (var priority in (ThreadPriority[])Enum.GetValues(typeof(ThreadPriority)))
            {
                waitingPriorityQueues.Add(priority, new SortedSet<PriorityTask>());
            }
        }

        internal ReaderWriterLockSlim ReadWriteLock => rwLock;

        public static TaskQueueManager Instance => singletonInstance;

        /// <summary>
        /// This counts PreRunning and Running tasks; a finished task drops out once
        /// MoveFromRunningToFinished is called.
        /// </summary>
        public int RunningCount => scheduledOrRunningTasks.Count;

        /// <summary>
        ///     Adds a new PriorityTask according to it's current state to either the unfinished tasks queue or the running set.
        /// </summary>
        public bool Add(PriorityTask priorityTask)
        {
            Guard.CheckForNull(priorityTask, nameof(priorityTask));
            bool result = false;
            // Created tasks are marked Queued only after they are enqueued; a duplicate Id returns
            // false, yet the status still changes to Queued.
            switch (priorityTask.Status)
            {
                // Running and finished tasks skip the duplicate check, so a repeated Id throws
                // from Dictionary.Add.
                case PriorityTaskStatus.Created:
                    result = Enqueue(priorityTask);
                    priorityTask.Queued();
                    break;
                case PriorityTaskStatus.Queued:
                    result = Enqueue(priorityTask);
                    break;
                case PriorityTaskStatus.PreRunning:
                case PriorityTaskStatus.Running:
                    rwLock.EnterWriteLock();
                    try
                    {
                        // The id mapping is updated after the set, so a duplicate Id throws after
                        // the task is already in the running set.
                        result = scheduledOrRunningTasks.Add(priorityTask);
                        idToTaskMapping.Add(priorityTask.Id, priorityTask);
                    }
                    finally
                    {
                        rwLock.ExitWriteLock();
                    }
                    break;
                // Finished tasks are only recorded by Id and go into neither the waiting queues
                // nor the running set.
                case PriorityTaskStatus.Succeeded:
                case PriorityTaskStatus.Faulted:
                    rwLock.EnterWriteLock();
                    try
                    {
                        idToTaskMapping.Add(priorityTask.Id, priorityTask);
                        result = true;
                    }
                    finally
                    {
                        rwLock.ExitWriteLock();
                    }
                    break;
                // Canceled falls here and throws, so a canceled task cannot be added.
                default:
                    throw new InvalidEnumArgumentException(
                        $"Enumeration value '{priorityTask.Status}' is not supported");
            }
            return result;
        }

        /// <summary>
        /// Returns false without changing anything when a task with the same Id is already known in
        /// any state.
        /// </summary>
        public bool Enqueue(PriorityTask priorityTask)
        {
            Guard.CheckForNull(priorityTask, nameof(priorityTask));

            // Lock the private dictionary to ensure that no item is removed while checking the dictionary
            rwLock.EnterUpgradeableReadLock();
            try
            {
                // Check for dependency by ID is better than checking for the exact same object as the
                // same object could be added to the waitingPriorityQueue later on another thread and
                // could as such be shared between trasks which is not desired.
                if (idToTaskMapping.ContainsKey(priorityTask.Id)) return false;

                // The upgrade to a write lock happens only after the duplicate check, so
                // concurrent readers are blocked only while the task is inserted.
                rwLock.EnterWriteLock();
                idToTaskMapping.Add(priorityTask.Id, priorityTask);
                return waitingPriorityQueues[priorityTask.Priority].Add(priorityTask);
            }
            finally
            {
                // The write lock is held only on the path that inserts, so it is released
                // conditionally before the upgradeable lock is released.
                if (rwLock.IsWriteLockHeld) rwLock.ExitWriteLock();
                rwLock.ExitUpgradeableReadLock();
            }
        }

        public bool Remove(PriorityTask task)
        {
            var result = RemoveInternal(task);
            // The event is raised outside the lock, so handlers may call back into the manager.
            if (result) RemovedTasksEvent?.Invoke(new[] { task.Id });
            return result;
        }

        private bool RemoveInternal(PriorityTask task)
        {
            if (task == null) return false;
            // as task removal happens rather late in comparison to other actions locking here shouldn't be an issue
            rwLock.EnterWriteLock();
            try
            {
                // A task is in either the running set or its priority queue, never both, so only
                // one collection is searched.
                if (scheduledOrRunningTasks.Contains(task))
                {
                    scheduledOrRunningTasks.Remove(task);
                }
                else
                {
                    waitingPriorityQueues[task.Priority].Remove(task);
                }

                // The result depends on the Id mapping alone, so a finished task that is in
                // neither collection still counts as removed.
                return idToTaskMapping.Remove(task.Id);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        public int[] RemoveIfFinished(IEnumerable<int> taskIds)
        {
            if (taskIds == null) return new int[0];
            // Enumerates taskIds twice, once here to size the list and again in the loop.
            var removedIds = new List<int>(taskIds.Count());
            foreach (var id in taskIds)
            {
                // The lock is taken per Id, so other threads may run between Ids and the batch is
                // not atomic.
                rwLock.EnterUpgradeableReadLock();
                try
                {
                    // Unknown Ids are skipped silently and are not included in the returned array.
                    if (!idToTaskMapping.TryGetValue(id, out var priorityTask)) continue;
                    if (!PriorityTaskStatuses.Final.Contains(priorityTask.Status)) continue;
                    if (RemoveInternal(priorityTask)) removedIds.Add(id);
                }
                finally
                {
                    rwLock.ExitUpgradeableReadLock();
                }
            }
            // One event is raised for the whole batch, and only when at least one task was
            // removed.
            if (removedIds.Any()) RemovedTasksEvent?.Invoke(removedIds.ToArray());
            return removedIds.ToArray();
        }

        /// <summary>
        /// The task stays in idToTaskMapping, so it can still be found by Id after finishing.
        /// </summary>
        public bool MoveFromRunningToFinished(PriorityTask task)
        {
            rwLock.EnterWriteLock();
            try
            {
                return scheduledOrRunningTasks.Remove(task);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// If the task is in no waiting queue, it is still added to the running set.
        /// </summary>
        public void MoveFromWaitingToRunningQueue(PriorityTask task)
        {
            rwLock.EnterWriteLock();
            try
            {
                waitingPriorityQueues[task.Priority].Remove(task);
                scheduledOrRunningTasks.Add(task);
            }
            finally
            {
                rwLock.ExitWriteLock();
            }
        }

        public PriorityTask GetById(int taskId)
        {
            rwLock.EnterReadLock();
            try
            {
                if (idToTaskMapping.ContainsKey(taskId)) return idToTaskMapping[taskId];
            }
            finally
            {
                rwLock.ExitReadLock();
            }

            return null;
        }

        public (PriorityTask[] foundTasks, int[] notFoundIds) TryGetByIds(IEnumerable<int> parentIds)
        {
            // Any() and Count() both enumerate parentIds, so a lazy sequence is evaluated more
            // than once.
            if (parentIds == null || !parentIds.Any()) return (new PriorityTask[0], new int[0]);
            rwLock.EnterReadLock();
            try
            {
                var foundTasks = new List<PriorityTask>(parentIds.Count());
                var notFoundIds = new List<int>();
                foreach (var parentId in parentIds)
                {
                    // GetById takes the read lock again, which works only because recursion is
                    // enabled.
                    var task = GetById(parentId);
                    if (task == null)
                    {
                        Logs.Common.Warning($"Could not resolve task dependency with ID '{parentId}'");
                        notFoundIds.Add(parentId);
                    }
                    else
                    {
                        foundTasks.Add(task);
                    }
                }
                return (foundTasks.ToArray(), notFoundIds.ToArray());
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        public PriorityTask[] GetAllTasksUnsorted()
        {
            rwLock.EnterReadLock();
            try
            {
                return idToTaskMapping.Values.ToArray();
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        /// <summary>
        ///     Returns all queued priority tasks of the given priorities, sorted by their priority.
        /// </summary>
        public PriorityTask[] GetAllQueuedTasksSortedByPriority(params ThreadPriority[] priorities)
        {
            Guard.CheckForNull(priorities, nameof(priorities));
            // Sorting in descending order matches the order of the dictionary, so higher
            // priorities come first; a priority that is not defined throws KeyNotFoundException.
            var orderedPriorities = priorities.Distinct().OrderByDescending(x => x);
            var queuedTasks = new List<PriorityTask>();
            rwLock.EnterReadLock();
            try
            {
                foreach (var priority in orderedPriorities)
                {
                    queuedTasks.AddRange(waitingPriorityQueues[priority]);
                }
            }
            finally
            {
                rwLock.ExitReadLock();
            }
            return queuedTasks.ToArray();
        }

        /// <summary>
        ///     Gets all queued priority tasks sorted by their priority.
        /// </summary>
        public PriorityTask[] GetAllQueuedTasksSortedByPriority()
        {
            rwLock.EnterReadLock();
            try
            {
                // The values come out in the dictionary's descending key order, and each set uses
                // the sort order of PriorityTask.
                return waitingPriorityQueues.Values.SelectMany(x => x).ToArray();
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        public PriorityTask[] GetAllUnfinishedTasks()
        {
            rwLock.EnterReadLock();
            try
            {
                // Union removes duplicates, so a task found in both collections is listed once.
                return scheduledOrRunningTasks.Union(waitingPriorityQueues.Values.SelectMany(x => x)).ToArray();
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        public PriorityTask[] GetAllRunningTasks()
        {
            rwLock.EnterReadLock();
            try
            {
                return scheduledOrRunningTasks.ToArray();
            }
            finally
            {
                rwLock.ExitReadLock();
            }
        }

        public delegate void TasksRemovedEventHandler(int[] removedTaskIds);
    }
}
