using System.Web;
using Evviria.WebReader.Common.Utils;
using Evviria.Reader.Web.Common;


namespace Evviria.WebReader.Web.Handler.Impl
{
	/// <summary>
    /// Default handler of the forward permissions of a document.
    /// </summary>  
    public class DefaultForwardPemissionHandler:IForwardPermissionHandler
    {      
        private long m_lPermission = FXForwadPemission.PER_NONE_LIMITED;

        public DefaultForwardPemissionHandler()
        {
            m_lPermission = FXForwadPemission.PER_NONE_LIMITED;
            
        }

        public void SetPermission(long lPermission)
        {
            m_lPermission = lPermission;
        }

        public long GetPermission()
        {
            return m_lPermission;
        }

        public bool IsNonePermissionRestrict()
        {
            return m_lPermission == FXForwadPemission.PER_NONE_LIMITED;
        }

        /// <summary>
        /// configure the forward permissions according to the PDF document permission
        /// important : 
        ///     because the function is to generate new document,limit to new doc's  
        ///     permission setting
        ///     
        /// </summary>
        public bool SetPermissionByPDFDocPermission(long lPDFPemission)
        {
            if(lPDFPemission == 0)
                return false;

            //1.print
            if( (lPDFPemission & FXPDFDocPemission.FPDFPERM_PRINT) == 0 &&
                (lPDFPemission & FXPDFDocPemission.FPDFPERM_PRINT_HIGH) == 0)
            {
                //remove print 
                m_lPermission |= FXForwadPemission.PER_PRINT_LIMITED;
            }

            return true;
        }

        /// <summary>
        /// every function in this class checks one flag of the m_lPermission member
        /// </summary>
        public bool CanBeDownload()
        {
            // A set bit means restricted, so each check returns true only when its bit is clear.
            return ((m_lPermission & FXForwadPemission.PER_DOWNLOAD_LIMITED) == 0);
        }

        public bool CanBePrint()
        {
            return ((m_lPermission & FXForwadPemission.PER_PRINT_LIMITED) == 0);
        }

        public bool CanFillForm()
        {
            return ((m_lPermission & FXForwadPemission.PER_FILLFORM_LIMITED) == 0);
        }

        public bool IsNeedPassword()
        {
            // Unlike the restrictions above, this bit is set when a password was added.
            return ((m_lPermission & FXForwadPemission.PER_PASSWORD_ADDED) != 0);
        }
         
    }
}
