/*
 * Resolves the serial number and customer password for storage and saves them in protected form,
 * and records the active API-key slot in a separate shared secrets file.
 * ResolveCredentialsForStorage takes each value from stdin, an explicit option, a password file or
 * the current settings, and throws ArgumentException when either value ends up empty.
 * SaveEncryptedCredentials then protects both values, rewrites the user secrets file and mirrors
 * the change into the SettingsStore it shares with the rest of the program. Each save loads the
 * XML document, edits it, creates the target directory if needed, writes it, and only then updates
 * the in-memory settings.
 */
using System;
using System.IO;
using System.Xml;
using BrataDex.Configuration;
using BrataDex.Security;

namespace BrataDex.Credentials
{
    // Serial number and customer password, resolved from the command line, from stdin, or from what was saved,
    // and written back through the secrets file.
    internal sealed class CredentialStore
    {
        /// <summary>
        /// The plain keys are only ever removed by this class; the Encrypted keys hold the
        /// protected values and are the ones read back as saved values.
        /// </summary>
        public const string SeriennummerKey = "Seriennummer";
        public const string KundenpasswortKey = "Kundenpasswort";
        public const string SeriennummerEncryptedKey = "SeriennummerEncrypted";
        public const string KundenpasswortEncryptedKey = "KundenpasswortEncrypted";

        private readonly SettingsStore settings;

        public CredentialStore(SettingsStore settings)
        {
            this.settings = settings;
        }

        // With stdin both values are read from its first two lines. Otherwise the serial number is the explicit option
        // or the saved value, and the customer password is the explicit option, then the password file, then the saved
        // value.
        public void ResolveCredentialsForStorage(bool credentialsFromStdin, string optionSeriennummer, string optionKundenpasswort, string kundenpasswortFilePath, out string seriennummer, out string kundenpasswort)
        {
            if (credentialsFromStdin)
            {
                // Console.In.ReadLine returns null at end of input, and the emptiness check below
                // turns that into an ArgumentException; the serial number is kept as read, and
                // only the password is normalized.
                seriennummer = Console.In.ReadLine();
                kundenpasswort = KundenpasswortFileReader.NormalizeKundenpasswortForStorage(Console.In.ReadLine());

                if (string.IsNullOrEmpty(seriennummer) || string.IsNullOrEmpty(kundenpasswort))
                {
                    throw new ArgumentException("The --credentials-stdin option requires two non-empty lines from stdin (seriennummer, kundenpasswort).");
                }

                return;
            }

            // The saved serial number is whatever GetCredentialSetting yields for the encrypted
            // key; the empty default sends a missing entry to the missing-value check below.
            seriennummer = string.IsNullOrEmpty(optionSeriennummer)
                ? settings.GetCredentialSetting(SeriennummerEncryptedKey, string.Empty)
                : optionSeriennummer;

            string explicitKundenpasswort = optionKundenpasswort;

            // The password file is read only when no explicit password was given, so
            // --kundenpasswort wins over --kundenpasswort-file.
            if (string.IsNullOrEmpty(explicitKundenpasswort) && !string.IsNullOrEmpty(kundenpasswortFilePath))
            {
                explicitKundenpasswort = KundenpasswortFileReader.ReadKundenpasswortFromFile(kundenpasswortFilePath);
            }

            // Explicit and file values go through the same normalization as the stdin value, so
            // every source ends in one form before the fallback is chosen.
            explicitKundenpasswort = KundenpasswortFileReader.NormalizeKundenpasswortForStorage(explicitKundenpasswort);

            kundenpasswort = string.IsNullOrEmpty(explicitKundenpasswort)
                ? KundenpasswortFileReader.NormalizeKundenpasswortForStorage(settings.GetCredentialSetting(KundenpasswortEncryptedKey, string.Empty))
                : explicitKundenpasswort;

            // Both values are resolved before either check, so a missing serial number is reported
            // first even when the password is missing too.
            if (string.IsNullOrEmpty(seriennummer))
            {
                throw new ArgumentException("Seriennummer is missing. Provide --seriennummer or use --credentials-stdin to set both values.");
            }

            if (string.IsNullOrEmpty(kundenpasswort))
            {
                throw new ArgumentException("Kundenpasswort is missing. Provide --kundenpasswort, --kundenpasswort-file, or use --credentials-stdin to set both values.");
            }
        }

        // Both protected values are written through one document-level save, so the secrets file never holds a
        // half-updated pair.
        public void SaveEncryptedCredentials(string seriennummer, string kundenpasswort)
        {
            if (string.IsNullOrEmpty(seriennummer) || string.IsNullOrEmpty(kundenpasswort))
            {
                throw new ArgumentException("Both Seriennummer and Kundenpasswort must be available.");
            }

            // Both values are protected before the file is touched, so a protection failure leaves
            // the secrets file and the settings unchanged.
            string protectedSeriennummer = settings.CredentialProtector.ProtectForCurrentUser(seriennummer);
            string protectedKundenpasswort = settings.CredentialProtector.ProtectForCurrentUser(kundenpasswort);

            XmlDocument secretsDocument = SecretsFile.LoadOrCreateSecretsDocument(settings.UserSecretsFilePath);
            SecretsFile.UpsertSecretSetting(secretsDocument, SeriennummerEncryptedKey, protectedSeriennummer);
            SecretsFile.UpsertSecretSetting(secretsDocument, KundenpasswortEncryptedKey, protectedKundenpasswort);
            // Removing the plain keys leaves only the protected form of each value in the saved
            // document.
            SecretsFile.RemoveSecretSetting(secretsDocument, SeriennummerKey);
            SecretsFile.RemoveSecretSetting(secretsDocument, KundenpasswortKey);

            string directory = Path.GetDirectoryName(settings.UserSecretsFilePath);

            // A bare file name has no directory part and is saved relative to the current
            // directory, so no directory is created for it.
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The in-memory settings are updated only after this save returns; if it throws, they
            // still hold the previous values.
            secretsDocument.Save(settings.UserSecretsFilePath);

            settings.SetSecret(SeriennummerEncryptedKey, protectedSeriennummer);
            settings.SetSecret(KundenpasswortEncryptedKey, protectedKundenpasswort);
            settings.RemoveSecret(SeriennummerKey);
            settings.RemoveSecret(KundenpasswortKey);
        }

        // Records the active API-key slot in the shared secrets file.
        public void SaveApiKeyActiveSlot(ApiKeySlot slot)
        {
            string sharedSecretsFilePath = settings.SharedSecretsFilePath;
            XmlDocument sharedDocument = SecretsFile.LoadOrCreateSecretsDocument(sharedSecretsFilePath);
            string slotValue = ApiKeyProvider.SlotToString(slot);
            string directory = Path.GetDirectoryName(sharedSecretsFilePath);

            // Only the slot entry is upserted; every other entry in the shared file is written
            // back as it was loaded.
            SecretsFile.UpsertSecretSetting(sharedDocument, "ApiKeyActiveSlot", slotValue);

            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            sharedDocument.Save(sharedSecretsFilePath);
            settings.SetSecret("ApiKeyActiveSlot", slotValue);
        }
    }
}
