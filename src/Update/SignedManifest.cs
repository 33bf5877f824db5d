/*
 * Turns fetched manifest bytes into a SignedManifest in three stages that must run in order:
 * CheckShape limits the bytes to printable ASCII and line feeds, Verify cuts the last line off as
 * the Base64 signature and checks it against the trusted keys, and Parse reads the signed lines
 * into the six fields. Only Verify is public, so Parse never sees text whose signature has not
 * passed. Keys that Parse does not read are accepted and ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BrataDex.Update
{
    // The release manifest, parsed and verified. Verification is the signature over the exact bytes that
    // precede the signature line and of nothing else; parsing happens only after it passes. Every
    // rejection is an UpdateRefusedException with category "not-authentic".
    internal sealed class SignedManifest
    {
        public const string ProductName = "bratadex";
        public const string SupportedFormat = "1";
        /// <summary>
        /// 16 × 1024 × 1024 = 16,777,216 bytes is the largest size a manifest may declare.
        /// </summary>
        public const long MaxFileSize = 16L * 1024 * 1024;

        private const string SignatureKey = "signature";
        /// <summary>
        /// Each part is limited to 1–5 digits, so int.Parse cannot overflow; leading zeros pass, so
        /// "01.2.03" becomes 1.2.3.
        /// </summary>
        private static readonly Regex VersionPattern = new Regex(@"^(\d{1,5})\.(\d{1,5})\.(\d{1,5})$", RegexOptions.CultureInvariant);
        /// <summary>
        /// 1–100 characters with a letter or digit first, so a leading dot or dash is refused, as
        /// is any slash, backslash or colon.
        /// </summary>
        private static readonly Regex FileNamePattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9._-]{0,99}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Uppercase hex digits are refused.
        /// </summary>
        private static readonly Regex Sha256Pattern = new Regex(@"^[0-9a-f]{64}$", RegexOptions.CultureInvariant);
        /// <summary>
        /// At most 9 digits, so 999,999,999 is the largest value and it fits in an int; leading
        /// zeros pass.
        /// </summary>
        private static readonly Regex NumberPattern = new Regex(@"^\d{1,9}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Private, so only Parse creates instances, and only after every field check has passed.
        /// </summary>
        private SignedManifest()
        {
        }

        public Version Version { get; private set; }
        public string VersionText { get; private set; }
        public string FileName { get; private set; }
        public long Size { get; private set; }
        public string Sha256 { get; private set; }
        public int MinNetRelease { get; private set; }

        // Everything above the signature line is exactly the byte range the publisher signed, with the
        // single line feed that precedes the signature included; the strict reading happens only after
        // that signature passes.
        public static SignedManifest Verify(byte[] bytes, string[] trustedKeys)
        {
            // The byte shape is checked before anything reads the bytes as text.
            CheckShape(bytes);
            // After CheckShape every byte is one ASCII character, so string indices equal byte
            // offsets, which lets split be used on the byte array.
            string signed = Encoding.ASCII.GetString(bytes);
            // Only one trailing line feed is dropped; a second leaves an empty last line, which
            // fails the signature check below.
            string body = signed.EndsWith("\n", StringComparison.Ordinal)
                ? signed.Substring(0, signed.Length - 1) : signed;

            // In "format=1\n…\nsignature=QUJD\n", split is the index of the line feed before
            // "signature", so signedBytes holds split + 1 bytes and ends with that line feed.
            int split = body.LastIndexOf('\n');
            if (split < 0 || !body.Substring(split + 1).StartsWith(SignatureKey + "=", StringComparison.Ordinal))
            {
                throw Refuse("The last line is not the signature.");
            }
            byte[] signedBytes = new byte[split + 1];
            Array.Copy(bytes, 0, signedBytes, 0, signedBytes.Length);

            byte[] signature;
            try
            {
                // The Base64 text starts after the 10 characters of "signature=".
                signature = Convert.FromBase64String(body.Substring(split + 1 + SignatureKey.Length + 1));
            }
            catch (FormatException)
            {
                throw Refuse("The signature is not Base64.");
            }

            // Any one of the trusted keys passing is enough.
            if (!UpdateSignature.IsSignedByAny(signedBytes, signature, trustedKeys))
            {
                throw Refuse("The manifest is not signed with a key of the publisher.");
            }

            // The signed text ends with a line feed, so Split gives a trailing empty element,
            // which Parse skips.
            return Parse(Encoding.ASCII.GetString(signedBytes));
        }

        // A byte order mark, a carriage return or any byte other than a line feed or printable ASCII
        // is refused.
        private static void CheckShape(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                throw Refuse("The manifest is empty.");
            }
            // A UTF-8 byte order mark would also fail the printable test below; checking it first
            // gives the specific message.
            if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf)
            {
                throw Refuse("The manifest starts with a byte order mark.");
            }
            for (int index = 0; index < bytes.Length; index++)
            {
                // Checked before the general test so CRLF files get the line-ending message, since
                // 0x0d is also below 32.
                if (bytes[index] == 0x0d)
                {
                    throw Refuse("The manifest has CR line endings.");
                }
                // Tab and every other control byte except 0x0a are refused.
                if (bytes[index] != 0x0a && (bytes[index] < 32 || bytes[index] > 126))
                {
                    throw Refuse("The manifest contains a byte that is not printable ASCII at offset "
                        + index + ".");
                }
            }
        }

        // Every signed line is key=value, the first key is format, and no key appears twice.
        private static SignedManifest Parse(string signedText)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            string[] lines = signedText.Split('\n');
            for (int index = 0; index < lines.Length - 1; index++)
            {
                string line = lines[index];
                int equals = line.IndexOf('=');
                // Catches both a line with no '=' (-1) and an empty key (0); only the first '='
                // splits, so a value may contain '='.
                if (equals <= 0)
                {
                    throw Refuse("Line " + (index + 1) + " is not key=value.");
                }
                string key = line.Substring(0, equals);
                // A signature key inside the signed part is refused with the same message as a
                // repeated key.
                if (string.Equals(key, SignatureKey, StringComparison.Ordinal) || values.ContainsKey(key))
                {
                    throw Refuse("The key " + key + " appears twice.");
                }
                if (index == 0 && !string.Equals(key, "format", StringComparison.Ordinal))
                {
                    throw Refuse("The first line is not format=.");
                }
                values[key] = line.Substring(equals + 1);
            }

            // Get returns empty for a missing key, so a missing format, product or other field
            // fails its own check the same way a bad one does.
            if (!string.Equals(Get(values, "format"), SupportedFormat, StringComparison.Ordinal))
            {
                throw Refuse("Manifest format " + Get(values, "format")
                    + " is not supported; this version reads format " + SupportedFormat + ".");
            }
            if (!string.Equals(Get(values, "product"), ProductName, StringComparison.Ordinal))
            {
                throw Refuse("The manifest is for product " + Get(values, "product") + ".");
            }

            Match version = VersionPattern.Match(Get(values, "version"));
            if (!version.Success)
            {
                throw Refuse("The version " + Get(values, "version") + " is not X.Y.Z.");
            }

            SignedManifest manifest = new SignedManifest();
            manifest.Version = new Version(
                int.Parse(version.Groups[1].Value, CultureInfo.InvariantCulture),
                int.Parse(version.Groups[2].Value, CultureInfo.InvariantCulture),
                int.Parse(version.Groups[3].Value, CultureInfo.InvariantCulture));
            // ToString(3) normalises the text, so "01.2.03" is kept as "1.2.3".
            manifest.VersionText = manifest.Version.ToString(3);

            manifest.FileName = Get(values, "file");
            // The pattern alone would allow "a..exe", so ".." is refused separately.
            if (!FileNamePattern.IsMatch(manifest.FileName)
                || manifest.FileName.IndexOf("..", StringComparison.Ordinal) >= 0)
            {
                throw Refuse("The file name " + manifest.FileName + " is not a bare file name.");
            }
            if (!NumberPattern.IsMatch(Get(values, "size")))
            {
                throw Refuse("The size " + Get(values, "size") + " is not a number.");
            }
            manifest.Size = long.Parse(Get(values, "size"), CultureInfo.InvariantCulture);
            // "0" passes the number pattern but is refused here, as is anything above MaxFileSize.
            if (manifest.Size <= 0 || manifest.Size > MaxFileSize)
            {
                throw Refuse("The size " + manifest.Size + " is out of range.");
            }
            manifest.Sha256 = Get(values, "sha256");
            if (!Sha256Pattern.IsMatch(manifest.Sha256))
            {
                throw Refuse("The sha256 is not 64 lowercase hex digits.");
            }
            if (!NumberPattern.IsMatch(Get(values, "minNetRelease")))
            {
                throw Refuse("minNetRelease " + Get(values, "minNetRelease") + " is not a number.");
            }
            // Zero is accepted here.
            manifest.MinNetRelease = int.Parse(Get(values, "minNetRelease"), CultureInfo.InvariantCulture);
            return manifest;
        }

        private static string Get(IDictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }

        private static UpdateRefusedException Refuse(string detail)
        {
            // Returns rather than throws, so each caller writes throw Refuse(...) and every
            // refusal carries the "not-authentic" category.
            return new UpdateRefusedException("not-authentic", detail);
        }
    }
}
