using System;
using System.Web;
using System.Web.Security;

using Evviria.HtmlReader.BLL.CallDll;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Envrionment;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Web.ConversionClient;
using Common.Logging;


namespace Evviria.WebReader.Web.Handler
{
    #region interfaces
    /// <summary>
    /// 文档转发权限处理
    /// </summary>
    public interface IForwardPermissionHandler
    {
        void SetPermission(long lPermission);
        long GetPermission();
        bool IsNonePermissionRestrict();
        /// <summary>
        /// The bool reports whether the PDF permission value could be applied.
        /// </summary>
        bool SetPermissionByPDFDocPermission(long lPDFPemission);
        bool CanBeDownload();
        bool CanBePrint();
        bool CanFillForm();
        bool IsNeedPassword();
    }

    /// <summary>
    /// Every per-file setting is keyed by szFileID. Setters and getters for the same setting must
    /// use the same ID.
    /// </summary>
    public interface IWebReaderStoreProvider
    {
        /// <summary>
        /// 设置加密文件的密码
        /// </summary>
        void SetFilePassword(string szFileID, string szPassword);

        /// <summary>
        /// 获取密码
        /// </summary>
        string GetFilePassword(string szFileID);

        /// <summary>
        /// 设置文档显示范围
        /// </summary>
        bool SetDisplayPagesRange(string szFileID, int nStartPage, int nEndPage);

        /// <summary>
        /// 获取文件页码范围
        /// </summary>
        bool GetDisplayPagesRange(string szFileID, ref int nStartPage, ref int nEndPage);

        /// <summary>
        /// 判断指定的页面在range范围之内
        /// </summary>
        /// <returns>true 在指定区域范围之内，false 超出区域范围</returns>
        bool CanPageDisplay(string strFileID, int nPageIndex);

        /// <summary>
        /// 设置水印描述
        /// </summary>
        void SetCurrentWatermarkContent(string szFileID, string szWatermarkContent);

        /// <summary>
        /// 读取水印描述
        /// </summary>
        string GetCurrentWatermarkContent(string szFileID);

        /// <summary>
        /// 设置水印图片路径
        /// </summary>
        void SetCurrentWatermarkFileSrc(string szFileID, string szWatermarkFileSrc);

        /// <summary>
        /// 读取水印图片路径
        /// </summary>
        string GetCurrentWatermarkFileSrc(string szFileID);

        /// <summary>
        /// 水印类型
        /// </summary>
        /// <param name="szFileID">文件ID</param>
        /// <param name="nWatermarkType"> 0 none，1 text,2 image</param>
        void SetCurrentWatermarkType(string szFileID, int nWatermarkType);

        /// <summary>
        /// 获取水印类型
        /// </summary>
        /// <returns> 0 none，1 text,2 image </returns>
        int GetCurrentWatermarkType(string szFileID);

        /// <summary>
        /// Besides the returned WatermarkInfo, needAddToCache and dynamicWatermarkType come back
        /// through out parameters.
        /// </summary>
        WatermarkInfo GetWatermarkDefaultConfig(string szFileID,string loginName,out bool needAddToCache, out int dynamicWatermarkType);

        /// <summary>
        /// The forwarding permission and forwarding password are stored per file, separately from
        /// the file password.
        /// </summary>
        void SetFileForwardPermission(string szFileID, long lPermission);
        long GetFileForwardPermission(string szFileID);
        void SetFileForwardPassword(string szFileID, string szForwardPassword);
        string GetFileForwardPassword(string szFileID);

        /// <summary>
        /// 获取当前Web 请求的客户端的IP 地址
        /// </summary>
        string GetIPOfCurrentUser();

        /// <summary>
        /// 获取当前系统设置的有效期截至日期.
        /// </summary>
        string GetDocumentOpenDate( string szFileID);

        /// <summary>
        /// 设置当前系统设置的有效期截至日期.
        /// </summary>
        void SetDocumentOpenDate(string szFileID, DateTime date);
    }
    #endregion
}
