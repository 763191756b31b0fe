/*
 * Integer codes for dynamic watermark kinds, kept as static readonly ints rather than an enum so
 * callers compare plain integers, with zero meaning unknown.
 */
using System;

namespace Evviria.WebReader.Common
{
    public class EDynamicWatermarkType
    {
        [NonSerialized]
        public static readonly int UnknownDynamicWatermark = 0;
        [NonSerialized]
        public static readonly int IPDynamicWatermark = 1;
        [NonSerialized]
        public static readonly int DateDynamicWatermark = 2;
        [NonSerialized]
        public static readonly int AccountDynamicWatermark = 3;
        [NonSerialized]
        public static readonly int CustomContentWatermark = 4;
    }
}
