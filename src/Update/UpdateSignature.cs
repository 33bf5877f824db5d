using System;
using System.Security.Cryptography;

namespace BrataDex.Update {
    /// <summary>
    /// What the update manifest's signature is made of: one SHA-256 of the
    /// signed bytes and one RSA PKCS#1 signature of it (OID
    /// <see cref="Sha256Oid"/>), over a <see cref="KeySize"/>-bit key.
    /// </summary>
    internal static class UpdateSignature {
        /// <summary>The modulus size a trusted signing key must have.</summary>
        public const int KeySize = 3072;
        /// <summary>
        /// Provider type 24 is used because the older base RSA provider cannot verify SHA-256
        /// signatures.
        /// </summary>
        const int ProvRsaAes = 24;                  // CryptoAPI: RSA with AES extensions
        const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

        /// <summary>
        /// True when <paramref name="signature"/> over <paramref name="signedBytes"/>
        /// verifies against any of the given public keys (RSAKeyValue XML).
        /// </summary>
        public static bool IsSignedByAny(byte[] signedBytes, byte[] signature, string[] publicKeysXml) {
            // Missing input or an empty key list counts as unsigned, never as an error.
            if (signedBytes == null || signature == null || publicKeysXml == null || publicKeysXml.Length == 0) {
                return false;
            }
            byte[] hash;
            using (var sha = new SHA256CryptoServiceProvider()) {
                // Hashed once and checked against each key in turn.
                hash = sha.ComputeHash(signedBytes);
            }
            for (int i = 0; i < publicKeysXml.Length; i++) {
                if (IsSignedBy(hash, signature, publicKeysXml[i])) return true;
            }
            return false;
        }

        static bool IsSignedBy(byte[] hash, byte[] signature, string publicKeyXml) {
            if (string.IsNullOrEmpty(publicKeyXml)) return false;
            var parameters = new CspParameters(ProvRsaAes);
            // An ephemeral key container, so loading a public key leaves no key stored on the
            // machine.
            parameters.Flags = CspProviderFlags.CreateEphemeralKey;
            try {
                using (var rsa = new RSACryptoServiceProvider(parameters)) {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    // A key of any other size is rejected, even if the signature would verify.
                    if (rsa.KeySize != KeySize) return false;
                    return rsa.VerifyHash(hash, Sha256Oid, signature);
                }
            } catch (CryptographicException) {
                return false;
            } catch (FormatException) {
                return false;
            } catch (ArgumentException) {
                return false;
            }
        }
    }
}
