/*
 * Defines two sets of bit flags as long constants. The first covers forwarding a document: 0 means
 * unrestricted, and each set bit limits one action. The second holds permission bits matching
 * those of PDF documents. Values are combined with | and tested with &; for example, a mask of 0x9
 * limits both forwarding and printing.
 */
using Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Web.Handler
{
    public class FXForwadPemission
    {
        /// <summary>
        /// Zero sets no bit, so it can only be tested by equality, never through &amp;.
        /// </summary>
        public static readonly long PER_NONE_LIMITED   = 0x00000000;    //defaults
        public static readonly long PER_FORWARD_LIMITED = 0x00000001;
        public static readonly long PER_DOWNLOAD_LIMITED = 0x00000002;  //two options are exclusive
        public static readonly long PER_PASSWORD_ADDED  = 0x00000004;   //two options are exclusive
        public static readonly long PER_PRINT_LIMITED   = 0x00000008;
        public static readonly long PER_FILLFORM_LIMITED= 0x00000010;    
    }

    /// <summary>
    /// this class is same with the definition of PDF docs
    /// </summary>
    public class FXPDFDocPemission
    {
        public static readonly long FPDFPERM_PRINT		= 0x0004;
        public static readonly long FPDFPERM_MODIFY		= 0x0008;
        public static readonly long FPDFPERM_EXTRACT	= 0x0010;
        public static readonly long FPDFPERM_ANNOT_FORM	= 0x0020;
        public static readonly long FPDFPERM_FILL_FORM	= 0x0100;
        public static readonly long FPDFPERM_EXTRACT_ACCESS	= 0x0200;
        public static readonly long FPDFPERM_ASSEMBLE	= 0x0400;
        public static readonly long FPDFPERM_PRINT_HIGH	= 0x0800;
    }
}
