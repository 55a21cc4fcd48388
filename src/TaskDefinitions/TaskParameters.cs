using System;

namespace BraroTec.ProcessingService.TaskDefinitions
{
    /// <summary>
    /// Base of every runnable's parameters; RunnableFactory finds the runnable by the derived type.
    /// </summary>
    [Serializable]
    public class TaskParameters
    {
    }

    /// <summary>
    /// Parameters of live tracking; their runnables may start beyond the parallel maximum.
    /// </summary>
    [Serializable]
    public class LiveTrackerTaskParameters : TaskParameters
    {
    }

    /// <summary>
    /// Parameters of the clean-up of live tracking slices; treated as live tracking.
    /// </summary>
    [Serializable]
    public class LiveTrackerSliceCleanUpTaskParameters : TaskParameters
    {
    }
}
