/*
 * Implements the configuration store on SharePoint. A static table maps each known setting name to
 * a default value and to where it is stored: the conversion service application, or the current
 * web application's property bag. Reads look the name up in that table, prefer a stored value and
 * fall back to the default, and succeed only when the value already has the requested type. Writes
 * go to the place the table names, and names missing from the table read as failure and are
 * ignored on write.
 */
#pragma warning disable 1591

using System;
using System.Collections.Generic;
using System.Linq;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Evviria.WebReader.Intergration.Sharepoint
{
    /// <summary>
    /// Pairs a setting's storage scope with its default value; both are fixed at construction and
    /// read-only afterwards.
    /// </summary>
    public class SettingItem
    {
        private SettingStorageLocationType _locationType;
        private object _value;

        public SettingItem(SettingStorageLocationType slType, object value)
        {
            this._locationType = slType;
            this._value = value;
        }

        public SettingStorageLocationType StorageLocationType
        {
            get { return _locationType; }
        }

        public object Value
        {
            get { return _value; }
        }
    }


	public class SharepointConfig : IConfig
	{
        /// <summary>
        /// Filled by the static constructor. TryGetValue and SetValue act only on keys found here,
        /// so a setting absent from this table can be neither read nor stored through this class.
        /// </summary>
        public static Dictionary<string, SettingItem> SettingsDictionary;

        static SharepointConfig()
        {
            // Keys match case-insensitively, so "evviria_features" and "Evviria_Features" name
            // the same setting.
            SettingsDictionary = new Dictionary<string, SettingItem>(StringComparer.OrdinalIgnoreCase);

            //conversion service settings
            SettingsDictionary.Add("Evviria_MaxQueuedConversions", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 100));
            SettingsDictionary.Add("Evviria_LocalCacheStoreDirectory", new SettingItem(SettingStorageLocationType.SLT_SERVICE, "E:\\"));
            SettingsDictionary.Add("Evviria_ConversionTaskTimeout", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 3600 * 1000));
            SettingsDictionary.Add("Evviria_ConversionRequestTimeout", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 120 * 1000));
            SettingsDictionary.Add("Evviria_ThreaPoolIdleTimeout", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 60 * 1000));
            SettingsDictionary.Add("Evviria_ThreaPoolMaxWorkerThreads", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 4));
            SettingsDictionary.Add("Evviria_ThreaPoolMinWorkerThreads", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 2));
            SettingsDictionary.Add("Evviria_SlowThreaPoolMaxWorkerThreads", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 4));
            SettingsDictionary.Add("Evviria_SlowThreaPoolMinWorkerThreads", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 2));
            SettingsDictionary.Add("Evviria_PDF_DOC_SAVE_PATH", new SettingItem(SettingStorageLocationType.SLT_SERVICE, "C:/EvviriaWebReaderCache/"));
            SettingsDictionary.Add("Evviria_DEFAULT_IMAGE_VERTICAL_DPI", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 96));
            SettingsDictionary.Add("Evviria_DEFAULT_IMAGE_HONRIZONTAL_DPI", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 96));
            SettingsDictionary.Add("Evviria_MAX_IMAGE_WIDTH", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 4096));
            SettingsDictionary.Add("Evviria_MAX_IMAGE_HEIGHT", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 4096));
            SettingsDictionary.Add("Evviria_TaskListJobIntervalTime", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 1200000));
            SettingsDictionary.Add("Evviria_MaxTaskRetryTimes", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 5));
            SettingsDictionary.Add("Evviria_TaskExpirationInSecond", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 600 * 4000));
            SettingsDictionary.Add("Evviria_TopFailedOrTimeoutTaskNum", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 5));
            SettingsDictionary.Add("Evviria_SyncCacheToDatabaseTimerInterval", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 20 * 60 * 1000));
            SettingsDictionary.Add("Evviria_MaxAvaliablePageCount", new SettingItem(SettingStorageLocationType.SLT_SERVICE, 10000));

            //Web application setting
            SettingsDictionary.Add("Evviria_ConversionServiceConnectRetrycount", new SettingItem(SettingStorageLocationType.SLT_WEB, 3));
            // DocMainfestHandlerAsync.EndProcessRequest reads this as its WaitOne timeout in
            // milliseconds, so the default wait is 120 seconds; that caller's own 60000 applies
            // only when the read fails.
            SettingsDictionary.Add("Evviria_AsyncRequestEndTimeout", new SettingItem(SettingStorageLocationType.SLT_WEB, 120 * 1000));
            SettingsDictionary.Add("Evviria_WatermarkType", new SettingItem(SettingStorageLocationType.SLT_WEB, EDynamicWatermarkType.UnknownDynamicWatermark));
            SettingsDictionary.Add("Evviria_StaticWatermarkContent", new SettingItem(SettingStorageLocationType.SLT_WEB, ""));
            SettingsDictionary.Add("Evviria_WatermarkFont", new SettingItem(SettingStorageLocationType.SLT_WEB, "Arial Unicode MS"));
            SettingsDictionary.Add("Evviria_WatermarkFontSize", new SettingItem(SettingStorageLocationType.SLT_WEB, 12));
            // 45f here and 0.5f for scaling are floats, so reads must ask for float; asking for
            // double fails the type test in TryGetValue.
            SettingsDictionary.Add("Evviria_WatermarkRotation", new SettingItem(SettingStorageLocationType.SLT_WEB, 45f));
            // Stored as a uint because 0xFFFF0000 exceeds int.MaxValue, so a read succeeds only
            // with T = uint; a request for int returns false.
            SettingsDictionary.Add("Evviria_WatermarkColor", new SettingItem(SettingStorageLocationType.SLT_WEB, (uint)0xFFFF0000));
            SettingsDictionary.Add("Evviria_WatermarkScaling", new SettingItem(SettingStorageLocationType.SLT_WEB, 0.5f));
            // FormXmlHandler reads this key as an int and tests the EReaderPlugin.Form bit in it.
            SettingsDictionary.Add("Evviria_Features", new SettingItem(SettingStorageLocationType.SLT_WEB, EReaderPlugin.All));
            SettingsDictionary.Add("Evviria_EnableCache", new SettingItem(SettingStorageLocationType.SLT_WEB, true));
        }

		public SharepointConfig()
		{
		}

        /// <summary>
        /// Resolved from SPIisWebServiceApplication.Current on each access, so service-scoped
        /// settings come from whichever service application hosts the current call.
        /// </summary>
        private ConversionServiceApplication ServiceApplication
        {
            get
            {
                return (ConversionServiceApplication)SPIisWebServiceApplication.Current;
            }
        }

        /// <summary>
        /// Resolved from SPContext on each access; a null web application is logged as a warning
        /// and still returned to the caller.
        /// </summary>
        private SPWebApplication WebApplication
        {
            get
            {
                if (SPContext.Current.Web.Site.WebApplication == null)
                {
                    Logger.Warn(SPContext.Current.Web.Site.Url + " web application is null.");
                }
                return SPContext.Current.Web.Site.WebApplication;
            }
        }

        /// <summary>
        /// Service settings come from the service application when it holds the key, and its
        /// GetSettingValue then decides success; otherwise the table default is used. Web settings
        /// come from the web application's Properties, else the default. The value must already be
        /// of type T: asking for Evviria_MAX_IMAGE_WIDTH with T = long fails, because the default
        /// is a boxed int.
        /// </summary>
        public bool TryGetValue<T>(string settingKey, out T value)
        {
            value = default(T);
            if (SettingsDictionary.ContainsKey(settingKey))
            {
                SettingItem setItem = SettingsDictionary[settingKey];
                if (setItem.StorageLocationType == SettingStorageLocationType.SLT_SERVICE)
                {
                    if (this.ServiceApplication.ContainsSettingKey(settingKey))
                    {
                        return this.ServiceApplication.GetSettingValue<T>(settingKey, out value);
                    }
                    else
                    {
                        if (setItem.Value is T)
                        {
                            value = (T)setItem.Value;
                            return true;
                        }
                    }
                }
                else if (setItem.StorageLocationType == SettingStorageLocationType.SLT_WEB)
                {
                    object v = null;
                    SPWebApplication spWeb = WebApplication;
                    if (spWeb.Properties.ContainsKey(settingKey))
                    {
                        v = spWeb.Properties[settingKey];
                    }
                    else
                    {
                        v = setItem.Value;
                    }
                    if (v is T)
                    {
                        value = (T)v;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Service settings go to the service application's SetSettingValue; web settings are
        /// written into the web application's Properties, replacing an existing entry or adding a
        /// new one. The value is stored as given, so a later read succeeds only with its exact
        /// type. Keys not in the table are dropped without error.
        /// </summary>
        public void SetValue(string settingKey, object value)
        {
            if (SettingsDictionary.ContainsKey(settingKey))
            {
                SettingItem setItem = SettingsDictionary[settingKey];
                if (setItem.StorageLocationType == SettingStorageLocationType.SLT_SERVICE)
                {
                    this.ServiceApplication.SetSettingValue(settingKey, value, true);
                }
                else if(setItem.StorageLocationType == SettingStorageLocationType.SLT_WEB)
                {//Web scope
                    SPWebApplication spWeb = WebApplication;
                    if (spWeb.Properties.ContainsKey(settingKey))
                    {
                        spWeb.Properties[settingKey] = value;
                    }
                    else
                    {
                        spWeb.Properties.Add(settingKey, value);
                    }
                }
            }
            
        }
	}
}

#pragma warning restore 1591
