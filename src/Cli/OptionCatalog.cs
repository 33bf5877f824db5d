/*
 * Defines every recognised long option. For each, it records whether the option consumes the
 * following argument and the error text shown when a command does not accept it. The table is
 * built once into a case-insensitive dictionary held in a static field. RawArguments.Parse uses
 * Find to decide whether to read a value, and EnsureFullyConsumed uses the stored message for a
 * known option a command left unconsumed. Any flag missing from the table is treated as unknown.
 */
using System;
using System.Collections.Generic;

namespace BrataDex.Cli
{
    internal static class OptionCatalog
    {
        /// <summary>
        /// These exact spellings are what commands pass to TakeOption and TakeFlag; matching
        /// ignores case.
        /// </summary>
        public const string InputPath = "--input-path";
        public const string OutputPath = "--output-path";
        public const string ConfirmationOutputPath = "--confirmation-output-path";
        public const string StatePath = "--state-path";
        public const string MaxWaitSeconds = "--max-wait-seconds";
        public const string PollIntervalSeconds = "--poll-interval-seconds";
        public const string LogPath = "--log-path";
        public const string Quiet = "--quiet";
        public const string ResultFile = "--result-file";
        public const string Seriennummer = "--seriennummer";
        public const string Kundenpasswort = "--kundenpasswort";
        public const string KundenpasswortFile = "--kundenpasswort-file";
        public const string KeepKundenpasswortFile = "--keep-kundenpasswort-file";
        public const string CredentialsStdin = "--credentials-stdin";
        public const string IntegrationLog = "--integration-log";
        public const string DangerousAllowSecretOutput = "--dangerous-allow-secret-output";
        public const string DebugSaveRequestCopy = "--debug-save-request-copy";
        public const string ArchiveAndDelete = "--archive-and-delete";
        public const string PrintReceivedFiles = "--print-received-files";
        public const string DryRun = "--dry-run";
        public const string PrintFromResultFile = "--from-result-file";
        public const string ShowPrintReady = "--show-print-ready";
        public const string Check = "--check";
        public const string OfferDeleteOnRejection = "--offer-delete-on-rejection";
        public const string DebugStatus = "--debug-status";
        public const string DebugOperation = "--debug-operation";
        public const string DebugKind = "--debug-kind";

        /// <summary>
        /// Scope templates take the flag through {0} via Format, so options sharing a scope share
        /// one wording.
        /// </summary>
        private const string OperationScope = "The {0} option is only valid for send, send-with-confirmation, list, and receive.";
        private const string SendScope = "The {0} option is only valid for the send and send-with-confirmation commands.";
        private const string ConfirmationScope = "The {0} option is only valid for the send-with-confirmation and receive-all commands.";
        private const string SetCredentialsScope = "The {0} option is only valid for the set-credentials command.";
        /// <summary>
        /// Fixed text rather than a template because both credential options give the same message.
        /// </summary>
        private const string CredentialPairScope = "The --seriennummer and --kundenpasswort options are only valid for the set-credentials command.";

        /// <summary>
        /// Filled by a static initializer on first use of the class, before any Find call can run.
        /// </summary>
        private static readonly Dictionary<string, OptionSpec> Specs = BuildSpecs();

        /// <summary>
        /// Returns null for an empty or unrecognised flag. Because the dictionary ignores case,
        /// "--Output-Path" finds the same spec as "--output-path".
        /// </summary>
        public static OptionSpec Find(string flag)
        {
            if (string.IsNullOrEmpty(flag))
            {
                return null;
            }

            OptionSpec spec;
            if (!Specs.TryGetValue(flag, out spec))
            {
                return null;
            }

            return spec;
        }

