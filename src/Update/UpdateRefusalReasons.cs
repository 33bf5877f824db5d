using BrataDex.Status;

namespace BrataDex.Update
{
    /// <summary>
    /// Reasons a manifest is refused, without entering the update — each one is a
    /// sentence for the operator (<see cref="FailureAdvice.ForUpdateRefusal"/>).
    /// </summary>
    internal static class UpdateRefusalReasons
    {
        // Reading the source.
        public const string SourceNotAllowed = "source-not-allowed";

        // The connection.
        public const string NameNotResolved = "name-not-resolved";
        public const string NoConnection = "no-connection";
        public const string Timeout = "timeout";
        public const string TransferFailed = "transfer-failed";
        public const string ProxyRefused = "proxy-refused";
        public const string HttpStatus = "http-status";
        public const string CertificateNotTrusted = "certificate-not-trusted";
        public const string SecureChannelFailed = "secure-channel-failed";
        public const string InsecureRedirect = "insecure-redirect";

        // Fetching the material.
        public const string NotFound = "not-found";
        public const string AccessDenied = "access-denied";

        // The signature and the file.
        public const string NotAuthentic = "not-authentic";
        public const string FileMismatch = "file-mismatch";

        // The machine.
        public const string RuntimeTooOld = "runtime-too-old";

        // The installation.
        public const string Busy = "busy";
        public const string FolderNotWritable = "folder-not-writable";
        public const string DoesNotStart = "does-not-start";

        /// <summary>
        /// Used for every exception that is not an UpdateRefusedException and was not classified.
        /// </summary>
        public const string Unexpected = "unexpected";
    }
}
