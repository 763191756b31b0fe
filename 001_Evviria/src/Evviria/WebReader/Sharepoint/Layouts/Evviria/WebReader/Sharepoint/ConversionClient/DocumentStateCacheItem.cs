/*
 * Holds one entry of a document-state cache: the time it was added, the conversion task it tracks,
 * and the node that carries its key in a LinkedList<string>.
 */
using System;
using System.Collections.Generic;
using Evviria.WebReader;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Amib.Threading;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using Evviria.WebReader.Common;
using Evviria.WebReader.Intergration.Sharepoint;
using Evviria.WebReader.Intergration.Sharepoint.TimerJob;
using Evviria.WebReader.Conversion.Framework;

namespace Evviria.WebReader.Sharepoint.Layouts.Evviria.WebReader.Sharepoint.ConversionClient
{
    public class DocumentStateCacheItem
    {
        public DateTime AddedTime;
        public BaseTask ConversionTask;
        /// <summary>
        /// Keeping the node lets the owning list move or remove this entry's key in constant time,
        /// with no search by value.
        /// </summary>
        public LinkedListNode<string> LruListNode;

        public DocumentStateCacheItem(DateTime addedTime, BaseTask conversionTask,
            LinkedListNode<string> listNode)
        {
            this.AddedTime = addedTime;
            this.ConversionTask = conversionTask;
            this.LruListNode = listNode;
        }
    }
}
