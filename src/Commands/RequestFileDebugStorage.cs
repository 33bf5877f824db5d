using System;
using System.IO;

namespace BrataDex.Commands
{
    // Saves an exact copy of a request file under the output folder
    // so the file that was sent can be inspected later.
    internal static class RequestFileDebugStorage
    {
        private const string DebugDirectoryName = "debug-request-copies";

        /// <summary>
        /// Never overwrites: each call creates a new file named timestamp-base[-n].ext, e.g.
        /// 20240101-120000123-req-1.xml on the second save in the same millisecond.
        /// </summary>
        public static string Save(string requestFilePath, string outputDirectory, byte[] payload)
        {
            string sourceName = string.IsNullOrEmpty(requestFilePath)
                ? "request.bin"
                : Path.GetFileName(requestFilePath);
            string safeName = string.IsNullOrEmpty(sourceName) ? "request.bin" : sourceName;
            string directory = Path.Combine(
                string.IsNullOrEmpty(outputDirectory) ? Environment.CurrentDirectory : outputDirectory,
                DebugDirectoryName);
            string baseName = Path.GetFileNameWithoutExtension(safeName);
            string extension = Path.GetExtension(safeName);
            // Millisecond UTC timestamp keeps names ordered and mostly unique; the counter below
            // handles collisions.
            string timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff");
            byte[] content = payload ?? new byte[0];
            int duplicate = 0;

            if (string.IsNullOrEmpty(baseName))
            {
                baseName = "request";
            }
            if (string.IsNullOrEmpty(extension))
            {
                extension = ".bin";
            }

            Directory.CreateDirectory(directory);
            while (true)
            {
                string name = duplicate == 0
                    ? timestamp + "-" + baseName + extension
                    : timestamp + "-" + baseName + "-" + duplicate.ToString() + extension;
                string path = Path.Combine(directory, name);
                bool created = false;
                try
                {
                    // CreateNew fails if the name exists, which drives the numbered retry.
                    using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        created = true;
                        stream.Write(content, 0, content.Length);
                    }
                    return path;
                }
                catch (IOException)
                {
                    // Only a name that is already taken is retried; a failed write or an error with
                    // no file present, such as a full disk or a too-long name, is passed on.
                    if (created || !File.Exists(path))
                    {
                        throw;
                    }
                    duplicate++;
                }
            }
        }
    }
}
