/*
 * Keeps timestamped copies of sent payloads under a "sent-files" subdirectory of the output
 * directory, and deletes source files only in relation to such a copy. Archive writes the given
 * bytes, falling back to the current directory and the name "request.bin" when inputs are empty.
 * ArchiveThenDelete reads, archives and deletes a source in one step. DeleteArchivedSource deletes
 * a source later, only once its archived copy exists on disk. File names get a local-time stamp,
 * and UniqueFileWriter settles the final name inside the directory.
 */
using System;
using System.Globalization;
using System.IO;
using BrataDex.Logging;

namespace BrataDex.Commands
{
    internal static class SentFileArchive
    {
        private const string SentFilesDirectoryName = "sent-files";

        public static string Archive(string sourceFilePath, string outputDirectory, byte[] payload, Logger logger)
        {
            // Path.GetFileName returns empty for a path ending in a separator, which the later
            // check turns into "request.bin".
            string fileName = string.IsNullOrEmpty(sourceFilePath) ? "request.bin" : Path.GetFileName(sourceFilePath);
            string archiveDirectory = Path.Combine(
                string.IsNullOrEmpty(outputDirectory) ? Environment.CurrentDirectory : outputDirectory,
                SentFilesDirectoryName);
            // A null payload produces an empty archived file rather than an error.
            byte[] content = payload ?? new byte[0];

            if (string.IsNullOrEmpty(fileName))
            {
                fileName = "request.bin";
            }

            Directory.CreateDirectory(archiveDirectory);
            // Local time is used for the stamp.
            string archivedPath = WriteWithUniqueName(archiveDirectory, TimestampedName(fileName, DateTime.Now), content);

            if (logger != null)
            {
                logger.Info("event=sent-file-archived source=" + sourceFilePath + " file=" + archivedPath + ".");
            }

            return archivedPath;
        }

        public static void DeleteArchivedSource(string sourceFilePath, string archivedFilePath, Logger logger)
        {
            // The archive copy must exist before anything is deleted; otherwise this throws and
            // the source is left in place.
            if (string.IsNullOrEmpty(archivedFilePath) || !File.Exists(archivedFilePath))
            {
                throw new InvalidOperationException("Refusing to delete " + sourceFilePath + ": the sent-files backup copy is missing.");
            }

            File.Delete(sourceFilePath);

            if (logger != null)
            {
                logger.Info("event=sent-file-deleted source=" + sourceFilePath + " archive=" + archivedFilePath + ".");
            }
        }

        public static string ArchiveThenDelete(string sourceFilePath, string outputDirectory, Logger logger)
        {
            // Read, then archive, then delete: if reading or archiving throws, the source file is
            // still there.
            byte[] content = File.ReadAllBytes(sourceFilePath);
            string archivedPath = Archive(sourceFilePath, outputDirectory, content, logger);
            File.Delete(sourceFilePath);

            if (logger != null)
            {
                logger.Info("event=sent-file-deleted source=" + sourceFilePath + " archive=" + archivedPath + ".");
            }

            return archivedPath;
        }

        /// <summary>
        /// For example, "report.xml" becomes "report-yyyyMMdd-HHmmss.xml". A name like ".env" has
        /// an empty base, so the whole name is kept and the stamp is appended as
        /// ".env-yyyyMMdd-HHmmss".
        /// </summary>
        private static string TimestampedName(string baseName, DateTime localNow)
        {
            string name = Path.GetFileNameWithoutExtension(baseName);
            string extension = Path.GetExtension(baseName);
            if (string.IsNullOrEmpty(name))
            {
                name = baseName;
                extension = string.Empty;
            }

            return name + "-" + localNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + extension;
        }

        private static string WriteWithUniqueName(string directoryPath, string baseName, byte[] content)
        {
            return UniqueFileWriter.Write(directoryPath, baseName, content);
        }
    }
}
