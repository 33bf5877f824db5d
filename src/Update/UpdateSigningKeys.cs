namespace BrataDex.Update {
    /// <summary>
    /// The RSA public keys this build trusts to sign an update, as
    /// <c>&lt;RSAKeyValue&gt;</c> XML.
    /// </summary>
    internal static class UpdateSigningKeys {
        /// <summary>
        /// The public key that signs program updates.
        /// The private key must never be in any build, configuration file or
        /// container.
        /// </summary>
        public const string PrimaryPublicKeyXml =
            "<RSAKeyValue><Modulus>04XK83qTTbE9JCfkrpMW1Pjvm8QfdNiUXgmtLS0aszbT35DAJ1gsQPuNIioHpfgMBAOn/1jO1uwVRNap77P5VmR9zWD58grgU/iSffbKai2RBzcYloiI7V1fyDu/jeYHyvViRWzQpKd4iZ/27HPIsH2qqOlF1PPhQCrp5ENke/JYrYhvS4vuSR0n+aoFMluT9frWuI+hx58QWgvUZPABfdggwXTb5HilOSdzYo9xvVrCoU9aCxs/H5j4ZZKaC23dSf74PsAWXzAHt+xzNANIkWJStnwCXYMwvyiKyWl8ygYRsMO4lUSZgU7BPF98HCUr8cA6Oi6zirIcuURqRXlhKDAUWoy+P+63a5NHlSAVt2TtmAteXGHeRPcgH5VvtQsK3KdpDSKV2aF/J1RGG+oucTLdFkYSvFnQKPICIVahY1X8gB7aOmquCAsEPwOUA39HeOWAPyyBWJjyxiSNMN+T3Z30Xr4pbeDH7YnClUSMokXc1iAfVH8jXxbJ8RekyXkh</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// A reserve public key, trusted as well.
        /// </summary>
        public const string ReservePublicKeyXml =
            "<RSAKeyValue><Modulus>xQPtmIb/rm43gAbMm7R5l1U7vRU5defgQjhqxBbwL3panSwUtbB3W0MjyF9cOHRcBKf4x9y/lEUImO/LhEEbVoy2LIyQa1LvboLpQe+K23Kf/WtFev9VrbHhcYE92a6QTE6fZCjP5N3oI9R8KcuPJJmQMGAJMzqt+nPSgejOnWDKh+I4vliJjddunjMlxepHa/0TJwMMRz1z13X16ZcPXygQGDv0sjFRYIkRcjBrq/r7oNIWE0o+42OkIY4tDaOj5JEET//nRrY+4R5Old1dWhW2b7NPaRUcwF8sWPZe9DbM7zotuChgvhstuHNmXeZJPfeATuRmsQV7bFBV4Wt+0seGihZsPiZp/XSXAhy0f9vpAkQevRFJEPa9/x7kgq18tczUQiMT7l5EC8OFkZBl00u87O2HgtnNboq3GFlt8QszIM944OMHAMrk9JZEXVfCOF1W/QGQQ3O2+I7oqv/wvId7xVuf1BsW5Sa/m6F5k1BR4c4Wr5RKi7B3c2gCDNnV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The keys this build honours, primary first
        /// </summary>
        public static string[] Trusted() {
            // Primary first; IsSignedByAny accepts a signature from either key.
            var keys = new System.Collections.Generic.List<string>();
            AddIfSet(keys, PrimaryPublicKeyXml);
            AddIfSet(keys, ReservePublicKeyXml);
            return keys.ToArray();
        }

        static void AddIfSet(System.Collections.Generic.List<string> keys, string key) {
            // An empty key string is left out, so it never reaches verification.
            if (!string.IsNullOrEmpty(key)) keys.Add(key);
        }
    }
}
