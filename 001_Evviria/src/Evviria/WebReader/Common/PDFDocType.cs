/*
 * Integer codes for the kind of PDF document (plain PDF, form or XFA), kept as static readonly
 * ints with -1 meaning unknown.
 */
using System;

namespace Evviria.WebReader.Common
{
    public class PDFDocType
    {
        [NonSerialized]
        public static readonly int DocType_UNKNOWN = -1;

        [NonSerialized]
        public static readonly int DocType_PDF = 1;

        [NonSerialized]
        public static readonly int DocType_FORM = 2;

        [NonSerialized]
        public static readonly int DocType_XFA = 3;
    }
}
