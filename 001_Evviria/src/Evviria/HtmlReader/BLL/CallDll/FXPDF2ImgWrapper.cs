//*************************************<GUID>************************************************
//** File Name：FXPDF2ImgWrapper.cs
//** Description：处理PDF文档的解析工作，将PDF页面转化为图片的对象
//** Date：2012-6-21
//******************************************<GUID>*******************************************

using System;
using IFX_PDFTOIMAGELib; 

namespace Evviria.HtmlReader.BLL.CallDll
{
    /// <summary>
    /// FXDLLWrapper类用于定义PDF库中的对象，用于处理PDF文档解析、转图片功能
    /// 相关com接口请参见SDK帮助文档
    /// </summary>
    public class FXPDF2ImgWrapper : IDisposable
    {
        #region 成员
        //f解析PDF类对象
        public FX_PDFToImage m_pPDF2ImgCom = null;
        #endregion

        #region 释放com对象
        /// <summary>
        /// Releases the wrapped component right away instead of waiting for the garbage collector;
        /// call it once the wrapper is no longer needed.
        /// </summary>
        public void Dispose()
        {
            // 切记不要修改下面显示的代码。请将清除代码放到 Dispose(bool disposing) 中。
            Dispose(true);
            // The cleanup has already run, so finalization is suppressed, which keeps the object
            // off the finalization queue.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Can be overridden by subclasses that hold more resources, as long as they call this base
        /// method so the component is still released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // The component is released only when disposing is true; with false, nothing is done.
            if (disposing)
            {
                // The null check makes a second Dispose call harmless, since the first call has
                // already cleared the field.
                if (m_pPDF2ImgCom != null)
                {
                    //解除托管对象
                    ((IDisposable)m_pPDF2ImgCom).Dispose();
                    // Once the field is cleared, any later call to the other methods dereferences
                    // null and throws, so the wrapper cannot be used after Dispose.
                    m_pPDF2ImgCom = null;
                }

            }
        }

        #endregion

        

        #region 构造函数，创建com对象
        public FXPDF2ImgWrapper()
        {
            // One component instance is created per wrapper, and every method below forwards to
            // this same instance, so all calls made through one wrapper reach the same component.
            m_pPDF2ImgCom = new FX_PDFToImageClass();
        }
        #endregion

        #region 类析构
        //析构函数
        ~FXPDF2ImgWrapper()
        {
        }
        #endregion

        #region 解析PDF文档
        /// <summary>
        /// 多线程停止对PDF文档的解析工作，如果是多线程下，使用完毕后需要调用该函数关闭解析操作
        /// </summary>
        public void CloseParser()
        {
            m_pPDF2ImgCom.CloseParser();
        }
        #endregion

        #region SetImageSavePath( 设置页面文字选择信息的根路径)
        /// <summary>
        /// 设置页面信息的文本存储路径，形如 c:text\PageText.txt
        /// </summary>
        /// <param name="wszTextSavePath"></param>
        public void SetPageTextSavePath(string wszTextSavePath)
        {
            m_pPDF2ImgCom.SetPageTextSavePath(wszTextSavePath);       
        }
        #endregion

        #region 生成PDF文档页面图片的相关操作

        //生成图片
        public int CreateImages(int nStartPage, int nEndPage, float fZoom, ref string strErrorPageList, int bDrawWidget)
        {            
                // The component's result is returned unchanged, and strErrorPageList is filled by
                // the component itself.
                return m_pPDF2ImgCom.CreateImages(nStartPage, nEndPage, fZoom, ref strErrorPageList, bDrawWidget); 
        }

        public int PDFPage2Img(int nPageIndex, float fZoom, int bDrawWidget, int bIngoreNoneFomrPDF, ref object pImgData, ref Int64 nDataSize)
        {
                // The component's result is the error code. The image bytes and their length come
                // back through pImgData and nDataSize.
                int nImgFormat = 0;
                // The component also reports the image format through nImgFormat, but that local
                // is dropped, so callers of this method get only the bytes and their size.
                return m_pPDF2ImgCom.PDFPageToImg(nPageIndex, fZoom, bDrawWidget, bIngoreNoneFomrPDF, ref pImgData, ref nDataSize, ref nImgFormat);
        
           
        }

        //获取指定页的文本对象
        public int CreatePagesTextInfo(int nStartPage, int nEndPage)
        {
           return m_pPDF2ImgCom.CreatePagesTextInfo(nStartPage, nEndPage);            
        }
        //获取PDF文档总页数
        public void getPageCount(ref int nCount)
        {
            // The count comes back through the caller's nCount rather than as a return value.
            m_pPDF2ImgCom.getPageCount(ref nCount);
            
        }
        //获取文档页面的其他信息
        public void GetPagesInfoList(ref string strPagesInfo)
        {
            m_pPDF2ImgCom.GetPagesInfoList(ref strPagesInfo);
        }
        /// <summary>
        /// 解析PDF文档
        /// </summary>
        public void ParsePDFDocument(string strDocPath,string strPassWord, ref int dwError)
        {
            // This overload reports failure only through dwError and returns nothing.
            m_pPDF2ImgCom.ParsePDFDocument(strDocPath, strPassWord, ref dwError);

        }
        /// <summary>
        /// 解析内存中的文档
        /// </summary>
        public int ParsePDFDocument(object docData, long dataLength, string password)
        {
            // docData is a by-value parameter here, so if the component replaces the object passed
            // by ref, the change reaches only this local copy and not the caller's variable.
            return m_pPDF2ImgCom.ParsePDFStream(ref docData, dataLength, password);
        }

