/*
 * Runs one command-line invocation and turns its outcome into an exit code, an operator notice
 * and, when --result-file is given, a result file. The two window modes, help and the version
 * report are answered before any settings load. Every other run loads settings, resolves and binds
 * a command, and runs it with a CommandContext that the command may fill with a report, a delete
 * offer, received file paths and an overview to open. Each catch block repeats the success tail of
 * notice, file list and result file, so a failed run still leaves all three.
 */
using System;
using BrataDex.Cli;
using BrataDex.Commands;
using BrataDex.Configuration;
using BrataDex.Credentials;
using BrataDex.Diagnostics;
using BrataDex.Logging;
using BrataDex.Notifications;
using BrataDex.Status;

namespace BrataDex
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // These locals are declared before the try so every catch block can use whatever was
            // set before the failure; logger is still null when the failure comes before it is
            // created, which each catch checks.
            Logger logger = null;
            SettingsStore settings = null;
            // Stays "(unknown)" when parsing fails before the name is read, so failure log lines
            // still carry a command value.
            string command = "(unknown)";
            // The "N" format gives 32 hex digits with no dashes; the same value goes into every
            // log line, notice and result file of this run.
            string correlationId = Guid.NewGuid().ToString("N");
            bool silent = false;
            string requestedResultFile = null;
            // A failure before the command resolves is reported under Maintenance.
            OperationKind operation = OperationKind.Maintenance;

            // Handed off before settings or logging exist; that program's own exit code is
            // returned unchanged.
            if (args != null && args.Length >= 1
                && string.Equals(args[0], "show-error", StringComparison.OrdinalIgnoreCase))
            {
                return ErrorDialogProgram.Run(args);
            }

            if (args != null && args.Length >= 1
                && string.Equals(args[0], "print-ready-window", StringComparison.OrdinalIgnoreCase))
            {
                return Gui.PrintReadyWindowProgram.Run(args);
            }

            // Help and version are checked outside the try, so they still work when settings
            // cannot be loaded.
            if (IsHelpRequest(args))
            {
                PrintUsage();
                return ExitCodes.Success;
            }

            if (VersionReport.IsRequest(args))
            {
                VersionReport.Print();
                return ExitCodes.Success;
            }

            try
            {
                settings = SettingsStore.Load();
                CredentialStore credentials = new CredentialStore(settings);
                CommandRegistry registry = new CommandRegistry();

                RawArguments raw = RawArguments.Parse(args);
                command = raw.CommandName;
                // Taken before the command is resolved, so an unknown command still has its usage
                // failure written to the requested result file.
                requestedResultFile = raw.TakeOption("--result-file");

                ICommand selected = registry.Resolve(command);
                if (selected == null)
                {
                    // ArgumentException lands in the usage catch and ends with ExitCodes.Usage.
                    throw new ArgumentException("Unknown command: " + command);
                }

                // From here on a failure is reported under the resolved command's kind.
                operation = selected.Operation;

                // A command that has no send verdict to record may not be given a result file.
                if (operation == OperationKind.Print && !string.IsNullOrEmpty(requestedResultFile))
                {
                    // Cleared before throwing, so the usage catch passes null rather than the
                    // rejected path to the file writers.
                    requestedResultFile = null;
                    throw new ArgumentException("The --result-file option is not valid for the " + command
                        + " command. A print run has no send verdict to record; use --from-result-file"
                        + " to print what an earlier run fetched.");
                }

                // These three kinds send nothing either, so they refuse a result file the same
                // way.
                if (operation == OperationKind.PrintPreparation
                    || operation == OperationKind.Overview
                    || operation == OperationKind.Update)
                {
                    if (!string.IsNullOrEmpty(requestedResultFile))
                    {
                        requestedResultFile = null;
                        throw new ArgumentException("The --result-file option is not valid for the "
                            + command + " command. It sends nothing, so it has no send verdict to record.");
                    }
                }

                string cliLogPath = raw.TakeOption("--log-path");
                silent = raw.TakeFlag("--quiet");

                // A --log-path option wins over the LogFilePath setting, which defaults to
                // "bratadex.log". The usage errors thrown above come before this line, so they are
                // never logged.
                logger = new Logger(string.IsNullOrEmpty(cliLogPath)
                    ? settings.GetSetting("LogFilePath", "bratadex.log")
                    : cliLogPath);
                logger.Info("event=startup command=" + command + " version="
                    + VersionReport.Text() + " correlationId=" + correlationId + ".");

                // Binding runs after the logger exists, so anything it throws is logged by the
                // catch that takes it.
                selected.Bind(raw);
                CommandContext context = new CommandContext(settings, credentials, logger, correlationId);
                int exitCode = selected.Execute(context);
                logger.Info("event=command-complete command=" + command + " correlationId=" + correlationId
                    + " exitCode=" + exitCode + ".");

                // A report the command set wins; otherwise one is derived from the operation and
                // the exit code.
                OperatorReport finalReport = context.Report ?? OperatorReport.FromExitCode(operation, exitCode);
                bool finalVisible;
                // Only a command that left a delete offer gets the longer Show call with the
                // input, archive folder and archived file paths.
                if (context.SendFailureDeleteOffer != null)
                {
                    SendFailureDeleteOffer offer = context.SendFailureDeleteOffer;
                    finalVisible = UserNotifier.Show(settings, finalReport, logger,
                        correlationId, silent, offer.InputFilePath,
                        offer.ArchiveDirectory, offer.ArchivedFilePath, true);
                }
                else
                {
                    finalVisible = UserNotifier.Show(settings, finalReport, logger,
                        correlationId, silent);
                }

                // The list of received files is written before the result file.
                ReceivedFileListFile.Write(requestedResultFile, context.ReceivedFilePaths, logger);

                // finalVisible, the value Show returned, is recorded in the result file next to
                // the exit code and message.
                ResultFileWriter.Write(requestedResultFile, operation, finalReport.Kind, exitCode,
                    OperatorMessageComposer.Build(finalReport,
                        logger == null ? string.Empty : logger.LogFilePath, correlationId),
                    string.Empty, correlationId, finalVisible, logger);
                // The overview opens only after the result file is written, and never in a quiet
                // run.
                if (context.OverviewAfterRun != null && !silent)
                {
                    Commands.PrintReadyOverviewLauncher.Launch(context.OverviewAfterRun, logger);
                }
                return exitCode;
            }
            catch (OperatorDataException advisory)
            {
                // The logger may still be null here, since settings loading and argument parsing
                // come before it exists.
                if (logger != null)
                {
                    logger.Error("event=command-failed category=" + advisory.Advice.LogCategory
                        + " command=" + command + " correlationId=" + correlationId
                        + " exitCode=" + ExitCodes.Failure + ".", advisory);
                }

                Console.Error.WriteLine(advisory.Advice.ConsoleMessage);
                // The advice carried by the exception sets both the console line and the notice.
                OperatorReport failure = OperatorReport.Failure(operation, advisory.Advice);
                bool finalVisible = UserNotifier.Show(settings, failure, logger, correlationId, silent);
                // A failed run fetched nothing it can list, so a list left by an earlier run goes.
                ReceivedFileListFile.Write(requestedResultFile, null, logger);
                ResultFileWriter.Write(requestedResultFile, operation, failure.Kind, ExitCodes.Failure,
                    OperatorMessageComposer.Build(failure, logger == null ? string.Empty : logger.LogFilePath, correlationId),
                    string.Empty, correlationId, finalVisible, logger);
                return ExitCodes.Failure;
            }
            catch (ArgumentException usage)
            {
                if (logger != null)
                {
                    // A usage failure is logged under the fixed category UsageError rather than
                    // one taken from advice.
                    logger.Error("event=command-failed category=UsageError command=" + command
                        + " correlationId=" + correlationId + " exitCode=" + ExitCodes.Usage + ".", usage);
                }
                Console.Error.WriteLine(usage.Message);
                PrintUsage();
                // ShowUsageError is not given the quiet flag.
                bool finalVisible = UserNotifier.ShowUsageError(settings, logger, correlationId);
                ReceivedFileListFile.Write(requestedResultFile, null, logger);
                // WriteFailure takes no operation kind and records ExitCodes.Usage.
                ResultFileWriter.WriteFailure(requestedResultFile, ExitCodes.Usage,
                    OperatorMessageComposer.BuildUsageError(logger == null ? string.Empty : logger.LogFilePath, correlationId),
                    correlationId, finalVisible, logger, false);
                return ExitCodes.Usage;
            }
            catch (Exception ex)
            {
                // Any other exception gets advice derived from the exception itself.
                FailureAdvice advice = FailureAdvice.ForException(ex);
                if (logger != null)
                {
                    logger.Error("event=command-failed category=" + advice.LogCategory
                        + " command=" + command + " correlationId=" + correlationId
                        + " exitCode=" + ExitCodes.Failure + ".", ex);
                }

                Console.Error.WriteLine(advice.ConsoleMessage);
                OperatorReport failure = OperatorReport.Failure(operation, advice);
                bool finalVisible = UserNotifier.Show(settings, failure, logger, correlationId, silent);
                ReceivedFileListFile.Write(requestedResultFile, null, logger);
                ResultFileWriter.Write(requestedResultFile, operation, failure.Kind, ExitCodes.Failure,
                    OperatorMessageComposer.Build(failure, logger == null ? string.Empty : logger.LogFilePath, correlationId),
                    string.Empty, correlationId, finalVisible, logger);
                return ExitCodes.Failure;
            }
        }

        /// <summary>
        /// Only the first argument counts: "HELP" and "--Help" match, while "-?" and "/?" are
        /// compared ordinally because they have no letters.
        /// </summary>
        private static bool IsHelpRequest(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return false;
            }

            string first = args[0];
            return string.Equals(first, "help", StringComparison.OrdinalIgnoreCase)
                || string.Equals(first, "--help", StringComparison.OrdinalIgnoreCase)
                || string.Equals(first, "-h", StringComparison.OrdinalIgnoreCase)
                || string.Equals(first, "-?", StringComparison.Ordinal)
                || string.Equals(first, "/?", StringComparison.Ordinal);
        }

        private static void PrintUsage()
        {
            // A fresh registry is built here because this also runs before the try and from catch
            // blocks where no registry may exist.
            new CommandRegistry().PrintUsage();
        }
    }
}
