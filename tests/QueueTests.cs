using System;
using System.Collections.Generic;
using System.Threading;
using BraroTec.ProcessingService.Core;
using Xunit;

namespace BraroTec.ProcessingService.Core.Tests
{
    public class QueueTests : IDisposable
    {
        private readonly StatusLog log = new StatusLog();
        private readonly TaskQueueManager queue = new TaskQueueManager();
        private readonly PriorityTaskFactory factory;

        public QueueTests()
        {
            PriorityTaskScheduler.InitializeSingleton(queue, 1);
            factory = new PriorityTaskFactory(PriorityTaskScheduler.Instance, queue);
        }

        public void Dispose() => log.Dispose();

        [Fact]
        public void RemoveIfFinishedRemovesOnlyFinishedTasks()
        {
            using var gate = new ManualResetEventSlim();
            var finished = factory.CreateAndSchedule(new DelegateRunnable(_ => 1), ThreadPriority.Normal, null);
            log.WaitFor(finished, PriorityTaskStatus.Succeeded);
            var running = factory.CreateAndSchedule(new DelegateRunnable(token => gate.Wait(StatusLog.Timeout, token)),
                ThreadPriority.Normal, null);
            var waiting = factory.CreateAndSchedule(new DelegateRunnable(_ => 2), ThreadPriority.Normal, null);
            log.WaitFor(running, PriorityTaskStatus.Running);
            var raised = new List<int[]>();
            queue.RemovedTasksEvent += ids => raised.Add(ids);

            var removed = queue.RemoveIfFinished(new[] { finished.Id, running.Id, waiting.Id, int.MaxValue });

            Assert.Equal(new[] { finished.Id }, removed);
            Assert.Equal(new[] { finished.Id }, Assert.Single(raised));
            Assert.Null(queue.GetById(finished.Id));
            var (found, notFound) = queue.TryGetByIds(new[] { running.Id, finished.Id });
            Assert.Equal(new[] { running }, found);
            Assert.Equal(new[] { finished.Id }, notFound);
            Assert.Equal(1, queue.RunningCount);
            Assert.Equal(new[] { waiting }, queue.GetAllQueuedTasksSortedByPriority());
            gate.Set();
            log.WaitFor(waiting, PriorityTaskStatus.Succeeded);
        }
    }
}
