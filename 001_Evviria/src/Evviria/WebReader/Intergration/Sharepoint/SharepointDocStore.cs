/*
 * Implements IDocStore over SharePoint for reading only. A document is named by an encrypted query
 * string holding siteid, webid, docid and v; the string is decrypted into a NameValueCollection
 * and turned into a SharepointDocument. Reads go through SharepointDocument.FetchSPFile, which
 * returns both the file and the SPSite that holds it, and the site is disposed once the bytes or
 * stream are opened. Lookup and read failures are logged and returned as null. Writing, async
 * reads and locking all throw InvalidOperationException.
 */
using System;
using System.IO;
using System.Web;
using System.Collections.Specialized;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Intergration.Sharepoint
{
    public class SharepointDocStore : IDocStore
    {
        public BaseDocument GetDocument(string docID)
        {
            try
            {
                // If siteid or webid is missing from the decrypted string, the Guid constructor
                // throws, and the catch below turns that into a logged null result.
                string decStr = EvviriaHttpUtils.DecryptQueryString(docID);
                NameValueCollection nvc = EvviriaHttpUtils.String2NameValueCollection(decStr);
                string webid = nvc["webid"];
                string docid = nvc["docid"];
                string siteid = nvc["siteid"];
                string strVer = nvc["v"];

                SharepointDocument spdoc = new SharepointDocument(docid, new Guid(siteid), new Guid(webid), strVer);

                // The site is opened as system account only to attach its SystemAccount user to
                // the document, and the using block disposes it before the document is returned.
                using (SPSite spSite = new SPSite(new Guid(siteid), SPUserToken.SystemAccount))
                {
                    SPUser spUser = spSite.SystemAccount;
                    SharepointUser shareUser = new SharepointUser(spUser, null);
                    spdoc.SetUser(shareUser);
                }

                return spdoc;
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected exception while get document by id.", e);
            }

            return null;
        }

        public BaseDocument GetDocument(HttpContext context)
        {
            // This check sits outside the try, so a null context reaches the caller as an
            // ArgumentException instead of being logged.
            if (context == null)
            {
                throw new ArgumentException("context is null in GetDocument");
            }
            try
            {
                string docIDParam = "fileid";

                // The encrypted reference is read from the fileid entry of Request.Params, which
                // searches the query string, form, cookies and server variables.
                string reqParam = context.Request.Params[docIDParam];
                string decParam = EvviriaHttpUtils.DecryptQueryString(reqParam);

                NameValueCollection nvc = EvviriaHttpUtils.String2NameValueCollection(decParam);

                string webid = nvc["webid"];
                string docid = nvc["docid"];
                string siteid = nvc["siteid"];
                string strVer = nvc["v"];

                // A document outside the site collection of the current context is not returned.
                SPContext spContext = SPContext.GetContext(context);
                // When there is no SPContext, the site check is skipped and any siteid is
                // accepted. Guid.ToString() yields lowercase hyphenated text and Equals compares
                // it exactly, so a siteid written in another case or format returns null.
                if (spContext != null && spContext.Site != null)
                {
                    Guid spCurrentID = spContext.Site.ID;
                    if (!spCurrentID.ToString().Equals(siteid))
                    {
                        return null;
                    }
                }

                return new SharepointDocument(docid, new Guid(siteid), new Guid(webid), strVer);
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected exception while getting document by context.", e);
            }

            return null;
        }

        /// <summary>
        /// Writing documents to the sharepoint storage is not supported.
        /// </summary>
        public bool DocumentWrite(BaseDocument baseDoc, Stream inputStream)
        {
            throw new InvalidOperationException();
        }

        public byte[] ReadAllBytes(BaseDocument baseDoc)
        {
            if (baseDoc == null)
            {
                throw new ArgumentException("arguments invalid in GetDocStream.");
            }

            try
            {
                // The as cast yields null for a document of another type, and reading Exists then
                // throws NullReferenceException, which the catch logs before null is returned.
                SharepointDocument spdoc = baseDoc as SharepointDocument;
                if (!spdoc.Exists)
                {
                    return null;
                }

                SPSite site;
                // FetchSPFile returns the SPSite it opened through the out parameter, and the
                // using below disposes that site after the file is read.
                SPFile spFile = spdoc.FetchSPFile(out site);
                if (spFile == null)
                    return null;

                using (site)
                {
                    // OpenBinary loads the whole file into a byte array before the site is
                    // disposed.
                    return spFile.OpenBinary();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected exception while reading data from document.", e);
            }

            return null;
        }

        /// <summary>
        /// According to design ,return caller the stream of the document
        /// </summary>
        public Stream GetDocStream(BaseDocument baseDoc)
        {
            if (baseDoc == null)
            {
                throw new ArgumentException("arguments invalid in GetDocStream.");
            }

            try
            {
                // Same lookup as ReadAllBytes, returning the file's stream instead of its bytes.
                SharepointDocument spdoc = baseDoc as SharepointDocument;
                if (!spdoc.Exists)
                {
                    return null;
                }

                SPSite site;
                SPFile spFile = spdoc.FetchSPFile(out site);
                if (spFile == null)
                    return null;

                using (site)
                {
                    return spFile.OpenBinaryStream();
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected exception while reading document data to stream.", e);
            }

            return null;
        }

        /// <remarks>We will not supprt asynchron file operation in this version of SP intergration</remarks>
        public IAsyncResult BeginRead(BaseDocument baseDoc, Stream outputStream, long offset, long numBytes, AsyncCallback userCallback, object stateObject)
        {
            throw new InvalidOperationException();
        }

        /// <remarks>We will not supprt asynchron file operation in this version of SP intergration</remarks>
        public int EndRead(IAsyncResult asyncResult)
        {
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Locking is not supported. LockDocument, UnlockDocument and RefreshLock all throw without
        /// looking at their arguments.
        /// </summary>
        public LockResultType LockDocument(BaseDocument baseDoc, string lockID, long timeoutSeconds)
        {
            throw new InvalidOperationException();
        }

        public void UnlockDocument(BaseDocument baseDoc, string lockID)
        {
            throw new InvalidOperationException();
        }

        public void RefreshLock(BaseDocument baseDoc, string lockID, long timeoutSeconds)
        {
            throw new InvalidOperationException();
        }
    }
}
