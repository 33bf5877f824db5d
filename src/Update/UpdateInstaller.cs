using System;
using System.IO;
using System.Threading;
using BrataDex.Cli;
using BrataDex.Logging;

namespace BrataDex.Update {
    /// <summary>The outcome of an <see cref="UpdateInstaller.Install"/>.</summary>
    internal sealed class UpdateInstallResult {
        /// <summary>
        /// PreviousFile is never null, so callers can test it for emptiness alone.
        /// </summary>
        UpdateInstallResult(bool installed, bool alreadyCurrent, string previousFile, Version installedVersion) {
            Installed = installed;
            AlreadyCurrent = alreadyCurrent;
            PreviousFile = previousFile ?? string.Empty;
            InstalledVersion = installedVersion;
        }

        /// <summary>The new program is in place, checked and answering.</summary>
        public bool Installed { get; private set; }
        /// <summary>The program of the same or greater version already held this path; nothing was done.</summary>
        public bool AlreadyCurrent { get; private set; }
        /// <summary>
        /// The previous program, set aside beside the new one. Empty when
        /// nothing was done.
        /// </summary>
        public string PreviousFile { get; private set; }
        /// <summary>The version already in place when nothing was done; otherwise null.</summary>
        public Version InstalledVersion { get; private set; }

        /// <summary>
        /// True when the swap started but could neither finish nor be undone;
        /// <see cref="PreviousFile"/> then names the set-aside program.
        /// </summary>
        public bool IsIncomplete {
            // Follows from the factories: Incomplete is the only one that sets both flags false.
            get { return !Installed && !AlreadyCurrent; }
        }

        public static UpdateInstallResult Done(string previousFile) {
            return new UpdateInstallResult(true, false, previousFile, null);
        }

        public static UpdateInstallResult Current(Version installedVersion) {
            return new UpdateInstallResult(false, true, string.Empty, installedVersion);
        }

        public static UpdateInstallResult Incomplete(string previousFile) {
            return new UpdateInstallResult(false, false, previousFile, null);
        }
    }

    /// <summary>
    /// Puts a verified program file in place of the program beside it.
    /// <para>The order is:</para>
    /// <list type="number">
    ///   <item>the new program is downloaded into a staging folder and its
    ///         name, version, machine type and answer are checked;</item>
    ///   <item>the running program is set aside, renamed beside itself;</item>
    ///   <item>the staged file takes the program's name;</item>
    ///   <item>the program path is asked for its version once more: the new
    ///         version and a release build, or the previous program is put
    ///         back.</item>
    /// </list>
    /// </summary>
    internal static class UpdateInstaller {
        public const string StagingFolderName = "bratadex.update";
        public const string PreviousSuffix = ".previous";
        /// <summary>
        /// Five attempts with sleeps of 200, 400, 600 and 800 ms in between, about two seconds in
        /// all, before a rename is given up.
        /// </summary>
        const int RenameAttempts = 5;
        public static UpdateInstallResult Install(string programPath, FetchedManifest fetched, SignedManifest manifest, Logger logger) {
            // Only an existing .exe path is updated; the staging, backup and lock files are all
            // placed beside it.
            if (string.IsNullOrEmpty(programPath) || !programPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(programPath)) {
                throw new UpdateRefusedException("unexpected", "The program path is unknown: " + (programPath ?? "(empty)"));
            }
            string folder = Path.GetDirectoryName(programPath);
            string staging = Path.Combine(folder, StagingFolderName);
            string staged = Path.Combine(staging, Path.GetFileName(programPath));

            // Everything from the version check to the staging cleanup runs under the folder lock,
            // so two updaters never share one staging folder or backup.
            using (UpdateLock.Acquire(folder)) {
                // Read under the lock so an update finished by another updater while this one
                // waited is seen as already current.
                Version running = ProgramFile.ReadVersion(programPath);
                // A null version (unreadable program) does not count as current, so the update
                // goes ahead.
                if (running != null && running >= manifest.Version) {
                    Log(logger, "event=update-already-current installedVersion=" + running.ToString(3) + ".");
                    return UpdateInstallResult.Current(running);
                }

                PrepareStaging(staging);
                try {
                    UpdateFetcher.DownloadProgram(fetched, manifest, staged, logger);
                    Log(logger, "event=update-downloaded size=" + manifest.Size + " sha256=" + manifest.Sha256 + ".");

                    CheckIdentity(staged, manifest);
                    // The staged program is run once before the swap, so a file that will not
                    // start never replaces the running one.
                    CheckAnswer(ExecutableProbe.Ask(staged), manifest, "before it was put in place");
                    Log(logger, "event=update-staged-program-answers version=" + manifest.VersionText + ".");

                    return Swap(programPath, staged, staging, manifest, logger);
                } finally {
                    // Runs on success and failure alike; on success the staged file has already
                    // been moved out, and a rejected program moved here is removed with it.
                    TryDeleteFolder(staging);
                }
            }
        }

