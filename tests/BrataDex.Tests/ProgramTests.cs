/*
 * Runs Program.Main through reflection with Console.Out captured, checking the answers it gives on
 * its own: help, version, an unknown command, the show-error handoff and the print-ready window.
 * One further test resolves print-ready-overview from the registry and executes it directly. The
 * show-error and print-ready-window handoffs are written to temp files first, and the run is
 * expected to delete them. Several tests set BRATADEX_SUPPRESS_DIALOG and leave it set.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BrataDex.Notifications;
using Xunit;

// Several tests swap Console.Out and set process environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrataDex.Tests
{
    /// <summary>Jobs 1, 2, 15, 16 and 17: what Program.Main answers itself, before settings and log, and the overview command.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Calls the non-public static Main found by reflection, so an exception from Main comes
        /// out wrapped in TargetInvocationException. Console.Out is restored and the captured text
        /// assigned in finally, so both happen even when Main throws.
        /// </summary>
        private static int Main(string[] args, out string output)
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            StringWriter writer = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(writer);
            try
            {
                // The args array is wrapped in object[] so that it arrives as Main's single
                // parameter rather than being spread into several arguments.
                return (int)main.Invoke(null, new object[] { args });
            }
            finally
            {
                Console.SetOut(original);
                output = writer.ToString();
            }
        }

        [Fact]
        public void HelpListsEveryCommandAndVersionPrintsItsTwoLines()
        {
            string output;
            Assert.Equal(0, Main(new[] { "/?" }, out output));
            foreach (string command in new[] { "send", "send-with-confirmation", "print-files", "rebuild-print-ready", "print-ready-overview", "list", "receive", "receive-all", "set-credentials", "api-key-status", "set-api-key-slot", "rotate-api-key", "update", "version" })
            {
                // The trailing space matters: "bratadex.exe send " does not match the
                // send-with-confirmation line, so each command needs its own usage line.
                Assert.Contains("bratadex.exe " + command + " ", output);
            }

            Assert.Equal(0, Main(new[] { "version" }, out output));
            // Splitting on '\n' and trimming each line accepts both \r\n and \n line ends. Exactly
            // these two lines must appear.
            Assert.Equal(new[] { "version=1.0.0", "build=release" }, output.Trim().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray());
        }

        [Fact]
        public void AnUnknownCommandIsAUsageError()
        {
            string output;
            Environment.SetEnvironmentVariable("BRATADEX_SUPPRESS_DIALOG", "1");
            // A misspelled command returns 2 and prints the usage text.
            Assert.Equal(2, Main(new[] { "sende" }, out output));
            Assert.Contains("Usage:", output);
        }

        [Fact]
        public void ShowErrorConsumesTheNotificationFileAndAlwaysReturnsZero()
        {
            ErrorNotification notification = new ErrorNotification();
            notification.Kind = "failure";
            notification.Headline = "Kopfzeile";
            // WriteToTempFile returns the path that show-error is then given.
            string path = notification.WriteToTempFile();
            Environment.SetEnvironmentVariable("BRATADEX_SUPPRESS_DIALOG", "1");
            string output;

            Assert.Equal(0, Main(new[] { "show-error", path }, out output));
            Assert.False(File.Exists(path));
            // On the second call the file is already gone, and show-error still returns 0.
            Assert.Equal(0, Main(new[] { "show-error", path }, out output));
        }
    
        [Fact]
        public void TheOverviewWindowDescribesTheRebuiltFolderByAccountAndFindsNames()
        {
            string folder = Path.Combine(Path.GetTempPath(), "bratadex-overview-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string name in new[] { "KB_TWO_CASES.txt", "CM_TWO_CASES.xml", "KB_MALFORMED.txt" })
            {
                string target = Path.Combine(folder, name);
                File.Copy(Path.Combine(RenderingTests.SamplesDirectory(), name), target);
                // The replies are back-dated so that the rebuilder treats them as settled and
                // renders them.
                File.SetLastWriteTimeUtc(target, DateTime.UtcNow.AddMinutes(-10));
            }

            // This builds the print-ready PDFs that the window then describes.
            new BrataDex.Commands.PrintReadyRebuilder(null).Execute(folder, false);
            BrataDex.Gui.OverviewHandoff handoff = new BrataDex.Gui.OverviewHandoff();
            handoff.ReplyFolder = folder;
            string handoffFile = handoff.WriteToTempFile();
            string output;

            // --describe prints the groups and files as key=value lines, and --search adds a hit
            // line for each matching PDF.
            Assert.Equal(0, Main(new[] { "print-ready-window", handoffFile, "--describe", "--search", "Muster" }, out output));
            // Account 11-1234567 holds both the KB and the clearing PDF, and 11-7654321 only the
            // KB one. The malformed reply's fallback lands in the internal group.
            Assert.Contains("overview.group=account|key=11-1234567|files=2", output);
            Assert.Contains("overview.group=account|key=11-7654321|files=1", output);
            Assert.Contains("overview.file=KB_MALFORMED_INTERN.pdf|group=internal", output);
            Assert.Contains("overview.search.hit=CM_TWO_CASES_11-1234567.pdf", output);
            // The handoff file is consumed by the run.
            Assert.False(File.Exists(handoffFile));
        }

        [Fact]
        public void TheOverviewCommandHandsTheFolderOnAndRefusesAMissingOne()
        {
            Environment.SetEnvironmentVariable("BRATADEX_SUPPRESS_DIALOG", "1");
            BrataDex.Cli.ICommand command = new BrataDex.Cli.CommandRegistry().Resolve("print-ready-overview");
            BrataDex.Cli.CommandContext context = new BrataDex.Cli.CommandContext(null, null, null, "t");
            command.Bind(BrataDex.Cli.RawArguments.Parse(new[] { "print-ready-overview", "--input-path", Path.GetTempPath() }));
            TextWriter original = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                // An existing folder gives exit code 0 and, with dialogs suppressed, a suppressed
                // status line.
                Assert.Equal(0, command.Execute(context));
            }
            finally
            {
                Console.SetOut(original);
            }

            Assert.Contains("overview.status=suppressed", writer.ToString());
            command.Bind(BrataDex.Cli.RawArguments.Parse(new[] { "print-ready-overview", "--input-path", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) }));
            // A folder that does not exist makes Execute throw OperatorDataException instead of
            // returning an exit code.
            Assert.Throws<BrataDex.Status.OperatorDataException>(() => command.Execute(context));
        }
}
}
