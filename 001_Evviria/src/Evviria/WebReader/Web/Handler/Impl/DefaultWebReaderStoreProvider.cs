#region using
using System;
using System.Web;
using Evviria.WebReader.Common;
using System.Net;
#endregion
namespace Evviria.WebReader.Web.Handler.Impl
{
    /// <summary>
    /// The default implemetaion of IWebReaderStoreProvider. It only support the case that
    /// Session State service is enabled.
    /// </summary>
    public class DefaultWebReaderStoreProvider : IWebReaderStoreProvider
    {
        /// <summary>
        /// The context is captured once in the constructor, so an instance stays bound to the
        /// request that created it. Every session read and write below goes through that request's
        /// session.
        /// </summary>
        protected HttpContext m_HttpContext;

        public DefaultWebReaderStoreProvider()
        {
            m_HttpContext = HttpContext.Current;
        }
        /// <summary>
        /// Check if Session State service is enabled.
        /// </summary>
        private bool CheckSessionEnable()
        {
            // When there is no session, this logs an error and returns false rather than throwing.
            if (m_HttpContext.Session == null)
            {
                Logger.Error("The session state service has not been enable.", new InvalidOperationException());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Set the password of document stream.
        /// </summary>
        /// <param name="szFileID">File ID.</param>
        /// <param name="szPassword">Document password.</param>
        public void SetFilePassword(string szFileID, string szPassword)
        {
            CheckSessionEnable();
            // Each per-file value lives in session under the file ID plus a fixed suffix. For
            // example, file "A12" keeps its password under "A12_psd". Each suffix must match
            // between its setter and getter and differ from every other suffix.
            string strFilePassword = szFileID + "_psd";
            m_HttpContext.Session[strFilePassword] = szPassword;
        }

        /// <summary>
        /// Get the password of document stream.
        /// </summary>
        /// <param name="szFileID">File ID.</param>
        public string GetFilePassword(string szFileID)
        {
            CheckSessionEnable();
            string szPassword = null;
            // A null or empty file ID returns null without reading the session.
            if (szFileID == null || szFileID.Equals(string.Empty))
                return szPassword;

            string strFilePassword = szFileID + "_psd";
            if (m_HttpContext.Session[strFilePassword] != null)
                szPassword = m_HttpContext.Session[strFilePassword].ToString();

            return szPassword;
        }

        /// <summary>
        /// Set the display pages range.
        /// </summary>
        /// <param name="szFileID">File ID.</param>
        /// <param name="nStartPage">The start page.</param>
        /// <param name="nEndPage">The end page.</param>
        public bool SetDisplayPagesRange(string szFileID, int nStartPage, int nEndPage)
        {
            CheckSessionEnable();
            if (szFileID == null || szFileID.Equals(string.Empty))
            {
                return false;
            }

            string strStartPage = szFileID + "_startpage";
            string strEndPage = szFileID + "_endpage";

            // Stored as ints. The getter reads them back through ToString and Convert.ToInt32, so
            // numeric strings stored under these keys parse as well.
            m_HttpContext.Session[strStartPage] = nStartPage;
            m_HttpContext.Session[strEndPage] = nEndPage;

            return true;
        }

        /// <summary>
        /// Get the display pages range.
        /// </summary>
        /// <param name="szFileID">File ID.</param>
        /// <param name="nStartPage">The start page.</param>
        /// <param name="nEndPage">The end page.</param>
        public bool GetDisplayPagesRange(string szFileID, ref int nStartPage, ref int nEndPage)
        {
            CheckSessionEnable();
            if (szFileID == null || szFileID.Equals(string.Empty))
            {
                return false;
            }

            string strStartPage = szFileID + "_startpage";
            string strEndPage = szFileID + "_endpage";

            // These are the defaults when nothing is stored: start 0, end -1. CanPageDisplay
            // treats that as all pages visible. The method returns true even when no range was set
            // and returns false only for a null or empty ID.
            nStartPage = 0;
            nEndPage = -1;

            //trim string data to int value
            if (m_HttpContext.Session[strStartPage] != null)
            {
                // Convert.ToInt32 throws on non-numeric text.
                nStartPage = Convert.ToInt32(HttpContext.Current.Session[strStartPage].ToString().Trim());
            }
            //trim string data to int value
            if (m_HttpContext.Session[strEndPage] != null)
            {
                nEndPage = Convert.ToInt32(HttpContext.Current.Session[strEndPage].ToString().Trim());
            }

            return true;
        }

        /// <summary>
        /// Check if the page can be viewed.
        /// </summary>
        /// <param name="nPageIndex">The index of page.</param>
        public bool CanPageDisplay(string strFileID, int nPageIndex)
        {
            CheckSessionEnable();
            int nStartPage = 0;
            int nEndPage = 0;
            // A null or empty file ID hides every page.
            if (!this.GetDisplayPagesRange(strFileID, ref nStartPage, ref nEndPage))
            {
                return false;
            }

            // An end of -1, or an end below the start, means no restriction, so range 3..1 shows
            // every page. Otherwise both ends are inclusive: range 2..5 allows indexes 2 to 5 and
            // refuses 6.
            if (nEndPage == -1 || nEndPage < nStartPage)//all pages can be displayed.
            {
                return true;
            }

            if (nPageIndex < nStartPage || nPageIndex > nEndPage)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Set watermark content string.
        /// </summary>
        public void SetCurrentWatermarkContent(string szFileID, string szWatermarkContent)
        {
            CheckSessionEnable();
            string strKey = szFileID+"_wartermarkContent";
            m_HttpContext.Session[strKey] = szWatermarkContent;


        }

        /// <summary>
        /// Get watermark content string.
        /// </summary>
        public string GetCurrentWatermarkContent(string szFileID)
        {
            CheckSessionEnable();
            string szWatermarkContent = null;

            if (szFileID == null || szFileID.Equals(string.Empty))
            {
                return szWatermarkContent;
            }
            string strKey = szFileID + "_wartermarkContent";
            if (m_HttpContext.Session[strKey] != null)
            {
                szWatermarkContent = m_HttpContext.Session[strKey].ToString();
            }

            return szWatermarkContent;

        }

        /// <summary>
        /// Set watermark source file.
        /// </summary>
        public void SetCurrentWatermarkFileSrc(string szFileID, string szWatermarkFileSrc)
        {
            CheckSessionEnable();
            string strKey = szFileID + "_wartermarkFileSrc";
            m_HttpContext.Session[strKey] = szWatermarkFileSrc;
        }

        /// <summary>
        /// Get watermark source file.
        /// </summary>
        public string GetCurrentWatermarkFileSrc(string szFileID)
        {
            CheckSessionEnable();
            string szWatermarkFileSrc = null;
            if (szFileID == null || szFileID.Equals(string.Empty))
            {
                return szWatermarkFileSrc;
            }
            string strKey = szFileID + "_wartermarkFileSrc";
            if (m_HttpContext.Session[strKey] != null)
            {
                szWatermarkFileSrc = m_HttpContext.Session[strKey].ToString();
            }

            return szWatermarkFileSrc;
        }

        /// <summary>
        /// Set watermark source file type.
        /// </summary>
        public void SetCurrentWatermarkType(string szFileID, int nWatermarkType)
        {
            CheckSessionEnable();
            string strKey = szFileID + "_wartermarkType";
            // The type is stored as a string and parsed back with TryParse.
            m_HttpContext.Session[strKey] = nWatermarkType.ToString();
        }

        /// <summary>
        /// Get watermark source file type.
        /// </summary>
        public int GetCurrentWatermarkType(string szFileID)
        {
            CheckSessionEnable();
            string strValue = null;

            if (szFileID == null || szFileID.Equals(string.Empty))
            {
                return EWMKSourceType.STP_UNKNOWN;
            }
            string strKey = szFileID + "_wartermarkType";
            if (m_HttpContext.Session[strKey] != null)
            {
                strValue = m_HttpContext.Session[strKey].ToString();
            }

            int wartermarkType = EWMKSourceType.STP_UNKNOWN;

            // TryParse fails on a missing (null) or non-numeric value, and both cases return
            // STP_UNKNOWN.
            if (int.TryParse(strValue, out wartermarkType))
            {
                return wartermarkType;
            }
            else
            {
                return EWMKSourceType.STP_UNKNOWN;
            }
        }

        /// <summary>
        /// Get watermark source file default configuration info which contains some items like
        /// whether adding watermark, rotation 
        /// angle, etc.
        /// </summary>
        public WatermarkInfo GetWatermarkDefaultConfig(string szFileID, string loginName, out bool needAddToCache, out int dynamicWatermarkType)
        {
            CheckSessionEnable();
            // needAddToCache stays true only when watermarking is off. Any enabled type, including
            // CustomContentWatermark, sets it to false below.
            needAddToCache = true;
            WatermarkInfo wmInfo = new WatermarkInfo();

            // The default, UnknownDynamicWatermark, turns watermarking off and leaves every other
            // WatermarkInfo field untouched.
            dynamicWatermarkType = Config.GetValue<int>("Evviria_WatermarkType",
                                                        EDynamicWatermarkType.UnknownDynamicWatermark);


            wmInfo.m_bAddWaterMark = dynamicWatermarkType != EDynamicWatermarkType.UnknownDynamicWatermark;
            if (wmInfo.m_bAddWaterMark)
            {
                wmInfo.m_fWatermarkOpcity = Config.GetValue<float>("WatermarkOpcity", 0.8f);
                wmInfo.m_fWatermarkScale = Config.GetValue<float>("Evviria_WatermarkScaling", 0.5f);
                wmInfo.m_nWaterMarkColor = Config.GetValue<uint>("Evviria_WatermarkColor", 4294901760); //0xffff0000
                wmInfo.m_nWaterMarkFontSize = Config.GetValue<int>("Evviria_WatermarkFontSize", 12);
                // The rotation is read as a float and truncated toward zero, so 45.9 becomes 45.
                wmInfo.m_nWaterMarkRotation = (int) Config.GetValue<float>("Evviria_WatermarkRotation", 45.0f);
                wmInfo.m_nWatermarkType = EWMKSourceType.STP_TEXT;
                wmInfo.m_szWaterMarkFontName = Config.GetValue<string>("Evviria_WatermarkFont", "Helvetica");

                needAddToCache = false;


                // An enabled type other than the four handled here leaves the content as
                // WatermarkInfo initialises it.
                if (dynamicWatermarkType == EDynamicWatermarkType.IPDynamicWatermark)
                {
                    wmInfo.m_szWaterMarkContent = GetIPOfCurrentUser();
                }
                else if (dynamicWatermarkType == EDynamicWatermarkType.DateDynamicWatermark)
                {
                    // The date is the first-open time kept in session, so it stays the same on
                    // later requests in the same session.
                    wmInfo.m_szWaterMarkContent = GetDocumentOpenDate(szFileID);
                }
                else if (dynamicWatermarkType == EDynamicWatermarkType.AccountDynamicWatermark)
                {
                    // A null or empty login name is shown as "Anonymous".
                    if(loginName == null || loginName.Equals(""))
                    {
                        loginName = "Anonymous";
                    }
                    wmInfo.m_szWaterMarkContent = loginName;
                }
                else if (dynamicWatermarkType == EDynamicWatermarkType.CustomContentWatermark)
                {
                    wmInfo.m_szWaterMarkContent =
                        Config.GetValue<string>("Evviria_StaticWatermarkContent", "Evviria Web Reader");
                }
            }
            return wmInfo;

        }
        
        /// <summary>
        /// Set forward document permission.
        /// </summary>
        /// <param name="szFileID">File ID.</param>
        /// <param name="lPermission">Forward permissions.</param>
        public void SetFileForwardPermission(string szFileID, long lPermission)
        {
            CheckSessionEnable();
            string szFwdPermission = szFileID + "_pemission";
            m_HttpContext.Session[szFwdPermission] = lPermission;
        }

        /// <summary>
        /// Get forward document permission.
        /// </summary>
        /// <param name="szFileID">File ID.</param>
        public long GetFileForwardPermission(string szFileID)
        {
            CheckSessionEnable();
            // Returns PER_NONE_LIMITED when nothing is stored. A null ID is not rejected here; it
            // forms the key "_pemission". long.Parse throws on non-numeric text.
            long lPermission = FXForwadPemission.PER_NONE_LIMITED;
            string szFwdPermission = szFileID + "_pemission";
            if (m_HttpContext.Session[szFwdPermission] != null)
            {
                //trim string data to long value
                lPermission = long.Parse(HttpContext.Current.Session[szFwdPermission].ToString().Trim());
            }

            return lPermission;
        }

        /// <summary>
        /// Set forward document password.
        /// </summary>
        /// <param name="szFileID">File ID.</param>
        /// <param name="szPassword">Forward password.</param>
        public void SetFileForwardPassword(string szFileID, string szPassword)
        {
            CheckSessionEnable();
            string szFwdPswd = szFileID + "_forward";
            m_HttpContext.Session[szFwdPswd] = szPassword;
        }

        /// <summary>
        ///  Get forward document password.
        /// </summary>
        /// <param name="szFileID">File ID.</param>
        public string GetFileForwardPassword(string szFileID)
        {
            CheckSessionEnable();
            string szFwdPswd = szFileID + "_forward";
            // Returns null when no forward password was stored for this file.
            if (m_HttpContext.Session[szFwdPswd] == null)
            {
                return null;
            }

            return m_HttpContext.Session[szFwdPswd].ToString();
        }

        /// <summary>
        /// Get the IP of the current user.
        /// </summary>
        public string GetIPOfCurrentUser()
        {
            string userIP = "";
            try
            {
                // X-Forwarded-For is consulted only when HTTP_VIA is present. The last entry is
                // used because it is the one appended by the proxy nearest the server. If the
                // header is absent or its last entry is not an IP, the code falls back to
                // REMOTE_ADDR.
                if (m_HttpContext.Request.ServerVariables["HTTP_VIA"] != null) // using proxy
                {
                    userIP = GetLastForwardedAddress(m_HttpContext.Request.ServerVariables["HTTP_X_FORWARDED_FOR"]);  // Return real client IP.
                    if (userIP == null)
                    {
                        userIP = m_HttpContext.Request.ServerVariables["REMOTE_ADDR"].ToString();
                    }
                }
                else// not using proxy or can't get the Client IP
                {
                    userIP = m_HttpContext.Request.ServerVariables["REMOTE_ADDR"].ToString(); //While it can't get the Client IP, it will return proxy IP.
                }
            }
            catch (Exception)
            {
                // Any failure reading the server variables leaves an empty string, which is still
                // passed to GetIPV4FromIP.
                userIP = "";
            }

            return GetIPV4FromIP(userIP);
        }

        /// <summary>
        /// Get the address appended last to the forwarded-for list, if it is an IP address.
        /// </summary>
        private static string GetLastForwardedAddress(string forwardedFor)
        {
            if (string.IsNullOrEmpty(forwardedFor))
            {
                return null;
            }
            string[] parts = forwardedFor.Split(',');
            string last = parts[parts.Length - 1].Trim();
            IPAddress address;
            return IPAddress.TryParse(last, out address) ? address.ToString() : null;
        }

        /// <summary>
        /// Resolve the IPV4 address of the given host; an IP is returned as it is.
        /// </summary>
        /// <param name="clientIP">IP address.</param>
        /// <returns>IP address.</returns>
        public static string GetIPV4FromIP(string clientIP)
        {
            string IPV4 = string.Empty;  
            IPAddress address;
            // An address is returned as it is, with no DNS lookup, and an empty value (no
            // address read) stays empty.
            if (clientIP.Length == 0 || IPAddress.TryParse(clientIP, out address))
            {
                return clientIP;
            }
  
            // A host name is passed through DNS resolution, and exceptions from the lookup are
            // not caught here. The first IPv4 entry wins ("InterNetwork" is the name of
            // AddressFamily.InterNetwork). If the list holds no IPv4 address, for example only
            // IPv6, the result is an empty string.
            foreach (IPAddress ip in Dns.GetHostEntry(clientIP).AddressList)  
            {  
                if (ip.AddressFamily.ToString() == "InterNetwork")  
                {  
                    IPV4 = ip.ToString();  
                    break;  
                }  
            }  
              
            return IPV4;
        }

        /// <summary>
        /// Get the document open date.
        /// </summary>
        /// <returns>Document open date.</returns>
        public string GetDocumentOpenDate(string szFileID)
        {
            CheckSessionEnable();
            string openTime = szFileID + "_opentime";
            // The first call per file in a session stamps the current UTC time. Later calls return
            // that same stored string.
            if (m_HttpContext.Session[openTime] == null)
            {
                SetDocumentOpenDate(szFileID, DateTime.UtcNow);
            }

            return m_HttpContext.Session[openTime].ToString();
        }

        /// <summary>
        /// Set the document open date.
        /// </summary>
        /// <param name="date">Open date.</param>
        public void SetDocumentOpenDate(string szFileID, DateTime date)
        {
            CheckSessionEnable();
            string openTime = szFileID + "_opentime";
            // The date is stored as text in the format current at stamping time, so a format
            // change affects only dates stamped afterwards.
            m_HttpContext.Session[openTime] = date.ToString(Web.Common.ReaderAppWebContext.GetWatermarkDateFormat());
        }

        
    }
}
