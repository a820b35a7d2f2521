/*
 * Turns a license key string into the Base64 text of the MD5 digest of its UTF-8 bytes.
 */
namespace Oblatix.CyveTor.Server.Licensing {
    using System;
    using System.Security.Cryptography;
    using System.Text;

    public static class LicenseKeyHashGenerator {
        public static string GenerateHash(string licenseKey) {
            var hash = HashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(licenseKey));

            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// One MD5 instance is shared by every call to GenerateHash.
        /// </summary>
        private static readonly HashAlgorithm HashAlgorithm = MD5.Create();
    }
}
