using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BrataDex.Logging;

namespace BrataDex.Soap
{
    /// <summary>
    /// Widens ServicePointManager.SecurityProtocol once per process so the SOAP calls can negotiate
    /// TLS 1.1 and 1.2, which .NET Framework 4.5 does not enable by default.
    /// </summary>
    internal static class TlsConfigurator
    {
        private const int Tls11SecurityProtocolValue = 0x300;
        private const int Tls12SecurityProtocolValue = 0xC00;
        private static readonly object tlsConfigurationSyncRoot = new object();
        private static bool tlsProtocolsConfigured;

        public static void EnsureConfigured(Logger logger)
        {
            // Unlocked fast path; a stale false only leads into the lock, where the flag is
            // checked again.
            if (tlsProtocolsConfigured)
            {
                return;
            }

            lock (tlsConfigurationSyncRoot)
            {
                // Second check inside the lock so two threads racing past the first check
                // configure only once.
                if (tlsProtocolsConfigured)
                {
                    return;
                }

                SecurityProtocolType originalSecurityProtocol = ServicePointManager.SecurityProtocol;
                SecurityProtocolType updatedSecurityProtocol = originalSecurityProtocol;

                // Flags are OR-ed onto the current value, so protocols another part of the process
                // already enabled are kept.
                updatedSecurityProtocol |= SecurityProtocolType.Tls;
#pragma warning disable CS0618
                updatedSecurityProtocol |= SecurityProtocolType.Tls11;
                updatedSecurityProtocol |= SecurityProtocolType.Tls12;
#pragma warning restore CS0618

                try
                {
                    ServicePointManager.SecurityProtocol = updatedSecurityProtocol;
                    logger.Info("event=tls-protocol-configured securityProtocol=" + ServicePointManager.SecurityProtocol + ".");
                }
                catch (NotSupportedException ex)
                {
                    // If the runtime rejects the combined flags, fall back to the original setting
                    // plus TLS 1.0 so at least that protocol stays available.
                    ServicePointManager.SecurityProtocol = originalSecurityProtocol | SecurityProtocolType.Tls;
                    logger.Info("event=tls-protocol-fallback reason=NotSupportedException message=" + ex.Message + " securityProtocol=" + ServicePointManager.SecurityProtocol + ".");
                }
                catch (ArgumentException ex)
                {
                    ServicePointManager.SecurityProtocol = originalSecurityProtocol | SecurityProtocolType.Tls;
                    logger.Info("event=tls-protocol-fallback reason=ArgumentException message=" + ex.Message + " securityProtocol=" + ServicePointManager.SecurityProtocol + ".");
                }

                // Set after either branch, so a failed widening is not retried on later calls.
                tlsProtocolsConfigured = true;
            }
        }
    }

    /// <summary>
    /// Guards against sending test data to production or real filings to a test host: each mode
    /// accepts only its own hosts and the V4 transfer path.
    /// </summary>
    internal static class TransportModeValidator
    {
        private const string AllowedTorvozaTransferServicePath = "/eldaws/transfer/v4/TransferService";

        private const string ProductionTorvozaHost = "online.torvoza.at";

        public static void EnsureTransportModeIsSupported(TorvozaClientSettings settings)
        {
            // Only the three named modes pass; any other configured value stops the send before an
            // endpoint is read.
            if (settings.IsLocalCaptureMode || settings.IsTorvozaTestEndpointMode || settings.IsTorvozaProductionMode)
            {
                return;
            }

            throw new InvalidOperationException(
                "Unsupported TransportMode configuration value. Use LocalCapture, TorvozaTestEndpoint, or TorvozaProduction.");
        }

