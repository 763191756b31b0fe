// Stands in for SharePoint 2010's users, user tokens, elevation and request context. The request's
// user is: an authenticated HttpContext.User, else the X-SharePoint-User request header, else the
// SHAREPOINT_USER setting (empty = anonymous), else <machine>\<account>. Outside a request code runs
// as the farm's system account (SHAREPOINT\system), as in a timer job or the management shell.
using System;
using System.Runtime.Serialization;
using System.Text;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    [Serializable]
    public class SPException : Exception
    {
        public SPException()
        {
        }

        public SPException(string message)
            : base(message)
        {
        }

        public SPException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected SPException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public sealed class SPUserToken
    {
        internal const string SystemLogin = "SHAREPOINT\\system";

        private readonly string m_login;

        /// <summary>
        /// The bytes are read as the UTF-8 login name, unlike SharePoint's opaque binary user
        /// token.
        /// </summary>
        public SPUserToken(byte[] token)
        {
            m_login = Encoding.UTF8.GetString(token);
        }

        internal SPUserToken(string login)
        {
            m_login = login ?? string.Empty;
        }

        public static SPUserToken SystemAccount
        {
            get { return new SPUserToken(SystemLogin); }
        }

        public byte[] BinaryToken
        {
            get { return Encoding.UTF8.GetBytes(m_login); }
        }

        internal string LoginName
        {
            get { return m_login; }
        }

        public bool CompareUser(SPUserToken userTokenCheck)
        {
            return userTokenCheck != null && string.Equals(m_login, userTokenCheck.m_login, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The system account when elevated or outside a request, else the request's user.</summary>
        internal static SPUserToken Ambient()
        {
            HttpContext http = HttpContext.Current;
            if (SPSecurity.Elevated || http == null)
            {
                return SystemAccount;
            }
            return new SPUserToken(SPContext.RequestLogin(http));
        }
    }

    public sealed class SPUser
    {
        internal SPUser(string login, string name)
        {
            LoginName = login;
            Name = name;
        }

        public string LoginName { get; private set; }
        public string Name { get; private set; }

        /// <summary>
        /// Always empty here, unlike SharePoint, which gives the e-mail address stored for the
        /// user.
        /// </summary>
        public string Email
        {
            get { return string.Empty; }
        }

        /// <summary>Empty: users here are not Windows accounts.</summary>
        public string Sid
        {
            get { return string.Empty; }
        }

        public SPUserToken UserToken
        {
            get { return new SPUserToken(LoginName); }
        }

        public byte[] GetBinaryId()
        {
            return Encoding.UTF8.GetBytes(LoginName.ToLowerInvariant());
        }

        public override string ToString()
        {
            return LoginName;
        }
    }

    public static class SPSecurity
    {
        [ThreadStatic]
        private static bool _elevated;

        public delegate void CodeToRunElevated();

        internal static bool Elevated
        {
            get { return _elevated; }
        }

        /// <summary>Runs the code with sites opened (without a token) as the system account.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            bool previous = _elevated;
            // Only this thread flag changes and the Windows identity stays the same, whereas
            // SharePoint runs the code as the application pool account.
            _elevated = true;
            try
            {
                secureCode();
            }
            finally
            {
                _elevated = previous;
            }
        }
    }

    public sealed class SPContext
    {
        private const string ItemKey = "Microsoft.SharePoint.SPContext";

        private SPContext(SPSite site)
        {
            Site = site;
            Web = site.OpenWeb();
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }

        public static SPContext Current
        {
            get { return HttpContext.Current == null ? null : GetContext(HttpContext.Current); }
        }

        /// <summary>The site collection that serves the request URL, opened as the request's user; null when none does.</summary>
        public static SPContext GetContext(HttpContext context)
        {
            if (context == null)
            {
                return null;
            }
            SPContext result = context.Items[ItemKey] as SPContext;
            if (result == null)
            {
                Uri url = context.Request.Url;
                SPWebApplication app = SPWebApplication.Lookup(url);
                SiteData site = (object)app == null ? null : SPSite.Locate(app.Id, url.AbsolutePath);
                if (site == null)
                {
                    return null;
                }
                result = new SPContext(new SPSite(site.Id, new SPUserToken(RequestLogin(context))));
                context.Items[ItemKey] = result;
            }
            return result;
        }

        internal static string RequestLogin(HttpContext context)
        {
            if (context.User != null && context.User.Identity.IsAuthenticated && !string.IsNullOrEmpty(context.User.Identity.Name))
            {
                return context.User.Identity.Name;
            }
            string header = context.Request.Headers["X-SharePoint-User"];
            if (header != null)
            {
                return header;
            }
            string setting = Environment.GetEnvironmentVariable("SHAREPOINT_USER");
            return setting ?? Environment.MachineName + "\\" + Environment.UserName;
        }
    }

    public sealed class SPLanguage
    {
        internal SPLanguage(int lcid)
        {
            LCID = lcid;
        }

        public int LCID { get; private set; }
    }

    public sealed class SPRegionalSettings
    {
        /// <summary>English (1033).</summary>
        public static SPLanguage GlobalServerLanguage
        {
            // Fixed at 1033 here; SharePoint returns the language the server was installed with.
            get { return new SPLanguage(1033); }
        }
    }
}
