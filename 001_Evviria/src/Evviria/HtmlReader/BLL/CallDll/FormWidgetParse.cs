using System;
using System.Runtime.InteropServices;

namespace Evviria.HtmlReader.BLL.CallDll
{
    /// <summary>
    /// 表单解析DLL调用类
    /// </summary>
    public class FormWidgetParse : IDisposable
    {
        /// <summary>
        /// Every wrapper method dereferences this field without a null check. After Dispose sets it
        /// to null, any further call throws NullReferenceException.
        /// </summary>
        public FORMWIDGETGENLib.FC_AcroFormWidgetGen m_pFormParseCom = null;

        //实现 IDisposable 中的 Dispose 方法
        public void Dispose()
        {
            Dispose(true);
            // Dispose has already released the COM object, so the finalizer is suppressed. This
            // avoids a second release path running later on the finalizer thread.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The release happens only on the Dispose(true) path. Dispose(false) does nothing
            // here, and the finalizer has its own release below.
            if (disposing)
            {
                if (m_pFormParseCom != null)
                {
                    // Dispose frees the engine object's open document. Clearing the field afterwards
                    // keeps a second Dispose call from releasing the same object again.
                    ((IDisposable)m_pFormParseCom).Dispose();
                    m_pFormParseCom = null;
                }
            }
        }

        /// <summary>
        /// 构造
        /// </summary>
        public FormWidgetParse()
        {
            // Each instance creates and owns exactly one COM object. The object is released either
            // by Dispose or by the finalizer.
            m_pFormParseCom = new FORMWIDGETGENLib.FC_AcroFormWidgetGen();
        }

        /// <summary>
        /// 析构方法
        /// </summary>
        ~FormWidgetParse()
        {
            // This runs only when Dispose was never called, because Dispose suppresses
            // finalization. If the field is already null, nothing happens.
            if (m_pFormParseCom != null)
            {
                ((IDisposable)m_pFormParseCom).Dispose();
                m_pFormParseCom = null;
            }
        }

        #region PDF解析接口
        /// <summary>
        /// 打开PDF表单文档
        /// </summary>
        /// <param name="strDocPath">文档全路径</param>
        /// <param name="strPassWord">文档密码</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ParseFormDocument(string strDocPath, string strPassWord)
        {
            return m_pFormParseCom.OpenPDFFile(strDocPath, strPassWord);
        }

        /// <summary>
        /// 打开PDF表单文档
        /// </summary>
        /// <param name="docData">文档数据</param>
        /// <param name="dataLength">数据长度</param>
        /// <param name="password">文档密码</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ParseFormDocument(object docData, long dataLength, string password)
        {
            // The COM method takes the data by reference, so it receives the local copy of
            // docData. Anything the component writes back to it never reaches the caller.
            return m_pFormParseCom.OpenPDFFileByte(ref docData, dataLength, password);
        }

        /// <summary>
        /// 获取文档页数
        /// </summary>
        /// <returns>页数 小于0代表错误代码</returns>
        public int GetPDFPageCount()
        {
            return m_pFormParseCom.GetPDFPageCount();
        }
        #endregion

        #region 输出控件
        /// <summary>
        /// 输出表单背景图片到文件
        /// </summary>
        /// <param name="nPageIndex">页面索引值</param>
        /// <param name="strDirPath">输出的绝对路径</param>
        /// <param name="bOutputPageBG">是否输出页背景</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int OutPutBGImage2Dir(int nPageIndex, string strDirPath, bool bOutputPageBG)
        {
            // The COM method takes an integer flag rather than a bool, so true maps to 1 and false
            // to 0.
            return m_pFormParseCom.OutPutThumail(nPageIndex, strDirPath, bOutputPageBG ? 1 : 0);
        }

        /// <summary>
        /// 输出表单背景图片到内存
        /// </summary>
        /// <param name="nPageIndex">页面索引值</param>
        /// <param name="bOutputPageBG">是否输出页背景</param>
        /// <param name="pImgData">输出图片数据</param>
        /// <param name="nDataSize">数据大小</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int OutPutBGImage2Buf(int nPageIndex, bool bOutputPageBG, ref object pImgData, ref long nDataSize)
        {
            // The COM out parameters are written straight into the caller's ref variables.
            // Whatever those variables held before the call is overwritten.
            return m_pFormParseCom.OutPutThumailByte(nPageIndex, bOutputPageBG ? 1 : 0, out pImgData, out nDataSize);
        }

        /// <summary>
        /// 获取表单控件的XML信息
        /// </summary>
        /// <returns>XML信息</returns>
        public string GetFormXML()
        {
            return m_pFormParseCom.GetThumailXMLInfo();
        }
        #endregion

        #region 输出PDF文档
        /// <summary>
        /// 保存为另一个PDF文档文件
        /// </summary>
        /// <param name="strSaveAsDocPath">另存文档全路径</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int SavePDFFileAs(string strSaveAsDocPath)
        {
            return m_pFormParseCom.SavePDFFileAs(strSaveAsDocPath);
        }

