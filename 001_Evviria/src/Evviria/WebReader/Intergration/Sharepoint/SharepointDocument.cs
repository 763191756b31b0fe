/*
 * Represents a SharePoint file as a reader document, identified by file id, site id, web id and
 * version, and serializable through both DataContract and the binary formatter. After
 * construction, SetUser binds a SharepointUser and runs UpdateDocRights. That opens the document's
 * web, either from the current SPContext when it is the same web and user or as that user, loads
 * the file, and fills in existence, size, file name, rights and, if none was given, the version.
 * FetchSPFile later reopens the file under the identity chosen by that rights pass. GetDocHash
 * turns the identifying fields into an encrypted query string.
 */
using System;
using System.Web;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebPartPages;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common.Utils;
using System.IO;


namespace Evviria.WebReader.Intergration.Sharepoint
{
    /// <summary>
    /// Sharepoint document
    /// </summary>
    [Serializable]
    [DataContract]
    public class SharepointDocument : BaseDocument
    {
        #region Internal class members
        /// <summary>
        /// Unique id of the file as a string; it is parsed with new Guid whenever the file is
        /// looked up, so it must be in Guid format.
        /// </summary>
        [DataMember]
        private string _docId;
        [DataMember]
        private string _fileName;
        [DataMember]
        private string _version;
        [DataMember]
        private DocumentRights _docRights;
        [DataMember]
        private SharepointUser _user;
        /// <summary>
        /// Site collection id used to open an SPSite for rights checks and for fetching.
        /// </summary>
        [DataMember]
        private Guid _siteId;
        [DataMember]
        private Guid _webId;
        [DataMember]
        private bool _exists;
        /// <summary>
        /// Size in bytes; it stays -1 until _UpdateDocRights has loaded the file.
        /// </summary>
        [DataMember]
        private long _size;
        /// <summary>
        /// Zone copied from the user in SetUser and passed to every SPSite this class opens.
        /// </summary>
        [DataMember]
        private SPUrlZone _urlZone;
        /// <summary>
        /// True when the user may view the list item but lacks OpenItems; FetchSPFile then opens
        /// the file as the system account.
        /// </summary>
        [DataMember]
        private bool _requriesElevationPermissionToRead;
        #endregion


        /// <summary>
        /// The version may be empty here; _UpdateDocRights fills it from the file's etag. User,
        /// rights, existence, name and size start reset.
        /// </summary>
        public SharepointDocument(string docId, Guid siteId, Guid webId, string version)
        {
            _ResetMembers();
            _docId = docId;
            _siteId = siteId;
            _webId = webId;
            _version = version;
        }

        /// <summary>
        /// Example: docId "d" and version "3" give "docid=d&amp;webid=&lt;web
        /// guid&gt;&amp;siteid=&lt;site guid&gt;&amp;v=3" before encryption. Different versions of
        /// one file therefore hash differently, and the hash changes once an empty version has been
        /// filled in.
        /// </summary>
        public override string GetDocHash()
        {
            //(docid, webid, siteid, vesrion)
            string qString = "docid=" + _docId + "&webid=" + _webId.ToString() + "&siteid=" + _siteId.ToString() + "&v=" + _version;
            return EvviriaHttpUtils.EncryptQueryString(qString);
        }

        private void _ResetMembers()
        {
            _user = null;
            _docRights = DocumentRights.None;
            _exists = false;
            _fileName = string.Empty;
            _size = -1;
        }

        /// <summary>
        /// Expects a SharepointUser. Rights are reset and recomputed only when no user is set yet
        /// or a different user is passed; the same user keeps the rights already computed.
        /// </summary>
        public override void SetUser(BaseUser user)
        {
            SharepointUser spuser = user as SharepointUser;
            if (_user == null || !spuser.IsSameUser(_user))
            {
                _docRights = DocumentRights.None;

                _user = spuser;
                // The user's zone is stored before the rights update because UpdateDocRights opens
                // its SPSite in that zone.
                _urlZone = spuser.UrlZone;

                if (!UpdateDocRights())
                {
                    throw new SPException("UpdateDocRights in SetUser failed.");
                }
            }
        }

        /// <summary>
        /// Returns the result of _UpdateDocRights. Reusing SPContext.Current.Web avoids opening a
        /// new site, but only when the context web is this document's web and the context user
        /// token matches the bound user.
        /// </summary>
        public bool UpdateDocRights()
        {
            _docRights = DocumentRights.None;

            //current web
            if (SPContext.Current != null && SPContext.Current.Web != null && SPContext.Current.Web.ID == this._webId && SPContext.Current.Web.Site.UserToken.CompareUser(_user.UserToken))
            {
                return _UpdateDocRights(SPContext.Current.Web);
            }

            // Opening the site with the user's token makes EffectiveRawPermissions reflect that
            // user. The site and web are disposed on return.
            using (SPSite site = new SPSite(_siteId,_urlZone,_user.UserToken))
            {
                using (SPWeb web = site.OpenWeb(_webId))
                {
                    return _UpdateDocRights(web);
                }
            }
        }

