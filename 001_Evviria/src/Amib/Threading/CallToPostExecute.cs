using System;

namespace Amib.Threading
{
    /// <summary>
    /// Flags that indicate when the post execute should be called.
    /// </summary>
    [Flags]
    public enum CallToPostExecute
    {
        /// <summary>
        /// Zero sets no bit, so post execute is never called.
        /// </summary>
        Never                           = 0x00,
        WhenWorkItemCanceled            = 0x01,
        WhenWorkItemNotCanceled         = 0x02,
        /// <summary>
        /// Always sets both bits (0x03).
        /// </summary>
        Always                          = WhenWorkItemCanceled | WhenWorkItemNotCanceled,
    }
}
