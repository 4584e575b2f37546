using Shareit.Common.Log;
using System;
using System.Security.Cryptography;

namespace IxmeRix.Helper
{
    public static class CheckPackageMD5
    {
        /// <summary>
        /// Calculate MD5 hash of given file.
        /// </summary>
        /// <param name="filePath">file path</param>
        /// <returns>MD5 Value</returns>
        public static string GetInstallPackageMD5(string filePath)
        {
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    // Reads the whole file into memory before hashing it.
                    byte[] hash = md5.ComputeHash(System.IO.File.ReadAllBytes(filePath));
                    // The digest is 16 bytes, so the hex form is 32 uppercase characters with
                    // dashes removed, e.g. "0A-1B" becomes "0A1B".
                    return BitConverter.ToString(hash).Replace("-", string.Empty);
                }
            }
            catch (Exception e)
            {
                // Any read or hash failure is logged and turned into an empty result instead of
                // being thrown.
                Logger.LogMethodException(e.Message, LOGSEVERITY.ERROR);
                return string.Empty;
            }
        }

        /// <summary>
        /// Calculate installation package MD5, then compare it with subscribed package MD5.
        /// </summary>
        /// <param name="filePath">file path of installation package</param>
        /// <param name="md5">the given MD5 value</param>
        /// <returns>true, match</returns>
        public static bool CheckInstallPackageMD5(string filePath, string md5)
        {
            string realMD5 = GetInstallPackageMD5(filePath);
            // Compares without regard to case, since the computed hex is always uppercase.
            return realMD5.ToLower().Equals(md5.ToLower());
        }
    }
}
