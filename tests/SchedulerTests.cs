/*
 * Tests PriorityTaskScheduler through TaskQueueManager and PriorityTaskFactory: the parallel
 * maximum, priority order, waiting for parents, cancelling descendants, pausing, live tracking
 * beyond the maximum, progress limits, removing finished tasks and the order of statuses. xUnit
 * makes a new instance for each test, so each test gets a new queue and a newly initialized
 * scheduler singleton. The StatusLog lets a test block on a status change with a timeout instead
 * of polling Status. Runnables that must keep a slot busy wait on a gate event, and the test sets
 * the gate when they may finish.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using BraroTec.ProcessingService.Core;
using BraroTec.ProcessingService.TaskDefinitions;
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
            // A parallel maximum of two, which several tests fill with two gated tasks to hold
            // later ones back.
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
                    // Math.Max over a shared field is not atomic, so the update is locked; log is
                    // only used here as a lock object that all four runnables share.
                    lock (log) maximum = Math.Max(maximum, now);
                    // Returns when the gate opens or the timeout passes, and throws
                    // OperationCanceledException if the token is canceled first; the bool result
                    // is ignored.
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
            // first and second fill both slots, so the later tasks stay Queued whatever their
            // priority.
            Assert.Equal(PriorityTaskStatus.Queued, low.Status);
            Assert.Equal(PriorityTaskStatus.Queued, high.Status);

            // Opening the gate frees both slots; high was scheduled after low but must reach
            // PreRunning first.
            gate.Set();
            Assert.Equal("A", log.WaitFor(first, PriorityTaskStatus.Succeeded).Result);
            Assert.Equal("B", log.WaitFor(second, PriorityTaskStatus.Succeeded).Result);
            Assert.Equal("HIGH", log.WaitFor(high, PriorityTaskStatus.Succeeded).Result);
            Assert.Equal("LOW", log.WaitFor(low, PriorityTaskStatus.Succeeded).Result);
            // The counter rises when a runnable starts and falls when it ends, so its peak is the
            // most that ran at once.
            Assert.True(maximum <= 2);
            Assert.True(log.IndexOf(high, PriorityTaskStatus.PreRunning) < log.IndexOf(low, PriorityTaskStatus.PreRunning));
            Assert.Equal(new[] { PriorityTaskStatus.Created, PriorityTaskStatus.Queued, PriorityTaskStatus.PreRunning,
                PriorityTaskStatus.Running, PriorityTaskStatus.Succeeded }, log.StatusesOf(first));
        }

        [Fact]
        public void ParametersRunTheirRegisteredRunnable()
        {
            // Registers the runnables of this test assembly, so EchoParameters leads to
            // EchoRunnable.
            RunnableFactory.AddAssembly(typeof(EchoRunnable).Assembly);

            var task = factory.CreateAndSchedule(new EchoParameters { Text = "abc" }, ThreadPriority.Normal, null);

            Assert.IsType<EchoRunnable>(task.Runnable);
            Assert.Equal("abc", log.WaitFor(task, PriorityTaskStatus.Succeeded).Result);
            // No runnable in the test assembly takes UnregisteredParameters, so the factory throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() =>
                factory.CreateAndSchedule(new UnregisteredParameters(), ThreadPriority.Normal, null));
        }

        [Fact]
        public void ChildrenWaitForEveryParentAndRunAfterAFault()
        {
            using var gate = new ManualResetEventSlim();
            var failure = new InvalidOperationException("broken");
            var slowParent = factory.CreateAndSchedule(new DelegateRunnable(token => gate.Wait(StatusLog.Timeout, token)),
                ThreadPriority.Normal, null);
            var faultyParent = factory.CreateAndSchedule(new DelegateRunnable(_ => throw failure), ThreadPriority.Normal, null);
            var child = factory.CreateAndSchedule(new DelegateRunnable(_ => "child"), ThreadPriority.Normal, null,
                slowParent, faultyParent);

            // The Faulted event carries the thrown exception object itself as its result.
            Assert.Same(failure, log.WaitFor(faultyParent, PriorityTaskStatus.Faulted).Result);
            // One parent has faulted but the other is still blocked on the gate, so the child
            // waits for every parent and is not released by a parent's fault.
            Assert.Equal(PriorityTaskStatus.Queued, child.Status);
            gate.Set();
            log.WaitFor(child, PriorityTaskStatus.Succeeded);
            // The child may start only after the slow parent succeeds, even though the other
            // parent faulted.
            Assert.True(log.IndexOf(slowParent, PriorityTaskStatus.Succeeded) < log.IndexOf(child, PriorityTaskStatus.PreRunning));
        }

        [Fact]
        public void CancellingStopsATaskThroughItsTokenWithItsDescendants()
        {
            using var gate = new ManualResetEventSlim();
            using var stoppedByToken = new ManualResetEventSlim();
            using var never = new ManualResetEventSlim();
            IRunnable Gated() => new DelegateRunnable(token =>
            {
                try
                {
                    // stoppedByToken is set only on this path, which proves that the cancel
                    // reached the runnable through its token and not through the gate.
                    return gate.Wait(StatusLog.Timeout, token);
                }
                catch (OperationCanceledException)
                {
                    stoppedByToken.Set();
                    throw;
                }
            });
            var parent = factory.CreateAndSchedule(Gated(), ThreadPriority.Normal, null);
            // unrelated holds the second slot and is not a descendant, so the cancel below must
            // leave it running.
            var unrelated = factory.CreateAndSchedule(new DelegateRunnable(token => gate.Wait(StatusLog.Timeout, token)),
                ThreadPriority.Normal, null);
            var child = factory.CreateAndSchedule(new DelegateRunnable(_ => 1), ThreadPriority.Normal, null, parent);
            var grandchild = factory.CreateAndSchedule(new DelegateRunnable(_ => 2), ThreadPriority.Normal, null, child);
            // rest waits on an event that is never set, so only a cancel can end it, whether it is
            // still queued or has started in a slot freed by the cancel.
            var rest = factory.CreateAndSchedule(new DelegateRunnable(token => never.Wait(StatusLog.Timeout, token)),
                ThreadPriority.Lowest, null);
            log.WaitFor(parent, PriorityTaskStatus.Running);

            PriorityTaskScheduler.Instance.CancelTaskAndItsChildren(parent);

            Assert.True(stoppedByToken.Wait(StatusLog.Timeout));
            // Child and grandchild never ran; the cancel reaches both, two levels below parent.
            Assert.Equal(new[] { PriorityTaskStatus.Canceled, PriorityTaskStatus.Canceled, PriorityTaskStatus.Canceled },
                new[] { parent.Status, child.Status, grandchild.Status });
            // The canceled child is already gone from the queue when the cancel returns.
            Assert.Null(queue.GetById(child.Id));
            gate.Set();
            log.WaitFor(unrelated, PriorityTaskStatus.Succeeded);
            // Ends rest, the only task left unfinished, so it is canceled and no longer listed as
            // unfinished.
            PriorityTaskScheduler.Instance.CancelAllUnfinishedTasks();
            Assert.Equal(PriorityTaskStatus.Canceled, rest.Status);
            Assert.DoesNotContain(rest, queue.GetAllUnfinishedTasks());
        }

        [Fact]
        public void APausedSchedulerStartsNothingUntilActivated()
        {
            // While inactive, new tasks are queued but not started; setting Active to true starts
            // this one with no further Schedule call.
            PriorityTaskScheduler.Instance.Active = false;

            var task = factory.CreateAndSchedule(new DelegateRunnable(_ => 1), ThreadPriority.Normal, null);

            Assert.Equal(PriorityTaskStatus.Queued, task.Status);
            PriorityTaskScheduler.Instance.Active = true;
            log.WaitFor(task, PriorityTaskStatus.Succeeded);
        }

        [Fact]
        public void LiveTrackingAtHighestStartsBeyondTheMaximum()
        {
            using var gate = new ManualResetEventSlim();
            // Both slots are held until the gate opens.
            var blockers = new[]
            {
                factory.CreateAndSchedule(new DelegateRunnable(token => gate.Wait(StatusLog.Timeout, token)), ThreadPriority.Normal, null),
                factory.CreateAndSchedule(new DelegateRunnable(token => gate.Wait(StatusLog.Timeout, token)), ThreadPriority.Normal, null)
            };

            // LiveTrackerRunnable takes LiveTrackerTaskParameters, so its task counts as live
            // tracking, yet at Normal it still waits for a free slot.
            var normal = factory.CreateAndSchedule(new LiveTrackerRunnable(), ThreadPriority.Normal, null);
            var highest = factory.CreateAndSchedule(new LiveTrackerRunnable(), ThreadPriority.Highest, null);

            // Only the live-tracking task at Highest starts while both slots are taken.
            Assert.Equal("live", log.WaitFor(highest, PriorityTaskStatus.Succeeded).Result);
            Assert.Equal(PriorityTaskStatus.Queued, normal.Status);
            gate.Set();
            log.WaitFor(normal, PriorityTaskStatus.Succeeded);
        }

        [Fact]
        public void ProgressIsCappedAndNeverFalls()
        {
            var runnable = new EchoRunnable();
            runnable.FromParameters(new EchoParameters { Text = "x" });
            var reported = new List<int>();
            runnable.ProgressChanged += (sender, e) => reported.Add(e.ProgressPercentage);

            log.WaitFor(factory.CreateAndSchedule(runnable, ThreadPriority.Normal, null), PriorityTaskStatus.Succeeded);

            // EchoRunnable sets 50, 20 and 150: 50 is raised, 20 is dropped because progress never
            // falls, and 150 is capped to 100, which leaves two events.
            Assert.Equal(new[] { 50, 100 }, reported);
            Assert.Equal(100, runnable.Progress);
        }

        [Fact]
        public void RemoveIfFinishedRemovesOnlyFinishedTasks()
        {
            using var gate = new ManualResetEventSlim();
            var finished = factory.CreateAndSchedule(new DelegateRunnable(_ => 1), ThreadPriority.Normal, null);
            log.WaitFor(finished, PriorityTaskStatus.Succeeded);
            var running = factory.CreateAndSchedule(new DelegateRunnable(token => gate.Wait(StatusLog.Timeout, token)),
                ThreadPriority.Normal, null);
            var waiting = factory.CreateAndSchedule(new DelegateRunnable(_ => 2), ThreadPriority.Normal, null, running);
            log.WaitFor(running, PriorityTaskStatus.Running);
            var raised = new List<int[]>();
            queue.RemovedTasksEvent += ids => raised.Add(ids);

            // int.MaxValue matches no task and is skipped without error; of the rest only the
            // Succeeded task is removed, because running is still running and waiting is still
            // queued.
            var removed = queue.RemoveIfFinished(new[] { finished.Id, running.Id, waiting.Id, int.MaxValue });

            Assert.Equal(new[] { finished.Id }, removed);
            // The event is raised once, with only the ids that were actually removed.
            Assert.Equal(new[] { finished.Id }, Assert.Single(raised));
            Assert.Null(queue.GetById(finished.Id));
            // Splits the ids into the tasks found and the ids not found, here the one removed
            // above.
            var (found, notFound) = queue.TryGetByIds(new[] { running.Id, finished.Id });
            Assert.Equal(new[] { running }, found);
            Assert.Equal(new[] { finished.Id }, notFound);
            // The running task still counts, and its child is still queued behind it.
            Assert.Equal(1, queue.RunningCount);
            Assert.Equal(new[] { waiting }, queue.GetAllQueuedTasksSortedByPriority());
            gate.Set();
            log.WaitFor(waiting, PriorityTaskStatus.Succeeded);
        }

        [Fact]
        public void StatusesFollowTheTaskOrderAndFinalOnesStay()
        {
            var manager = new PriorityTaskStatusManager();
            // A new manager accepts Queued but not a jump ahead to Running or Succeeded; a refused
            // change returns false and keeps the status.
            Assert.False(manager.ChangeState(PriorityTaskStatus.Running));
            Assert.False(manager.ChangeState(PriorityTaskStatus.Succeeded));
            Assert.True(manager.ChangeState(PriorityTaskStatus.Queued));
            Assert.True(manager.ChangeState(PriorityTaskStatus.PreRunning));
            // Stepping back from PreRunning to Queued is refused.
            Assert.False(manager.ChangeState(PriorityTaskStatus.Queued));
            Assert.True(manager.ChangeState(PriorityTaskStatus.Running));
            // Faulted is accepted from Running and then stays, as the final loop below checks.
            Assert.True(manager.ChangeState(PriorityTaskStatus.Faulted));
            Assert.Equal(PriorityTaskStatus.Faulted, manager.Status);

            // Canceled is accepted from each of the four statuses that are not final.
            foreach (var status in new[] { PriorityTaskStatus.Created, PriorityTaskStatus.Queued,
                         PriorityTaskStatus.PreRunning, PriorityTaskStatus.Running })
                Assert.True(new PriorityTaskStatusManager(status).ChangeState(PriorityTaskStatus.Canceled));

            // A final status accepts no change at all, not even to itself or to Canceled.
            foreach (var final in PriorityTaskStatuses.Final)
            {
                var finished = new PriorityTaskStatusManager(final);
                foreach (var status in (PriorityTaskStatus[])Enum.GetValues(typeof(PriorityTaskStatus)))
                    Assert.False(finished.ChangeState(status));
                Assert.Equal(final, finished.Status);
            }
        }
    }
}