        // --- the swap ----------------------------------------------------

        static UpdateInstallResult Swap(string programPath, string staged, string stagingFolder, SignedManifest manifest, Logger logger) {
            // A fresh time-stamped name, so an earlier backup is never overwritten by the rename.
            string backup = NewBackupPath(programPath);

            // Renaming a running .exe is allowed on Windows where deleting or overwriting it is
            // not; this is why the old program is moved rather than replaced.
            MoveWithRetry(programPath, backup, "busy", "The program file could not be renamed");
            Log(logger, "event=update-backup-made backup=" + backup + ".");

            try {
                FailIfAsked("swap");
                MoveWithRetry(staged, programPath, "busy", "The new program could not be put in place");
            } catch (UpdateRefusedException ex) {
                // Only a successful restore allows a plain refusal; otherwise the program path may
                // be empty and the result must say where the backup is.
                if (TryRestore(backup, programPath)) {
                    throw new UpdateRefusedException(ex.Reason, ex.Message + " The previous program was put back.", 0, ex);
                }
                LogError(logger, "event=update-incomplete step=swap backup=" + backup + ".", ex);
                return UpdateInstallResult.Incomplete(backup);
            }

            // Asked again from its final path, since a program can behave differently there than
            // in the staging folder.
            ProbeAnswer answer = ExecutableProbe.Ask(programPath);
            if (!answer.Answered || answer.Version != manifest.VersionText || answer.Build != "release") {
                // The rejected program is moved into staging so the finally block in Install
                // removes it.
                string rejected = Path.Combine(stagingFolder, "rejected-" + Path.GetFileName(programPath));
                // Restoring happens only after the new program is moved away; if either step
                // fails, the backup stays where it is and is reported.
                if (TryMove(programPath, rejected) && TryRestore(backup, programPath)) {
                    throw new UpdateRefusedException("does-not-start",
                        "The new program did not answer from the program path (" + Describe(answer) + "). The previous program was put back.");
                }
                LogError(logger, "event=update-incomplete step=probe backup=" + backup + ".", null);
                return UpdateInstallResult.Incomplete(backup);
            }

            Log(logger, "event=update-installed version=" + manifest.VersionText + " backup=" + backup + ".");
            return UpdateInstallResult.Done(Tidy(programPath, backup, logger));
        }

        /// <summary>
        /// Renames the backup to "&lt;program&gt;.previous", replacing an older
        /// one; if that fails, the time-stamped backup is kept. Other
        /// time-stamped backups are removed. Returns the file that was kept.
        /// </summary>
        static string Tidy(string programPath, string backup, Logger logger) {
            string named = programPath + PreviousSuffix;
            string kept = backup;

            try {
                // Attributes are reset first because File.Delete fails on a read-only file.
                if (File.Exists(named)) {
                    File.SetAttributes(named, FileAttributes.Normal);
                    File.Delete(named);
                }
                // If this move fails, the stamped backup is kept, and the cleanup below spares it
                // by comparing with kept.
                File.Move(backup, named);
                kept = named;
            } catch (Exception ex) {
                Log(logger, "event=update-previous-kept-stamped reason=" + ex.GetType().Name + " file=" + backup + ".");
            }

            try {
                // Matches only stamped backups ("<program>.previous-…"); the plain ".previous"
                // file has no dash and is never listed.
                string[] others = Directory.GetFiles(Path.GetDirectoryName(programPath), Path.GetFileName(programPath) + PreviousSuffix + "-*");
                for (int i = 0; i < others.Length; i++) {
                    if (!string.Equals(others[i], kept, StringComparison.OrdinalIgnoreCase)) {
                        try {
                            File.SetAttributes(others[i], FileAttributes.Normal);
                            File.Delete(others[i]);
                        } catch (Exception) { /* left for a later update */ }
                    }
                }
            } catch (Exception) { /* the update itself is done */ }

            return kept;
        }

        static void PrepareStaging(string stagingFolder) {
            try {
                // Leftovers from an interrupted update are removed so CopyHashed's CreateNew finds
                // no file.
                if (Directory.Exists(stagingFolder)) Directory.Delete(stagingFolder, true);
                Directory.CreateDirectory(stagingFolder);
            } catch (UnauthorizedAccessException ex) {
                throw new UpdateRefusedException("folder-not-writable", "The staging folder could not be created: " + ex.Message, 0, ex);
            } catch (IOException ex) {
                throw new UpdateRefusedException("busy", "The staging folder is in use: " + ex.Message, 0, ex);
            }
        }

