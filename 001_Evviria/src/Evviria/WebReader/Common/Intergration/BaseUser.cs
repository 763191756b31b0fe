using System;

namespace Evviria.WebReader.Common.Intergration
{
    /// <summary>
    /// The abstract class used to identify the user of Reader.
    /// </summary>
    [Serializable]
    public abstract class BaseUser
    {   
        #region Accessors
        /// <summary>
        /// Property to get a string value that contains the user ID
        /// </summary>
        public abstract string UserId
        {
            get;
        }

        /// <summary>
        /// Property to get a string value that contains the user name
        /// </summary>
        public abstract string LoginName
        {
            get;
        }
        #endregion
        /// <summary>
        /// Serialize the operational user
        /// </summary>
        /// <returns>A byte array that contains the serialized Operational User data</returns>
        public abstract byte[] SerializeBaseUser();
    }
}
