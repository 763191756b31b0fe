using System;
using Evviria.WebReader.Common.Intergration;
using System.Runtime.Remoting.Contexts;
using Evviria.HtmlReader.BLL.CallDll;


namespace Evviria.WebReader.Conversion.Framework
{
    #region delegate define

    /// <summary>
    /// The result comes back through the out response, not a return value.
    /// </summary>
    public delegate void ConversionTaskDelegate(AbstractConversionRequest request,
        Evviria.WebReader.Common.BaseTask conversionTask,
        out ConversionResponse response);

    /// <summary>
    /// 使用multiple doc 来批量创建图片和文字
    /// </summary>   
    public delegate void BatchCreateImgsAndTextsDelegate(TaskContext taskContext,
        DocMainfestRequest request,
        FXPDF2ImgWrapper pdf2img,
        FormWidgetParse formParser);

    /// <summary>
    /// buffer is a native pointer and size is a byte count. If these delegates are handed to native
    /// code, keep a reference to them for as long as they may be called.
    /// </summary>
    public delegate long FileReadBlockCallback(IntPtr buffer, long size);

    /// <summary>
    /// Takes an explicit offset and returns bool instead of a count.
    /// </summary>
    public delegate bool FileReadBlockExCallback(IntPtr buffer, long offset, long size);

    public delegate bool FileReadIsEOFCallback();
    public delegate long FileReadGetSizeCallback();
    public delegate long FileReadGetPositionCallback();

    public delegate void FileReadReleaseCallback();
    
    #endregion

    /// <summary>
    /// Conversion State
    /// </summary>
    public enum ConversionState
    {
        /// <summary>
        /// Conversion completed.
        /// </summary>
        Success = 0,
        /// <summary>
        /// Too much conversions...
        /// </summary>
        ServiceBusy,
        /// <summary>
        /// Start the conversion.
        /// </summary>
        Starting,
        /// <summary>
        /// Conversion in progress.
        /// </summary>
        InProgress,
        /// <summary>
        /// Task add to task store failed
        /// </summary>
        AddTaskStoreFailed,
        /// <summary>
        ///  Data ready
        /// </summary>
        ReadyToSyncToDataBase,
        /// <summary>
        /// asynchronous unfinshed and return to web client, should continiue
        /// </summary>
        ItemNotGenerated,

        /// <summary>
        /// The numbering is implicit: RequestTimerout is 7, ParamError 8, Failed 9, up to
        /// ComException 13. Inserting a member above shifts every later value.
        /// </summary>
        RequestTimerout,

        ParamError,

        Failed,
        /// <summary>
        /// Password Error
        /// </summary>
        PasswordError,

        UnknownError,

        Exception,

        ComException,

        /// <summary>
        /// A task added to the task store and waiting for its conversion.
        /// </summary>
        Pending,
    }

    
    /// <summary>
    /// FXPDFError
    /// </summary>
    public enum FXPDFError
    {
        /// <summary>
        /// Negative values are outcomes on this side and 0 is success. Positive values are codes
        /// from the PDF side. The numbers 6 to 9 and 18 to 22 have no member.
        /// </summary>
        ERROR_UnKnown = -3,                     // Unknown error
        ERROR_UnParsered = -2,                  // Unparsered  
        ERROR_Exception = -1,                   // exceptiong
        ERROR_SUCCESS = 0,                      // Success
        ERROR_PDFPARSE_FILE = 1,                // Pdf file parses error
        ERROR_PDFPARSE_FORMAT = 2,              // Pdf file format error
        ERROR_PDFPARSE_PASSWORD = 3,            // Pdf file password error
        ERROR_PDFPARSE_HANDLER = 4,             // Pdf FXDoc handle error
        ERROR_PDFPARSE_CERT = 5,                // Pdf unlicensed use
        ERROR_FORMDATA_PARAMETER = 10,          // PDF Form Export Function
        ERROR_FORMDATA_PDFNOOPEN = 11,          // PDF Form Export Function
        ERROR_FORMDATA_PDFSAVE = 12,            // PDF Form Export Function
        ERROR_FORMDATA_IMPORTFDF = 13,          // PDF Form Export Function
        ERROR_FORMDATA_IMPORTXML = 14,          // PDF Form Export Function
        ERROR_FORMDATA_EXPORTFDF = 15,          // PDF Form Export Function
        ERROR_FORMDATA_EXPORTXML = 16,          // PDF Form Export Function
        ERROR_FORMDATA_XMLINFO = 17,            // Set xml info format error
        ERROR_UNLICENSE_COM = 23,                // Unlicensed PDF to image.
        ERROR_PAGE_COUNT_EXCEED = 24,           // the page number of pdf document is too big
    }


    /// <summary>
    /// Describes the request made to the conversion service.
    /// </summary>
    public enum ConversionType
    {
        /// <summary>
        /// Members are declared out of numeric order. For example, GetBackgroundImg is 1 but is
        /// declared after GetPageText (3). The explicit values decide each member's number.
        /// </summary>
        Unknown = -1,

        /**
        * Indicates doc info data conversion task.
        */
        GetDocMainfest = 0,    //0

        GetAnnots = 2,          //2
        
        GetPageText = 3,        //3

        GetBackgroundImg = 1,   //1

        GetBookmarks = 4,       //4

        GetSourcePDF = 5,       //5

        /// <summary>
        /// PDF文档密码校验
        /// </summary>
        PDFPasswordVeriry = 6,  //6

        /// <summary>
        /// 交互表单解析请求,导出交互表单字段数据
        /// </summary>
        FormParse = 7,              //7

        /// <summary>
        /// 导出交互表单数据
        /// 与 FormParse 唯一的区别是，GetDocInteractSheet会输出字段，FormParse不导出字段.
        /// </summary>
        FormDataExport = 8      //8
    }


}
