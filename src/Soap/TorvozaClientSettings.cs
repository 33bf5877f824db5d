/*
 * Holds the client's configuration, fixed once constructed, and turns the transport mode string
 * into the three mode checks that other code asks about.
 */
using System;

namespace BrataDex.Soap
{
    internal sealed class TorvozaClientSettings
    {
        /// <summary>
        /// Three inputs get defaults: an empty transport mode becomes LocalCapture, an empty output
        /// path becomes test-output, and a null input path becomes empty. Endpoint, Seriennummer
        /// and Kundenpasswort are kept exactly as given, null included.
        /// </summary>
        public TorvozaClientSettings(string endpoint, string seriennummer, string kundenpasswort, int timeoutSeconds, bool integrationLoggingEnabled, string transportMode, string outputPath, string inputFilePath, bool enableApiKeyFallback, bool debugSaveRequestCopyEnabled)
        {
            Endpoint = endpoint;
            Seriennummer = seriennummer;
            Kundenpasswort = kundenpasswort;
            TimeoutSeconds = timeoutSeconds;
            IntegrationLoggingEnabled = integrationLoggingEnabled;
            TransportMode = string.IsNullOrEmpty(transportMode) ? "LocalCapture" : transportMode;
            OutputPath = string.IsNullOrEmpty(outputPath) ? "test-output" : outputPath;
            InputFilePath = inputFilePath ?? string.Empty;
            EnableApiKeyFallback = enableApiKeyFallback;
            DebugSaveRequestCopyEnabled = debugSaveRequestCopyEnabled;
        }

        public string Endpoint { get; private set; }

        public string Seriennummer { get; private set; }

        public string Kundenpasswort { get; private set; }

        /// <summary>
        /// Stored as given; no range is enforced here.
        /// </summary>
        public int TimeoutSeconds { get; private set; }

        public bool IntegrationLoggingEnabled { get; private set; }

        public string TransportMode { get; private set; }

        public string OutputPath { get; private set; }

        public string InputFilePath { get; private set; }

        public bool EnableApiKeyFallback { get; private set; }

        public bool DebugSaveRequestCopyEnabled { get; private set; }

        /// <summary>
        /// The mode checks ignore case, so "localcapture" counts as local capture. A mode that
        /// matches none of the three names makes all three checks false.
        /// </summary>
        public bool IsLocalCaptureMode
        {
            get { return string.Equals(TransportMode, "LocalCapture", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsTorvozaTestEndpointMode
        {
            get { return string.Equals(TransportMode, "TorvozaTestEndpoint", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsTorvozaProductionMode
        {
            get { return string.Equals(TransportMode, "TorvozaProduction", StringComparison.OrdinalIgnoreCase); }
        }
    }
}
