/*
 * Static holder that sets up the reader's application contexts once and exposes the shared
 * ViewHandler and MemoryCache. Setup runs in the static constructor on first use of the type. It
 * loads adapter configuration from a file under the SharePoint setup directory, then initializes
 * the web context, and only then creates the two shared objects.
 */
using System;

using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Conversion.Storage;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Evviria.WebReader.Web.Common;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Evviria.WebReader.Web.ConversionClient
{
    public static class ReaderApp
    {
        private static ViewHandler _viewHandler;
        private static MemoryCache _memoryCache;
        private static bool _bInit = false;

        /// <summary>
        /// A static constructor runs at most once, so _bInit is false on entry. If setup throws,
        /// the error is logged to SharePoint and rethrown; the runtime then wraps it in
        /// TypeInitializationException, and every later access to ReaderApp fails the same way.
        /// </summary>
        static ReaderApp()
        {
            if (!_bInit)
            {
                try
                {
                    string adaptersConfigPath = SPUtility.GetGenericSetupPath("TEMPLATE\\Layouts\\Evviria.WebReader.Sharepoint\\Config\\adapters.xml");
                    ReaderAppContext.InitContext(new string[] { adaptersConfigPath });
                    ReaderAppWebContext.InitContext();
                    _viewHandler = new ViewHandler();
                    _memoryCache = new MemoryCache();
                    _bInit = true;
                }
                catch (Exception e)
                {
                    SharepointHelper.LogToSharepoint("EvviriaWebReader", TraceSeverity.High, EventSeverity.Error,
                        "Unexpected exception while init ReaderApp:" + e.Message + "\n" + e.StackTrace);
                    throw e;
                }
            }
        }

        public static ViewHandler ViewHandler
        {
            get { return _viewHandler; }
        }

        public static MemoryCache MemoryCache
        {
            get { return _memoryCache; }
        }
    }
}
