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
    /// <summary>Jobs 1, 2 and 17: what Program.Main answers itself, before settings and log.</summary>
    public class ProgramTests
    {
        private static int Main(string[] args, out string output)
        {
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            StringWriter writer = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(writer);
            try
            {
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
                Assert.Contains("bratadex.exe " + command + " ", output);
            }

            Assert.Equal(0, Main(new[] { "version" }, out output));
            Assert.Equal(new[] { "version=1.0.0", "build=release" }, output.Trim().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray());
        }

        [Fact]
        public void AnUnknownCommandIsAUsageError()
        {
            string output;
            Environment.SetEnvironmentVariable("BRATADEX_SUPPRESS_DIALOG", "1");
            Assert.Equal(2, Main(new[] { "sende" }, out output));
            Assert.Contains("Usage:", output);
        }

        [Fact]
        public void ShowErrorConsumesTheNotificationFileAndAlwaysReturnsZero()
        {
            ErrorNotification notification = new ErrorNotification();
            notification.Kind = "failure";
            notification.Headline = "Kopfzeile";
            string path = notification.WriteToTempFile();
            Environment.SetEnvironmentVariable("BRATADEX_SUPPRESS_DIALOG", "1");
            string output;

            Assert.Equal(0, Main(new[] { "show-error", path }, out output));
            Assert.False(File.Exists(path));
            Assert.Equal(0, Main(new[] { "show-error", path }, out output));
        }
    }
}
