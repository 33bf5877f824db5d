namespace BrataDex.Commands
{
    internal static class Md5VerificationStates
    {
        public const string Verified = "verified";
        public const string Mismatch = "mismatch";
        public const string NotVerifiable = "not-verifiable";
        public const string NotProvided = "not-provided";

        public static bool IsIntegrityWarning(string state)
        {
            // String == compares the values, ordinal and case-sensitive. not-provided is not a
            // warning.
            return state == Mismatch || state == NotVerifiable;
        }
    }
}
