#region references
using System.Web.UI;
using System.Web.UI.WebControls;
using Evviria.WebReader.Common;
using LitJson;
#endregion

namespace Evviria.WebReader.Web.ConversionClient
{
    /// <summary>
    /// DataRetrievalStatus
    /// </summary>
    public enum DataRetrievalStatus { Success, Initialize, InProgress, ServiceBusy, ConversionError, ServiceConnectFailed, Timerout, UnknownError };

    #region structs

    /// <summary>
    /// Structure for finding results
    /// </summary>
    public struct FINDRESULT
    {
        /// <summary>
        /// 找到文本的开始索引
        /// </summary>
        public int _nStartIndex;
        /// <summary>
        /// 找到文本的结束索引
        /// </summary>
        public int _nEndIndex;
        /// <summary>
        /// 找到文本的起始字符的实际索引
        /// </summary>
        public int _nResultCharStartPos;
    }
    /// <summary>
    /// 搜索条件
    /// </summary>
    public struct SCH_INFO
    {
        /// <summary>
        /// 查询文本
        /// </summary>
        public string _szFindWhat;
        /// <summary>
        /// 搜索区分大小写
        /// </summary>
        public ulong _dwFlags;
        /// <summary>
        /// 方向：上下
        /// </summary>
        public int _FindNavDirect;

    }

    /// <summary>
    /// SCH_FLAG
    /// </summary>
    enum SCH_FLAG : int
    {
        /// <summary>
        /// These are bit values, so matching case and whole word together gives 0x03. Each flag
        /// tests one bit, so keep new flags to unused bits.
        /// </summary>
        FLAG_MATCH_CASE = 0x01,
        FLAG_MATCH_WHOLEWORD = 0x02
    }
    #endregion
}
