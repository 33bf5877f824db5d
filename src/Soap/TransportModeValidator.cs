/*
 * Validates the configured transport. EnsureTransportModeIsSupported accepts only the three known
 * modes, and the two endpoint checks pin test mode to the approved test hosts and production mode
 * to the production host. Both endpoint checks run the same steps in the same order: absolute URI,
 * HTTPS, wrong-environment host, approved host, then the V4 transfer path. The first failing step
 * throws an InvalidOperationException with an operator-readable message, and success returns
 * nothing.
 */
using System;

namespace BrataDex.Soap
{
    internal static class TransportModeValidator
    {
        /// <summary>
        /// Both modes share this path, and it is compared ignoring case against Uri.AbsolutePath,
        /// with trailing slashes tolerated.
        /// </summary>
        private const string AllowedTorvozaTransferServicePath = "/eldaws/transfer/v4/TransferService";

        private const string ProductionTorvozaHost = "online.torvoza.at";

        /// <summary>
        /// Throws when none of the three mode flags is set; settings is dereferenced directly, so
        /// it must not be null.
        /// </summary>
        public static void EnsureTransportModeIsSupported(TorvozaClientSettings settings)
        {
            if (settings.IsLocalCaptureMode || settings.IsTorvozaTestEndpointMode || settings.IsTorvozaProductionMode)
            {
                return;
            }

            throw new InvalidOperationException(
                "Unsupported TransportMode configuration value. Use LocalCapture, TorvozaTestEndpoint, or TorvozaProduction.");
        }

        /// <summary>
        /// Only the scheme, host and path are checked; the port and query are not examined.
        /// </summary>
        public static void EnsureTorvozaTestEndpointIsAllowed(TorvozaClientSettings settings)
        {
            Uri endpointUri;
            // Null, relative and unparsable values all fail here.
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

            // The production-host check runs before the allow-list check. Pointing test mode at
            // production therefore gets a message naming the mode to switch to, instead of the
            // generic unapproved-host message.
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

        /// <summary>
        /// Runs the same steps as the test-mode check with the host rules swapped; the path rule is
        /// shared, so production must use the same V4 transfer path.
        /// </summary>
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

            if (!IsAllowedTorvozaTestPath(endpointUri.AbsolutePath))
            {
                throw new InvalidOperationException(
                    "TorvozaProduction mode requires TORVOZA V4 SOAP path /eldaws/transfer/v4/TransferService. " +
                    "Current configured endpoint path: " + endpointUri.AbsolutePath + ".");
            }
        }

        /// <summary>
        /// Case is ignored, and Uri.Host carries no port, so an explicit port does not change the
        /// result.
        /// </summary>
        private static bool IsAllowedTorvozaTestHost(string host)
        {
            return string.Equals(host, "online-test.torvoza.at", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "online-itu5test.torvoza.at", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProductionTorvozaHost(string host)
        {
            return string.Equals(host, ProductionTorvozaHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: the transfer path followed by one or more slashes passes, since TrimEnd removes
        /// them all; a query string does not matter because AbsolutePath excludes it.
        /// </summary>
        private static bool IsAllowedTorvozaTestPath(string absolutePath)
        {
            if (string.IsNullOrEmpty(absolutePath))
            {
                return false;
            }

            return string.Equals(absolutePath, AllowedTorvozaTransferServicePath, StringComparison.OrdinalIgnoreCase)
                || string.Equals(absolutePath.TrimEnd('/'), AllowedTorvozaTransferServicePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
