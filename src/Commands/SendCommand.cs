/*
 * Sends one request file through the client and handles the files around that call. Execute picks
 * the input path, optionally writes a timestamped debug copy, archives the input, sends the bytes,
 * then either deletes the input or hands back a delete decision. It then prints the result, maps
 * it to an exit code and writes the answer to a file. Archiving, deletion, the debug copy and the
 * answer file are each wrapped so that a failure is logged and warned about without stopping the
 * send or changing the exit code. The path returned by ArchiveInput feeds both the deletion and
 * the answer archive, and it is empty when archiving failed.
 */
using BrataDex.Logging;
using BrataDex.Soap;
using BrataDex.Status;
using System;
using System.Globalization;
using System.IO;

namespace BrataDex.Commands
{
    /// <summary>
    /// Sends one request file, archives the input and TORVOZA's answer, and maps the result to an exit
    /// code.
    /// </summary>
    internal sealed class SendCommand
    {
        private readonly TorvozaClient client;
        private readonly string configuredInputFilePath;
        private readonly string configuredOutputPath;
        private readonly Logger logger;

        public SendCommand(TorvozaClient client, string configuredInputFilePath, string configuredOutputPath, Logger logger)
        {
            this.client = client;
            this.configuredInputFilePath = configuredInputFilePath;
            this.configuredOutputPath = configuredOutputPath;
            this.logger = logger;
        }

        /// <summary>
        /// Throws OperatorDataException when no path is given or configured, or when the file is
        /// missing; nothing is sent in those cases. Exceptions from reading the file or from the
        /// client are not caught here.
        /// </summary>
        public SendOutcome Execute(string requestFilePath, bool debugSaveRequestCopy, bool archiveAndDelete, bool offerDeleteOnRejection)
        {
            string deletableInputPath = null;
            string deleteArchiveDirectory = null;

            // An explicit argument wins over configuration; an empty string counts as absent.
            string path = string.IsNullOrEmpty(requestFilePath) ? this.configuredInputFilePath : requestFilePath;
            if (string.IsNullOrEmpty(path))
            {
                throw new OperatorDataException(
                    FailureAdvice.ForMissingInputConfiguration(),
                    "No input file was provided. Configure InputFilePath or use --input-path <request.xml> with the send command.");
            }
            if (!File.Exists(path))
            {
                throw new OperatorDataException(FailureAdvice.ForMissingInputFile(path), "Request file not found: " + path);
            }

            // The bytes are read once and reused for the debug copy, the archive and the request,
            // so all three carry the same content even if the file changes in between.
            byte[] payload = File.ReadAllBytes(path);
            if (debugSaveRequestCopy)
            {
                this.SaveRequestCopyForDebugging(path, payload);
            }

            // Archiving runs before the send, so a copy exists even if the send throws.
            string archivedPath = this.ArchiveInput(path, payload);

            ServiceResult result = this.client.SendMessage(
                new OperationRequest(payload, Path.GetFileName(path), "application/octet-stream"));

            // Deletion runs only for an accepted result and only with archiveAndDelete. A rejected
            // result whose status offers a delete decision instead hands the path and output
            // folder back to the caller, and nothing is deleted here.
            if (archiveAndDelete || offerDeleteOnRejection)
            {
                if (result.IsAcceptedForProcessing)
                {
                    if (archiveAndDelete)
                    {
                        this.DeleteArchivedInput(path, archivedPath);
                    }
                }
                else if (result.StatusInfo.OffersInputDeleteDecision)
                {
                    deletableInputPath = path;
                    deleteArchiveDirectory = this.configuredOutputPath;
                }

                // Printed only when one of the two flags was set, and it is true only in the
                // rejected-with-offer case.
                Console.WriteLine("send.deleteDecisionOffered=" + (deletableInputPath == null ? "false" : "true"));
            }

            logger.Info("send completed with status " + result.Status + " apiKeySlot=" + result.ApiKeySlot + " fallbackAttempted=" + (result.ApiKeyFallbackAttempted ? "true" : "false") + ".");
            Console.WriteLine(result.ToConsoleString());

            // Computed before the answer is archived because the exit code is written into that
            // archive.
            int exitCode = ResolveExitCode(result);

            this.ArchiveAnswer(
                "send",
                path,
                archivedPath,
                exitCode.ToString(CultureInfo.InvariantCulture),
                result);

            // HttpStatus has no constructor parameter, so it is set with an object initializer.
            return new SendOutcome(
                exitCode,
                result.Status,
                result.Message,
                deletableInputPath,
                deleteArchiveDirectory,
                archivedPath,
                result.OutcomeUnknown,
                result.IsLocalCapture) { HttpStatus = result.HttpStatus };
        }

