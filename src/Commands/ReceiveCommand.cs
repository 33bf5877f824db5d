/*
 * Fetches the reply for one protocol number through the client, stores any attached file through
 * ReceivedFileStorage, and prints key=value lines about the result to standard output. Storage
 * runs only when the result reports a received file. A storage failure is logged and printed as a
 * not-stored count instead of being thrown, so the final status is still logged, printed and
 * returned. HasStoredFile is set only once Save has returned without throwing, which lets callers
 * tell a received but unsaved attachment from a stored one.
 */
using BrataDex.Logging;
using BrataDex.Soap;
using System;

namespace BrataDex.Commands
{
    internal sealed class ReceiveCommand
    {
        private readonly TorvozaClient client;
        private readonly string configuredOutputPath;
        private readonly Logger logger;

        public ReceiveCommand(TorvozaClient client, string configuredOutputPath, Logger logger)
        {
            this.client = client;
            this.configuredOutputPath = configuredOutputPath;
            this.logger = logger;
        }

        /// <summary>
        /// Throws ArgumentException for a null or empty protocol number before the client is
        /// called; otherwise it returns the client's result whether or not the attachment could be
        /// saved.
        /// </summary>
        public ServiceResult Execute(string protocolNumber)
        {
            if (string.IsNullOrEmpty(protocolNumber))
            {
                throw new ArgumentException("A protocol number is required.");
            }

            ServiceResult result = this.client.ReceiveReply(protocolNumber);
            if (result.HasReceivedFile)
            {
                try
                {
                    ReceivedFileSaveResult saveResult = ReceivedFileStorage.Save(
                        result.ReceivedFile.Name,
                        protocolNumber,
                        this.configuredOutputPath,
                        result.ReceivedFile.Payload,
                        result.ReceivedFile.Md5,
                        this.logger);
                    result.HasStoredFile = true;
                    this.logger.Info("receive stored attachment at " + saveResult.SavedFilePath + ".");
                    Console.WriteLine("savedFile=" + saveResult.SavedFilePath);
                    Console.WriteLine("receive.md5=" + saveResult.Md5State);
                    // Printed as a 0 or 1 count rather than a boolean, like the other count lines.
                    Console.WriteLine("receive.integrityWarningCount=" + (saveResult.HasIntegrityWarning ? 1 : 0).ToString());
                    if (!string.IsNullOrEmpty(saveResult.OriginalFileName))
                    {
                        Console.WriteLine("receive.originalFileName=" + saveResult.OriginalFileName);
                    }
                    // When the file landed outside the configured output folder, the same saved
                    // path is printed again under the fallback key.
                    Console.WriteLine("receive.fallbackStoreCount=" + (saveResult.StoredOutsideOutputFolder ? 1 : 0).ToString());
                    if (saveResult.StoredOutsideOutputFolder)
                    {
                        Console.WriteLine("receive.fallbackStorePath=" + saveResult.SavedFilePath);
                    }
                }
                catch (Exception ex)
                {
                    // Catches any exception from storage or from the lines printed after it, so
                    // the method still logs the status and returns the result; the protocol number
                    // is printed so the unsaved reply can be found.
                    this.logger.Error("event=receive-store-failed replyProtocol=" + protocolNumber + ".", ex);
                    Console.WriteLine("receive.notStoredCount=1");
                    Console.WriteLine("receive.notStoredReplyProtokollnummer=" + protocolNumber);
                }
            }

            this.logger.Info("receive completed with status " + result.Status + " apiKeySlot=" + result.ApiKeySlot + " fallbackAttempted=" + (result.ApiKeyFallbackAttempted ? "true" : "false") + ".");
            Console.WriteLine(result.ToConsoleString());
            return result;
        }
    }
}
