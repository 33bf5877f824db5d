/*
 * Holds the per-run state that every CLI command receives. The settings store, credential store,
 * logger and correlation id are fixed at construction. The report, delete offer, received file
 * paths and overview handoff start as null and are set by a command during Execute so they can be
 * read after it returns. ApiKeys creates one ApiKeyProvider from the ApiKeyActiveSlot setting on
 * first access and reuses it. BuildOperationClient merges command inputs with stored settings into
 * a TorvozaClient that shares that provider, and logs a dispatch line before returning it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BrataDex.Configuration;
using BrataDex.Credentials;
using BrataDex.Gui;
using BrataDex.Logging;
using BrataDex.Security;
using BrataDex.Soap;
using BrataDex.Status;

namespace BrataDex.Cli
{
    internal sealed class CommandContext
    {
        /// <summary>
        /// The key, default and bounds are passed together to settings.GetInt when a client is
        /// built; a non-empty reason from that call is logged as a setting adjustment.
        /// </summary>
        private const string TimeoutSettingKey = "TorvozaTimeoutSeconds";
        private const int DefaultTimeoutSeconds = 60;
        private const int MinimumTimeoutSeconds = 5;
        private const int MaximumTimeoutSeconds = 600;

        private readonly SettingsStore settings;
        private readonly CredentialStore credentialStore;
        private readonly Logger logger;
        private readonly string correlationId;
        /// <summary>
        /// Stays null until ApiKeys is first read.
        /// </summary>
        private ApiKeyProvider apiKeyProvider;
        /// <summary>
        /// Set by a command during its run; null unless that command assigns it.
        /// </summary>
        private SendFailureDeleteOffer sendFailureDeleteOffer;
        private OperatorReport report;
        private IList<string> receivedFilePaths;
        private OverviewHandoff overviewAfterRun;

        public CommandContext(SettingsStore settings, CredentialStore credentialStore, Logger logger, string correlationId)
        {
            this.settings = settings;
            this.credentialStore = credentialStore;
            this.logger = logger;
            this.correlationId = correlationId;
        }

        public SettingsStore Settings { get { return settings; } }

        public CredentialStore Credentials { get { return credentialStore; } }

        public Logger Logger { get { return logger; } }

        public OverviewHandoff OverviewAfterRun
        {
            get { return overviewAfterRun; }
            set { overviewAfterRun = value; }
        }

        public string CorrelationId { get { return correlationId; } }

        public SendFailureDeleteOffer SendFailureDeleteOffer
        {
            get { return sendFailureDeleteOffer; }
            set { sendFailureDeleteOffer = value; }
        }

        public OperatorReport Report
        {
            get { return report; }
            set { report = value; }
        }

        public IList<string> ReceivedFilePaths
        {
            get { return receivedFilePaths; }
            set { receivedFilePaths = value; }
        }

        /// <summary>
        /// Built lazily, so an invalid ApiKeyActiveSlot value surfaces as an
        /// InvalidOperationException on the first read of this property rather than from the
        /// constructor; later reads return the same instance.
        /// </summary>
        public ApiKeyProvider ApiKeys
        {
            get
            {
                if (apiKeyProvider == null)
                {
                    apiKeyProvider = CreateApiKeyProvider();
                }

                return apiKeyProvider;
            }
        }

        public OperationClient BuildOperationClient(OperationClientInputs inputs)
        {
            string adjustmentReason;
            int timeoutSeconds = settings.GetInt(TimeoutSettingKey, DefaultTimeoutSeconds, MinimumTimeoutSeconds, MaximumTimeoutSeconds, out adjustmentReason);
            if (adjustmentReason.Length > 0)
            {
                logger.Info("event=setting-adjusted key=TorvozaTimeoutSeconds reason=" + adjustmentReason + ".");
            }

            // The output path resolves in this order: the command's option, then the OutputPath
            // setting, then the LocalTestOutputDirectory setting, then "test-output". The input
            // path falls back only to the InputFilePath setting and resolves to empty if both are
            // unset. The transport mode defaults to LocalCapture and key fallback defaults to on.
            TorvozaClientSettings clientSettings = new TorvozaClientSettings(
                settings.GetSetting("TorvozaEndpoint", string.Empty),
                settings.GetCredentialSetting("SeriennummerEncrypted", string.Empty),
                settings.GetCredentialSetting("KundenpasswortEncrypted", string.Empty),
                timeoutSeconds,
                inputs.IntegrationLoggingEnabled,
                settings.GetSetting("TransportMode", "LocalCapture"),
                ResolveConfiguredPath(GetOptionOrSetting(inputs.OutputPath, "OutputPath", settings.GetSetting("LocalTestOutputDirectory", "test-output"))),
                ResolveConfiguredPath(GetOptionOrSetting(inputs.InputFilePath, "InputFilePath", string.Empty)),
                settings.GetBoolean("ApiKeyFallbackEnabled", true),
                inputs.DebugSaveRequestCopy);

            // The shared provider is used so the slot written to the dispatch log is the same one
            // the client will use.
            ApiKeyProvider apiKeys = ApiKeys;
            SecurityParametersBuilder securityBuilder = new SecurityParametersBuilder();
            TorvozaClient client = new TorvozaClient(clientSettings, securityBuilder, apiKeys, logger);

            logger.Info("event=dispatch command=" + inputs.CommandName
                + " correlationId=" + correlationId
                + " transportMode=" + clientSettings.TransportMode
                + " activeApiKeySlot=" + ApiKeyProvider.SlotToString(apiKeys.ActiveSlot)
                + " apiKeyFallbackEnabled=" + (clientSettings.EnableApiKeyFallback ? "true" : "false") + ".");

            return new OperationClient(client, clientSettings);
        }

        private ApiKeyProvider CreateApiKeyProvider()
        {
            ApiKeySlot slot;
            // When the setting is absent, the default is the text SlotToString produces for
            // Primary, so it always parses.
            string configured = settings.GetSetting("ApiKeyActiveSlot", ApiKeyProvider.SlotToString(ApiKeySlot.Primary));
            if (!ApiKeyProvider.TryParseSlot(configured, out slot))
            {
                throw new InvalidOperationException("Invalid ApiKeyActiveSlot configuration value. Expected Primary or Secondary.");
            }

            return new ApiKeyProvider(slot);
        }

        /// <summary>
        /// A null or empty option counts as not given and defers to the stored setting.
        /// </summary>
        private string GetOptionOrSetting(string optionValue, string key, string defaultValue)
        {
            if (!string.IsNullOrEmpty(optionValue))
            {
                return optionValue;
            }

            return settings.GetSetting(key, defaultValue);
        }

        /// <summary>
        /// A rooted path is returned unchanged. A relative one such as "data\in.xml" is tried
        /// against the current directory, then the application base directory, then two levels
        /// above the base directory, and the first that exists as a file wins. Because only
        /// File.Exists is checked, a directory never matches, so a relative output directory always
        /// resolves against the current directory.
        /// </summary>
        private static string ResolveConfiguredPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            if (Path.IsPathRooted(path))
            {
                return path;
            }

            string[] candidates = new string[]
            {
                Path.Combine(Environment.CurrentDirectory, path),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", path)
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                string fullPath = Path.GetFullPath(candidates[i]);
                if (File.Exists(fullPath))
                {
                    return fullPath;
                }
            }

            // When no candidate file exists, the current-directory form is returned even though
            // nothing exists there yet.
            return Path.GetFullPath(candidates[0]);
        }
    }
}
