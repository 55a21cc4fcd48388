/*
 * Restores saved task records from the file named by the first argument, queues them again and
 * schedules one upper-case task per further word, each with the previous one as its parent. Status
 * changes reach two handlers through PriorityTask.StatusChanged: the saver, which writes through a
 * lazy repository with a 100 ms delay, and PrintEnd, which prints and counts tasks reaching a
 * final status. Main polls that shared counter until every unfinished restored task and every new
 * task has ended, then stops saving and prints the record count.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using BraroTec.ProcessingService.Core;
using BraroTec.ProcessingService.Core.DataAccess;
using BraroTec.ProcessingService.TaskDefinitions;

namespace BraroTec.ProcessingService.Example
{
    /// <summary>
    /// The parameters of <see cref="UpperCaseRunnable"/>: the text to write in capitals.
    /// </summary>
    [Serializable]
    public class TextParameters : TaskParameters
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// Returns its text in capitals; an empty text fails.
    /// </summary>
    public class UpperCaseRunnable : RunnableBase<TextParameters>
    {
        public override object Process(CancellationToken token)
        {
            // A null text throws here as well as an empty one; PrintEnd then prints the
            // exception's message as the result.
            if (string.IsNullOrEmpty(Parameters.Text))
                throw new ArgumentException("The text is empty.");
            Progress = 50;
            var result = Parameters.Text.ToUpperInvariant();
            Progress = 100;
            return result;
        }
    }

    /// <summary>
    /// Does a caller's part: restores the tasks saved in FILE, runs one task per WORD, each after
    /// the one before it, and saves them all to FILE.
    /// </summary>
    public static class Program
    {
        private static int endedTasks;

        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: FILE WORD...");
                return 1;
            }
            Trace.Listeners.Add(new ConsoleTraceListener());
            PriorityTaskStatusTracer.TurnOn();
            PriorityTaskScheduler.InitializeSingleton(TaskQueueManager.Instance, 2);
            // Lets RunnableFactory find UpperCaseRunnable through its TextParameters type.
            RunnableFactory.AddAssembly(typeof(Program).Assembly);

            var repository = new Repository<PriorityTaskRecord, int>(args[0], "tasks", record => record.Id);
            var saver = new PriorityTaskSaver(TaskQueueManager.Instance, new LazyRepository<PriorityTaskRecord, int>(
                repository, TimeSpan.FromMilliseconds(100), record => record.Id));
            PriorityTask.StatusChanged += saver.PriorityTask_StatusChanged;
            PriorityTask.StatusChanged += PrintEnd;

            // Ordered by Id so restored tasks are queued in the order they were created.
            var records = repository.GetAll().OrderBy(record => record.Id).ToArray();
            foreach (var record in records)
                PriorityTaskFactory.Instance.CreateAndPutToCorrectQueue(record);

            var group = new PriorityTaskGroup { Name = "example" };
            PriorityTask previous = null;
            foreach (var word in args.Skip(1))
            {
                // The first word gets no parent; each later word gets only the task before it, so
                // the words run one after another.
                var parents = previous == null ? new PriorityTask[0] : new[] { previous };
                previous = PriorityTaskFactory.Instance.CreateAndSchedule(new TextParameters { Text = word },
                    ThreadPriority.Normal, group, parents);
            }

            // PrintEnd is subscribed after the saver, so a task counted here is already scheduled for saving.
            int tasksToEnd = records.Count(record => !PriorityTaskStatuses.Final.Contains(record.Status)) + args.Length - 1;
            // For example, two unfinished restored records and arguments "f a b" give 2 + 3 - 1 =
            // 4 tasks to wait for.
            while (Volatile.Read(ref endedTasks) < tasksToEnd)
                Thread.Sleep(50);

            // Unsubscribed before disposal so no status change requests a save from a disposed
            // saver.
            PriorityTask.StatusChanged -= saver.PriorityTask_StatusChanged;
            saver.Dispose();
            Console.WriteLine($"{repository.GetAll().Count()} records in {args[0]}");
            return 0;
        }

        private static void PrintEnd(object sender, StatusChangedEventArgs e)
        {
            // Intermediate statuses are ignored, so a task is counted only when its status is
            // final.
            if (!PriorityTaskStatuses.Final.Contains(e.CurrentStatus)) return;
            var result = e.Result is Exception exception ? exception.Message : e.Result;
            Console.WriteLine($"task {((PriorityTask)sender).Id} {e.CurrentStatus}: {result}");
            // Interlocked because tasks may end on several threads at once while Main reads the
            // counter.
            Interlocked.Increment(ref endedTasks);
        }
    }
}
