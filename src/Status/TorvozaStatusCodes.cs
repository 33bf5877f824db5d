namespace BrataDex.Status
{
    /// <summary>
    /// Known TORVOZA result codes (status.statusCode), grouped by subsystem.
    /// Unknown codes are handled as not permanent.
    /// </summary>
    internal static class TorvozaStatusCodes
    {
        // Success.
        public const string Ok = "000";

        // ElmF file name problems.
        public const string FileNameTooLong = "401";
        public const string FileNameMissing = "402";
        public const string FileNotProcessed = "403";
        public const string FileStillProcessing = "404";
        public const string FileDuplicate = "405";
        public const string FileNotFound = "406";
        public const string NotAuthorizedForFile = "407";

        // TORVOZA enterprise errors.
        public const string InternalError = "500";

        // Certificate / credentials.
        public const string RequestExpired = "551";
        public const string NonceAlreadyUsed = "552";
        public const string SerialNotEntitled = "553";
        public const string NonceMissing = "554";
        public const string CreatedMissing = "555";
        public const string ApiKeyInvalid = "557";
        public const string CredentialsInvalid = "558";
        public const string ContentTypeNotAllowed = "559";
    }
}
