/*
 * Saves diagnostic copies of outbound send requests when the debug copy setting is on.
 * SaveRequestStream writes the exact body bytes to a uniquely named .mtom.bin file in a
 * debug-request-streams folder under the capture output directory, adds a .meta.txt file and
 * returns a context. SaveRequestHeaders must be called afterwards with that context to write the
 * .headers.txt snapshot and append to the metadata. A null context, returned when capture is off
 * or fails, makes the header step do nothing. File errors are logged and swallowed, so a failed
 * capture never stops the request itself.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using BrataDex.Logging;

namespace BrataDex.Soap
{
    internal sealed class DebugRequestCaptureWriter
    {
        private const string DebugRequestStreamsDirectoryName = "debug-request-streams";
        /// <summary>
        /// Upper bound on the names tried for one base name: the bare name, then suffixes -1
        /// through -9999.
        /// </summary>
        private const int MaxUniqueNameAttempts = 10000;

        private readonly TorvozaClientSettings settings;
        private readonly Logger logger;

        public DebugRequestCaptureWriter(TorvozaClientSettings settings, Logger logger)
        {
            this.settings = settings;
            this.logger = logger;
        }

        public DebugRequestCaptureContext SaveRequestStream(string operationName, string artifactLabel, byte[] payload, string contentType)
        {
            // Only the send operation is captured; list and receive always get null here.
            if (!settings.DebugSaveRequestCopyEnabled || !string.Equals(operationName, "send", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                string outputDirectory = LocalCaptureWriter.ResolveOutputDirectory(settings);
                string debugDirectory = Path.Combine(outputDirectory, DebugRequestStreamsDirectoryName);
                Directory.CreateDirectory(debugDirectory);

                // The base name is a UTC timestamp to the millisecond plus the sanitized label, or
                // the operation name when no label is given. For example, the label in/voice.xml
                // becomes in_voice.xml in the name.
                string baseName = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + SanitizeFileNameToken(string.IsNullOrEmpty(artifactLabel) ? operationName : artifactLabel);
                // A null payload is written as an empty file.
                string streamPath = SaveDebugRequestStreamBytes(debugDirectory, baseName, payload ?? new byte[0]);
                // Derived from the reserved stream path, so a numbered suffix chosen there also
                // appears in the metadata and headers file names.
                string metadataPath = streamPath + ".meta.txt";
                string headersPath = streamPath + ".headers.txt";
                DebugRequestCaptureContext context = new DebugRequestCaptureContext(streamPath, metadataPath, headersPath);

                // Creates the metadata file; SaveRequestHeaders later appends its lines to this
                // same file.
                File.WriteAllText(
                    metadataPath,
                    "createdUtc=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "operation=" + operationName + Environment.NewLine +
                    "endpoint=" + settings.Endpoint + Environment.NewLine +
                    "contentType=" + contentType + Environment.NewLine +
                    "streamByteLength=" + (payload == null ? 0 : payload.Length) + Environment.NewLine +
                    "headersPath=" + headersPath + Environment.NewLine +
                    "note=This file contains the exact outbound HTTP request body bytes written to requestStream.",
                    Encoding.UTF8);

                logger.Info("debug request stream stored at " + streamPath + ".");
                Console.WriteLine("debug.requestStream=" + streamPath);

                return context;
            }
            catch (Exception exception)
            {
                logger.Info("debug request stream could not be stored: " + exception.Message + ".");
                return null;
            }
        }

        /// <summary>
        /// isLocalCapture only labels the snapshot: true marks it as synthetic because no request
        /// goes out, and false marks it as describing the outbound HTTP request.
        /// </summary>
        public void SaveRequestHeaders(DebugRequestCaptureContext context, string endpoint, string contentType, int contentLength, bool isLocalCapture)
        {
            if (context == null)
            {
                return;
            }

            try
            {
                // Overwrites any earlier headers file for this context.
                File.WriteAllText(context.HeadersPath, BuildHttpRequestHeaderSnapshot(endpoint, contentType, contentLength), Encoding.UTF8);
                File.AppendAllText(
                    context.MetadataPath,
                    Environment.NewLine +
                    "headersSnapshotMode=" + (isLocalCapture ? "LocalCaptureSynthetic" : "OutboundHttpRequest") + Environment.NewLine +
                    "headersCreatedUtc=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + Environment.NewLine,
                    Encoding.UTF8);

                logger.Info("debug request headers stored at " + context.HeadersPath + ".");
                Console.WriteLine("debug.requestHeaders=" + context.HeadersPath);
            }
            catch (Exception exception)
            {
                logger.Info("debug request headers could not be stored: " + exception.Message + ".");
            }
        }

        /// <summary>
        /// Rebuilds the header set TorvozaClient sets on the request; an endpoint that is not an
        /// absolute URI is written as is in both the request line and Host.
        /// </summary>
        private static string BuildHttpRequestHeaderSnapshot(string endpoint, string contentType, int contentLength)
        {
            Uri endpointUri;
            string pathAndQuery = endpoint;
            string hostHeader = endpoint;

            StringBuilder builder = new StringBuilder();
            if (Uri.TryCreate(endpoint, UriKind.Absolute, out endpointUri))
            {
                pathAndQuery = string.IsNullOrEmpty(endpointUri.PathAndQuery) ? "/" : endpointUri.PathAndQuery;
                hostHeader = endpointUri.IsDefaultPort ? endpointUri.Host : endpointUri.Host + ":" + endpointUri.Port;
            }

            builder.Append("POST ");
            builder.Append(pathAndQuery);
            builder.AppendLine(" HTTP/1.1");
            builder.Append("Host: ");
            builder.AppendLine(hostHeader);
            builder.Append("Content-Type: ");
            builder.AppendLine(contentType);
            builder.Append("Accept: ");
            builder.AppendLine("text/xml, multipart/related");
            builder.Append("SOAPAction: ");
            builder.AppendLine("\"\"");
            builder.Append("Content-Length: ");
            builder.AppendLine(contentLength.ToString());
            builder.AppendLine("Connection: Keep-Alive");

            return builder.ToString();
        }

        private static string SaveDebugRequestStreamBytes(string directoryPath, string baseName, byte[] payload)
        {
            // Reserve the new file atomically instead of probing File.Exists first; the probe-then-write
            // race could lose a concurrent debug request stream to overwrite.
            for (int attempt = 0; attempt < MaxUniqueNameAttempts; attempt++)
            {
                // The first name tried is base.mtom.bin, then base-1.mtom.bin, base-2.mtom.bin and
                // so on.
                string streamFileName = attempt == 0 ? baseName + ".mtom.bin" : baseName + "-" + attempt + ".mtom.bin";
                string streamPath = Path.Combine(directoryPath, streamFileName);

                try
                {
                    // FileShare.None keeps other handles out of the file while the bytes are
                    // written.
                    using (FileStream stream = new FileStream(streamPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(payload, 0, payload.Length);
                    }

                    return streamPath;
                }
                catch (IOException)
                {
                    // An IOException for a name that is still absent is some other failure, such
                    // as a disk error. It is rethrown to the catch in SaveRequestStream instead of
                    // being retried under the next suffix.
                    if (!File.Exists(streamPath))
                    {
                        throw;
                    }

                    // Name already taken - try the next numbered file.
                }
            }

            // Reached only when all 10000 names are taken; SaveRequestStream logs this and returns
            // null.
            throw new IOException("Unable to reserve a unique debug stream file name in " + directoryPath + " after " + MaxUniqueNameAttempts + " attempts.");
        }

        /// <summary>
        /// Replaces each character listed by Path.GetInvalidFileNameChars with an underscore; null
        /// or empty input yields request.
        /// </summary>
        private static string SanitizeFileNameToken(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder builder = new StringBuilder();

            if (string.IsNullOrEmpty(value))
            {
                return "request";
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (Array.IndexOf(invalid, value[i]) >= 0)
                {
                    builder.Append('_');
                }
                else
                {
                    builder.Append(value[i]);
                }
            }

            return builder.Length == 0 ? "request" : builder.ToString();
        }
    }
}
