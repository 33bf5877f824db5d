/*
 * Recognises a version request from the first argument and prints the assembly version and build
 * flavor as "version=" and "build=" lines.
 */
using System;
using System.Reflection;

namespace BrataDex.Cli
{
    internal static class VersionReport
    {
        public const string VersionKey = "version=";
        public const string BuildKey = "build=";
        public const string ReleaseBuild = "release";
        public const string DebugBuild = "debug";

        public static bool IsRequest(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return false;
            }

            // Only the first argument counts, compared without regard to case, so "bratadex.exe
            // list version" is not a version request.
            return string.Equals(args[0], "version", StringComparison.OrdinalIgnoreCase)
                || string.Equals(args[0], "--version", StringComparison.OrdinalIgnoreCase);
        }

        public static void Print()
        {
            Console.WriteLine(VersionKey + Text());
            Console.WriteLine(BuildKey + BuildFlavor());
        }

        public static string Text()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            return version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Build.ToString();
        }

        public static string BuildFlavor()
        {
            // Returns the release flavor unconditionally.
            return ReleaseBuild;
        }
    }
}
