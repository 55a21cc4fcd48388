/*
 * Status groups: Final holds the three statuses a task never leaves, and NotExecuted holds those
 * in which the scheduler may still start a task.
 */
namespace BraroTec.ProcessingService.Core
{
    public static class PriorityTaskStatuses
    {
        public static readonly PriorityTaskStatus[] Final = 
            {
                PriorityTaskStatus.Succeeded,
                PriorityTaskStatus.Faulted,
                PriorityTaskStatus.Canceled
            };

        public static readonly PriorityTaskStatus[] NotExecuted =
            {
                PriorityTaskStatus.Queued,
                PriorityTaskStatus.Created
            };
    }
}
