using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

namespace BrataDex.Configuration
{
    /// <summary>
    /// The program's settings: bratadex.exe.config beside the program, with the shared secrets file
    /// (also beside the program; the API-key slot) and the user's secrets file (protected
    /// credentials) lying over it, so what set-api-key-slot and set-credentials save is what the next
    /// run reads.
    /// </summary>
    internal sealed class SettingsStore
    {
        private const string MainSettingsFileName = "bratadex.exe.config";
        private const string SharedSecretsFileName = "bratadex.shared-secrets.config";
        private const string UserSecretsFileName = "bratadex.user-secrets.config";

        private readonly Dictionary<string, string> settings;
        private readonly Dictionary<string, string> secrets;
        private readonly string sharedSecretsFilePath;
        private readonly string userSecretsFilePath;
        private readonly CredentialProtector credentialProtector;

        private SettingsStore(Dictionary<string, string> settings, Dictionary<string, string> secrets, string sharedSecretsFilePath, string userSecretsFilePath)
        {
            this.settings = settings;
            this.secrets = secrets;
            this.sharedSecretsFilePath = sharedSecretsFilePath;
            this.userSecretsFilePath = userSecretsFilePath;
            credentialProtector = new CredentialProtector();
        }

        public CredentialProtector CredentialProtector
        {
            get { return credentialProtector; }
        }

        public string UserSecretsFilePath
        {
            get { return userSecretsFilePath; }
        }

        public string SharedSecretsFilePath
        {
            get { return sharedSecretsFilePath; }
        }

        public static SettingsStore Load()
        {
            string programDirectory = AppDomain.CurrentDomain.BaseDirectory;
            return Load(
                Path.Combine(programDirectory, MainSettingsFileName),
                Path.Combine(programDirectory, SharedSecretsFileName),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrataDex", UserSecretsFileName));
        }

        /// <summary>
        /// Missing files mean defaults; a file that is there but not readable XML throws, so a
        /// broken settings file ends the run instead of running on defaults.
        /// </summary>
        internal static SettingsStore Load(string mainSettingsPath, string sharedSecretsPath, string userSecretsPath)
        {
            Dictionary<string, string> main = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ReadEntries(mainSettingsPath, main);
            Dictionary<string, string> overlay = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            ReadEntries(sharedSecretsPath, overlay);
            ReadEntries(userSecretsPath, overlay);
            return new SettingsStore(main, overlay, sharedSecretsPath, userSecretsPath);
        }

        /// <summary>An absent, empty or blank value gives the default.</summary>
        public string GetSetting(string key, string defaultValue)
        {
            string value;
            if (!TryGetRaw(key, out value) || string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            return value.Trim();
        }

        /// <summary>
        /// Clamps to [minimum, maximum]; the reason is empty when the stored value was used as is,
        /// else a short token for the log.
        /// </summary>
        public int GetInt(string key, int defaultValue, int minimum, int maximum, out string adjustmentReason)
        {
            adjustmentReason = string.Empty;
            string raw;
            if (!TryGetRaw(key, out raw) || string.IsNullOrWhiteSpace(raw))
            {
                return defaultValue;
            }

            int value;
            if (!int.TryParse(raw.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                adjustmentReason = "not-a-number";
                return defaultValue;
            }

            if (value < minimum)
            {
                adjustmentReason = "below-minimum";
                return minimum;
            }

            if (value > maximum)
            {
                adjustmentReason = "above-maximum";
                return maximum;
            }

            return value;
        }

        public bool GetBoolean(string key, bool defaultValue)
        {
            string raw = GetSetting(key, null);
            if (raw == null)
            {
                return defaultValue;
            }

            if (string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) || raw == "1"
                || string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase) || raw == "0"
                || string.Equals(raw, "no", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return defaultValue;
        }

        /// <summary>
        /// The plain text of a protected value, since it goes straight into the request envelope. A
        /// value this user cannot unprotect (saved by another user) gives the default, so the client
        /// asks for set-credentials.
        /// </summary>
        public string GetCredentialSetting(string key, string defaultValue)
        {
            string stored = GetSetting(key, null);
            if (stored == null)
            {
                return defaultValue;
            }

            try
            {
                return credentialProtector.UnprotectForCurrentUser(stored);
            }
            catch (CryptographicException)
            {
                return defaultValue;
            }
            catch (FormatException)
            {
                return defaultValue;
            }
        }

        /// <summary>Updates the in-memory overlay after the caller saved the file.</summary>
        public void SetSecret(string key, string value)
        {
            secrets[key] = value;
        }

        public void RemoveSecret(string key)
        {
            secrets.Remove(key);
        }

        private bool TryGetRaw(string key, out string value)
        {
            if (secrets.TryGetValue(key, out value))
            {
                return true;
            }

            return settings.TryGetValue(key, out value);
        }

        private static void ReadEntries(string path, Dictionary<string, string> target)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return;
            }

            XmlDocument document = SecretsFile.LoadOrCreateSecretsDocument(path);
            XmlNodeList entries = document.SelectNodes("/configuration/appSettings/add");
            foreach (XmlElement entry in entries)
            {
                string key = entry.GetAttribute("key");
                if (!string.IsNullOrEmpty(key))
                {
                    target[key] = entry.GetAttribute("value");
                }
            }
        }
    }
}
