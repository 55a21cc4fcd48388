using System;
using System.ComponentModel;
using System.Threading;

namespace BraroTec.ProcessingService.Core
{
    /// <summary>
    /// TaskId is settable so the runnable can be linked to its PriorityTask after it is created;
    /// PriorityTaskSaver uses it to find the task when parameters change.
    /// </summary>
    public interface IRunnable
    {
        /// <summary>The event is used to report a progress change as Percentage and a user state.</summary>
        event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        /// <summary>Generic method used to invoke any process</summary>
        /// <returns>The result of the process to run</returns>
        /// <param name="cancellationToken">Token to indicate cancellation of the process.</param>
        object Process(CancellationToken cancellationToken);

        /// <summary>The id of the corresponding <see cref="PriorityTask"/>.</summary>
        int TaskId { get; set; }
    }
}
