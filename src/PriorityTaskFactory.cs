/*
 * Builds PriorityTasks and hands them on. New tasks get fresh ids from a process-wide counter and
 * go through the scheduler. Tasks restored from a stored record keep their id and status and go
 * straight into the queue manager. In both cases, runnables are made from task parameters by
 * RunnableFactory.
 */
using System;
using System.Threading;
using BraroTec.ProcessingService.Common;
using BraroTec.ProcessingService.Core.DataAccess;

namespace BraroTec.ProcessingService.Core
{
    public class PriorityTaskFactory
    {
        /// <summary>
        /// Built from the scheduler and queue manager singletons when this type initializes, so
        /// PriorityTaskScheduler.InitializeSingleton must already have run; otherwise a null
        /// scheduler reaches the constructor's guard.
        /// </summary>
        private static readonly PriorityTaskFactory instance = 
            new PriorityTaskFactory(PriorityTaskScheduler.Instance, TaskQueueManager.Instance);
        public static PriorityTaskFactory Instance => instance;

        private static int lastId;

        private readonly TaskQueueManager queueManager;
        private readonly PriorityTaskScheduler scheduler;

        /// <summary>
        /// Ids start at 1 and stay unique across threads: the counter at 0 yields 1 on the first
        /// call, then 2, 3 and so on.
        /// </summary>
        private static int GetNewId()
        {
            return Interlocked.Increment(ref lastId);
        }

        public PriorityTaskFactory(PriorityTaskScheduler scheduler, TaskQueueManager queueManager)
        {
            Guard.CheckForNull(scheduler, nameof(scheduler));
            Guard.CheckForNull(queueManager, nameof(queueManager));
            this.queueManager = queueManager;
            this.scheduler = scheduler;
        }

        /// <summary>
        /// Returns null when the scheduler refuses the task, which Enqueue does for any status
        /// other than Created.
        /// </summary>
        public PriorityTask CreateAndSchedule(IRunnable runnable, ThreadPriority priority, PriorityTaskGroup job, params PriorityTask[] parents)
        {
            Guard.CheckForNull(runnable, nameof(runnable));

            int newId = GetNewId();
            var priorityTask = new PriorityTask(newId, PriorityTaskStatus.Created, runnable, priority, job, parents);
            runnable.TaskId = newId;

            if (scheduler.Enqueue(priorityTask))
                return priorityTask;
            return null;
        }

        /// <summary>
        /// Throws ArgumentException when no runnable type is registered for the exact runtime type
        /// of the parameters.
        /// </summary>
        public PriorityTask CreateAndSchedule(TaskDefinitions.TaskParameters taskParameters, 
            ThreadPriority priority, PriorityTaskGroup job, params PriorityTask[] parents)
        {
            Guard.CheckForNull(taskParameters, nameof(taskParameters));

            var runnable = RunnableFactory.Create(taskParameters);

            if (runnable == null)
                throw new ArgumentException($"Could not find a task implementation for " +
                                            $"task parameters of type '{taskParameters.GetType()}'.");

            return CreateAndSchedule(runnable, priority, job, parents);
        }
        public PriorityTask CreateAndPutToCorrectQueue(PriorityTaskRecord taskRecord)
        {
            Guard.CheckForNull(taskRecord, nameof(taskRecord));
            Guard.CheckForNull(taskRecord.RunnableParameters, nameof(taskRecord.RunnableParameters));

            // The record's id is kept, so restored children find their parents by their stored
            // ids; ids handed out later stay above it.
            int id = taskRecord.Id;
            int lastIdSeen;
            // Lock-free maximum: the loop raises lastId to the record's id only if it is lower,
            // and retries when another thread moved it in between. For example, lastId 5 and id 9
            // give 9, so the next new id is 10; a lastId of 12 is left as it is.
            while ((lastIdSeen = Volatile.Read(ref lastId)) < id &&
                   Interlocked.CompareExchange(ref lastId, id, lastIdSeen) != lastIdSeen)
            {
            }

            // Parents are looked up among the tasks the queue manager already holds, so restoring
            // parent records before child records lets the children link to them.
            var (parents, parentsNotFound) = queueManager.TryGetByIds(taskRecord.ParentIds);

            var runnable = RunnableFactory.Create(taskRecord.RunnableParameters);

            if (runnable == null)
                throw new ArgumentException($"Could not find a task implementation for " +
                                            $"task parameters of type '{taskRecord.RunnableParameters.GetType()}'.");

            var priorityTask = new PriorityTask(id, taskRecord.Status, runnable, taskRecord.Priority, taskRecord.Group, parents);
            runnable.TaskId = id;

            // Added with its stored status directly, bypassing the scheduler's Enqueue and its
            // Queued event; null means the queue manager refused it.
            if (queueManager.Add(priorityTask))
                return priorityTask;

            return null;
        }
    }
}