        /// <summary>
        /// 保存为另一个PDF文档文件
        /// </summary>
        /// <param name="pPDFFileData">文档数据</param>
        /// <param name="nDataSize">数据长度</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int SavePDFFileAs(ref object pPDFFileData, ref long nDataSize)
        {
            // The saved document bytes and their size replace the caller's variables through the
            // out parameters.
            return m_pFormParseCom.SavePDFFileAsToByte(out pPDFFileData, out nDataSize);
        }
        #endregion

        #region 输出fdf文件
        /// <summary>
        /// 将FDF表单导出为FDF数据文件
        /// </summary>
        /// <param name="strDocPath">表单文档全路径</param>
        /// <param name="strFDFFilePath">保存FDF文件全路径</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ExportToFDFFile(string strDocPath, string strFDFFilePath)
        {
            return m_pFormParseCom.ExportToFDFFile(strDocPath, strFDFFilePath);
        }

        /// <summary>
        /// 将FDF表单导出为FDF数据文件
        /// </summary>
        /// <param name="strDocPath">表单文档全路径</param>
        /// <param name="pFdfFileData">保存Fdf文件数据</param>
        /// <param name="nDataSize">数据大小</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ExportToFDFFile(string strDocPath, ref object pFdfFileData, ref long nDataSize)
        {
            // The exported FDF data and its size replace the caller's variables.
            return m_pFormParseCom.ExportToFDFFileByte(strDocPath, out pFdfFileData, out nDataSize);
        }
        #endregion

        #region 输出Xml文件
        /// <summary>
        /// 将XFDF表单导出为XFDF数据文件
        /// </summary>
        /// <param name="strXmlFilePath">保存XFDF文件全路径</param>
        /// <param name="bAddFmtInfo">是否添加控件格式信息</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ExportToXMLFile(string strXmlFilePath, bool bAddFmtInfo)
        {
            return m_pFormParseCom.ExportToXMLFile(strXmlFilePath, bAddFmtInfo ? 1 : 0);
        }

        /// <summary>
        /// 将XFDF表单导出为XFDF数据文件
        /// </summary>
        /// <param name="bAddFmtInfo">是否添加控件格式信息</param>
        /// <param name="pXmlFileData">保存XFDF文件数据</param>
        /// <param name="nDataSize">数据大小</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ExportToXMLFile(bool bAddFmtInfo, ref object pXmlFileData, ref long nDataSize)
        {
            // The format-info flag is passed to the COM method as an integer, 1 or 0.
            return m_pFormParseCom.ExportToXMLFileByte(bAddFmtInfo ? 1 : 0, out pXmlFileData, out nDataSize);
        }
        #endregion

        #region 导入FDF文件
        /// <summary>
        /// 将FDF数据文件导入到FDF表单
        /// </summary>
        /// <param name="strFDFFilePath">FDF文档全路径</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ImportFromFDFFile(string strFDFFilePath)
        {
            return m_pFormParseCom.ImportFromFrmoFDFFile(strFDFFilePath);
        }

        /// <summary>
        /// 将FDF数据文件导入到FDF表单
        /// </summary>
        /// <param name="pFdfFileData">FDF数据</param>
        /// <param name="nDataSize">FDF数据长度</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ImportFromFDFFile(object pFdfFileData, long nDataSize)
        {
            // As with the in-memory open, the buffer is passed by reference to a local copy. The
            // caller's variable is left unchanged.
            return m_pFormParseCom.ImportFromFrmoFDFFileByte(ref pFdfFileData, nDataSize);
        }
        #endregion

        #region 导入XML文件
        /// <summary>
        /// 将XFDF数据文件导入到XFDF表单
        /// </summary>
        /// <param name="strXMLFilePath">保存XFDF文件全路径</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ImportFromXMLFile(string strXMLFilePath)
        {
            return m_pFormParseCom.ImportFormFromXMLFile(strXMLFilePath);
        }

        /// <summary>
        /// 将XFDF数据文件导入到XFDF表单
        /// </summary>
        /// <param name="pXmlFileData">保存XFDF文件数据</param>
        /// <param name="nDataSize">数据长度</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ImportFromXMLFile(object pXmlFileData, long nDataSize)
        {
            // The buffer is passed by reference to a local copy, so the caller's variable is never
            // replaced.
            return m_pFormParseCom.ImportFormFromXMLFileByte(ref pXmlFileData, nDataSize);
        }
        #endregion

        /// <summary>
        /// 转换文档得到文档缩略图和控件属性表文件
        /// </summary>
        /// <param name="strRootPath">转换输出文件的根目录</param>
        /// <param name="bOutputPageBG">是否输出页背景图片</param>
        /// <returns>0代表成功 其他表示错误代码</returns>
        public int ConvertAllPage(string strRootPath, bool bOutputPageBG)
        {
            return m_pFormParseCom.ConvertAllPage(strRootPath, bOutputPageBG ? 1 : 0);
        }
    }
}
