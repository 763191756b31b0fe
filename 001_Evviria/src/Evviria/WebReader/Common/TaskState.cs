using Evviria.WebReader.Conversion.Framework;

namespace Evviria.WebReader.Common
{
    /// <summary>
    /// The BaseTask.TaskState values of a manifest task whose output is on its conversion server:
    /// InProgress while the batch job converts, Completed when it has finished and waits for the
    /// cache synchronization.
    /// </summary>
    public class TaskState
    {
        public const int InProgress = (int)ConversionState.Pending;

        public const int Completed = (int)ConversionState.ReadyToSyncToDataBase;
    }
}
