using System;
using System.IO;
using System.Text;
using System.Threading;

namespace BrataDex.Gui
{
    /// <summary>
    /// One overview window per reply folder, between processes. The lock is a byte range held with
    /// FileStream.Lock on a file in the temp folder, which is honoured between processes on Windows
    /// and on Mono alike (named mutexes and events are process-local on Mono). A launch asks the
    /// open window to refresh by creating a signal file that the window polls; a handoff for that
    /// window is parked beside it.
    /// </summary>
    internal static class OverviewWindowLock
    {
        private const int PollMilliseconds = 500;

        /// <summary>Null when another window already holds this folder.</summary>
        public static IDisposable TryHold(string folder)
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(PathFor(folder, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
                stream.Lock(0, 1);
                return new Hold(stream);
            }
            catch (Exception)
            {
                if (stream != null) { stream.Dispose(); }
                return null;
            }
        }

        /// <summary>True when a window holds this folder; it then re-reads on its next poll.</summary>
        public static bool SignalOpenWindow(string folder)
        {
            IDisposable probe = TryHold(folder);
            if (probe != null)
            {
                probe.Dispose();
                return false;
            }
            try
            {
                File.WriteAllText(PathFor(folder, ".signal"), DateTime.UtcNow.ToString("o"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// An auto-reset event set whenever a launch signals this folder's window; null on failure.
        /// Closing it stops the polling.
        /// </summary>
        public static EventWaitHandle CreateRefreshSignal(string folder)
        {
            try
            {
                return new SignalFileEvent(PathFor(folder, ".signal"));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parks the handoff for the open window. Highlights of a handoff parked earlier and not
        /// yet taken are kept, so two quick launches lose none.
        /// </summary>
        public static void LeavePendingHandoff(OverviewHandoff handoff)
        {
            string pending = PathFor(handoff.ReplyFolder, ".pending");
            OverviewHandoff earlier = TakePendingHandoff(handoff.ReplyFolder);
            if (earlier != null)
            {
                for (int i = 0; i < earlier.HighlightFiles.Count; i++)
                {
                    if (!handoff.HighlightFiles.Contains(earlier.HighlightFiles[i])) { handoff.HighlightFiles.Add(earlier.HighlightFiles[i]); }
                }
            }
            string written = handoff.WriteToTempFile();
            try
            {
                File.Delete(pending);
                File.Move(written, pending);
            }
            catch (Exception)
            {
                TryDelete(written);
                throw;
            }
        }

        public static void DropPendingHandoff(string folder)
        {
            TryDelete(PathFor(folder, ".pending"));
        }

        /// <summary>Reads and deletes the parked handoff; null when none is parked or it is unreadable.</summary>
        public static OverviewHandoff TakePendingHandoff(string folder)
        {
            string pending = PathFor(folder, ".pending");
            if (!File.Exists(pending))
            {
                return null;
            }
            try
            {
                return OverviewHandoff.Read(pending);
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                TryDelete(pending);
            }
        }

        /// <summary>
        /// The CLI and receive-all spell the folder differently, so the key is the full path without
        /// a trailing separator, case folded, hashed.
        /// </summary>
        private static string PathFor(string folder, string suffix)
        {
            string normal = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToUpperInvariant();
            string key = Security.HashHelper.ComputeSha256Hex(Encoding.UTF8.GetBytes(normal)).Substring(0, 16);
            return Path.Combine(Path.GetTempPath(), "bratadex-overview-" + key + suffix);
        }

        private static void TryDelete(string path)
        {
            try { File.Delete(path); }
            catch (Exception) { }
        }

        private sealed class Hold : IDisposable
        {
            private FileStream stream;

            public Hold(FileStream stream)
            {
                this.stream = stream;
            }

            public void Dispose()
            {
                if (stream == null) { return; }
                try { stream.Unlock(0, 1); }
                catch (Exception) { }
                stream.Dispose();
                stream = null;
            }
        }

        /// <summary>Sets itself when the signal file appears, and deletes the file.</summary>
        private sealed class SignalFileEvent : EventWaitHandle
        {
            private readonly string signalPath;
            private readonly Timer timer;

            public SignalFileEvent(string signalPath) : base(false, EventResetMode.AutoReset)
            {
                this.signalPath = signalPath;
                timer = new Timer(Poll, null, 0, PollMilliseconds);
            }

            private void Poll(object state)
            {
                try
                {
                    if (File.Exists(signalPath))
                    {
                        File.Delete(signalPath);
                        Set();
                    }
                }
                catch (Exception)
                {
                    // Closed meanwhile, or the file is busy: the next tick tries again.
                }
            }

            protected override void Dispose(bool explicitDisposing)
            {
                if (explicitDisposing) { timer.Dispose(); }
                base.Dispose(explicitDisposing);
            }
        }
    }
}
