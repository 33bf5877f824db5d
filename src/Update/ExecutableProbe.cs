using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace BrataDex.Update
{
    // What a candidate executable says about itself when asked. Answered is the whole decision and Detail
    // is only the words the screens show when it is false; Version and Build stay empty until answered.
    internal sealed class ProbeAnswer
    {
        public ProbeAnswer(bool answered, string version, string build, string detail)
        {
            Answered = answered;
            Version = version ?? string.Empty;
            Build = build ?? string.Empty;
            Detail = detail ?? string.Empty;
        }

        public bool Answered { get; private set; }
        public string Version { get; private set; }
        public string Build { get; private set; }
        public string Detail { get; private set; }
    }

    // Runs "bratadex.exe version" against the file that would be installed and reads back what it says.
    // The manifest's sha256 proves the bytes are exactly what the publisher signed, not that anyone ever
    // ran them. The answer must be exactly a version= line and a build= line.
    internal static class ExecutableProbe
    {
        /// <summary>
        /// 20 seconds; the Detail text divides this by 1000, so it should stay a whole number of
        /// seconds.
        /// </summary>
        public const int TimeoutMilliseconds = 20000;

        public static ProbeAnswer Ask(string exePath)
        {
            ProcessStartInfo info = new ProcessStartInfo(exePath, "version");
            List<string> lines = new List<string>();
            // Output lines arrive on a thread-pool thread, so every access to lines goes through
            // this lock.
            object gate = new object();
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.CreateNoWindow = true;
            info.WorkingDirectory = Path.GetDirectoryName(exePath);
            try
            {
                using (Process process = new Process())
                {
                    process.StartInfo = info;
                    process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
                    {
                        if (e.Data != null) { lock (gate) { lines.Add(e.Data); } }
                    };
                    // Standard error is read and discarded so a chatty candidate cannot block on a
                    // full error pipe.
                    process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) { };
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    if (!process.WaitForExit(TimeoutMilliseconds))
                    {
                        // Failures to kill are ignored; the answer is already a refusal whatever
                        // happens to the process.
                        try { process.Kill(); process.WaitForExit(10000); } catch (Exception) { }
                        return new ProbeAnswer(false, null, null, "It did not answer within "
                            + (TimeoutMilliseconds / 1000) + " seconds.");
                    }
                    // The parameterless wait ensures the asynchronous output handlers have
                    // finished before lines is read.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        return new ProbeAnswer(false, null, null, "It ended with exit code "
                            + process.ExitCode + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                return new ProbeAnswer(false, null, null, "It could not be started: " + ex.Message);
            }

            lock (gate)
            {
                // Exactly two lines in this order; any extra output, even a blank line, makes the
                // answer unusable.
                if (lines.Count != 2
                    || !lines[0].StartsWith("version=", StringComparison.Ordinal)
                    || !lines[1].StartsWith("build=", StringComparison.Ordinal))
                {
                    return new ProbeAnswer(false, null, null, "It answered " + lines.Count
                            + " line(s) that are not version= and build=.");
                }
                return new ProbeAnswer(true, lines[0].Substring("version=".Length),
                    lines[1].Substring("build=".Length), string.Empty);
            }
        }
    }
}
