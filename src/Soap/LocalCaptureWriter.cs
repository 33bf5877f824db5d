using System;
using System.Globalization;
using System.IO;
using System.Text;
using BrataDex.Logging;
using BrataDex.Security;

namespace BrataDex.Soap
{
    /// <summary>
    /// Stores an outgoing request on disk instead of sending it, one directory per call.
    /// </summary>
    internal sealed class LocalCaptureWriter
    {
        private readonly TorvozaClientSettings settings;
        private readonly Logger logger;

        public LocalCaptureWriter(TorvozaClientSettings settings, Logger logger)
        {
            this.settings = settings;
            this.logger = logger;
        }

        public ServiceResult Capture(string operationName, byte[] payload, string contentType, string logEnvelope, string artifactLabel, ApiKeySlot keySlot)
        {
            var outputRoot = ResolveOutputDirectory(settings);
            // The timestamp plus a GUID keeps two captures of the same operation within one
            // millisecond from sharing a directory.
            var runName = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff") + "-" + operationName + "-" + Guid.NewGuid().ToString("N");
            var runDirectory = Path.Combine(outputRoot, runName);
            var infoPath = Path.Combine(runDirectory, "capture-info.txt");
            var envelopePath = Path.Combine(runDirectory, "soap-envelope.xml");
            var bodyPath = Path.Combine(runDirectory, "request-body.bin");
            var infoBuilder = new StringBuilder();
            var result = new ServiceResult();

            // The directory must exist before the three files below are written into it.
            Directory.CreateDirectory(runDirectory);
            infoBuilder.AppendLine("mode=LocalCapture");
            infoBuilder.AppendLine("operation=" + operationName);
            infoBuilder.AppendLine("createdUtc=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
            infoBuilder.AppendLine("contentType=" + contentType);
            infoBuilder.AppendLine("apiKeySlot=" + ApiKeyProvider.SlotToString(keySlot));
            infoBuilder.AppendLine("endpoint=" + (string.IsNullOrEmpty(settings.Endpoint) ? "(not used)" : settings.Endpoint));
            infoBuilder.AppendLine("note=HTTP request skipped. Content was captured locally only.");
            if (!string.IsNullOrEmpty(artifactLabel))
            {
                infoBuilder.AppendLine("label=" + artifactLabel);
            }

            File.WriteAllText(infoPath, infoBuilder.ToString(), Encoding.UTF8);
            // The envelope holds the API key and customer password, so it is masked before it is
            // written to disk.
            File.WriteAllText(envelopePath, Logger.MaskSensitiveData(logEnvelope), Encoding.UTF8);
            // A null payload still produces an empty body file, so every capture holds the same
            // three files. The body carries the envelope's UTF-8 bytes unchanged, so that stretch
            // is swapped for the masked envelope; ISO-8859-1 maps every byte to one character and
            // back, so the attachment's bytes stay as they were.
            Encoding bytesAsText = Encoding.GetEncoding(28591);
            string plainEnvelope = bytesAsText.GetString(Encoding.UTF8.GetBytes(logEnvelope));
            string maskedEnvelope = bytesAsText.GetString(Encoding.UTF8.GetBytes(Logger.MaskSensitiveData(logEnvelope)));
            File.WriteAllBytes(bodyPath, bytesAsText.GetBytes(bytesAsText.GetString(payload ?? new byte[0]).Replace(plainEnvelope, maskedEnvelope)));

            logger.Info("local capture stored at " + runDirectory + ".");

            // A local capture never reached TORVOZA, so its outcome is reported as a distinct
            // token instead of being fed into the real TORVOZA status catalog.
            result.Status = string.Empty;
            result.IsLocalCapture = true;
            // The "LOCAL-" prefix marks this as a local protocol number rather than one issued by
            // TORVOZA.
            result.ProtocolNumber = "LOCAL-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
            result.Message = "Local test capture saved to " + runDirectory + ". No HTTP request was sent.";
            result.ApiKeySlot = ApiKeyProvider.SlotToString(keySlot);
            return result;
        }

        /// <summary>
        /// Relative paths resolve against the process working directory, so the same setting can
        /// land in different folders depending on how the program is started.
        /// </summary>
        public static string ResolveOutputDirectory(TorvozaClientSettings settings)
        {
            var outputPath = string.IsNullOrEmpty(settings.OutputPath) ? "test-output" : settings.OutputPath;
            if (Path.IsPathRooted(outputPath))
            {
                return outputPath;
            }

            return Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, outputPath));
        }
    }
}
