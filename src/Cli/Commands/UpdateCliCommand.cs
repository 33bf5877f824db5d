/*
 * Checks a signed update manifest against the installed program version and, unless only checking,
 * installs the newer file. Execute follows a fixed path: resolve the source, fetch the manifest
 * bytes, verify them with the trusted keys, compare versions, check the .NET Framework release,
 * then install. Each outcome writes key=value lines to standard output, sets context.Report for
 * the operator and returns an exit code, with UpToDate, Incomplete and Refused as the shared
 * endings. Any exception inside that path ends in Refused.
 */
using System;
using System.IO;
using BrataDex.Logging;
using BrataDex.Notifications;
using BrataDex.Status;
using BrataDex.Update;

namespace BrataDex.Cli.Commands
{
    /// <summary>
    /// Updates the installed program from the signed update manifest.
    /// <c>--check</c> only reports what is available
    /// and changes nothing, so the decision to install stays with the
    /// operator.
    /// </summary>
    internal sealed class UpdateCliCommand : ICommand
    {
        /// <summary>
        /// Fallback source, used when there are no settings and passed as the default for the
        /// UpdateManifestUrl setting.
        /// </summary>
        private const string DefaultManifestUrl = "https://updates.example/downloads/installer/bratadex-update.txt";

        /// <summary>
        /// Set by Bind from --check; when true, Execute stops before the runtime check and the
        /// installation.
        /// </summary>
        private bool checkOnly;

        public string Name
        {
            get { return "update"; }
        }

        public OperationKind Operation
        {
            get { return OperationKind.Update; }
        }

        public string[] UsageLines
        {
            get { return new[] { "  bratadex.exe update [--check] [--log-path <file>] [--quiet]  (installs a newer signed version; --check only reports)" }; }
        }

        public void Bind(RawArguments args)
        {
            checkOnly = args.TakeFlag("--check");
            args.EnsureFullyConsumed(Name);
        }

        public int Execute(CommandContext context)
        {
            Logger logger = context.Logger;
            // These steps sit outside the try, so an exception while resolving the path or version
            // is not turned into a refusal report.
            string programPath = ProgramFile.ResolvePath();
            // The version read from the program file wins; the running assembly's version is used
            // only when ReadVersion returns null.
            Version installed = ProgramFile.ReadVersion(programPath) ?? ProgramFile.RunningVersion();
            string configuredSource = context.Settings == null
                ? DefaultManifestUrl
                : context.Settings.GetSetting("UpdateManifestUrl", DefaultManifestUrl);

            Console.WriteLine("update.installedVersion=" + installed.ToString(3));
            Log(logger, "event=update-start check=" + (checkOnly ? "true" : "false")
                        + " installedVersion=" + installed.ToString(3)
                        + " programPath=" + programPath + ".");

            try
            {
                UpdateSource source = UpdateSource.Resolve(configuredSource);
                Console.WriteLine("update.source=" + source.Location);

                FetchedManifest fetched = UpdateFetcher.FetchManifest(source, logger);
                Log(logger, "event=update-manifest-fetched source=" + source.Location
                            + " bytes=" + fetched.Bytes.Length + ".");

                // Only a manifest that passes verification with the trusted keys is used from here
                // on; the fetched bytes also go to the installer below.
                SignedManifest manifest = SignedManifest.Verify(fetched.Bytes, UpdateSigningKeys.Trusted());
                Console.WriteLine("update.availableVersion=" + manifest.VersionText);
                Log(logger, "event=update-manifest-verified availableVersion=" + manifest.VersionText
                            + " file=" + manifest.FileName + " size=" + manifest.Size
                            + " minNetRelease=" + manifest.MinNetRelease + ".");

                // An equal version counts as current: with 2.4.1 installed, a manifest for 2.4.1
                // ends here and one for 2.5.0 continues.
                if (manifest.Version <= installed)
                {
                    return UpToDate(context, installed);
                }

                // Check mode sets a Pending report yet returns ExitCodes.Success; the runtime
                // check and the install below are not reached.
                if (checkOnly)
                {
                    Console.WriteLine("update.status=available");
                    context.Report = OperatorReport.Pending(
                        OperationKind.Update,
                        FailureAdvice.ForUpdateAvailable(installed.ToString(3), manifest.VersionText));
                    return ExitCodes.Success;
                }

                // Compares the machine's release number with the manifest minimum, e.g. a release
                // of 100 against a minimum of 200 refuses with RuntimeTooOld.
                int releaseKey = NetFrameworkRelease.Read();
                if (releaseKey < manifest.MinNetRelease)
                {
                    throw new UpdateRefusedException(
                        UpdateRefusalReasons.RuntimeTooOld,
                        "Version " + manifest.VersionText + " needs .NET Framework release "
                        + manifest.MinNetRelease + "; this PC has " + releaseKey + ".");
                }

                UpdateInstallResult result = UpdateInstaller.Install(programPath, fetched, manifest, logger);
                // The installer can still find the installed file current, so both the version
                // check above and this result can end in UpToDate.
                if (result.AlreadyCurrent)
                {
                    return UpToDate(context, result.InstalledVersion);
                }
                // Incomplete points child processes at the previous file and prints the rename the
                // operator must do.
                if (result.IsIncomplete)
                {
                    return Incomplete(context, programPath, result.PreviousFile);
                }

                // The new file is in place: child processes started from now on
                // must use it.
                DetachedProcessLauncher.UseExecutableForChildren(programPath);

                Console.WriteLine("update.previousFile=" + result.PreviousFile);
                Console.WriteLine("update.status=updated");
                context.Report = OperatorReport.Success(
                    OperationKind.Update,
                    "BrataDex wurde von Version " + installed.ToString(3) + " auf Version "
                    + manifest.VersionText + " aktualisiert. Vorgänge, die bereits liefen, arbeiten mit der bisherigen Version zu Ende.");
                return ExitCodes.Success;
            }
            catch (UpdateRefusedException refusal)
            {
                return Refused(context, refusal);
            }
            catch (Exception ex)
            {
                // Any other exception becomes an Unexpected refusal carrying its type name and
                // message; HttpStatus 0 means Refused prints no HTTP status line.
                return Refused(context, new UpdateRefusedException(
                    UpdateRefusalReasons.Unexpected, ex.GetType().Name + ": " + ex.Message, 0, ex));
            }
        }