        private bool _UpdateDocRights(SPWeb web)
        {
            SPFile file = null;

            // A docId that is not a Guid throws FormatException here; a file that cannot be found
            // throws SPException below.
            file = web.GetFile(new Guid(this._docId));
            if (file == null)
            {
                string message = string.Format("SPFile cannot be found(fileid:{0})", this._docId);
                throw new SPException(message);
            }
            _exists = true;
            _size = file.Length;
            StringBuilder sbFile = new StringBuilder();
            sbFile.Append(web.Url);
            sbFile.Append("/");
            sbFile.Append(file.Url);
            string fileUrl = sbFile.ToString();
            // The name is the last path segment. Example: a web URL ending in "/sites/a" plus file
            // URL "Docs/report.pdf" gives "report.pdf".
            int indexOfLastSlash = fileUrl.LastIndexOf('/');
            this._fileName = fileUrl.Substring(indexOfLastSlash + 1);

            //rights
            SPBasePermissions spPerms = file.EffectiveRawPermissions;
            // ViewListItems alone grants Read but marks the content as needing elevation to fetch,
            // since the user can see the item without being able to open it.
            if ((spPerms & SPBasePermissions.ViewListItems) == SPBasePermissions.ViewListItems)
            {
                _docRights |= DocumentRights.Read;
                _requriesElevationPermissionToRead = true;
            }
            // This check comes after the ViewListItems check, so OpenItems overrides it: Read and
            // Download are granted and elevation is cleared.
            if ((spPerms & SPBasePermissions.OpenItems) == SPBasePermissions.OpenItems)
            {
                _docRights |= DocumentRights.Read;
                _docRights |= DocumentRights.Download;
                _requriesElevationPermissionToRead = false;
            }
            //Irm
            if (file.IsIRMed)
            {
                // An IRM-protected file loses Read and Download whatever its permissions; any
                // other rights bits are kept.
                _docRights &= ~(DocumentRights.Read | DocumentRights.Download);
                Logger.Info("The document is protected by IRM, Evviria PDF Web Reader does not support IRM.");
            }

            // The file's current version is adopted only when none was supplied at construction; a
            // supplied version is kept as given.
            string newFileVersion = GetSPFileVersion(file);
            if (string.IsNullOrEmpty(this._version))
            {
                _version = newFileVersion;
            }
            return true;
        }
        /// <summary>
        /// Normalizes the vti_etag property to letters, digits and hyphens; a null file gives "".
        /// Example: "{ABC-1},3" (with its quotes) loses quotes, braces and comma and becomes
        /// "ABC-13".
        /// </summary>
        public static string GetSPFileVersion(SPFile file)
        {
            if (file == null)
                return "";
            StringBuilder bld = new StringBuilder();
            string eTag = file.Properties["vti_etag"].ToString();
            bld.Append(eTag);
            bld.Replace("\"", string.Empty);
            bld.Replace("{", string.Empty);
            bld.Replace("}", string.Empty);
            bld.Replace(",", string.Empty); // Remove comma for multiple value field
            // The loop walks backwards so that removing a character does not shift the indices
            // still to be visited.
            for (int i = (bld.Length - 1); i >= 0; i--)
            {
                char curC = bld[i];
                if (!Char.IsLetterOrDigit(curC) && curC != '-')
                {
                    bld.Remove(i, 1);
                }
            }
            return bld.ToString();
        }

        /// <summary>
        /// Opens the file as system account when elevation is needed, otherwise as the user or the
        /// process identity; returns null on any failure. On success site holds the file's site,
        /// which the caller disposes (closing its web too) once it has read the file.
        /// </summary>
        public SPFile FetchSPFile(out SPSite site)
        {
            site = null;
            SPWeb web = null;
            SPFile file = null;
            try
            {
                // The elevated path uses the system account token regardless of the bound user.
                if (_requriesElevationPermissionToRead)
                {
                    site = new SPSite(_siteId, _urlZone, SPUserToken.SystemAccount);
                }
                else
                {
                    if (_user.UserToken != null)
                    {
                        site = new SPSite(_siteId,_urlZone, _user.UserToken);
                    }
                    else
                    {
                        // Without a user token the site opens under the identity of the current
                        // process or request.
                        site = new SPSite(_siteId, _urlZone);
                    }
                }
                if (site == null)
                {
                    return null;
                }
                web = site.OpenWeb(_webId);
                if (web == null)
                {
                    return null;
                }
                file = web.GetFile(new Guid(this._docId));
                if (file == null)
                {
                    return null;
                }
                return file;
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while fetching SharePoint file item by document object.", ex);
                return null;
            }
            finally
            {
                // On every failure path the web and site are disposed and the out site is set to
                // null, so the caller gets either a file with a live site or null with null.
                if (file == null)
                {
                    if (web != null)
                        web.Dispose();
                    if (site != null)
                        site.Dispose();
                    site = null;
                }
            }
        }

        #region ISerializable Members
        /// <summary>
        /// BinaryFormatter relies on the [Serializable] attribute and writes every field, including
        /// the bound user, into the returned byte array.
        /// </summary>
        public override byte[] SerializeBaseDocument()
        {
            using (MemoryStream objMemoryStream = new MemoryStream())
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(objMemoryStream, this);
                return objMemoryStream.ToArray();
            }
        }
        #endregion

        #region BaseDocument Members
        public override string DocumentID
        {
            get { return this._docId; }
        }
        public override string FileName
        {
            get { return this._fileName; }
        }

        public override DocumentRights DocRights
        {
            get { return _docRights; }

        }
        public override string Version
        {
            get { return this._version; }
        }

        public override BaseUser User
        {
            get { return this._user; }
        }
        #endregion
        /// <summary>
        /// Byte length of the file, or -1 before the rights update has loaded it.
        /// </summary>
        public long Size
        {
            get
            {
                return _size;
            }
        }
        /// <summary>
        /// True only after _UpdateDocRights has found the file.
        /// </summary>
        public bool Exists
        {
            get
            {
                return _exists;
            }
        }
        public Guid SiteID
        {
            get
            {
                return _siteId;
            }
        }
        public Guid WebID
        {
            get
            {
                return _webId;
            }
        }
    }

}