        public static void EnsureTorvozaTestEndpointIsAllowed(TorvozaClientSettings settings)
        {
            Uri endpointUri;
            if (!Uri.TryCreate(settings.Endpoint, UriKind.Absolute, out endpointUri))
            {
                throw new InvalidOperationException(
                    "TorvozaEndpoint must be an absolute HTTPS URL when TransportMode is TorvozaTestEndpoint.");
            }

            if (!string.Equals(endpointUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "TorvozaTestEndpoint mode requires an HTTPS endpoint.");
            }

            // Production host is rejected before the allow-list check so the message tells the
            // operator to switch modes instead of just listing test hosts.
            if (IsProductionTorvozaHost(endpointUri.Host))
            {
                throw new InvalidOperationException(
                    "TorvozaTestEndpoint mode must not target the TORVOZA production host (" + endpointUri.Host + "). " +
                    "Switch TransportMode to TorvozaProduction to send real filings.");
            }

            if (!IsAllowedTorvozaTestHost(endpointUri.Host))
            {
                throw new InvalidOperationException(
                    "TorvozaTestEndpoint mode only allows approved TORVOZA test hosts (online-test.torvoza.at, online-itu5test.torvoza.at). " +
                    "Current configured host: " + endpointUri.Host + ".");
            }

            if (!IsAllowedTorvozaTestPath(endpointUri.AbsolutePath))
            {
                throw new InvalidOperationException(
                    "TorvozaTestEndpoint mode requires TORVOZA V4 SOAP path /eldaws/transfer/v4/TransferService. " +
                    "Current configured endpoint path: " + endpointUri.AbsolutePath + ".");
            }
        }

        public static void EnsureTorvozaProductionEndpointIsAllowed(TorvozaClientSettings settings)
        {
            Uri endpointUri;
            if (!Uri.TryCreate(settings.Endpoint, UriKind.Absolute, out endpointUri))
            {
                throw new InvalidOperationException(
                    "TorvozaEndpoint must be an absolute HTTPS URL when TransportMode is TorvozaProduction.");
            }

            if (!string.Equals(endpointUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "TorvozaProduction mode requires an HTTPS endpoint.");
            }

            // Mirrors the test-mode check: a test host configured under TorvozaProduction gets a
            // specific message naming the production host.
            if (IsAllowedTorvozaTestHost(endpointUri.Host))
            {
                throw new InvalidOperationException(
                    "TorvozaProduction mode must not target an TORVOZA test host (" + endpointUri.Host + "). " +
                    "Use the production host " + ProductionTorvozaHost + ".");
            }

            if (!IsProductionTorvozaHost(endpointUri.Host))
            {
                throw new InvalidOperationException(
                    "TorvozaProduction mode only allows the approved TORVOZA production host online.torvoza.at. " +
                    "Current configured host: " + endpointUri.Host + ".");
            }

            // Production uses the same V4 transfer path as the test hosts, so the shared path
            // check applies.
            if (!IsAllowedTorvozaTestPath(endpointUri.AbsolutePath))
            {
                throw new InvalidOperationException(
                    "TorvozaProduction mode requires TORVOZA V4 SOAP path /eldaws/transfer/v4/TransferService. " +
                    "Current configured endpoint path: " + endpointUri.AbsolutePath + ".");
            }
        }

        private static bool IsAllowedTorvozaTestHost(string host)
        {
            return string.Equals(host, "online-test.torvoza.at", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "online-itu5test.torvoza.at", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProductionTorvozaHost(string host)
        {
            return string.Equals(host, ProductionTorvozaHost, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsAllowedTorvozaTestPath(string absolutePath)
        {
            if (string.IsNullOrEmpty(absolutePath))
            {
                return false;
            }

            // Case-insensitive; one trailing slash or more is tolerated, so
            // "/eldaws/transfer/v4/TransferService/" also passes.
            return string.Equals(absolutePath, AllowedTorvozaTransferServicePath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(absolutePath.TrimEnd('/'), AllowedTorvozaTransferServicePath, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Raw transport result before interpretation; defaults are empty strings, HTTP status 0 and an
    /// empty attachment list, so readers need no null checks on these members.
    /// </summary>
    internal sealed class RawSoapResponse
    {
        public RawSoapResponse()
        {
            EnvelopeXml = string.Empty;
            ParseError = string.Empty;
            // 0 means no HTTP status was obtained; ReasonFor treats it like a 2xx.
            HttpStatus = 0;
            Attachments = new List<MimePart>();
        }

        public string EnvelopeXml { get; set; }

        public int HttpStatus { get; set; }

        public string ParseError { get; set; }

        public IList<MimePart> Attachments { get; private set; }
    }

    internal sealed class MimePart
    {
        public MimePart()
        {
            Headers = new Dictionary<string, string>();
            Body = new byte[0];
        }

        public IDictionary<string, string> Headers { get; private set; }

        public byte[] Body { get; set; }
    }
}