        /// <summary>
        /// Shared ending for a current install: a Nothing report rather than Success, while the
        /// exit code is still Success.
        /// </summary>
        private static int UpToDate(CommandContext context, Version installed)
        {
            Console.WriteLine("update.status=up-to-date");
            context.Report = OperatorReport.Nothing(
                OperationKind.Update,
                "BrataDex ist auf dem neuesten Stand (Version " + installed.ToString(3) + ").");
            return ExitCodes.Success;
        }

        /// <summary>
        /// Returns Failure while setting an Unfinished report; the advice and stderr name the
        /// previous file and the bare program file name.
        /// </summary>
        private static int Incomplete(CommandContext context, string programPath, string previousFile)
        {
            FailureAdvice advice = FailureAdvice.ForUpdateIncomplete(previousFile, Path.GetFileName(programPath));
            // The old file is back and serves every child this run starts now.
            DetachedProcessLauncher.UseExecutableForChildren(previousFile);
            Console.WriteLine("update.previousFile=" + previousFile);
            Console.WriteLine("update.status=incomplete");
            Console.Error.WriteLine("The update is incomplete: rename " + previousFile + " back to "
                                    + Path.GetFileName(programPath) + ".");
            context.Report = OperatorReport.Unfinished(OperationKind.Update, advice);
            return ExitCodes.Failure;
        }

        /// <summary>
        /// Writes the reason, the HTTP status only when above zero, and the status line to stdout,
        /// the advice to stderr, and logs the refusal with the correlation ID when a logger is
        /// present.
        /// </summary>
        private static int Refused(CommandContext context, UpdateRefusedException refusal)
        {
            FailureAdvice advice = FailureAdvice.ForUpdateRefusal(refusal.Reason, refusal.HttpStatus, refusal.Message);
            Console.WriteLine("update.reason=" + refusal.Reason);
            if (refusal.HttpStatus > 0)
            {
                Console.WriteLine("update.httpStatus=" + refusal.HttpStatus);
            }
            Console.WriteLine("update.status=failed");
            Console.Error.WriteLine(advice.ConsoleMessage);
            if (context.Logger != null)
            {
                context.Logger.Error("event=update-refused reason=" + refusal.Reason
                                     + " httpStatus=" + refusal.HttpStatus
                                     + " correlationId=" + context.CorrelationId + ".", refusal);
            }
            context.Report = OperatorReport.Failure(OperationKind.Update, advice);
            return ExitCodes.Failure;
        }

        /// <summary>
        /// The context's logger may be null, so informational logging goes through this null check.
        /// </summary>
        private static void Log(Logger logger, string message)
        {
            if (logger != null)
            {
                logger.Info(message);
            }
        }
    }
}
