namespace BrataDex.Status
{
    /// <summary>
    /// Process exit codes of the command-line invocations.
    /// </summary>
    internal static class ExitCodes
    {
        public const int Success = 0;
        public const int Failure = 1;
        public const int Usage = 2;
        public const int Pending = 3;
    }
}
