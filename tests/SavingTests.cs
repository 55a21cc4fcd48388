/*
 * Tests how task records go through Repository, LazyRepository and PriorityTaskSaver and come
 * back. Start wires a new queue, the scheduler singleton with a parallel maximum of two, a saver
 * whose lazy repository writes after 20 ms, and a StatusLog. Stop unsubscribes and disposes the
 * saver and then reads every stored record as an (id, status) pair in id order. The repository is
 * read only after Stop, because the saver's dispose is what writes the changes still pending.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BraroTec.ProcessingService.Core;
using BraroTec.ProcessingService.Core.DataAccess;
using Xunit;

namespace BraroTec.ProcessingService.Core.Tests
{
    public class SavingTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID name gives each test instance its own database file, which Dispose deletes.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        private readonly Repository<PriorityTaskRecord, int> repository;
        private StatusLog log;

        public SavingTests()
        {
            repository = new Repository<PriorityTaskRecord, int>(path, "tasks", record => record.Id);
        }

        public void Dispose()
        {
            // log is still null in a test that never calls Start.
            log?.Dispose();
            File.Delete(path);
        }

        private LazyRepository<PriorityTaskRecord, int> Lazy(TimeSpan interval) =>
            new LazyRepository<PriorityTaskRecord, int>(repository, interval, record => record.Id);

        private (TaskQueueManager, PriorityTaskFactory, PriorityTaskSaver) Start()
        {
            var queue = new TaskQueueManager();
            // The factory built at the end of Start takes the scheduler from Instance, so it
            // schedules into this queue.
            PriorityTaskScheduler.InitializeSingleton(queue, 2);
            var saver = new PriorityTaskSaver(queue, Lazy(TimeSpan.FromMilliseconds(20)));
            PriorityTask.StatusChanged += saver.PriorityTask_StatusChanged;
            // Subscribed after the saver, so a change that the log has seen is already scheduled for saving.
            log?.Dispose();
            log = new StatusLog();
            return (queue, new PriorityTaskFactory(PriorityTaskScheduler.Instance, queue), saver);
        }

        private (int, PriorityTaskStatus)[] Stop(PriorityTaskSaver saver)
        {
            // Unsubscribed before disposing, so status changes raised later, including those from
            // the next Start in the same test, do not reach a disposed saver.
            PriorityTask.StatusChanged -= saver.PriorityTask_StatusChanged;
            saver.Dispose();
            // Disposing the saver writes its pending changes, so this read sees every change made
            // before Stop.
            return repository.GetAll().OrderBy(record => record.Id).Select(record => (record.Id, record.Status)).ToArray();
        }

        [Fact]
        public void TasksAreSavedAndRestoredWithTheirIdsStatusesAndParents()
        {
            RunnableFactory.AddAssembly(typeof(EchoRunnable).Assembly);
            var (queue, factory, saver) = Start();
            var parent = factory.CreateAndSchedule(new EchoParameters { Text = "parent" }, ThreadPriority.Normal, null);
            var removed = factory.CreateAndSchedule(new EchoParameters { Text = "removed" }, ThreadPriority.Normal, null);
            log.WaitFor(parent, PriorityTaskStatus.Succeeded);
            log.WaitFor(removed, PriorityTaskStatus.Succeeded);
            // Deactivated, so the child is stored as Created and does not run until after the
            // restore.
            PriorityTaskScheduler.Instance.Active = false;
            var child = factory.CreateAndSchedule(new EchoParameters { Text = "child" }, ThreadPriority.Normal, null, parent);
            // The finished task is dropped from the queue, and the expected records show it gone
            // from the repository as well.
            queue.RemoveIfFinished(new[] { removed.Id });
            Assert.Equal(new[] { (parent.Id, PriorityTaskStatus.Succeeded), (child.Id, PriorityTaskStatus.Created) }, Stop(saver));

            var (restoredQueue, restoringFactory, restoredSaver) = Start();
            foreach (var record in repository.GetAll().OrderBy(record => record.Id))
                restoringFactory.CreateAndPutToCorrectQueue(record);

            var restoredParent = restoredQueue.GetById(parent.Id);
            var restoredChild = restoredQueue.GetById(child.Id);
            Assert.Equal(PriorityTaskStatus.Succeeded, restoredParent.Status);
            // The child's only parent is the very object the restored queue returns for the parent
            // id, so the link is rebuilt between restored tasks.
            Assert.Same(restoredParent, Assert.Single(restoredChild.Parents));
            // The second Start made a new scheduler without setting Active, so the restored child
            // runs and returns its text.
            Assert.Equal("child", log.WaitFor(restoredChild, PriorityTaskStatus.Succeeded).Result);
            Assert.Equal(new[] { (parent.Id, PriorityTaskStatus.Succeeded), (child.Id, PriorityTaskStatus.Succeeded) },
                Stop(restoredSaver));
        }

        [Fact]
        public void PendingChangesKeepTheLastPerKeyAndAreWrittenOnDispose()
        {
            // An hour-long interval keeps the timed write from firing, so only Dispose writes the
            // pending changes.
            using (var lazy = Lazy(TimeSpan.FromHours(1)))
            {
                lazy.ScheduleForSaving(new PriorityTaskRecord { Id = 5, Status = PriorityTaskStatus.Created });
                // The later record for key 5 replaces the earlier one while pending, so only
                // Faulted reaches the repository.
                lazy.ScheduleForSaving(new PriorityTaskRecord { Id = 5, Status = PriorityTaskStatus.Faulted });
                // No status is set, and the expected pair (7, Created) shows a new record defaults
                // to Created.
                lazy.ScheduleForSaving(new PriorityTaskRecord { Id = 7 });
                lazy.ScheduleForSaving(new PriorityTaskRecord { Id = 8 });
                // Removing key 8 while its save is still pending leaves no record 8 after the
                // flush.
                lazy.ScheduleForRemoval(new[] { 8 });
                Assert.Empty(repository.GetAll());
            }
            Assert.Equal(new[] { (5, PriorityTaskStatus.Faulted), (7, PriorityTaskStatus.Created) },
                repository.GetAll().OrderBy(record => record.Id).Select(record => (record.Id, record.Status)));

            var saver = new PriorityTaskSaver(new TaskQueueManager(), Lazy(TimeSpan.FromHours(1)));
            var task = new PriorityTask(1, PriorityTaskStatus.Created, new DelegateRunnable(_ => 1), ThreadPriority.Normal, null);
            foreach (var status in new[] { PriorityTaskStatus.Queued, PriorityTaskStatus.PreRunning, PriorityTaskStatus.Running })
                saver.PriorityTask_StatusChanged(task, new StatusChangedEventArgs(status, status - 1, null));
            saver.Dispose();
            // The assertion expects the two records written above and no more after the saver is
            // disposed.
            Assert.Equal(2, repository.GetAll().Count());

            repository.RemoveAll();
            Assert.Empty(repository.GetAll());
        }
    }
}