        private static Dictionary<string, OptionSpec> BuildSpecs()
        {
            Dictionary<string, OptionSpec> specs = new Dictionary<string, OptionSpec>(StringComparer.OrdinalIgnoreCase);

            // Options passed true here take the next argument as their value; those passed false
            // are bare flags.
            Add(specs, new OptionSpec(InputPath, true, Format(SendScope, InputPath)));
            Add(specs, new OptionSpec(OutputPath, true, Format(OperationScope, OutputPath)));
            Add(specs, new OptionSpec(ConfirmationOutputPath, true, Format(ConfirmationScope, ConfirmationOutputPath)));
            Add(specs, new OptionSpec(StatePath, true, Format(ConfirmationScope, StatePath)));
            Add(specs, new OptionSpec(MaxWaitSeconds, true, Format(ConfirmationScope, MaxWaitSeconds)));
            Add(specs, new OptionSpec(PollIntervalSeconds, true, Format(ConfirmationScope, PollIntervalSeconds)));
            Add(specs, new OptionSpec(LogPath, true, Format(SetCredentialsScope, LogPath)));
            Add(specs, new OptionSpec(Seriennummer, true, CredentialPairScope));
            Add(specs, new OptionSpec(Kundenpasswort, true, CredentialPairScope));
            Add(specs, new OptionSpec(KundenpasswortFile, true, Format(SetCredentialsScope, KundenpasswortFile)));
            Add(specs, new OptionSpec(DebugStatus, true, "The --debug-status option is only valid for the debug-write-error-notification command."));
            Add(specs, new OptionSpec(DebugOperation, true, "The --debug-operation option is only valid for the debug-write-error-notification command."));
            Add(specs, new OptionSpec(DebugKind, true, "The --debug-kind option is only valid for the debug-write-error-notification command."));
            Add(specs, new OptionSpec(Quiet, false, Format(OperationScope, Quiet)));
            Add(specs, new OptionSpec(ResultFile, true, Format(OperationScope, ResultFile)));
            Add(specs, new OptionSpec(KeepKundenpasswortFile, false, Format(SetCredentialsScope, KeepKundenpasswortFile)));
            Add(specs, new OptionSpec(CredentialsStdin, false, Format(SetCredentialsScope, CredentialsStdin)));
            Add(specs, new OptionSpec(IntegrationLog, false, Format(OperationScope, IntegrationLog)));
            Add(specs, new OptionSpec(DangerousAllowSecretOutput, false, "The --dangerous-allow-secret-output option is only valid for the debug-show-api-keys command."));
            Add(specs, new OptionSpec(DebugSaveRequestCopy, false, "The --debug-save-request-copy option is only valid for the send and send-with-confirmation commands."));
            Add(specs, new OptionSpec(ArchiveAndDelete, false, Format(SendScope, ArchiveAndDelete)));
            Add(specs, new OptionSpec(PrintReceivedFiles, false, Format(ConfirmationScope, PrintReceivedFiles)));
            Add(specs, new OptionSpec(DryRun, false, "The --dry-run option is only valid for the print-files and rebuild-print-ready commands."));
            Add(specs, new OptionSpec(PrintFromResultFile, true, "The --from-result-file option is only valid for the print-files command."));
            Add(specs, new OptionSpec(ShowPrintReady, false, "The --show-print-ready option is only valid for the receive-all command."));
            Add(specs, new OptionSpec(Check, false, "The --check option is only valid for the update command."));
            Add(specs, new OptionSpec(OfferDeleteOnRejection, false, Format(SendScope, OfferDeleteOnRejection)));

            return specs;
        }

        /// <summary>
        /// Uses the indexer, so a flag added twice keeps the later spec instead of throwing.
        /// </summary>
        private static void Add(Dictionary<string, OptionSpec> specs, OptionSpec spec)
        {
            specs[spec.Flag] = spec;
        }

        /// <summary>
        /// For example, Format(SendScope, "--input-path") yields "The --input-path option is only
        /// valid for the send and send-with-confirmation commands."
        /// </summary>
        private static string Format(string template, string flag)
        {
            return string.Format(template, flag);
        }
    }
}