        // Best effort by design: any failure is reported and the command's
        // real result (already printed in full) stands.
        private void ArchiveAnswer(string commandName, string requestFilePath, string archivedPath, string exitCode, ServiceResult result)
        {
            try
            {
                string archivePath = SentAnswerArchive.Write(
                    commandName,
                    requestFilePath,
                    archivedPath,
                    this.configuredOutputPath,
                    exitCode,
                    result,
                    this.logger);
                // A null or empty path from Write prints no answerFile line.
                if (!string.IsNullOrEmpty(archivePath))
                {
                    Console.WriteLine("answerFile=" + archivePath);
                }
            }
            catch (Exception ex)
            {
                this.logger.Error("event=torvoza-answer-archive-failed command=" + commandName + " message=" + ex.Message + ".", ex);
                Console.Error.WriteLine("warning: TORVOZA's answer could not be written to a file; it is on stdout and in the log.");
            }
        }

        // A submission a human has to look at before resending is not
        // reported as a plain failure.
        private static int ResolveExitCode(ServiceResult result)
        {
            // The checks run in order: Pending or OutcomeUnknown gives ExitCodes.Pending,
            // LocalCapture counts as success, and only after that does acceptance decide. Example:
            // a LocalCapture category returns Success even when the result is not accepted for
            // processing.
            FailureCategory category = result.StatusInfo.Category;
            if (category == FailureCategory.Pending || category == FailureCategory.OutcomeUnknown)
            {
                return ExitCodes.Pending;
            }

            if (category == FailureCategory.LocalCapture)
            {
                return ExitCodes.Success;
            }

            return result.IsAcceptedForProcessing ? ExitCodes.Success : ExitCodes.Failure;
        }

        private string ArchiveInput(string requestFilePath, byte[] payload)
        {
            try
            {
                // The returned path is printed as archived= and later used by both the deletion
                // and the answer archive.
                string archivedPath = SentFileArchive.Archive(requestFilePath, this.configuredOutputPath, payload, this.logger);
                Console.WriteLine("archived=" + archivedPath);
                return archivedPath;
            }
            catch (Exception ex)
            {
                this.logger.Error("event=sent-file-archive-failed source=" + requestFilePath + " message=" + ex.Message + ".", ex);
                Console.Error.WriteLine("warning: could not archive sent file to sent-files; input left in place: " + requestFilePath);
                // No archive copy exists, so there is nothing to delete later either.
                return string.Empty;
            }
        }

        private void DeleteArchivedInput(string requestFilePath, string archivedPath)
        {
            try
            {
                // Receives both the source path and the archive path; any exception is logged and
                // shown as a warning, and the send result is not changed.
                SentFileArchive.DeleteArchivedSource(requestFilePath, archivedPath, this.logger);
            }
            catch (Exception ex)
            {
                this.logger.Error("event=sent-file-delete-failed source=" + requestFilePath + " message=" + ex.Message + ".", ex);
                Console.Error.WriteLine("warning: the input file could not be deleted and remains in place: " + requestFilePath);
            }
        }

        private void SaveRequestCopyForDebugging(string requestFilePath, byte[] payload)
        {
            try
            {
                // Uses the same output folder as the archives; a failure is logged at info level
                // only, and nothing is written to the error stream.
                string savedPath = RequestFileDebugStorage.Save(requestFilePath, this.configuredOutputPath, payload);
                this.logger.Info("debug request copy stored at " + savedPath + ".");
                Console.WriteLine("debug.requestCopy=" + savedPath);
            }
            catch (Exception ex)
            {
                this.logger.Info("debug request copy could not be stored: " + ex.Message + ".");
            }
        }
    }
}
