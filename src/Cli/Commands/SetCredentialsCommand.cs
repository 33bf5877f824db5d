/*
 * Stores the serial number and customer password for the current Windows user, taken either from
 * options or from standard input. Bind takes every option, rejects any option left over, and
 * rejects a password given twice or stdin mode mixed with explicit values. Execute resolves the
 * password file path, lets context.Credentials settle the final values and save them encrypted,
 * then passes the password file to the deletion helper whatever the outcome.
 */
using System;
using BrataDex.Credentials;
using BrataDex.Logging;
using BrataDex.Security;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    /// <summary>
    /// Stores service credentials encrypted for the current Windows user.
    /// </summary>
    internal sealed class SetCredentialsCommand : ICommand
    {
        /// <summary>
        /// Filled only by Bind and read by Execute, so Bind must run first.
        /// </summary>
        private string seriennummer;
        private string kundenpasswort;
        private string kundenpasswortFilePath;
        /// <summary>
        /// Accepted only together with a password file, and passed on to the deletion step in
        /// Execute.
        /// </summary>
        private bool keepKundenpasswortFile;
        private bool credentialsFromStdin;

        public string Name
        {
            get { return "set-credentials"; }
        }

        public OperationKind Operation
        {
            get { return OperationKind.Maintenance; }
        }

        public string[] UsageLines
        {
            get {
                return new string[] {
                    "  bratadex.exe set-credentials [--seriennummer <value>] [--kundenpasswort <value> | --kundenpasswort-file <file>] [--keep-kundenpasswort-file] [--log-path <file>]  (at least one value is required)",
                    "  bratadex.exe set-credentials --credentials-stdin [--log-path <file>]  (stdin: first line seriennummer, second line kundenpasswort)",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            seriennummer = args.TakeOption("--seriennummer");
            kundenpasswort = args.TakeOption("--kundenpasswort");
            kundenpasswortFilePath = args.TakeOption("--kundenpasswort-file");
            keepKundenpasswortFile = args.TakeFlag("--keep-kundenpasswort-file");
            credentialsFromStdin = args.TakeFlag("--credentials-stdin");
            // Runs before the checks below, so an unknown option is reported ahead of any conflict
            // between known ones.
            args.EnsureFullyConsumed(Name);

            // A literal password and a password file are two sources for the same value, e.g.
            // --kundenpasswort x --kundenpasswort-file p.txt fails here.
            if (!string.IsNullOrEmpty(kundenpasswort) && !string.IsNullOrEmpty(kundenpasswortFilePath))
            {
                throw new ArgumentException("Use either --kundenpasswort or --kundenpasswort-file, not both.");
            }

            if (credentialsFromStdin)
            {
                if (!string.IsNullOrEmpty(seriennummer)
                    || !string.IsNullOrEmpty(kundenpasswort)
                    || !string.IsNullOrEmpty(kundenpasswortFilePath)
                    || keepKundenpasswortFile)
                {
                    throw new ArgumentException("Use either --credentials-stdin or explicit --seriennummer/--kundenpasswort/--kundenpasswort-file/--keep-kundenpasswort-file values, not both.");
                }
            }
            else
            {
                if (keepKundenpasswortFile && string.IsNullOrEmpty(kundenpasswortFilePath))
                {
                    throw new ArgumentException("The --keep-kundenpasswort-file option requires --kundenpasswort-file.");
                }

                // Outside stdin mode at least one value must arrive, e.g. --seriennummer alone
                // passes these checks.
                if (string.IsNullOrEmpty(seriennummer)
                    && string.IsNullOrEmpty(kundenpasswort)
                    && string.IsNullOrEmpty(kundenpasswortFilePath))
                {
                    throw new ArgumentException("The set-credentials command requires at least one of --seriennummer, --kundenpasswort, --kundenpasswort-file, or --credentials-stdin.");
                }
            }
        }

        public int Execute(CommandContext context)
        {
            string seriennummerValue;
            string kundenpasswortValue;
            // Starts empty so the finally block has a path to pass even when resolving the file
            // path throws.
            string resolvedKundenpasswortFilePath = string.Empty;

            try
            {
                resolvedKundenpasswortFilePath = KundenpasswortFileReader.ResolveKundenpasswortFilePath(kundenpasswortFilePath);

                // The stdin flag and the raw options go to the credential store, which returns the
                // two values to save through the out parameters.
                context.Credentials.ResolveCredentialsForStorage(
                    credentialsFromStdin,
                    seriennummer,
                    kundenpasswort,
                    resolvedKundenpasswortFilePath,
                    out seriennummerValue,
                    out kundenpasswortValue);
                context.Credentials.SaveEncryptedCredentials(seriennummerValue, kundenpasswortValue);

                context.Logger.Info("stored credentials were updated for the current Windows user.");
                Console.WriteLine("Credentials were stored securely for the current Windows user.");
                return ExitCodes.Success;
            }
            finally
            {
                // Runs on success and on failure, so the password file is handed to the helper
                // even when reading or saving throws; the keep flag is passed along.
                KundenpasswortFileReader.DeleteKundenpasswortFile(resolvedKundenpasswortFilePath, keepKundenpasswortFile);
            }
        }
    }
}
