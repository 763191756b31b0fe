using System;
using System.Xml;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Intergration.Sharepoint.TimerJob
{
    /// <summary>
    /// Context of the cache timer jobs. timerjob.xml names the logger:
    /// &lt;timerjob&gt;&lt;logger type="assembly-qualified type" name="category"/&gt;&lt;/timerjob&gt;,
    /// the type taking the category in its constructor. Until then the farm log is used.
    /// </summary>
    public static class TimerJobContext
    {
        private static ILogger _logger = new SharepointLog("EvviriaWebReaderTimerJob");

        public static ILogger Logger
        {
            get { return _logger; }
        }

        public static void InitTimerJobContext(string[] configFiles)
        {
            foreach (string configFile in configFiles)
            {
                XmlDocument config = new XmlDocument();
                config.Load(configFile);
                XmlElement logger = config.SelectSingleNode("/timerjob/logger") as XmlElement;
                if (logger != null)
                {
                    Type loggerType = Type.GetType(logger.GetAttribute("type"), true);
                    _logger = (ILogger)Activator.CreateInstance(loggerType, logger.GetAttribute("name"));
                }
            }
        }
    }
}
