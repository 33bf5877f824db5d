using System;
using System.Security.Cryptography;
using System.Text;

namespace BrataDex.Security
{
    /// <summary>Lowercase hex digests of payloads.</summary>
    internal static class HashHelper
    {
        public static string ComputeSha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(data ?? new byte[0]));
            }
        }

        /// <summary>
        /// False where MD5 is not allowed (a FIPS policy throws on Create), so the caller can record
        /// the check as not done instead of failing.
        /// </summary>
        public static bool TryComputeMd5Hex(byte[] data, out string hex)
        {
            hex = string.Empty;
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    hex = ToHex(md5.ComputeHash(data ?? new byte[0]));
                    return true;
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }
            catch (System.Reflection.TargetInvocationException)
            {
                return false;
            }
        }

        private static string ToHex(byte[] hash)
        {
            StringBuilder builder = new StringBuilder(hash.Length * 2);
            for (int i = 0; i < hash.Length; i++)
            {
                builder.Append(hash[i].ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
