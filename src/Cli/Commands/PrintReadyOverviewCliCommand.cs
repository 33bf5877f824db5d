/*
 * Opens the overview window for a reply folder given on the command line. Bind requires
 * --input-path. Execute resolves that path to a full directory path and steps up one level when
 * the print-ready folder itself was named. It then hands the folder, log path and correlation id
 * to the launcher. Only a "failed" status from the launcher sets a failure report and exit code;
 * any other status returns success without setting a report.
 */
using System;
using System.IO;
using BrataDex.Commands;
using BrataDex.Security;
using BrataDex.Status;

namespace BrataDex.Cli.Commands
{
    // Öffnet die Übersicht für einen Empfangsordner.
    internal sealed class PrintReadyOverviewCliCommand : ICommand
    {
        private string inputPath;

        public string Name { get { return "print-ready-overview"; } }

        public OperationKind Operation { get { return OperationKind.Overview; } }

        public string[] UsageLines
        {
            get
            {
                return new string[]
                {
                    "  bratadex.exe print-ready-overview --input-path <reply-directory> [--log-path <file>] [--quiet]",
                };
            }
        }

        public void Bind(RawArguments args)
        {
            inputPath = args.TakeOption("--input-path");

            if (string.IsNullOrEmpty(inputPath))
            {
                throw new ArgumentException("The print-ready-overview command requires --input-path <reply-directory>.");
            }

            args.EnsureFullyConsumed(Name, null);
        }

        public int Execute(CommandContext context)
        {
            string replyFolder = ResolveReplyFolder(inputPath);

            // A missing logger or correlation id becomes an empty string in the handoff.
            string status = PrintReadyOverviewLauncher.Launch(new BrataDex.Gui.OverviewHandoff
            {
                ReplyFolder = replyFolder,
                LogPath = context.Logger == null ? string.Empty : context.Logger.LogFilePath,
                CorrelationId = context.CorrelationId ?? string.Empty,
                Mode = "button",
            }, context.Logger);

            // Both lines are written before the status is checked, so they also appear on failure.
            Console.WriteLine("overview.inputPath=" + replyFolder);
            Console.WriteLine("overview.status=" + status);

            if (PrintReadyOverviewStatuses.Is(status, "failed"))
            {
                context.Report = OperatorReport.Failure(OperationKind.Overview, FailureAdvice.ForOverviewWindowNotStarted());
                return ExitCodes.Failure;
            }

            return ExitCodes.Success;
        }

        private static string ResolveReplyFolder(string path)
        {
            // A trailing double quote is dropped, as can be left over when a quoted path ends in a
            // backslash.
            path = path.TrimEnd('"');
            string fullPath = Path.IsPathRooted(path) ? Path.GetFullPath(path) : Path.GetFullPath(Path.Combine(Environment.CurrentDirectory, path));

            // Laufwerkswurzeln behalten ihren Schrägstrich (D:\); jeder andere
            // nachgestellte Schrägstrich gehört zur Eingabe und stört das
            // Vergleichen der Pfade.
            string trimmed = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Example: "D:\Replies\" becomes "D:\Replies". "D:\" trims to "D:", which ends in a
            // colon, so the full path keeps "D:\".
            if (trimmed.Length > 0 && !trimmed.EndsWith(":", StringComparison.Ordinal))
            {
                fullPath = trimmed;
            }

            // A missing folder stops the command with an operator-facing error that carries advice
            // about the missing input.
            if (!Directory.Exists(fullPath))
            {
                throw new OperatorDataException(
                    FailureAdvice.ForMissingOverviewInput(fullPath),
                    "The print-ready-overview input path was not found: " + fullPath);
            }

            // Wurde der Leseordner selbst übergeben, auf den Empfangsordner
            // hochgehen, damit die Übersicht die Druckausgabe findet.
            if (string.Equals(Path.GetFileName(fullPath), "print-ready", StringComparison.OrdinalIgnoreCase)
                && !Directory.Exists(Path.Combine(fullPath, "print-ready")))
            {
                // Example: "D:\Replies\print-ready" with no nested print-ready folder returns
                // "D:\Replies". When there is no parent, the resolved path is kept as it is.
                string parent = Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(parent))
                {
                    return parent;
                }
            }

            return fullPath;
        }
    }
}
