/*
 * Turns command-line or configured paths into absolute ones, resolving relative paths against the
 * current directory. ResolveOutputPath prefers the command value, then the configured value, and
 * otherwise uses the current directory itself. ResolveStateFilePath uses the command value or else
 * joins the output path with a default file name.
 */
using System;
using System.IO;

namespace BrataDex.Commands
{
    internal static class WorkflowPathResolver
    {
        public static string ResolveOutputPath(string commandValue, string configuredValue)
        {
            string path = string.IsNullOrEmpty(commandValue) ? configuredValue : commandValue;
            if (string.IsNullOrEmpty(path))
            {
                return Environment.CurrentDirectory;
            }

            if (Path.IsPathRooted(path))
            {
                return path;
            }

            // GetFullPath also collapses segments like "..", so "out\..\logs" becomes
            // "<cwd>\logs".
            return Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, path));
        }

        /// <summary>
        /// For example, no command value, an output path of "C:\out" and "state.json" give
        /// "C:\out\state.json". With a relative output path such as "out", the result is
        /// "&lt;cwd&gt;\out\state.json".
        /// </summary>
        public static string ResolveStateFilePath(string commandValue, string outputPath, string defaultFileName)
        {
            string path = commandValue;
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(outputPath, defaultFileName);
            }

            if (Path.IsPathRooted(path))
            {
                return path;
            }

            return Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, path));
        }
    }
}
