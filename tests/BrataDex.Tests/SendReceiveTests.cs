/*
 * Exercises send in LocalCapture mode from end to end, ReceivedFileStorage.Save with its MD5 check
 * and name cleaning, and the consumed-reply set that ConfirmationWorkflowStateStore rebuilds from
 * the send and receive-all state files. Each test instance gets its own temp folder from the
 * constructor, and Dispose deletes it. Config, state files, captures and stored replies therefore
 * never meet across tests. Sorted and SortedNames put results into ordinal order so assertions
 * don't depend on file-system or set order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrataDex.Cli;
using BrataDex.Cli.Commands;
using BrataDex.Commands;
using BrataDex.Configuration;
using BrataDex.Credentials;
using BrataDex.Logging;
using BrataDex.Status;
using Xunit;

namespace BrataDex.Tests
{
    /// <summary>Job 7 (send) in LocalCapture, and the storage and state rules jobs 8-11 rest on.</summary>
    public class SendReceiveTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own folder.
        /// </summary>
        private readonly string folder;

        public SendReceiveTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "bratadex-sendreceive-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private Logger NewLogger()
        {
            return new Logger(Path.Combine(folder, "run.log"));
        }

        [Fact]
        public void SendInLocalCaptureWritesTheCaptureTheArchiveAndTheAnswerFile()
        {
            string output = Path.Combine(folder, "out");
            // The exe config sets the transport to LocalCapture and points output into the test
            // folder. SettingsStore.Load also takes shared and per-user config paths that the test
            // never writes.
            File.WriteAllText(Path.Combine(folder, "bratadex.exe.config"),
                "<configuration><appSettings><add key=\"TransportMode\" value=\"LocalCapture\"/><add key=\"OutputPath\" value=\"" + output + "\"/></appSettings></configuration>");
            SettingsStore settings = SettingsStore.Load(Path.Combine(folder, "bratadex.exe.config"), Path.Combine(folder, "shared.config"), Path.Combine(folder, "user", "user.config"));
            // The saved password must later be absent from every capture file.
            new CredentialStore(settings).SaveEncryptedCredentials("S-1", "geheim");
            string input = Path.Combine(folder, "meldung.xml");
            byte[] request = Encoding.UTF8.GetBytes("<meldung>1</meldung>");
            File.WriteAllBytes(input, request);

            ICommand command = new CommandRegistry().Resolve("send");
            command.Bind(RawArguments.Parse(new string[] { "send", "--input-path", input, "--archive-and-delete" }));
            CommandContext context = new CommandContext(settings, new CredentialStore(settings), NewLogger(), "test");

            Assert.Equal(0, command.Execute(context));
            Assert.Equal(ReportKind.LocalCapture, context.Report.Kind);
            // Nothing left the machine, so the input is kept even with --archive-and-delete.
            Assert.True(File.Exists(input));
            // There must be exactly one capture folder whose name contains -send-, holding the
            // three capture files.
            string[] captures = Directory.GetDirectories(output, "*-send-*");
            Assert.Single(captures);
            foreach (string name in new string[] { "capture-info.txt", "soap-envelope.xml", "request-body.bin" })
            {
                Assert.True(File.Exists(Path.Combine(captures[0], name)), name);
            }
            Assert.DoesNotContain("geheim", File.ReadAllText(Path.Combine(captures[0], "soap-envelope.xml")));
            // The body holds the same envelope, masked too, and the request bytes as they are.
            string body = File.ReadAllText(Path.Combine(captures[0], "request-body.bin"));
            Assert.DoesNotContain("geheim", body);
            Assert.Contains("<meldung>1</meldung>", body);
            // The archived copy in sent-files is byte-identical to the input.
            string[] archived = Directory.GetFiles(Path.Combine(output, "sent-files"), "meldung-*.xml");
            Assert.Single(archived);
            Assert.Equal(request, File.ReadAllBytes(archived[0]));
            // ChangeExtension with null drops .xml, so an archive named meldung-X.xml pairs with
            // meldung-X.answer.txt.
            string answer = Path.ChangeExtension(archived[0], null) + ".answer.txt";
            Assert.Contains("local-capture", File.ReadAllText(answer));

            // A debug copy whose name is too long for the file system is given up, not retried
            // without end; the send goes on.
            string longInput = Path.Combine(folder, new string('m', 233) + ".xml");
            // 233 letters plus .xml give a 237-character file name.
            File.WriteAllBytes(longInput, request);
            ICommand debugSend = new CommandRegistry().Resolve("send");
            debugSend.Bind(RawArguments.Parse(new string[] { "send", "--input-path", longInput, "--debug-save-request-copy" }));
            CommandContext debugContext = new CommandContext(settings, new CredentialStore(settings), NewLogger(), "test");
            // The send runs on a task with a 30-second wait, so a hang fails the test instead of
            // blocking the run.
            System.Threading.Tasks.Task<int> run = System.Threading.Tasks.Task.Run(() => debugSend.Execute(debugContext));
            Assert.True(run.Wait(30000), "send hung on its debug copy");
            Assert.Equal(0, run.Result);
        }

        [Fact]
        public void SaveVerifiesTheMd5AndKeepsAMismatchingPayloadWithAWarning()
        {
            byte[] payload = Encoding.ASCII.GetBytes("Antwort 42\r\n");
            string md5;
            using (MD5 hash = MD5.Create())
            {
                // BitConverter gives uppercase hex with hyphens; removing the hyphens leaves the
                // 32-character form passed to Save.
                md5 = BitConverter.ToString(hash.ComputeHash(payload)).Replace("-", string.Empty);
            }

            // The good hash is padded with spaces. The bad one is well-formed hex with the wrong
            // value.
            ReceivedFileSaveResult good = ReceivedFileStorage.Save("antwort.txt", "42", folder, payload, " " + md5 + " ", NewLogger());
            ReceivedFileSaveResult bad = ReceivedFileStorage.Save("antwort.txt", "43", folder, payload, "00112233445566778899aabbccddeeff", NewLogger());

            Assert.Equal(Md5VerificationStates.Verified, good.Md5State);
            Assert.False(good.HasIntegrityWarning);
            Assert.Equal(Path.Combine(folder, "antwort.txt"), good.SavedFilePath);
            Assert.Equal(Md5VerificationStates.Mismatch, bad.Md5State);
            Assert.True(bad.HasIntegrityWarning);
            // The second save under the same name gets a -1 suffix instead of overwriting the
            // first file.
            Assert.Equal(Path.Combine(folder, "antwort-1.txt"), bad.SavedFilePath);
            // The mismatching payload is still kept, byte for byte.
            Assert.Equal(payload, File.ReadAllBytes(bad.SavedFilePath));
            Assert.False(bad.StoredOutsideOutputFolder);
        }

        [Fact]
        public void HostileReplyNamesAreStoredUnderASafeNameInsideTheOutputFolder()
        {
            string output = Path.Combine(folder, "replies");
            // A byte-order mark and leading spaces before the first tag still lead to the .xml
            // extension when the name is empty.
            byte[] xml = Encoding.UTF8.GetBytes("\uFEFF  <antwort/>");

            ReceivedFileSaveResult climbing = ReceivedFileStorage.Save("..\\..\\x.xml", "7", output, xml, null, NewLogger());
            ReceivedFileSaveResult device = ReceivedFileStorage.Save("CON", "8/9", output, new byte[] { 0, 1, 2 }, null, NewLogger());
            ReceivedFileSaveResult empty = ReceivedFileStorage.Save(string.Empty, "10", output, xml, null, NewLogger());
            ReceivedFileSaveResult marks = ReceivedFileStorage.Save("a<b>:c|d?.txt. ", "11", output, xml, null, NewLogger());

            // The directory parts are dropped, which keeps x.xml inside the output folder, while
            // the name as given is kept as OriginalFileName.
            Assert.Equal(Path.Combine(output, "x.xml"), climbing.SavedFilePath);
            Assert.Equal("..\\..\\x.xml", climbing.OriginalFileName);
            // The device name CON is replaced by a fallback name built from the reply id without
            // its slash, with .bin for these bytes.
            Assert.Equal(Path.Combine(output, "ruecksendung-89.bin"), device.SavedFilePath);
            Assert.Equal(Path.Combine(output, "ruecksendung-10.xml"), empty.SavedFilePath);
            // Each of < > : | ? becomes _, and the trailing dot and space are removed:
            // a<b>:c|d?.txt. becomes a_b__c_d_.txt.
            Assert.Equal(Path.Combine(output, "a_b__c_d_.txt"), marks.SavedFilePath);
            Assert.Equal(Md5VerificationStates.NotProvided, empty.Md5State);
            // Exactly four files remain; no save left anything else in the folder.
            Assert.Equal(new string[] { "a_b__c_d_.txt", "ruecksendung-10.xml", "ruecksendung-89.bin", "x.xml" }, SortedNames(output));
        }

        [Fact]
        public void TheConsumedSetSpansBothStateFilesAndOnlyATornReceivedLineMakesItIncomplete()
        {
            // The send state lives in a state subfolder and the receive-all state at the folder
            // root. ResolveReadPaths has to find both from the send path and the folder.
            string sendState = Path.Combine(folder, "state", WorkflowStateFiles.SendConfirmationFileName);
            string receiveState = Path.Combine(folder, WorkflowStateFiles.ReceiveAllFileName);
            ConfirmationWorkflowStateStore sendStore = new ConfirmationWorkflowStateStore(sendState, NewLogger());
            ConfirmationStateRecorder send = ConfirmationStateRecorder.ForSend(sendStore, "c1", DateTime.UtcNow, "m.xml", "ab", "100", "000", string.Empty);
            send.RecordWaitingReply();
            send.RecordReplyOutstanding("R1", "000 ohne Anhang");
            send.RecordReceived("R2", "/x/mdb_100_a.xml");
            // A path with quotes and a CR LF checks that the record still reads back.
            send.RecordReceivedAdditional("R3", "/x/b.xml \"quoted\"\r\n");
            ConfirmationStateRecorder receive = ConfirmationStateRecorder.ForReceiveOnly(
                new ConfirmationWorkflowStateStore(receiveState, NewLogger(), false), "c2", DateTime.UtcNow);
            receive.RecordReplyNotStored("R4", "407");
            receive.RecordReplyNotStored("R5", "Speicher voll");
            receive.RecordReceived("R5", "/x/c.xml");
            // This appends a cut-off line whose state is not Received.
            File.AppendAllText(receiveState, "{\"state\":\"Fail\n");
            IList<string> readPaths = WorkflowStateFiles.ResolveReadPaths(sendState, folder);

            bool complete;
            ISet<string> consumed = sendStore.LoadConsumedReplyProtocols(readPaths, out complete);

            Assert.False(send.AnyWriteFailed || receive.AnyWriteFailed);
            Assert.True(complete);
            // R1 (outstanding) and R4 (never stored) are not consumed. R5 is consumed because of
            // its later Received record, and the torn Fail line leaves the set complete.
            Assert.Equal(new string[] { "R2", "R3", "R5" }, Sorted(consumed));
            // The next load does not see this addition.
            consumed.Add("R9");

            // A line cut off inside a Received record may hide a stored reply.
            File.AppendAllText(receiveState, "{\"timestampUtc\":\"2026\",\"state\":\"Received\",\"replyPro\n");
            consumed = sendStore.LoadConsumedReplyProtocols(readPaths, out complete);
            // Now the set is incomplete, while the replies read so far are unchanged.
            Assert.False(complete);
            Assert.Equal(new string[] { "R2", "R3", "R5" }, Sorted(consumed));
        }

        private static string[] SortedNames(string directory)
        {
            List<string> names = new List<string>();
            foreach (string path in Directory.GetFiles(directory))
            {
                names.Add(Path.GetFileName(path));
            }

            names.Sort(StringComparer.Ordinal);
            return names.ToArray();
        }

        private static string[] Sorted(IEnumerable<string> values)
        {
            List<string> list = new List<string>(values);
            list.Sort(StringComparer.Ordinal);
            return list.ToArray();
        }
    }
}
