using System;
using System.IO;
using System.Reflection;
using BrataDex.Notifications;

namespace BrataDex.Update
{
    // This copy's own executable: its path, the version of a file on disk and the version of the
    // running assembly. The path is resolved through DetachedProcessLauncher.
    internal static class ProgramFile
    {
        // Empty when the operating system will not name the loader image.
        public static string ResolvePath()
        {
            string raw = DetachedProcessLauncher.ResolveOwnExecutablePath();
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }
            try
            {
                return Path.GetFullPath(raw);
            }
            catch (Exception)
            {
                // A path that cannot be normalised is returned as reported rather than dropped.
                return raw;
            }
        }

        // AssemblyName.GetAssemblyName never loads the file, so nothing in it runs. The revision is
        // dropped because a manifest is held to X.Y.Z by SignedManifest.
        public static Version ReadVersion(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }
            try
            {
                return ThreeParts(AssemblyName.GetAssemblyName(path).Version);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Version RunningVersion()
        {
            return ThreeParts(Assembly.GetExecutingAssembly().GetName().Version);
        }

        private static Version ThreeParts(Version version)
        {
            return version == null ? null : new Version(version.Major, version.Minor, version.Build);
        }
    }
}
