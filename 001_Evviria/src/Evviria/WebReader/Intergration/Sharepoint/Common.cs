#region namespace references
using System.Web.Services.Discovery;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Evviria.WebReader.Common.Intergration;

#endregion

namespace Evviria.WebReader.Intergration.Sharepoint
{
    /// <summary>
    /// for insert item
    /// </summary>
    public delegate AddCacheItemResult AddCacheItemDelegate(BaseDocument baseDoc, string description, byte[] inputData);

    /// <summary>
    /// for batch insert item
    /// </summary>
    public delegate AddCacheItemResult BatchAddCacheItemDelegate(BaseDocument baseDoc, string description, byte[] inputData, object batchContext);

    /// <summary>
    /// Explicit values, 0 and 1, fix each member's number regardless of declaration order.
    /// </summary>
    public enum SettingStorageLocationType
    {
        /// <summary>
        /// service level setting store
        /// </summary>
        SLT_SERVICE = 0,

        /// <summary>
        /// web application level setting store
        /// </summary>
        SLT_WEB = 1
    }
}
