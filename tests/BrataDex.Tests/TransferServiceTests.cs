/*
 * Runs the send, confirmation, list, receive and receive-all commands end to end against a local
 * service process, reached over HTTPS through an HTTP proxy that UseProxy sets for the whole
 * process. StandInFixture is shared by the whole collection. It either attaches to a service that
 * is already running, named by environment variables, or starts its own through StandInProcess
 * with both compiled-in API keys. The collection runs without parallelism because the default
 * proxy and Console.Out are process-wide. Each test writes a fresh program config with NewContext,
 * saves credentials, and runs commands through Run, which captures console output for the
 * assertions. Test files get unique names or contents, because the service's inbox and received
 * data outlive a single test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using BrataDex.Cli;
using BrataDex.Configuration;
using BrataDex.Credentials;
using BrataDex.Diagnostics;
using BrataDex.Logging;
using BrataDex.Soap;
using BrataDex.Status;
using Xunit;

namespace BrataDex.Tests
{
    /// <summary>
    /// Jobs 8-11 end to end against the torvoZa stand-in (stubs/torvoza-service) in
    /// TorvozaTestEndpoint mode: HTTPS to online-test.torvoza.at through the stand-in's CONNECT
    /// proxy, as `http_proxy` does for the program.
    /// </summary>
    [Collection(StandInCollection.Name)]
    public class TransferServiceTests : IDisposable
    {
        /// <summary>
        /// The test endpoint is not a local address, so with BypassProxyOnLocal its requests go
        /// through the proxy to the local service.
        /// </summary>
        private const string Endpoint = "https://online-test.torvoza.at/eldaws/transfer/v4/TransferService";
        private readonly StandInFixture standIn;
        private readonly string folder;

        public TransferServiceTests(StandInFixture standIn)
        {
            this.standIn = standIn;
            folder = Path.Combine(Path.GetTempPath(), "bratadex-transfer-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Points the proxy back at the shared service before every test. The fallback test
            // switches it to a second process and then kills that process, so without this reset
            // later tests would reach a dead port.
            standIn.UseProxy(standIn.Port);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SendWithConfirmationEndsReceivedWithTheConfirmationOfTheSentFile()
        {
            string input = Path.Combine(folder, "meldung.xml");
            // GUID content keeps this send from matching any earlier send as a duplicate.
            File.WriteAllText(input, "<meldung>" + Guid.NewGuid().ToString("N") + "</meldung>");
            // MD5 of the exact bytes sent, used to pick this send's confirmation out of everything
            // received.
            string sentMd5 = Md5Hex(File.ReadAllBytes(input));
            CommandContext context = NewContext(null);

            string stdout;
            // Waits up to 30 seconds for the confirmation and polls every second.
            int exitCode = Run(context, out stdout, "send-with-confirmation", "--input-path", input, "--max-wait-seconds", "30", "--poll-interval-seconds", "1");

            Assert.Equal(0, exitCode);
            Assert.Contains("workflowStatus=received", stdout);
            // The stand-in's confirmation names the MD5 of the bytes it got from the MTOM attachment.
            string confirmation = Assert.Single(context.ReceivedFilePaths, p => File.ReadAllText(p).Contains("<md5>" + sentMd5 + "</md5>"));
            Assert.StartsWith("mdb_", Path.GetFileName(confirmation));
            // The confirmation state journal in the output folder must have recorded the Received
            // state.
            Assert.Contains("\"Received\"", File.ReadAllText(Path.Combine(folder, "out", "send-confirmation-state.jsonl")));
        }

        [Fact]
        public void ResentContentIsRefusedAsDuplicateWithTheDeleteOfferAndTheInputKept()
        {
            string first = Path.Combine(folder, "a.xml");
            File.WriteAllText(first, "<meldung>" + Guid.NewGuid().ToString("N") + "</meldung>");
            string copy = Path.Combine(folder, "b.xml");
            // Same bytes under a different name, so the duplicate check can only be matching on
            // content.
            File.Copy(first, copy);
            string stdout;
            Assert.Equal(0, Run(NewContext(null), out stdout, "send", "--input-path", first));

            CommandContext context = NewContext(null);
            int exitCode = Run(context, out stdout, "send", "--input-path", copy, "--offer-delete-on-rejection");

            // Rejection ends with exit code 1 and status 405, prints the delete offer, reports
            // Duplicate, and leaves the input file in place.
            Assert.Equal(1, exitCode);
            Assert.Contains("status=405", stdout);
            Assert.Contains("send.deleteDecisionOffered=true", stdout);
            Assert.Equal(ReportKind.Duplicate, context.Report.Kind);
            Assert.True(File.Exists(copy));
        }

        [Fact]
        public void ListPrintsOneLinePerReplyWaitingAtTheService()
        {
            string name = DropIntoInbox("OTHER.txt");
            string stdout;
            int exitCode = Run(NewContext(null), out stdout, "list");

            Assert.Equal(0, exitCode);
            Assert.Matches("ruecksendung=[0-9]+\\|" + name, stdout);
        }

        [Fact]
        public void ReceiveStoresTheReplyWithItsMd5VerifiedAndItsPrintReadyPdfs()
        {
            string name = DropIntoInbox("KB_TWO_CASES.txt");
            CommandContext context = NewContext(null);
            // Receive takes the protocol number, not the file name, so it is looked up from a list
            // call first.
            string protocol = ProtocolOf(context, name);

            string stdout;
            int exitCode = Run(context, out stdout, "receive", protocol);

            Assert.Equal(0, exitCode);
            Assert.Contains("receive.md5=verified", stdout);
            // The stored reply must equal the sample byte for byte.
            Assert.Equal(File.ReadAllBytes(Path.Combine(SamplesDirectory(), "KB_TWO_CASES.txt")), File.ReadAllBytes(Path.Combine(folder, "out", name)));
            // Print-ready PDFs are named after the reply's base name plus "_" and a suffix.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "out", "print-ready"), Path.GetFileNameWithoutExtension(name) + "_*.pdf"));
        }

        [Fact]
        public void ReceiveAllStoresEveryUnconsumedReplyOnceAndTheSecondRunNothing()
        {
            string name = DropIntoInbox("CM_TWO_CASES.xml");
            CommandContext first = NewContext(null);
            string stdout;

            Assert.Equal(0, Run(first, out stdout, "receive-all"));
            Assert.Contains(first.ReceivedFilePaths, p => Path.GetFileName(p) == name);
            // No path may be reported twice within one run.
            Assert.Equal(first.ReceivedFilePaths.Count, first.ReceivedFilePaths.Distinct().Count());
            Assert.True(File.Exists(Path.Combine(folder, "out", "receive-all-state.jsonl")));
            // With --result-file the program lists the fetched files beside it, UTF-8 with its byte order mark.
            string resultFile = Path.Combine(folder, "r.txt");
            ReceivedFileListFile.Write(resultFile, first.ReceivedFilePaths, null);
            // PathFor gives the list file's path derived from the result file; its first three
            // bytes must be the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(ReceivedFileListFile.PathFor(resultFile)).Take(3).ToArray());

            CommandContext second = NewContext(null);
            Assert.Equal(0, Run(second, out stdout, "receive-all"));
            // ReceivedFilePaths may be null when nothing was fetched, so it is treated as an empty
            // list.
            Assert.Empty(second.ReceivedFilePaths ?? new string[0]);
            Assert.Equal(ReportKind.Nothing, second.Report.Kind);
            // The second run's list is empty; the first run's files are not handed on as its own.
            ReceivedFileListFile.Write(resultFile, second.ReceivedFilePaths, null);
            int missing;
            // Writing the second run's empty list and reading it back must give no entries.
            Assert.Empty(ReceivedFileListFile.Read(resultFile, out missing));
        }

        [Fact]
        public void RefusedActiveKeyFallsBackToTheOtherSlotOnTheWire()
        {
            // A second stand-in that knows only the Secondary key answers the Primary key with 557.
            using (StandInProcess onlySecondary = StandInProcess.Start(StandInFixture.CompiledKey("TorvozaApiKeySecondary")))
            {
                // Only this test moves the proxy; the constructor of the next test moves it back.
                standIn.UseProxy(onlySecondary.Port);
                OperationClientInputs inputs = new OperationClientInputs { CommandName = "list" };
                // Primary is written as the active slot, and the client is called directly so the
                // result shows which key finally succeeded.
                ServiceResult result = NewContext("Primary").BuildOperationClient(inputs).Client.ListReplies();

                Assert.Equal("000", result.Status);
                Assert.Equal("Secondary", result.ApiKeySlot);
                Assert.True(result.ApiKeyFallbackAttempted);
            }
        }

        /// <summary>
        /// Rewrites the program config on each call with the test endpoint mode, a 30-second
        /// timeout, and the output folder under the test folder. ApiKeyActiveSlot is written only
        /// when activeSlot is non-null; otherwise the program's default slot applies. The shared
        /// and user configs are separate files.
        /// </summary>
        private CommandContext NewContext(string activeSlot)
        {
            string config = Path.Combine(folder, "bratadex.exe.config");
            File.WriteAllText(config, "<configuration><appSettings>"
                + "<add key=\"TransportMode\" value=\"TorvozaTestEndpoint\"/>"
                + "<add key=\"TorvozaEndpoint\" value=\"" + Endpoint + "\"/>"
                + "<add key=\"TorvozaTimeoutSeconds\" value=\"30\"/>"
                + "<add key=\"OutputPath\" value=\"" + Path.Combine(folder, "out") + "\"/>"
                + (activeSlot == null ? string.Empty : "<add key=\"ApiKeyActiveSlot\" value=\"" + activeSlot + "\"/>")
                + "</appSettings></configuration>");
            SettingsStore settings = SettingsStore.Load(config, Path.Combine(folder, "shared.config"), Path.Combine(folder, "user", "user.config"));
            // Commands that talk to the service need stored credentials, so they are saved before
            // the context is built.
            new CredentialStore(settings).SaveEncryptedCredentials("S-1", "geheim");
            return new CommandContext(settings, new CredentialStore(settings), new Logger(Path.Combine(folder, "run.log")), "test");
        }

        /// <summary>Resolves, binds and runs a command as Program does, with its console output.</summary>
        private static int Run(CommandContext context, out string stdout, params string[] args)
        {
            // Unlike the settings tests' helper, args already starts with the command name.
            ICommand command = new CommandRegistry().Resolve(args[0]);
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                command.Bind(RawArguments.Parse(args));
                return command.Execute(context);
            }
            finally
            {
                // Restored in finally so a throwing Bind or Execute does not leave later tests
                // writing into this StringWriter.
                Console.SetOut(original);
                stdout = output.ToString();
            }
        }

        /// <summary>Copies a sample into the stand-in's inbox under a name no other test uses.</summary>
        private string DropIntoInbox(string sample)
        {
            // Inserts eight GUID hex characters before the extension, for example "OTHER.txt"
            // becomes "OTHER_1a2b3c4d.txt".
            string name = Path.GetFileNameWithoutExtension(sample) + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(sample);
            File.Copy(Path.Combine(SamplesDirectory(), sample), Path.Combine(standIn.DataDirectory, "inbox", name));
            return name;
        }

        private static string ProtocolOf(CommandContext context, string fileName)
        {
            ServiceResult list = context.BuildOperationClient(new OperationClientInputs { CommandName = "list" }).Client.ListReplies();
            // Single throws when the file is not listed or is listed more than once.
            return list.Ruecksendungen.Single(r => r.FileName == fileName).ProtocolNumber;
        }

        private static string Md5Hex(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // Two lowercase hex digits per byte give the 32-character form the confirmation is
                // searched for.
                return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>shared/samples, found upward from the test assembly (CI puts shared/ beside the clone).</summary>
        private static string SamplesDirectory()
        {
            return StandInFixture.FindUpward(Path.Combine("shared", "samples"));
        }
    }

    /// <summary>
    /// xUnit creates the fixture once for all classes in this collection and runs their tests one
    /// after another.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
        public const string Name = "torvoZa stand-in";
    }

    /// <summary>
    /// The stand-in the tests talk to: the one .ci/run started (TORVOZA_STANDIN_PORT and
    /// TORVOZA_STANDIN_DATA), else one started here with the two compiled-in keys.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// Set only when this fixture started the service itself; Dispose stops only that one.
        /// </summary>
        private readonly StandInProcess own;

        public StandInFixture()
        {
            string port = Environment.GetEnvironmentVariable("TORVOZA_STANDIN_PORT");
            if (string.IsNullOrEmpty(port))
            {
                // Both compiled-in keys are passed as one comma-separated argument.
                own = StandInProcess.Start(CompiledKey("TorvozaApiKeyPrimary") + "," + CompiledKey("TorvozaApiKeySecondary"));
                Port = own.Port;
                DataDirectory = own.DataDirectory;
            }
            else
            {
                Port = int.Parse(port);
                // When the port comes from the environment, the data directory must come from it
                // as well.
                DataDirectory = Environment.GetEnvironmentVariable("TORVOZA_STANDIN_DATA");
            }
        }

        public int Port { get; private set; }

        public string DataDirectory { get; private set; }

        /// <summary>What http_proxy does for the program; 127.0.0.1 itself still goes direct.</summary>
        public void UseProxy(int port)
        {
            // Sets the process-wide default proxy, which later web requests pick up.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port) { BypassProxyOnLocal = true };
        }

        public void Dispose()
        {
            if (own != null)
            {
                own.Dispose();
            }
        }

        internal static string CompiledKey(string name)
        {
            // Reads the first AssemblyMetadataAttribute with this key from the main program
            // assembly and throws when it is absent or empty.
            string key = typeof(SettingsStore).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Where(a => a.Key == name).Select(a => a.Value).FirstOrDefault();
            if (string.IsNullOrEmpty(key))
            {
                throw new InvalidOperationException("Build with -p:TorvozaApiKeyPrimary=... -p:TorvozaApiKeySecondary=... (README) to run against the torvoZa stand-in.");
            }

            return key;
        }

        internal static string FindUpward(string relative)
        {
            // Walks from the test binaries' folder up to the filesystem root and returns the first
            // ancestor that contains the relative path.
            for (DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            {
                string candidate = Path.Combine(dir.FullName, relative);
                if (Directory.Exists(candidate) || File.Exists(candidate))
                {
                    return candidate;
                }
            }

            throw new FileNotFoundException(relative + " not found above " + AppDomain.CurrentDomain.BaseDirectory);
        }
    }

    /// <summary>A stand-in started with stubs/torvoza-service/start.sh on a free port and stopped on Dispose.</summary>
    public sealed class StandInProcess : IDisposable
    {
        private StandInProcess()
        {
        }

        public int Port { get; private set; }

        public string DataDirectory { get; private set; }

        private int Pid { get; set; }

        /// <summary>
        /// Binds port 0 to get a free port, releases it, and hands it to start.sh with the keys and
        /// a new data folder. The script must exit with 0 and leave standin.pid in that folder.
        /// </summary>
        public static StandInProcess Start(string keys)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string data = Path.Combine(Path.GetTempPath(), "bratadex-standin-" + Guid.NewGuid().ToString("N"));
            ProcessStartInfo start = new ProcessStartInfo("bash")
            {
                Arguments = "\"" + StandInFixture.FindUpward(Path.Combine("stubs", "torvoza-service", "start.sh")) + "\" " + port + " " + keys + " \"" + data + "\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the script.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "start.sh failed: " + output);
            }

            return new StandInProcess { Port = port, DataDirectory = data, Pid = int.Parse(File.ReadAllText(Path.Combine(data, "standin.pid")).Trim()) };
        }

        public void Dispose()
        {
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited, and
                // that case is ignored.
                Process.GetProcessById(Pid).Kill();
            }
            catch (ArgumentException)
            {
                // already gone
            }

            Directory.Delete(DataDirectory, true);
        }
    }
}
