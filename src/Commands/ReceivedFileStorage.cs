using System;
using System.Collections.Generic;
using System.IO;
using BrataDex.Logging;
using BrataDex.Rendering;
using BrataDex.Security;

namespace BrataDex.Commands
{
    internal static class ReceivedFileStorage
    {
        internal const string PrintReadySubdirectoryName = "print-ready";
        internal const string PrintReadyExtension = ".pdf";
        // Fallback location used only when the configured output directory cannot be written, so a
        // downloaded reply is never lost on a disk or write failure.
        private const string FallbackSubdirectoryName = "fallback-replies";
        private const string ReadableLayoutToken = "readable";
        private const string RawLayoutToken = "raw";

        // Writes the downloaded reply file. The raw payload goes to the configured output directory,
        // falling back to the logging folder or the temp folder only when that directory cannot be
        // written. Printable replies additionally get print-ready copies in the "print-ready" subfolder.
        // The MD5 check runs against the downloaded payload and its outcome is returned to the caller.
        public static ReceivedFileSaveResult Save(string fileName, string protocolNumber, string outputDirectory, byte[] payload, string expectedMd5Hex, Logger logger)
        {
            // An empty or missing output directory resolves to the process working directory, so
            // the first store candidate always exists.
            string targetDirectory = string.IsNullOrEmpty(outputDirectory) ? Environment.CurrentDirectory : outputDirectory;
            // A null payload is stored as an empty file rather than failing, so the reply still
            // gets a path and an MD5 outcome.
            byte[] rawContent = payload ?? new byte[0];

            // The TORVOZA file name is untrusted: it is sanitized before it reaches any filesystem call.
            bool nameWasSynthesized;
            string baseName = ReceivedFileName.Resolve(fileName, protocolNumber, rawContent, out nameWasSynthesized);
            string originalName = fileName ?? string.Empty;
            // Ordinal comparison means even a change in letter case counts as a rename and is
            // reported back through the result.
            bool nameChanged = !string.Equals(baseName, originalName, StringComparison.Ordinal);

            bool storedOutsideOutputFolder;
            // The raw write happens before the name-change log line, so if every store location
            // fails the exception leaves Save without logging the sanitized name.
            string rawPath = WriteRawPayload(targetDirectory, baseName, rawContent, protocolNumber, logger, out storedOutsideOutputFolder);
            if (nameChanged && logger != null)
            {
                logger.Info("event=received-file-name-sanitized protocol=" + protocolNumber + " original=" + (originalName.Length == 0 ? "(empty)" : originalName) + " stored=" + baseName + " synthesized=" + (nameWasSynthesized ? "true" : "false") + ".");
            }
            // The hash is computed over the in-memory bytes, not the file read back, so it covers
            // what was received rather than what the disk holds.
            string md5State = VerifyReceivedFileIntegrity(rawPath, rawContent, expectedMd5Hex, protocolNumber, logger);
            // Print-ready copies are derived from the stored raw path, so they land next to
            // wherever the raw file ended up, including a fallback folder.
            IList<string> printReadyPaths = WritePrintReadyCopy(rawPath, rawContent, protocolNumber, logger);
            // OriginalFileName is empty unless the stored name differs from the one TORVOZA sent.
            return new ReceivedFileSaveResult(rawPath, md5State, nameChanged ? originalName : string.Empty, storedOutsideOutputFolder, printReadyPaths);
        }

