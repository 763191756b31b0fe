using System;

namespace Evviria.WebReader.Common
{
    /// <summary>
    /// A conversion task kept in the task store. TaskState holds a ConversionState as int and
    /// TaskType a ConversionType as int (0 is the manifest task).
    /// </summary>
    [Serializable]
    public abstract class BaseTask
    {
        public string TaskID { get; set; }

        public int TaskState { get; set; }

        /// <summary>
        /// Stored in the CreationDate column.
        /// </summary>
        public DateTime AddedDate { get; set; }

        public DateTime ClosedDate { get; set; }

        public string TaskDescription { get; set; }

        public DateTime LastActivedTime { get; set; }

        public string TaskHash { get; set; }

        public int RetryedTimes { get; set; }

        public bool EnableRetryWihleFailed { get; set; }

        public int TaskType { get; set; }

        public string ProcessServerUrl { get; set; }

        public string LocalCachePath { get; set; }
    }
}
