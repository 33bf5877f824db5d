using System;
using System.Security.Cryptography;
using System.Text;

namespace BrataDex.Configuration
{
    /// <summary>
    /// Protects credentials for the current user (ProtectedData, CurrentUser scope); the stored form
    /// is Base64 of the protected bytes.
    /// </summary>
    internal sealed class CredentialProtector
    {
        public string ProtectForCurrentUser(string plainText)
        {
            byte[] protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plainText ?? string.Empty), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(protectedBytes);
        }

        public string UnprotectForCurrentUser(string protectedText)
        {
            byte[] plainBytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
