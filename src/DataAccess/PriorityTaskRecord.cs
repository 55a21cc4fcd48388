/*
 * PriorityTaskRecord flattens a PriorityTask into stored values: its id, status, priority, group,
 * parent ids and, when the runnable supports it, its parameters. PriorityTaskSaver turns task
 * events into writes on a LazyRepository keyed by that id: status changes and parameter changes
 * schedule a fresh record, while ids removed from the TaskQueueManager schedule removals. It
 * subscribes to the queue's removal event in its constructor, but PriorityTask_StatusChanged must
 * be attached to each task's status event by the caller. Disposing detaches from the queue and
 * disposes the repository, which flushes pending work.
 */
using System;
using System.Linq;
using System.Threading;
using BraroTec.ProcessingService.Common;
using BraroTec.ProcessingService.TaskDefinitions;

namespace BraroTec.ProcessingService.Core.DataAccess
{
    public class PriorityTaskRecord
    {
        /// <summary>
        /// Leaves every property at its default value.
        /// </summary>
        public PriorityTaskRecord()
        {
        }

        public PriorityTaskRecord(PriorityTask priorityTask)
        {
            Id = priorityTask.Id;
            Status = priorityTask.Status;
            Priority = priorityTask.Priority;
            Group = priorityTask.Group;
            // Without parents, ParentIds stays null, not an empty array.
            if (priorityTask.Parents != null)
            {
                ParentIds = priorityTask.Parents.Select(x => x.Id).ToArray();
            }
            // IParametrizableRunnable is covariant in T, so a runnable with a more derived
            // parameter type also matches; any other runnable leaves RunnableParameters null.
            if (priorityTask.Runnable is IParametrizableRunnable<TaskParameters> parametrizable)
            {
                RunnableParameters = parametrizable.ToParameters();
            }
        }

        public int Id { get; set; }

        public TaskParameters RunnableParameters { get; set; }

        public PriorityTaskStatus Status { get; set; }

        public object Result { get; set; }

        public ThreadPriority Priority { get; set; }

        public int[] ParentIds { get; set; }

        public PriorityTaskGroup Group { get; set; }
    }

    public class PriorityTaskSaver : IDisposable
    {
        private readonly LazyRepository<PriorityTaskRecord, int> lazyRepository;
        private readonly TaskQueueManager taskQueue;

        /// <summary>
        /// Tasks reporting Created, Succeeded or Faulted are saved; these statuses are skipped.
        /// </summary>
        private readonly PriorityTaskStatus[] statusesNotToSerialize =
        {
            PriorityTaskStatus.Running,
            PriorityTaskStatus.PreRunning,
            PriorityTaskStatus.Canceled,
            PriorityTaskStatus.Queued
        };

        public PriorityTaskSaver(TaskQueueManager queue, LazyRepository<PriorityTaskRecord, int> taskLazyRepository)
        {
            Guard.CheckForNull(queue, nameof(queue));
            Guard.CheckForNull(taskLazyRepository, nameof(taskLazyRepository));
            taskQueue = queue;
            queue.RemovedTasksEvent += TaskQueue_TasksRemoved;
            lazyRepository = taskLazyRepository;
        }

        ~PriorityTaskSaver()
        {
            Dispose(false);
        }

        public void PriorityTask_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            if (!(sender is PriorityTask task)) return;
            if (statusesNotToSerialize.Contains(e.CurrentStatus)) return;
            // The parameter handler is attached only when a task reports Created.
            if (e.CurrentStatus == PriorityTaskStatus.Created)
            {
                if (task.Runnable is IParametrizableRunnable<TaskParameters> parametrizable)
                {
                    parametrizable.ParametersChanged += ParametrizableRunnable_ParametersChanged;
                }
            }
            // The record captures the task's current values; a later schedule for the same id
            // replaces it before the flush.
            var record = new PriorityTaskRecord(task);
            lazyRepository.ScheduleForSaving(record);
        }

        private void ParametrizableRunnable_ParametersChanged(object sender, object e)
        {
            if (!(sender is IRunnable runnable)) return;
            var taskId = runnable.TaskId;
            // If the task has already left the queue, GetById returns null and nothing is saved.
            var task = taskQueue.GetById(taskId);
            if (task != null)
            {
                var record = new PriorityTaskRecord(task);
                lazyRepository.ScheduleForSaving(record);
            }
        }

        private void TaskQueue_TasksRemoved(int[] removedTaskIds)
        {
            // Scheduling removal also drops any pending save for those ids.
            if (removedTaskIds == null) return;
            lazyRepository.ScheduleForRemoval(removedTaskIds);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Detached first, so no removal reaches the repository after its final flush.
            taskQueue.RemovedTasksEvent -= TaskQueue_TasksRemoved;
            lazyRepository?.Dispose();
            if (disposing) GC.SuppressFinalize(this);
        }
    }
}
