using System;
using System.Collections.Generic;
using System.IO;

namespace BrataDex.Notifications
{
    /// <summary>
    /// One notification window of each kind at a time, across processes: the "show-error" child
    /// holds the slot of its kind for the whole lifetime of its window, and UserNotifier asks
    /// whether a slot is taken before it starts another child.
    /// </summary>
    /// <remarks>
    /// The slot is a byte lock on a file in the temp folder. A named Mutex and FileShare.None only
    /// work inside one process on Mono, while a byte lock works between processes on Windows and
    /// Mono alike. A POSIX byte lock is per process and is dropped when any handle of that process
    /// to the file closes, so slots held by this process are tracked here and never probed on disk.
    /// </remarks>
    internal static class NotificationWindowLock
    {
        private static readonly object SyncRoot = new object();
        private static readonly Dictionary<NotificationWindowKind, FileStream> HeldHere = new Dictionary<NotificationWindowKind, FileStream>();

        /// <summary>True while a notification window of this kind is open, in any process.</summary>
        public static bool IsOpen(NotificationWindowKind kind)
        {
            IDisposable probe = TryHold(kind);

            if (probe == null)
            {
                return true;
            }

            probe.Dispose();
            return false;
        }

        /// <summary>
        /// Takes the slot of this kind; null when another window holds it. Disposing the result
        /// frees the slot, and so does the end of the process.
        /// </summary>
        public static IDisposable TryHold(NotificationWindowKind kind)
        {
            lock (SyncRoot)
            {
                if (HeldHere.ContainsKey(kind))
                {
                    return null;
                }

                FileStream stream = new FileStream(LockFilePath(kind), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

                try
                {
                    stream.Lock(0, 1);
                }
                catch (IOException)
                {
                    // Locked by another process: its window is open.
                    stream.Dispose();
                    return null;
                }

                HeldHere.Add(kind, stream);
                return new Hold(kind);
            }
        }

        private static string LockFilePath(NotificationWindowKind kind)
        {
            // The file itself stays; only its lock says whether the window is open.
            return Path.Combine(Path.GetTempPath(), "bratadex-notification-" + kind.ToString().ToLowerInvariant() + ".lock");
        }

        private sealed class Hold : IDisposable
        {
            private readonly NotificationWindowKind kind;

            public Hold(NotificationWindowKind kind)
            {
                this.kind = kind;
            }

            public void Dispose()
            {
                lock (SyncRoot)
                {
                    FileStream stream;

                    if (!HeldHere.TryGetValue(kind, out stream))
                    {
                        return;
                    }

                    HeldHere.Remove(kind);
                    // Closing the handle releases the byte lock as well.
                    stream.Dispose();
                }
            }
        }
    }
}