        /// <summary>
        /// The staged file is the program the manifest names, by its own
        /// assembly name, version and PE header.
        /// </summary>
        static void CheckIdentity(string staged, SignedManifest manifest) {
            System.Reflection.AssemblyName name;
            // The manifest version with a zero revision is what the assembly must declare, e.g.
            // manifest 2.4.1 requires assembly version 2.4.1.0.
            Version expected = new Version(manifest.Version.Major, manifest.Version.Minor, manifest.Version.Build, 0);
            try {
                // Reads the assembly name from metadata without loading it, so the staged file
                // runs no code here.
                name = System.Reflection.AssemblyName.GetAssemblyName(staged);
            } catch (Exception ex) {
                throw new UpdateRefusedException("not-authentic", "The downloaded file is not a .NET program: " + ex.Message, 0, ex);
            }
            if (!string.Equals(name.Name, "bratadex", StringComparison.OrdinalIgnoreCase)) {
                throw new UpdateRefusedException("not-authentic", "The downloaded program is " + name.Name + ", not bratadex.");
            }
            if (name.Version != expected) {
                throw new UpdateRefusedException("not-authentic",
                    "The downloaded program is version " + name.Version + ", not " + expected + ".");
            }
            // A PE32 (x86) binary: the headers say so, whatever it is called.
            if (!IsX86(staged)) {
                throw new UpdateRefusedException("not-authentic", "The downloaded program is not built for x86.");
            }
        }

        static void CheckAnswer(ProbeAnswer answer, SignedManifest manifest, string when) {
            if (!answer.Answered) {
                throw new UpdateRefusedException("does-not-start", "The new program did not answer " + when + ": " + answer.Detail);
            }
            if (answer.Build != "release" || answer.Version != manifest.VersionText) {
                throw new UpdateRefusedException("not-authentic",
                    "The new program reports version=" + answer.Version + " build=" + answer.Build + " " + when + ".");
            }
        }

        /// <summary>
        /// True for a PE binary whose machine type is x86 (IMAGE_FILE_MACHINE_I386).
        /// </summary>
        static bool IsX86(string path) {
            byte[] header = new byte[4096];
            int read;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                read = stream.Read(header, 0, header.Length);
            }
            // A PE file begins with "MZ", and bytes 60 to 63 hold the offset of the PE header.
            if (read < 64 || header[0] != 0x4d || header[1] != 0x5a) return false; // 4dh 5ah 'MZ'
            int peOffset = BitConverter.ToInt32(header, 60);
            // The offset must leave room for the four-byte signature and two-byte machine field
            // within the bytes read.
            if (peOffset < 0 || peOffset + 6 > read || BitConverter.ToUInt32(header, peOffset) != 0x00004550) return false; // 50h 45h, 00h, 00h "PE"
            return BitConverter.ToUInt16(header, peOffset + 4) == 0x014c; // IMAGE_FILE_MACHINE_I386
        }

        // --- files -------------------------------------------------------

        static void MoveWithRetry(string from, string to, string reason, string what) {
            for (int attempt = 1; ; attempt++) {
                try {
                    File.Move(from, to);
                    return;
                } catch (UnauthorizedAccessException ex) {
                    if (attempt >= RenameAttempts)
                        throw new UpdateRefusedException("folder-not-writable", what + ": " + ex.Message, 0, ex);
                } catch (IOException ex) {
                    if (attempt >= RenameAttempts) {
                        throw new UpdateRefusedException(reason, what + ": " + ex.Message, 0, ex);
                    }
                }
                // Renames often fail for a moment while a scanner or indexer holds the file open,
                // so each retry waits longer.
                Thread.Sleep(200 * attempt);
            }
        }

        static bool TryRestore(string backup, string programPath) {
            return TryMove(backup, programPath);
        }

        static bool TryMove(string from, string to) {
            try {
                MoveWithRetry(from, to, "busy", "move");
                return true;
            } catch (UpdateRefusedException) {
                return false;
            }
        }

        /// <summary>"&lt;programPath&gt;.previous-yyyyMMdd-HHmmss" that is not taken.</summary>
        static string NewBackupPath(string programPath) {
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string path = programPath + PreviousSuffix + "-" + stamp;
            // Backups made in the same second get "-2", "-3" and so on appended instead of
            // colliding.
            for (int i = 2; File.Exists(path); i++) path = programPath + PreviousSuffix + "-" + stamp + "-" + i;
            return path;
        }

        // --- test hooks --------------------------------------------------

        static void FailIfAsked(string step) {}

        // --- small things ------------------------------------------------

        static string Describe(ProbeAnswer answer) {
            if (!answer.Answered) return answer.Detail;
            return "version=" + answer.Version + " build=" + answer.Build;
        }

        /// <summary>
        /// The staging folder and its contents are disposable either way; a
        /// failure to remove them is ignored.
        /// </summary>
        static void TryDeleteFolder(string folder) {
            try {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            } catch (Exception) { /* left for the next update to clear */ }
        }

        static void Log(Logger logger, string message) {
            if (logger != null) logger.Info(message);
        }

        static void LogError(Logger logger, string message, Exception ex) {
            if (logger != null) logger.Error(message, ex);
        }
    }
}
