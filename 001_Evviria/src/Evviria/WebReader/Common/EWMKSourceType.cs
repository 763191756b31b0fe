/*
 * Integer codes telling whether a watermark source is text or an image, with -1 meaning unknown.
 */
using System;

namespace Evviria.WebReader.Common
{
    public class EWMKSourceType
    {
        [NonSerialized]
        public static readonly int STP_TEXT = 1;
        [NonSerialized]
        public static readonly int STP_IMAGE = 2;
        [NonSerialized]
        public static readonly int STP_UNKNOWN = -1;
    }
}
