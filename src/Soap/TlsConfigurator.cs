using System;
using System.Net;
using BrataDex.Logging;

namespace BrataDex.Soap
{
    /// <summary>
    /// Widens ServicePointManager.SecurityProtocol once per process so the SOAP calls can negotiate
    /// TLS 1.1 and 1.2, which .NET Framework 4.5 does not enable by default.
    /// </summary>
    internal static class TlsConfigurator
    {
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
}