        private static string WriteRawPayload(string targetDirectory, string baseName, byte[] rawContent, string protocolNumber, Logger logger, out bool storedOutsideOutputFolder)
        {
            // Candidates are tried in order; the index of the one that succeeds decides whether
            // the reply counts as stored outside the output folder.
            IList<string> writeTargets = BuildStoreCandidates(targetDirectory, logger);
            Exception firstFailure = null;
            storedOutsideOutputFolder = false;
            for (int pass = 0; pass < writeTargets.Count; pass++)
            {
                try
                {
                    Directory.CreateDirectory(writeTargets[pass]);
                    string rawPath = UniqueFileWriter.Write(writeTargets[pass], baseName, rawContent);
                    // Only the first candidate is the configured directory, so any later success
                    // is a fallback; for example, a failure at index 0 and a success at index 1
                    // set the flag.
                    storedOutsideOutputFolder = pass > 0;
                    if (storedOutsideOutputFolder && logger != null)
                    {
                        // The first failure, not the last, is attached here because it explains
                        // why the configured directory was skipped.
                        logger.Error("event=received-file-stored-outside-output-folder protocol=" + protocolNumber + " configured=" + targetDirectory + " stored=" + rawPath + ".", firstFailure);
                    }
                    return rawPath;
                }
                catch (Exception ex)
                {
                    // Only the first exception is kept, so the error rethrown when every candidate
                    // fails is the one from the configured directory.
                    if (firstFailure == null)
                    {
                        firstFailure = ex;
                    }
                    if (logger != null)
                    {
                        logger.Info("event=received-file-store-attempt-failed protocol=" + protocolNumber + " directory=" + writeTargets[pass] + " message=" + ex.Message + ".");
                    }
                }
            }
            if (firstFailure != null)
            {
                // The rethrow resets the stack trace to this line; the original message and type
                // are preserved.
                throw firstFailure;
            }
            // This is reached only when the candidate list is empty, meaning every path was empty
            // or rejected by GetFullPath.
            throw new IOException("No storage location was available for reply protocol " + protocolNumber + ".");
        }

        // The configured output directory first, then the logging folder, then the system temp folder -
        // duplicates (case-insensitive after normalization) are skipped.
        private static IList<string> BuildStoreCandidates(string targetDirectory, Logger logger)
        {
            List<string> candidates = new List<string>();
            AddCandidate(candidates, targetDirectory);
            if (candidates.Count == 0 && !string.IsNullOrEmpty(targetDirectory))
            {
                // A configured directory that GetFullPath rejects keeps index 0, so its failure is
                // logged and a fallback that takes the reply counts as outside the output folder.
                candidates.Add(targetDirectory);
            }
            if (logger != null && !string.IsNullOrEmpty(logger.LogFilePath))
            {
                // The log folder is used only when a log file path is set; GetDirectoryName can
                // return null or empty for a root path, and then the candidate is dropped.
                AddCandidate(candidates, CombineFallback(Path.GetDirectoryName(logger.LogFilePath)));
            }
            AddCandidate(candidates, CombineFallback(Path.GetTempPath()));
            return candidates;
        }

        private static string CombineFallback(string parentDirectory)
        {
            return string.IsNullOrEmpty(parentDirectory) ? string.Empty : Path.Combine(parentDirectory, FallbackSubdirectoryName);
        }

