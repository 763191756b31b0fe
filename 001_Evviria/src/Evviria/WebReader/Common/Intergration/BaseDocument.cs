using System;
using System.Runtime.Serialization;

namespace Evviria.WebReader.Common.Intergration
{
    /// <summary>
    /// The abstract class used to identify a document of the document store. A subclass is sent to
    /// the conversion service inside every request, so it is a data contract and serializable.
    /// </summary>
    [Serializable]
    [DataContract]
    public abstract class BaseDocument
    {
        #region Accessors
        /// <summary>
        /// The document ID in the document store.
        /// </summary>
        public abstract string DocumentID
        {
            get;
        }

        public abstract string FileName
        {
            get;
        }

        /// <summary>
        /// The rights of the current user on the document.
        /// </summary>
        public abstract DocumentRights DocRights
        {
            get;
        }

        /// <summary>
        /// The version of the document; cache keys start with it.
        /// </summary>
        public abstract string Version
        {
            get;
        }

        public abstract BaseUser User
        {
            get;
        }
        #endregion

        /// <summary>
        /// A string that identifies the document version; the document store resolves it back
        /// through GetDocument(string).
        /// </summary>
        public abstract string GetDocHash();

        /// <summary>
        /// Sets the user that reads the document and works out the user's rights.
        /// </summary>
        public abstract void SetUser(BaseUser user);

        /// <summary>
        /// Serialize the document
        /// </summary>
        public abstract byte[] SerializeBaseDocument();
    }
}
