/*
 * Represents a SharePoint user, signed in or anonymous, as a BaseUser that can be
 * binary-serialized and compared with another user. The signed-in constructor takes the ID, login
 * name and token from an SPUser; the anonymous constructor keeps only a token. Both read the URL
 * zone from the current request's site when an HttpContext is given.
 */
using System;
using System.Linq;
using System.Text;
using Evviria.WebReader.Common.Intergration;
using Microsoft.SharePoint;
using System.Runtime.Serialization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Web;

namespace Evviria.WebReader.Intergration.Sharepoint
{
    [DataContract]
    [Serializable]
    public class SharepointUser : BaseUser
    {
        [DataMember]
        private string _userID;
        [DataMember]
        private bool _isAnonymous;
        [DataMember]
        private SPUserToken _spUserToken;
        [DataMember]
        private string _loginName;
        [DataMember]
        private Microsoft.SharePoint.Administration.SPUrlZone _urlZone;

        /// <summary>
        /// spUser must be non-null. Without an HttpContext, the URL zone keeps its default value.
        /// </summary>
        public SharepointUser(SPUser spUser, HttpContext httpContext)
        {
            _userID = GetUserID(spUser);
            _isAnonymous = false;
            _spUserToken = spUser.UserToken;
            _loginName = spUser.LoginName;
            if (httpContext != null)
            {
                SPContext context = SPContext.GetContext(httpContext);
                _urlZone = context.Site.Zone;
            }
        }

        /// <summary>
        /// Anonymous user: the ID and login name are empty strings, and IsSameUser treats any two
        /// anonymous users as the same.
        /// </summary>
        public SharepointUser(SPUserToken token, HttpContext httpContext)
        {
            _userID = string.Empty;
            _isAnonymous = true;
            _spUserToken = token;
            _loginName = string.Empty;
            if (httpContext != null)
            {
                SPContext context = SPContext.GetContext(httpContext);
                _urlZone = context.Site.Zone;
            }
        }

        public override string UserId
        {
            get 
            {
                return _userID; 
            }
        }

        public bool IsAuthenticated
        {
            get
            {
                return !_isAnonymous;
            }
        }

        public Microsoft.SharePoint.Administration.SPUrlZone UrlZone
        {
            get
            {
                return _urlZone;
            }
        }


        public SPUserToken UserToken
        {
            get
            {
                return _spUserToken;
            }
        }

        public override string LoginName 
        {
            get { return _loginName; }
        }

        /// <summary>
        /// BinaryFormatter serializes the whole object graph, including the token and zone fields,
        /// so every type it reaches must be serializable or Serialize throws.
        /// </summary>
        public override byte[] SerializeBaseUser()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                BinaryFormatter bf = new
                BinaryFormatter();
                bf.Serialize(stream, this);
                return stream.ToArray();
            }
        }


        /// <summary>
        /// Judge whether or not two user are the same one
        /// </summary>
        /// <param name="user">user to compare</param>
        /// <returns>if same return true, return false else</returns>
        public bool IsSameUser(BaseUser user)
        {
            SharepointUser spUser = user as SharepointUser;
            if (spUser == null)
            {
                return false;
            }
            // Example: anonymous against signed-in returns false, and two anonymous users return
            // true without the tokens being compared. Two signed-in users are compared by login
            // name with string.Equals, which is ordinal and case-sensitive, so names that differ
            // only in case count as different users.
            if (this.IsAuthenticated != spUser.IsAuthenticated)
            {
                return false;
            }
            if (_isAnonymous)
            {
                return true;
            }
            return this.LoginName.Equals(spUser.LoginName);
        }


        /// <summary>
        /// Uses the SID when SharePoint has one. Otherwise it hex-encodes GetBinaryId with two
        /// lowercase digits per byte, so the bytes 0x0A, 0xFF give "0aff".
        /// </summary>
        private string GetUserID(SPUser spUser)
        {
            if (!string.IsNullOrEmpty(spUser.Sid))
            {
                return spUser.Sid;
            }

            StringBuilder id = new StringBuilder();
            byte[] byteArrayID = spUser.GetBinaryId();
            for (int i = 0; i < byteArrayID.Length; ++i)
            {
                id.Append(byteArrayID[i].ToString("x2"));
            }

            return id.ToString();
        }
    }
}