        private static void AddCandidate(IList<string> candidates, string directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath))
            {
                return;
            }
            string full;
            try
            {
                // A path GetFullPath rejects, such as one with invalid characters, is silently
                // skipped rather than aborting the save.
                full = Path.GetFullPath(directoryPath);
            }
            catch (Exception)
            {
                return;
            }
            for (int i = 0; i < candidates.Count; i++)
            {
                // The comparison ignores case to match Windows path semantics, so the same folder
                // in a different letter case is not tried twice.
                if (string.Equals(candidates[i], full, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
            candidates.Add(full);
        }

        private static string VerifyReceivedFileIntegrity(string savedPath, byte[] rawContent, string expectedMd5Hex, string protocolNumber, Logger logger)
        {
            // Surrounding whitespace in the server-supplied hash is ignored; a whitespace-only
            // hash counts as not provided.
            string expected = string.IsNullOrEmpty(expectedMd5Hex) ? string.Empty : expectedMd5Hex.Trim();
            if (string.IsNullOrEmpty(expected))
            {
                if (logger != null)
                {
                    logger.Info("event=received-file-md5-missing protocol=" + protocolNumber + " file=" + savedPath + ".");
                }
                return "not-provided";
            }

            string actual;
            if (!HashHelper.TryComputeMd5Hex(rawContent, out actual))
            {
                // Windows refused MD5 (the FIPS policy decides) - this machine cannot run MD5 at all. The
                // reply itself is fine and is kept; what is lost is the check.
                if (logger != null)
                {
                    logger.Info("event=received-file-md5-unavailable protocol=" + protocolNumber + " reason=md5-not-available-on-this-machine file=" + savedPath + ".");
                }
                Console.Error.WriteLine("warning: the MD5 check could not run on this machine for protocol " + protocolNumber + " (the Windows FIPS policy forbids MD5). The file was stored unchecked: " + savedPath);
                return "not-verifiable";
            }

            // Hex case is ignored, so "AB12" and "ab12" match.
            if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                if (logger != null)
                {
                    logger.Info("event=received-file-md5-verified protocol=" + protocolNumber + " md5=" + actual + " file=" + savedPath + ".");
                }
                return "verified";
            }

            if (logger != null)
            {
                logger.Error("event=received-file-md5-mismatch protocol=" + protocolNumber + " expectedMd5=" + expected + " actualMd5=" + actual + " file=" + savedPath + ".", null);
            }
            Console.Error.WriteLine("warning: received file MD5 mismatch for protocol " + protocolNumber + " (expected " + expected + ", got " + actual + "). Saved file: " + savedPath);
            // A mismatch does not delete or reject the file; it stays stored and the caller
            // decides through the returned state.
            return "mismatch";
        }

        private static IList<string> WritePrintReadyCopy(string rawPath, byte[] rawContent, string protocolNumber, Logger logger)
        {
            List<string> written = new List<string>();
            try
            {
                string rawFileName = Path.GetFileName(rawPath);
                string printReadyStem = PrintReadyStemFor(rawFileName);
                string printDirectory = Path.Combine(Path.GetDirectoryName(rawPath), PrintReadySubdirectoryName);
                // The printable check uses the stored, sanitized file name, not the name TORVOZA
                // sent.
                if (!ReplyPrintPolicy.IsPrintableReplyFile(rawFileName))
                {
                    // Keep the confirmation notices out of the print folder.
                    if (logger != null)
                    {
                        logger.Info("event=received-file-print-copy-skipped protocol=" + protocolNumber + " reason=notice-xml file=" + rawFileName + ".");
                    }
                    return written;
                }

                // Reader-generated hard copies: a reply the reader can render is written as one or more
                // readable parts; otherwise a raw print copy is written.
                ReplyContentKind classifiedKind;
                string classifyDetail;
                IList<ReadablePart> parts = ReadableReplyRenderer.TryBuildPdfParts(rawFileName, rawContent, out classifiedKind, out classifyDetail);
                // A non-null parts list means the readable renderer took the reply; the raw PDF
                // path below is then skipped entirely.
                if (parts != null)
                {
                    Directory.CreateDirectory(printDirectory);
                    WriteParts(printDirectory, printReadyStem, parts, classifiedKind, protocolNumber, logger, written);
                    return written;
                }

                bool printable;
                byte[] printReadyPdf;
                string printReadyTail = string.Empty;
                // classifiedKind is set by TryBuildPdfParts even when it returns null, which is
                // what lets this branch tell a failed readable render from a plain raw reply.
                if (ReceivedReplyClassifier.HasReadableLayout(classifiedKind))
                {
                    // A reply that was meant to be rendered readable but degrades to raw is printed as a
                    // labelled _INTERN copy, marked as containing the cases of every employer in the file.
                    if (logger != null)
                    {
                        logger.Info("event=received-file-readable-fallback protocol=" + protocolNumber + " kind=" + ReceivedReplyClassifier.ToToken(classifiedKind) + " reason=" + classifyDetail + " file=" + rawFileName + ".");
                    }
                    printReadyTail = "_INTERN";
                    printReadyPdf = PrintReadyPdfFormatter.Build(
                        rawContent,
                        "INTERN – NICHT WEITERGEBEN: enthält die Fälle aller Dienstgeber dieser Datei",
                        out printable);
                }
                else
                {
                    printReadyPdf = PrintReadyPdfFormatter.Build(rawContent, out printable);
                }
                // When the formatter reports the content as not printable, no copy is written and
                // the empty list is returned without a log entry.
                if (!printable)
                {
                    return written;
                }

                Directory.CreateDirectory(printDirectory);
                // The "_INTERN" tail is inserted before the extension, so a stem "R1" yields
                // "R1_INTERN.pdf", or a uniquified variant if that name already exists.
                string printReadyPath = UniqueFileWriter.Write(printDirectory, printReadyStem, printReadyTail, PrintReadyExtension, printReadyPdf);
                written.Add(printReadyPath);
                if (logger != null)
                {
                    logger.Info("event=received-file-print-copy protocol=" + protocolNumber + " format=pdf layout=" + RawLayoutToken + " kind=" + ReceivedReplyClassifier.ToToken(classifiedKind) + (printReadyTail.Length > 0 ? " part=intern" : string.Empty) + " file=" + printReadyPath + ".");
                }
            }
            catch (Exception ex)
            {
                if (logger != null)
                {
                    logger.Info("event=received-file-print-copy-failed protocol=" + protocolNumber + " message=" + ex.Message + ".");
                }
            }
            return written;
        }

        // Writes each rendered part as "<stem><tail>.pdf"; a part that cannot be written is logged and skipped.
        private static void WriteParts(string printDirectory, string stem, IList<ReadablePart> parts, ReplyContentKind kind, string protocolNumber, Logger logger, IList<string> written)
        {
            for (int i = 0; i < parts.Count; i++)
            {
                ReadablePart part = parts[i];
                // Each part has its own try block, so one unwritable part does not stop the
                // others; written keeps only the parts that succeeded.
                try
                {
                    string partPath = UniqueFileWriter.Write(printDirectory, stem, part.FileNameTail, PrintReadyExtension, part.Pdf);
                    written.Add(partPath);
                    if (logger != null)
                    {
                        logger.Info("event=received-file-print-copy protocol=" + protocolNumber + " format=pdf layout=" + ReadableLayoutToken + " kind=" + ReceivedReplyClassifier.ToToken(kind) + " part=" + part.LogToken + " cases=" + part.CaseCount.ToString() + " file=" + partPath + ".");
                    }
                }
                catch (Exception ex)
                {
                    if (logger != null)
                    {
                        logger.Info("event=received-file-print-copy-failed protocol=" + protocolNumber + " part=" + part.LogToken + " message=" + ex.Message + ".");
                    }
                }
            }
        }

        internal static string PrintReadyStemFor(string baseName)
        {
            string stem = Path.GetFileNameWithoutExtension(baseName);
            // A name like ".pdf" has an empty stem, and the full name is then used so the print
            // copy never gets an empty stem.
            return string.IsNullOrEmpty(stem) ? baseName : stem;
        }

        internal static string PrintReadyFileNameFor(string baseName)
        {
            return PrintReadyStemFor(baseName) + PrintReadyExtension;
        }

        internal static string PrintReadyPathFor(string rawPath)
        {
            return PrintReadyPartPathFor(rawPath, string.Empty);
        }

        internal static string PrintReadyPartPathFor(string rawPath, string tail)
        {
            // This predicts the untailed, non-uniquified name; if UniqueFileWriter had to pick
            // another name, the actual copy will differ from this path.
            return Path.Combine(Path.Combine(Path.GetDirectoryName(rawPath) ?? string.Empty, PrintReadySubdirectoryName),
                PrintReadyStemFor(Path.GetFileName(rawPath)) + (tail ?? string.Empty) + PrintReadyExtension);
        }
    }
}
