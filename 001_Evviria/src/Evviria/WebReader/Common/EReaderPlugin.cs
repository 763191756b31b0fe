/*
 * Each flag is a different power of two from 0x001 to 0x200, so features combine with bitwise OR
 * and are tested with AND. For example, Annot | Thumbnail is 0x005.
 */
using System;

namespace Evviria.WebReader.Common
{
    /// <summary>
    /// Bits of the "Evviria_Features" setting; All sets every bit.
    /// </summary>
    public class EReaderPlugin
    {
        [NonSerialized]
        public static readonly int Annot = 0x001;
        [NonSerialized]
        public static readonly int FindTool = 0x002;
        [NonSerialized]
        public static readonly int Thumbnail = 0x004;
        [NonSerialized]
        public static readonly int Bookmark = 0x008;
        [NonSerialized]
        public static readonly int DocProperties = 0x010;
        [NonSerialized]
        public static readonly int Menu = 0x020;
        [NonSerialized]
        public static readonly int ToolBar = 0x040;
        [NonSerialized]
        public static readonly int Form = 0x080;
        [NonSerialized]
        public static readonly int TextSelection = 0x100;
        [NonSerialized]
        public static readonly int NavigationPanel = 0x200;
        /// <summary>
        /// 0x3FF is 1023, the OR of all ten flags from 0x001 through 0x200, so a new flag needs
        /// this value widened.
        /// </summary>
        [NonSerialized]
        public static readonly int All = 0x3FF;
    }
}