        //设置图像DPI
        public void SetImageDPI(int nHorDPI, int nVerDPI)
        {
            m_pPDF2ImgCom.SetImageDPI(nHorDPI, nVerDPI);
        }

        //设置图像最大尺寸
        public void SetMaxImageSize(int nMaxWidth, int nMaxHeight)
        {
            m_pPDF2ImgCom.SetMaxImageSize(nMaxWidth, nMaxHeight);
        }

        //设置图像存放目录
        public void SetImageSavePath(string strImageSavePath)
        {
            m_pPDF2ImgCom.SetImageSavePath(strImageSavePath);
        }
        //设置根路径
        public void SetRootSavePath(string strRootSavePath)
        {
            // The value is handed to the component's SetRootCachePath, despite this method's name.
            m_pPDF2ImgCom.SetRootCachePath(strRootSavePath);
        }
        //转换所有的页面
        public int ConvertAllPage(int bConvertFormPage)
        {
            return m_pPDF2ImgCom.ConvertAllPage(bConvertFormPage);
        }
        #endregion

        #region 文档属性、权限、书签信息
        //获取PDF文档权限
        public int GetUserPemission()
        {
            // The result starts at 0, so if the component writes nothing, the caller gets 0.
            int nPermission = 0;
            m_pPDF2ImgCom.GetUserPermissions(ref nPermission);
            return nPermission;
        }
        //获取书签信息列表
        public String GetBookmarkInfo()
        {
            // The result starts as null, so if the component does not set it, null is returned.
            string strBookmarkInfo = null;
            m_pPDF2ImgCom.GetBookmarkInfoList(ref strBookmarkInfo);
            return strBookmarkInfo;
        }
        //获取文件属性信息
        public String GetDocProperty()
        {
            // As in GetBookmarkInfo, the result is null unless the component fills it.
            string strFileProperty = null;
            m_pPDF2ImgCom.GetDocProperty(ref strFileProperty);
            return strFileProperty;
        }

        //获取一页标注信息，存储在页面目录下的Json文件中（PageAnnotsInfo.json）
        public void GetAnnotsInfo(ref string szAnnotsInfo)
        {
            // Unlike the two methods above, the result is passed back through the caller's ref
            // argument.
            m_pPDF2ImgCom.GetAnnotsInfo(ref szAnnotsInfo);
        }

        #endregion

        #region 水印接口
        //设置水印属性
        //设置水印字体颜色
        public void SetWaterMarkColor(UInt32 dwColor)
        {
            // The colour value is passed through exactly as given, with no conversion here.
            m_pPDF2ImgCom.SetWaterMarkColor(dwColor);
        }
        //设置水印角度
        public void SetWaterMarkRotation(float fRotation)
        {
            m_pPDF2ImgCom.SetWaterMarkRotation(fRotation);
        }
        //设置水印文本内容
        public void SetWaterMarkContent(string wszContent)
        {
            m_pPDF2ImgCom.SetWaterMarkContent(wszContent);
        }
        //设置水印字体名称
        public void SetWaterMarkFontName(string wszFontName)
        {
            m_pPDF2ImgCom.SetWaterMarkFontName(wszFontName);
        }
        //设置是否加水印
        public void SetWaterMark(int bWaterMark)
        {
            // The on/off switch is an int, not a bool, because that is how the component's method
            // takes it.
            m_pPDF2ImgCom.SetWaterMark(bWaterMark);
        }
        //设置水印字体大小
        public void SetWaterMarkFontSize(float fFontSize)
        {
            m_pPDF2ImgCom.SetWaterMarkFontSize(fFontSize);
        }
        //设置水印缩放比例
        public void SetWaterMarkScale(float fScale)
        {
            m_pPDF2ImgCom.SetWaterMarkScale(fScale);
        }
        //设置水印类型
        public void SetWaterMarkType(int nWMKType)
        {
            m_pPDF2ImgCom.SetWaterMarkType(nWMKType);
        }

        //设置图片水印透明度
        public void SetWaterMarkOpcity(float fOpcity)
        {
            m_pPDF2ImgCom.SetWaterMarkOpcity(fOpcity);
        }

        //设置图片水印文件，只支持bmp
        public void SetWaterMarkFileSrc(string szFilePath)
        {
            m_pPDF2ImgCom.SetWaterMarkFileSrc(szFilePath);
        }
        #endregion

        //获取文档类型
        public int GetDocType()
        { 
            // The component's value is returned without mapping it to any managed type.
            return m_pPDF2ImgCom.GetDocType();
        }

        //获取页面文本信息
        public int GetPageText(int pageIndex, ref string strPageText)
        {
            // The text comes back through strPageText, and the returned int is whatever the
            // component reports.
            return m_pPDF2ImgCom.GetPageText(pageIndex, ref strPageText);
        }
    }
}
