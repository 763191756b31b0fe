using System;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Common
{
    /// <summary>
    /// 用于获取和设置应用程序的配置项
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// 试图获取指定配置项的值
        /// </summary>
        /// <typeparam name="T">配置值的类型</typeparam>
        /// <param name="keyName">待获取的配置项名</param>
        /// <param name="value">获取到的配置值</param>
        /// <returns>指示是否获取成功</returns>
        public static bool TryGetValue<T>(string keyName, out T value)
        {
            // Delegates to whatever configurator the application context holds, so behaviour
            // depends on the host (portal or standalone).
            value = default(T);
            // 使用处于活动状态的配置器获取配置
            return ReaderAppContext.Config.TryGetValue<T>(keyName, out value);
        }

        /// <summary>
        /// 获取指定配置项的值，如果获取失败，则返回默认值
        /// </summary>
        /// <typeparam name="T">配置值的类型</typeparam>
        /// <param name="keyName">待获取的配置项名</param>
        /// <param name="defaultValue">默认值</param>
        /// <returns>若获取成功，则返回获取到的值；否则返回默认值</returns>
        public static T GetValue<T>(string keyName, T defaultValue)
        {
            // A null key or a failed or mistyped lookup yields defaultValue, e.g.
            // GetValue<int>("Evviria_Features", 0) returns 0 if the stored value is not an int.
            T value;
            if (keyName != null && Config.TryGetValue<T>(keyName, out value))
                return value;
            return defaultValue;
        }

        /// <summary>
        /// 设置指定的配置项的值
        /// </summary>
        /// <param name="keyName">待设置的配置项名</param>
        /// <param name="value">要设置的值</param>
        public static void SetValue(string keyName, object value)
        {
            // Unlike GetValue, a null key throws here rather than being ignored.
            if (keyName == null) throw new ArgumentNullException("keyName");
            ReaderAppContext.Config.SetValue(keyName, value);
        }
    }
}
