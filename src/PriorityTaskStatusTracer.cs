/*
 * Turns task status changes into trace output. Once TurnOn subscribes to
 * PriorityTask.StatusChanged, each change moves a task between static counters for queued,
 * scheduled and running tasks. It also adds to the canceled, succeeded or faulted totals and
 * writes counter, instant and begin/end events. A begin event is written when a task starts
 * running and an end event when it leaves Running, with the runnable's progress traced in between.
 * Counters change through Interlocked calls, while ClearStats and ActiveTaskCount use plain reads
 * and writes.
 */
using System.Collections.Generic;
using System.Threading;
using System.ComponentModel;
using System;
using Virtex.Tracing;

namespace BraroTec.ProcessingService.Core
{
    public static class PriorityTaskStatusTracer
    {
        private static readonly Tracer tracer = Tracer.GetTracer(typeof(PriorityTaskStatusTracer).Namespace);

        #region ========== Trace Counters ==========
        private static int queued;
        private static int scheduled;
        private static int running;
        private static int canceled;
        private static int succeeded;
        private static int faulted;

        /// <summary>
        /// A sum of three separate reads, so it can mix values taken at different moments.
        /// </summary>
        public static int ActiveTaskCount => queued + scheduled + running;
        public static int QueuedTaskCount => queued;
        public static int ScheduledTaskCount => scheduled;
        public static int RunningTaskCount => running;

        public static int CanceledTaskCount => canceled;
        public static int SucceededTaskCount => succeeded;
        public static int FaultedTaskCount => faulted;

        public static void ClearStats()
        {
            faulted = succeeded = canceled = running = scheduled = queued = 0;
        }

        #endregion

        public static void TurnOn()
        {
            // Removing the handler first keeps repeated TurnOn calls from subscribing it twice.
            TurnOff();
            PriorityTask.StatusChanged += PriorityTask_StatusChanged;
        }

        public static void TurnOff()
        {
            PriorityTask.StatusChanged -= PriorityTask_StatusChanged;
        }

        private static void PriorityTask_StatusChanged(object sender, StatusChangedEventArgs args)
        {
            var task = sender as PriorityTask;
            var data = new Dictionary<string, string> {{"Id", task.Id.ToString()}};
            string taskRunnableType = task.Runnable.GetType().Name;
            // Local time with milliseconds.
            string currentTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff");
            switch (args.CurrentStatus)
            {
                case PriorityTaskStatus.Queued:
                    tracer.CounterEvent(Level.Finer, "Actions queued", Interlocked.Increment(ref queued));
                    tracer.CounterEvent(Level.Finest, "Actions active", ActiveTaskCount);
                    data.Add("Time", currentTime);
                    tracer.InstantEvent(Level.Finer, data, $"{taskRunnableType} {args.CurrentStatus}");
                    break;
                case PriorityTaskStatus.PreRunning:
                    // PreRunning moves one count from queued to scheduled.
                    tracer.CounterEvent(Level.Finer, "Actions queued", Interlocked.Decrement(ref queued));
                    tracer.CounterEvent(Level.Finer, "Actions scheduled", Interlocked.Increment(ref scheduled));
                    data.Add("Time", currentTime);
                    tracer.InstantEvent(Level.Finer, data, $"{taskRunnableType} {args.CurrentStatus}");
                    break;
                case PriorityTaskStatus.Running:
                    // Progress is traced only while a task runs; every exit from Running
                    // (Succeeded, Faulted or Canceled) unsubscribes.
                    task.Runnable.ProgressChanged += Runnable_ProgressChanged;
                    tracer.CounterEvent(Level.Finer, "Actions scheduled", Interlocked.Decrement(ref scheduled));
                    tracer.CounterEvent(Level.Finer, "Actions running", Interlocked.Increment(ref running));
                    data.Add("Begin time", currentTime);
                    tracer.BeginEvent(Level.Info, taskRunnableType, data);
                    break;
                case PriorityTaskStatus.Succeeded:
                    task.Runnable.ProgressChanged -= Runnable_ProgressChanged;
                    tracer.CounterEvent(Level.Finer, "Actions running", Interlocked.Decrement(ref running));
                    tracer.CounterEvent(Level.Finer, "Actions succeeded", Interlocked.Increment(ref succeeded));
                    tracer.CounterEvent(Level.Finer, "Actions active", ActiveTaskCount);
                    data.Add("End time", currentTime);
                    data.Add("Result", args.Result != null ? args.Result.ToString() : "null");
                    tracer.EndEvent(Level.Info, taskRunnableType, data);
                    break;
                case PriorityTaskStatus.Canceled:
                    data.Add("Time", currentTime);
                    tracer.InstantEvent(Level.Info, data, $"{taskRunnableType} {args.CurrentStatus}");
                    // A cancel takes one off the counter of the stage it left. Leaving Running
                    // also closes the begin event, while leaving Queued or PreRunning decrements
                    // that counter. A cancel from Created changes no stage counter. For example,
                    // Queued to Canceled takes one off queued and adds one to canceled.
                    if (args.PreviousStatus == PriorityTaskStatus.Running)
                    {
                        task.Runnable.ProgressChanged -= Runnable_ProgressChanged;
                        tracer.CounterEvent(Level.Finer, "Actions running", Interlocked.Decrement(ref running));
                        var endData = new Dictionary<string, string> { { "Id", task.Id.ToString() }, { "End Time", currentTime } };
                        tracer.EndEvent(Level.Info, taskRunnableType, endData);
                    }
                    else
                    {
                        if (args.PreviousStatus == PriorityTaskStatus.Queued)
                        {
                            tracer.CounterEvent(Level.Finer, "Actions queued", Interlocked.Decrement(ref queued));
                        }
                        if (args.PreviousStatus == PriorityTaskStatus.PreRunning)
                        {
                            tracer.CounterEvent(Level.Finer, "Actions scheduled", Interlocked.Decrement(ref scheduled));
                        }
                    }
                    tracer.CounterEvent(Level.Finer, "Actions canceled", Interlocked.Increment(ref canceled));
                    tracer.CounterEvent(Level.Finer, "Actions active", ActiveTaskCount);
                    break;
                case PriorityTaskStatus.Faulted:
                    task.Runnable.ProgressChanged -= Runnable_ProgressChanged;
                    tracer.CounterEvent(Level.Finer, "Actions running", Interlocked.Decrement(ref running));
                    tracer.CounterEvent(Level.Finer, "Actions faulted", Interlocked.Increment(ref faulted));
                    tracer.CounterEvent(Level.Finer, "Actions active", ActiveTaskCount);
                    data.Add("End Time", currentTime);
                    // The fault event carries the exception as its data; the end event closes the
                    // begin event under the same short name.
                    tracer.InstantEvent(Level.Warning, args.Result, $"{taskRunnableType} {args.CurrentStatus} {task.Id}");
                    tracer.EndEvent(Level.Info, taskRunnableType, data);
                    break;
            }
        }

        /// <summary>
        /// The progress event carries only the percentage, not the task it came from.
        /// </summary>
        private static void Runnable_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            tracer.InstantEvent(Level.Fine, $"{e.ProgressPercentage}%");
        }    
    }
}
