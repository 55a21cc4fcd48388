/*
 * Holds the runnables, parameters and status log that the test classes share. DelegateRunnable
 * runs a lambda given by the test, and EchoRunnable returns its parameter text after three
 * progress reports. LiveTrackerRunnable returns "live" under live-tracking parameters.
 * UnregisteredParameters has no runnable, so the factory rejects it. StatusLog subscribes to the
 * static PriorityTask.StatusChanged when it is built and stays subscribed until it is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using BraroTec.ProcessingService.Core;
using BraroTec.ProcessingService.TaskDefinitions;
using Xunit;

// PriorityTask.StatusChanged is static and every scheduler stays subscribed to it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BraroTec.ProcessingService.Core.Tests
{
    /// <summary>
    /// A runnable whose work is given by the test; it reports no progress.
    /// </summary>
    public class DelegateRunnable : IRunnable
    {
        private readonly Func<CancellationToken, object> work;

        public DelegateRunnable(Func<CancellationToken, object> work)
        {
            this.work = work;
        }

        /// <summary>
        /// Handlers are accepted and thrown away, so subscribing gives no error and never gets a
        /// call.
        /// </summary>
        public event EventHandler<ProgressChangedEventArgs> ProgressChanged { add { } remove { } }

        public int TaskId { get; set; }

        public object Process(CancellationToken cancellationToken) => work(cancellationToken);
    }

    [Serializable]
    public class EchoParameters : TaskParameters
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// No runnable in this assembly takes these parameters, so RunnableFactory finds none for them.
    /// </summary>
    public class UnregisteredParameters : TaskParameters
    {
    }

    /// <summary>
    /// Returns its text after reporting the progress 50, 20 and 150.
    /// </summary>
    [Serializable]
    public class EchoRunnable : RunnableBase<EchoParameters>
    {
        public override object Process(CancellationToken token)
        {
            Progress = 50;
            Progress = 20;
            Progress = 150;
            return Parameters.Text;
        }
    }

    public class LiveTrackerRunnable : RunnableBase<LiveTrackerTaskParameters>
    {
        public override object Process(CancellationToken token) => "live";
    }

    /// <summary>
    /// Records every status change in the order it is raised and waits for one with a timeout.
    /// </summary>
    public sealed class StatusLog : IDisposable
    {
        /// <summary>
        /// Bounds every wait in the tests, including the gates that runnables block on, so a test
        /// that goes wrong fails with a timeout instead of hanging.
        /// </summary>
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly List<(PriorityTask Task, StatusChangedEventArgs Args)> events =
            new List<(PriorityTask Task, StatusChangedEventArgs Args)>();

        public StatusLog()
        {
            PriorityTask.StatusChanged += OnStatusChanged;
        }

        /// <summary>
        /// Runs on whichever thread raises the change; PulseAll wakes every WaitFor caller so each
        /// can search the list again.
        /// </summary>
        private void OnStatusChanged(object sender, StatusChangedEventArgs args)
        {
            lock (events)
            {
                events.Add(((PriorityTask)sender, args));
                Monitor.PulseAll(events);
            }
        }

        public StatusChangedEventArgs WaitFor(PriorityTask task, PriorityTaskStatus status)
        {
            // A deadline rather than a fixed wait, so after each wake-up that finds no match only
            // the time left is waited, for example 10 s less the 3 s already spent.
            var deadline = DateTime.UtcNow + Timeout;
            lock (events)
            {
                while (true)
                {
                    // Searches the whole history, so a status reached before WaitFor was called is
                    // found at once; with no match, the default tuple's Args is null.
                    var found = events.FirstOrDefault(e => e.Task == task && e.Args.CurrentStatus == status).Args;
                    if (found != null) return found;
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) throw new TimeoutException($"Task {task.Id} did not reach {status}.");
                    Monitor.Wait(events, left);
                }
            }
        }

        public int IndexOf(PriorityTask task, PriorityTaskStatus status)
        {
            // Gives the position in raise order, or -1 when absent; tests compare two positions to
            // see which change came first.
            lock (events) return events.FindIndex(e => e.Task == task && e.Args.CurrentStatus == status);
        }

        public PriorityTaskStatus[] StatusesOf(PriorityTask task)
        {
            lock (events) return events.Where(e => e.Task == task).Select(e => e.Args.CurrentStatus).ToArray();
        }

        public void Dispose()
        {
            PriorityTask.StatusChanged -= OnStatusChanged;
        }
    }
}
