using System;
using Evviria.WebReader.Common;

namespace Evviria.WebReader.Model
{
    /// <summary>
    /// A row of the ConversionTask table.
    /// </summary>
    [Serializable]
    public class ConversionTask : BaseTask
    {
        public ConversionTask()
        {
        }
    }
}
