using System;
using System.IO;

namespace BrataDex.Update
{
    /// <summary>
    /// Where the bratadex update is fetched from: either an http:// or https:// manifest
    /// address or a rooted local path.
    /// </summary>
    internal sealed class UpdateSource
    {
        /// <summary>
        /// The setting holding an optional override of the update manifest address.
        /// </summary>
        public const string SettingKey = "UpdateManifestUrl";

        /// <summary>
        /// Published HTTPS address of the bratadex manifest, used when no address is configured.
        /// </summary>
        public const string DefaultManifestUrl = "https://updates.example/downloads/installer/bratadex-update.txt";

        private UpdateSource(string location, Uri uri)
        {
            Location = location;
            ManifestUri = uri;
        }

        /// <summary>
        /// The address exactly as it should appear in the admin's report and log: the
        /// resolved URL in web mode, the full path in local mode.
        /// </summary>
        public string Location { get; private set; }

        /// <summary>The manifest address; null in local mode.</summary>
        public Uri ManifestUri { get; private set; }

        /// <summary>True for the URL-based mode.</summary>
        public bool IsWeb
        {
            get { return ManifestUri != null; }
        }

        /// <summary>True when the address uses TLS.</summary>
        public bool IsHttps
        {
            get
            {
                return IsWeb
                       && string.Equals(ManifestUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Turns the configured value into an update source. Accepted values are an
        /// http:// or https:// address and a rooted path in drive form or UNC form.
        /// Anything else – an empty value, a relative path, a file:// URI – is refused.
        /// </summary>
        public static UpdateSource Resolve(string configured)
        {
            string value = (configured ?? string.Empty).Trim();

            if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                Uri uri;
                if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host))
                {
                    throw new UpdateRefusedException(
                        "source-not-allowed",
                        "The update address is not a valid URL: " + value);
                }

                // Credentials embedded in the address would end up in the admin report and log
                // through Location, so they are refused outright.
                if (!string.IsNullOrEmpty(uri.UserInfo))
                {
                    throw new UpdateRefusedException(
                        "source-not-allowed",
                        "The update address must not contain a user name or password.");
                }

                // AbsoluteUri is the normalized form, so the report shows what will actually be
                // requested rather than the raw setting.
                return new UpdateSource(uri.AbsoluteUri, uri);
            }

            // a rooted path: Windows drive form ("C:\...") or UNC form ("\\host\share\...")
            if (value.Length > 2 && LooksLikePath(value))
            {
                string manifestPath;
                try
                {
                    // GetFullPath normalizes segments such as "..", so Location names the real
                    // target.
                    manifestPath = Path.GetFullPath(value);
                }
                catch (Exception exception)
                {
                    throw new UpdateRefusedException(
                        "source-not-allowed",
                        "The update path is not a valid path: " + exception.Message);
                }

                return new UpdateSource(manifestPath, null);
            }

            throw new UpdateRefusedException(
                "source-not-allowed",
                "The update source must be an http:// or https:// address or a rooted folder path, got: "
                + (value.Length == 0 ? "(empty)" : value));
        }

        /// <summary>
        /// The address of a file that sits next to the manifest: resolved against the manifest
        /// address in web mode, in the directory containing the configured path in local mode.
        /// </summary>
        public string Sibling(string fileName)
        {
            // In web mode a relative name replaces the last segment of the manifest address, e.g.
            // ".../installer/bratadex-update.txt" with "setup.exe" gives
            // ".../installer/setup.exe".
            return IsWeb ? new Uri(ManifestUri, fileName).AbsoluteUri : Path.Combine(Path.GetDirectoryName(Location), fileName);
        }

        private static bool LooksLikePath(string value)
        {
            // Accepts "C:\" or "C:/" drive form, or any value starting with two backslashes for
            // UNC.
            return (char.IsLetter(value[0]) && value[1] == ':' && (value[2] == '\\' || value[2] == '/'))
                   || value.StartsWith("\\\\", StringComparison.Ordinal);
        }
    }
}
