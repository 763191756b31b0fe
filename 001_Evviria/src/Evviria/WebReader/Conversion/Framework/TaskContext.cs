namespace Evviria.WebReader.Conversion.Framework
{
    /// <summary>
    /// Contains all elements needed of a Conversion process.
    /// </summary>
    public class TaskContext
    {
        /// <summary>
        /// The request containing the Conversion parameters.
        /// </summary>
        public AbstractConversionRequest Request;

        /// <summary>
        /// The Conversion Manager that processes the conversions. 
        /// This is also used as the EventRecordLogger.
        /// </summary>
        public ConversionManager Manager;

        /// <summary>
        /// The Conversion Task that plugs in to the Conversion Manager.
        /// </summary>
        public Evviria.WebReader.Common.BaseTask Task;

        /// <summary>
        /// Stores the three references exactly as passed, with no null checks. The fields stay
        /// public and writable afterwards, so each of them can be replaced.
        /// </summary>
        public TaskContext(AbstractConversionRequest request, ConversionManager manager, Evviria.WebReader.Common.BaseTask task)
        {
            Request = request;
            Manager = manager;
            Task = task;
        }
    }
}
