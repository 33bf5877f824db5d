/*
 * Writes bytes to a new file whose name is reserved by opening it with FileMode.CreateNew, which
 * fails instead of overwriting an existing file. On a collision it retries with a numbered suffix
 * between the stem and the tail, e.g. report.pdf, then report-1.pdf, report-2.pdf, up to
 * report-9999.pdf. It returns the path it actually wrote.
 */
using System;
using System.IO;

namespace BrataDex.Commands
{
    internal static class UniqueFileWriter
    {
        private const int MaxUniqueNameAttempts = 10000;

        public static string Write(string directoryPath, string baseName, byte[] content)
        {
            // The name is split at its last dot, so "a.tar.gz" retries as "a.tar-1.gz".
            return WriteUnique(
                directoryPath,
                baseName,
                Path.GetFileNameWithoutExtension(baseName),
                string.Empty,
                Path.GetExtension(baseName),
                content);
        }

        // Variant that lets the caller place a fixed tail between the
        // stem and the extension of every candidate name: the colliding
        // siblings of `foo_run2.lp_received-replysheet.pdf` are
        // `foo_run2-3.lp_received-replysheet.pdf`.
        public static string Write(
            string directoryPath,
            string nameStem,
            string nameTail,
            string extension,
            byte[] content)
        {
            return WriteUnique(
                directoryPath,
                nameStem + nameTail + extension,
                nameStem,
                nameTail,
                extension,
                content);
        }

        private static string WriteUnique(
            string directoryPath,
            string firstName,
            string nameStem,
            string nameTail,
            string extension,
            byte[] content)
        {
            // Null content writes an empty file.
            byte[] body = content ?? new byte[0];
            for (int index = 0; index < MaxUniqueNameAttempts; index++)
            {
                string candidate;
                if (index == 0)
                {
                    candidate = Path.Combine(directoryPath, firstName);
                }
                else
                {
                    candidate = Path.Combine(
                        directoryPath,
                        nameStem + "-" + index.ToString() + nameTail + extension);
                }

                FileStream stream;
                try
                {
                    stream = new FileStream(
                        candidate,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None);
                }
                catch (IOException)
                {
                    // Only an IOException where the name is already taken, by a file or a folder,
                    // counts as a collision. Any other I/O failure propagates to the caller.
                    if (File.Exists(candidate) || Directory.Exists(candidate))
                    {
                        continue;
                    }
                    throw;
                }

                try
                {
                    using (stream)
                    {
                        stream.Write(body, 0, body.Length);
                        // Flush(true) pushes the bytes to disk before the path is returned.
                        stream.Flush(true);
                    }

                    return candidate;
                }
                catch (Exception)
                {
                    // A failed write deletes the half-written file so no truncated file stays
                    // under the reserved name, then rethrows.
                    TryDelete(candidate);
                    throw;
                }
            }

            // Indexes 0 through 9999 have all been tried by this point.
            throw new IOException(
                "Unable to reserve a unique file name for " + firstName + " in "
                + directoryPath + " after " + MaxUniqueNameAttempts.ToString()
                + " attempts.");
        }

        private static void TryDelete(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception)
            {
            }
        }
    }
}
