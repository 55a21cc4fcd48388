namespace BraroTec.ProcessingService.Core
{
    /// <summary>
    /// Member order is significant: the values are stored as numbers, so inserting members would
    /// change the meaning of saved records.
    /// </summary>
    public enum PriorityTaskStatus
    {
        /// <summary>
        ///     Task instance was just created and not yet queued.
        /// </summary>
        Created,

        /// <summary>
        ///     Task is queued and waiting to be processed.
        /// </summary>
        Queued,

        /// <summary>
        ///     Task execution has been scheduled.
        /// </summary>
        PreRunning,

        /// <summary>
        ///     The task is currently processed.
        /// </summary>
        Running,

        /// <summary>
        ///     The task has been removed/cancelled.
        /// </summary>
        Canceled,

        /// <summary>
        ///     The task is processing is successfully finished.
        /// </summary>
        Succeeded,

        /// <summary>
        ///     The task failed for an unknown reason.
        /// </summary>
        Faulted
    }
}
