/*
 * Serializable label for a task group: owner id, name and tag.
 */
using System;

namespace BraroTec.ProcessingService.Core
{
    [Serializable]
    public class PriorityTaskGroup
    {
        public string OwnerId { get; set; }
        public string Name { get; set; }
        public string Tag { get; set; }
    }
}
