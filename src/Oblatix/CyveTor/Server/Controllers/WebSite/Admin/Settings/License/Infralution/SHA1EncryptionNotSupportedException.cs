#region Using Directives

using System;

#endregion

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.License.Infralution
{
    #region SHA1EncryptionNotSupportedException

    /// <summary>
    /// The exception thrown when the license is used on a non-Windows platform
    /// that does not support SHA1 encryption of hardware IDs
    /// </summary>
    public class SHA1EncryptionNotSupportedException: Exception    
    {
        /// <summary>
        /// Create a SHA1EncryptionNotSupportedException
        /// </summary>
        public SHA1EncryptionNotSupportedException() : base() { }
        /// <summary>
        /// Create a SHA1EncryptionNotSupportedException
        /// </summary>
        /// <param name="message">The exception message</param>
        public SHA1EncryptionNotSupportedException(string message) : base(message) { }
        /// <summary>
        /// Create a SHA1EncryptionNotSupportedException
        /// </summary>
        /// <param name="message">The exception message</param>
        /// <param name="inner">An inner exception to wrap with this one</param>
        public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner) { }
    }

    #endregion
}
