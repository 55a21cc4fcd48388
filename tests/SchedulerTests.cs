using System;
using System.Threading;
using BraroTec.ProcessingService.Core;
using Xunit;

namespace BraroTec.ProcessingService.Core.Tests
{
    public class SchedulerTests : IDisposable
    {
        // Subscribed before the scheduler, so it records each change before the scheduler reacts.
        private readonly StatusLog log = new StatusLog();
        private readonly TaskQueueManager queue = new TaskQueueManager();
        private readonly PriorityTaskFactory factory;

        public SchedulerTests()
        {
            PriorityTaskScheduler.InitializeSingleton(queue, 2);
            factory = new PriorityTaskFactory(PriorityTaskScheduler.Instance, queue);
        }

        public void Dispose() => log.Dispose();

        [Fact]
        public void TasksRunUpToTheMaximumByPriorityAndReportTheirResult()
        {
            using var gate = new ManualResetEventSlim();
            int current = 0, maximum = 0;
            PriorityTask Schedule(string name, ThreadPriority priority) =>
                factory.CreateAndSchedule(new DelegateRunnable(token =>
                {
                    var now = Interlocked.Increment(ref current);
                    lock (gate) maximum = Math.Max(maximum, now);
                    gate.Wait(StatusLog.Timeout, token);
                    Interlocked.Decrement(ref current);
                    return name.ToUpperInvariant();
                }), priority, null);

            var first = Schedule("a", ThreadPriority.Normal);
            var second = Schedule("b", ThreadPriority.Normal);
            var low = Schedule("low", ThreadPriority.Lowest);
            var high = Schedule("high", ThreadPriority.Highest);
            log.WaitFor(first, PriorityTaskStatus.Running);
            log.WaitFor(second, PriorityTaskStatus.Running);
            Assert.Equal(PriorityTaskStatus.Queued, low.Status);
            Assert.Equal(PriorityTaskStatus.Queued, high.Status);

            gate.Set();
            Assert.Equal("A", log.WaitFor(first, PriorityTaskStatus.Succeeded).Result);
            Assert.Equal("B", log.WaitFor(second, PriorityTaskStatus.Succeeded).Result);
            Assert.Equal("HIGH", log.WaitFor(high, PriorityTaskStatus.Succeeded).Result);
            Assert.Equal("LOW", log.WaitFor(low, PriorityTaskStatus.Succeeded).Result);
            Assert.True(maximum <= 2);
            Assert.True(log.IndexOf(high, PriorityTaskStatus.PreRunning) < log.IndexOf(low, PriorityTaskStatus.PreRunning));
            Assert.Equal(new[] { PriorityTaskStatus.Created, PriorityTaskStatus.Queued, PriorityTaskStatus.PreRunning,
                PriorityTaskStatus.Running, PriorityTaskStatus.Succeeded }, log.StatusesOf(first));
        }
    }
}
