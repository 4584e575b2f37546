using Shareit.Common.Log;
using System;
using System.Security.Cryptography.X509Certificates;

namespace IxmeRix.Helper
{
    public enum TrustStatus
    {
        TRUSTED,
        UNTRUSTED
    }

    public static class FileValidator
    {
        /// <summary>
        /// TRUSTED only when the file carries an Authenticode signature whose certificate chains
        /// to a trusted root; unsigned, unreadable or untrusted files are UNTRUSTED.
        /// </summary>
        public static TrustStatus GetTrustStatus(string filePath)
        {
            try
            {
                X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                return chain.Build(signer) ? TrustStatus.TRUSTED : TrustStatus.UNTRUSTED;
            }
            catch (Exception e)
            {
                Logger.LogMethodException(e.Message, LOGSEVERITY.ERROR);
                return TrustStatus.UNTRUSTED;
            }
        }
    }
}
