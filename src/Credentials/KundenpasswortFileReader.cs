using System;
using System.IO;
using System.Text;

namespace BrataDex.Credentials
{
    /// <summary>
    /// The customer password handed over in a plain-text file: found, read, normalised for storage
    /// and deleted after the run unless the operator keeps it.
    /// </summary>
    internal static class KundenpasswortFileReader
    {
        /// <summary>Empty when no file was named; a named file that is not there throws.</summary>
        public static string ResolveKundenpasswortFilePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            string fullPath = Path.GetFullPath(path);
            if (!File.Exists(fullPath))
            {
                throw new ArgumentException("The Kundenpasswort file was not found: " + fullPath);
            }

            return fullPath;
        }

        public static string ReadKundenpasswortFromFile(string resolvedPath)
        {
            return File.ReadAllText(resolvedPath, Encoding.UTF8);
        }

        /// <summary>
        /// Strips a byte order mark and surrounding white space and line breaks. Applying it twice
        /// gives the same value, since it also runs over the stored password.
        /// </summary>
        public static string NormalizeKundenpasswortForStorage(string value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            return value.Trim('\uFEFF', ' ', '\t', '\r', '\n');
        }

        /// <summary>Best effort: it runs in a finally block and must not hide the first error.</summary>
        public static void DeleteKundenpasswortFile(string resolvedPath, bool keep)
        {
            if (string.IsNullOrEmpty(resolvedPath) || keep)
            {
                return;
            }

            try
            {
                if (File.Exists(resolvedPath))
                {
                    File.Delete(resolvedPath);
                }
            }
            catch (Exception)
            {
                // The password file stays; the run's own outcome is what the operator needs.
            }
        }
    }
}
