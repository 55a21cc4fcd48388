/*
 * Checks PriorityTaskStatusTracer by capturing what it writes through System.Diagnostics.Trace.
 * One task succeeds, one throws and one is canceled while running, and the test compares the
 * counts and the begin, end and progress lines. After TurnOff another success leaves the counts
 * unchanged, while ClearStats still resets them. The Trace listeners and the tracer's state are
 * process-wide, so the finally block removes the listener and turns the tracer off even when an
 * assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using BraroTec.ProcessingService.Core;
using Xunit;

namespace BraroTec.ProcessingService.Core.Tests
{
    public class TracerTests
    {
        /// <summary>
        /// Collects the lines written through System.Diagnostics.Trace.
        /// </summary>
        private class LineListener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            /// <summary>
            /// Forwards to WriteLine, so each partial write is also stored as its own entry.
            /// </summary>
            public override void Write(string message) => WriteLine(message);
            public override void WriteLine(string message)
            {
                // Locked because lines arrive from task threads while the test reads the list
                // under the same lock.
                lock (Lines) Lines.Add(message);
            }
        }

        [Fact]
        public void TracerCountsFinishedTasksAndClosesEventsUnderOneName()
        {
            var listener = new LineListener();
            Trace.Listeners.Add(listener);
            // Turned on twice; the counts of one per task below show that the second call does not
            // count each change twice.
            PriorityTaskStatusTracer.TurnOn();
            PriorityTaskStatusTracer.TurnOn();
            // The tracer is static, so counts left by earlier tests are cleared first.
            PriorityTaskStatusTracer.ClearStats();
            using var log = new StatusLog();
            var queue = new TaskQueueManager();
            // A maximum of three lets all three tasks start at once, so the gated one does not
            // block the others.
            PriorityTaskScheduler.InitializeSingleton(queue, 3);
            var factory = new PriorityTaskFactory(PriorityTaskScheduler.Instance, queue);
            using var gate = new ManualResetEventSlim();
            try
            {
                var echo = new EchoRunnable();
                echo.FromParameters(new EchoParameters { Text = "x" });
                var succeeded = factory.CreateAndSchedule(echo, ThreadPriority.Normal, null);
                var faulted = factory.CreateAndSchedule(new DelegateRunnable(_ => throw new InvalidOperationException()),
                    ThreadPriority.Normal, null);
                var canceled = factory.CreateAndSchedule(new DelegateRunnable(token => gate.Wait(StatusLog.Timeout, token)),
                    ThreadPriority.Normal, null);
                log.WaitFor(succeeded, PriorityTaskStatus.Succeeded);
                log.WaitFor(faulted, PriorityTaskStatus.Faulted);
                log.WaitFor(canceled, PriorityTaskStatus.Running);
                canceled.CancelIfNotFinished();

                // No wait follows the cancel, so the canceled count is already 1 when
                // CancelIfNotFinished returns, and an active count of 0 shows that none of the
                // three is still counted as active.
                Assert.Equal((1, 1, 1, 0), (PriorityTaskStatusTracer.SucceededTaskCount, PriorityTaskStatusTracer.FaultedTaskCount,
                    PriorityTaskStatusTracer.CanceledTaskCount, PriorityTaskStatusTracer.ActiveTaskCount));
                lock (listener.Lines)
                {
                    // Begin and end events are named after the runnable's type, and their data is
                    // a dictionary that Tracer.Write prints as key=value pairs joined by commas,
                    // starting with the task id.
                    Assert.Contains(listener.Lines, line => line.Contains($"Begin DelegateRunnable: Id={faulted.Id},"));
                    Assert.Contains(listener.Lines, line => line.Contains($"End DelegateRunnable: Id={faulted.Id},"));
                    // EchoRunnable's first progress report, 50, is written as an instant event
                    // whose name starts with the percentage.
                    Assert.Contains(listener.Lines, line => line.Contains("Instant 50%"));
                }

                PriorityTaskStatusTracer.TurnOff();
                log.WaitFor(factory.CreateAndSchedule(new DelegateRunnable(_ => 1), ThreadPriority.Normal, null),
                    PriorityTaskStatus.Succeeded);
                // With the tracer off, the extra success leaves the count at 1.
                Assert.Equal(1, PriorityTaskStatusTracer.SucceededTaskCount);
                PriorityTaskStatusTracer.ClearStats();
                // ClearStats resets the counts even while the tracer is off.
                Assert.Equal(0, PriorityTaskStatusTracer.SucceededTaskCount + PriorityTaskStatusTracer.FaultedTaskCount +
                                PriorityTaskStatusTracer.CanceledTaskCount);
            }
            finally
            {
                PriorityTaskStatusTracer.TurnOff();
                Trace.Listeners.Remove(listener);
            }
        }
    }
}
