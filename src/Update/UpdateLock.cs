using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrataDex.Update {
    /// <summary>
    /// A per-folder lock for the updater: an exclusively-held file called
    /// <c>bratadex.update.lock</c>, beside the program.
    /// <para>
    /// The file is opened with <see cref="FileShare.None"/> and
    /// <see cref="FileOptions.DeleteOnClose"/>: the lock is the open handle,
    /// and the file goes away when <see cref="Dispose"/> closes it. Another
    /// updater waits for it and gives up after a while.
    /// </para>
    /// </summary>
    internal sealed class UpdateLock : IDisposable {
        public const string FileName = "bratadex.update.lock";
        const int WaitMilliseconds = 10 * 1000;
        const int SharingViolation = 32;
        const int LockViolation = 33;

        readonly FileStream stream;

        UpdateLock(FileStream stream) {
            this.stream = stream;
        }

        /// <summary>Takes the lock in <paramref name="folder"/>, waiting for another holder to let go.</summary>
        public static UpdateLock Acquire(string folder) {
            // The lock file sits in the program folder, so it guards that one installation, not
            // the whole machine.
            string path = Path.Combine(folder, FileName);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(WaitMilliseconds);
            while (true) {
                try {
                    // DeleteOnClose removes the file when the handle closes, including when the
                    // process ends without disposing it, so no stale lock is left behind.
                    return new UpdateLock(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
                } catch (UnauthorizedAccessException ex) {
                    throw new UpdateRefusedException("folder-not-writable", "The program folder is not writable: " + ex.Message, 0, ex);
                } catch (IOException ex) {
                    // Only a sharing or lock violation means another holder; any other IO error
                    // fails at once.
                    if (!IsInUse(ex)) {
                        throw new UpdateRefusedException("folder-not-writable", "The lock file could not be created: " + ex.Message, 0, ex);
                    }
                    // Gives up after ten seconds, trying about every quarter second.
                    if (DateTime.UtcNow >= deadline) {
                        throw new UpdateRefusedException("busy", "Another update of this folder is running (" + path + ").", 0, ex);
                    }
                    Thread.Sleep(250);
                }
            }
        }

        public static bool IsInUse(IOException ex) {
            // The low 16 bits of the HRESULT hold the Win32 error: 32 is a sharing violation, 33 a
            // lock violation.
            int hr = Marshal.GetHRForException(ex) & 0xffff;
            return hr == SharingViolation || hr == LockViolation;
        }

        public void Dispose() {
            stream.Dispose();
        }
    }

    /// <summary>
    /// An update that was refused; <see cref="Reason"/> says why in a short
    /// token, the message in words.
    /// </summary>
    internal sealed class UpdateRefusedException : Exception {
        public UpdateRefusedException(string reason, string detail) : this(reason, detail, 0, null) {
        }

        public UpdateRefusedException(string reason, string detail, int httpStatus, Exception inner) : base(detail, inner) {
            Reason = reason;
            HttpStatus = httpStatus;
        }

        /// <summary>A short, ASCII token: not-authentic, access-denied…</summary>
        public string Reason { get; private set; }
        /// <summary>The HTTP status of a refused network fetch; 0 otherwise.</summary>
        public int HttpStatus { get; private set; }
    }
}
